/*
 * Checks how the plugin starts on the config given to a Stand: a valid enabled config logs new
 * orders and adds the re-close button to two menus, a disabled one shuts down with a reason and no
 * buttons, and invalid ones log config errors and add no buttons. A second test writes config.xml
 * beside the assembly and reads it back through PluginContext after ForgetLoadedConfig drops both
 * the loader's static copy and the cache entry. It also checks that an unreadable file is kept as
 * a config_OLD_ copy and replaced on disk by the defaults.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Plugin.AutoClosing.App.Extensions;
using Plugin.AutoClosing.App.Helpers.Config;
using Plugin.AutoClosing.App.Models.Config;
using Xunit;
using Api = Resto.Front.Api;

namespace Plugin.AutoClosing.Tests
{
    public class StartTests
    {
        private const string Button = "OrderClose:Повторно закрыть заказы";

        [Fact]
        public void PluginStartsOnAValidConfigOnly()
        {
            using (var stand = new Stand(Configs.V2(Configs.Source("", Configs.Rule("Bill")))))
            {
                stand.Start();
                stand.Front.AddOrder(101, 100, null, null);

                Assert.Contains("Заказ 101:", stand.Output);
                Assert.Equal(new[] { "plugins", "service" }, stand.Front.Buttons.Where(b => b.Caption == Button).Select(b => b.Menu));
                Assert.Null(Api.PluginContext.ShutdownReason);
            }

            var disabled = Configs.V2(Configs.Source(""));
            disabled.IsEnabled = false;
            using (var stand = new Stand(disabled))
            {
                stand.Start();
                Assert.Equal("Not Enabled", Api.PluginContext.ShutdownReason);
                Assert.Empty(stand.Front.Buttons);
            }

            var noClosedTypes = Configs.V2();
            noClosedTypes.ClosedTypes = null;
            var noVersions = Configs.V2();
            noVersions.Versions = null;
            // Invalid cases: two sources named Hall and Hall with a trailing space, a config
            // without closed types, and one without versions.
            foreach (var invalid in new[] { Configs.V2(Configs.Source("Hall"), Configs.Source("Hall ")), noClosedTypes, noVersions })
            {
                using var stand = new Stand(invalid);
                stand.Start();
                Assert.Contains("При чтении конфига обнаружены ошибки", stand.Output);
                Assert.Empty(stand.Front.Buttons);
            }
        }

        [Fact]
        public void ConfigIsReadBesideTheAssemblyAndABrokenOneIsReplacedByTheDefaults()
        {
            var directory = Path.GetDirectoryName(typeof(PluginConfig).Assembly.Location);
            var path = Path.Combine(directory, "config.xml");
            // Copies left by earlier runs are deleted first, so Single below sees only the copy
            // made here.
            foreach (var old in Directory.GetFiles(directory, "config_OLD_*.xml"))
                File.Delete(old);
            try
            {
                File.WriteAllText(path, Configs.V2(Configs.Source("Hall")).ToXml());
                ForgetLoadedConfig();
                using (new Stand(null))
                    Assert.Equal("Hall", ((V2)PluginContext.PluginConfig.Versions.Single()).OrderSources.Single().Name);

                // An unclosed root element cannot be parsed, so the defaults are loaded, and they
                // use V1.
                File.WriteAllText(path, "<PluginConfig>");
                ForgetLoadedConfig();
                using (new Stand(null))
                    Assert.Equal("V1", PluginContext.PluginConfig.ClosedTypes.ClosedType.IsUsedVersion);

                Assert.Equal("<PluginConfig>", File.ReadAllText(Directory.GetFiles(directory, "config_OLD_*.xml").Single()));
                // The rewritten file holds the defaults, which have two versions.
                Assert.Equal(2, File.ReadAllText(path).FromXml<PluginConfig>().Versions.Count);
            }
            finally
            {
                File.Delete(path);
                ForgetLoadedConfig();
            }
        }

        /// <summary>
        /// The loader keeps the config for the process, and the cache, shared by all kernels, for a minute.
        /// </summary>
        private static void ForgetLoadedConfig()
        {
            // Sets the non-public static SavedConfig to null through reflection; without this the
            // next Stand would keep the config loaded before.
            typeof(BaseConfigLoader<PluginConfig>).GetProperty("SavedConfig", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            PluginContext.AppCache.Remove("PluginConfig");
        }
    }
}
