using System;
using System.IO;
using System.Linq;
using Ninject;
using Plugin.AutoClosing.App.DependencyInjection.Modules;
using Plugin.AutoClosing.App.Models.Config;
using Resto.Front.Api;
using Xunit;
using Api = Resto.Front.Api;

// Storages and the loaded config are static for the process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.AutoClosing.Tests
{
    /// <summary>
    /// A new stand-in front for one test, with the config the test gives (null: config.xml beside
    /// the assembly), and what the front and the log print.
    /// </summary>
    public sealed class Stand : IDisposable
    {
        /// <summary>
        /// The storages read their folder once per process.
        /// </summary>
        public static readonly string DataDirectory = Directory.CreateTempSubdirectory("autoclosing-tests-").FullName;

        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter writer;
        private AutoClosingPlugin plugin;

        public Stand(IPluginConfig config)
        {
            writer = TextWriter.Synchronized(output);
            Front = new InMemoryFront(DataDirectory, DataDirectory) { Screen = writer };
            Api.PluginContext.Log = new ConsoleLog(writer);
            Api.PluginContext.Operations = Front;
            Api.PluginContext.Notifications = Front;
            Api.PluginContext.Integration = Front;
            Api.PluginContext.ShutdownReason = null;
            if (config == null)
                PluginContext.ResetModule();
            else
                PluginContext.SetModule(new ConfigModule(config));
        }

        public InMemoryFront Front { get; }

        public string Output
        {
            get { lock (writer) return output.ToString(); }
        }

        /// <summary>
        /// How many times the front and the log printed this text.
        /// </summary>
        public int Count(string text) => Output.Split(text).Length - 1;

        public AutoClosingPlugin Start() => plugin = new AutoClosingPlugin();

        public void Dispose() => plugin?.Dispose();

        public sealed class ConfigModule : PluginContextModule
        {
            private readonly IPluginConfig config;

            public ConfigModule(IPluginConfig config)
            {
                this.config = config;
            }

            public override void Load()
            {
                base.Load();
                Rebind<IPluginConfig>().ToConstant(config);
            }
        }
    }

    public static class Configs
    {
        public static PluginConfig V2(params OrderSource[] sources) => new PluginConfig
        {
            IsEnabled = true,
            ClosedTypes = new ClosedTypes { ClosedType = new ClosedType { IsUsedVersion = "V2" } },
            Versions = new App.Models.Config.Version { new V2 { VersionType = "V2", OrderSources = sources.ToList() } }
        };

        /// <summary>
        /// A V1 config whose rules are inactive unless the setup sets them.
        /// </summary>
        public static PluginConfig V1(Action<V1> setup)
        {
            var v1 = new V1
            {
                VersionType = "V1",
                DeliverySessionCloseRule = new DeliverySessionCloseRuleConfig(),
                DeliveryStatusCloseRule = new DeliveryStatusCloseRuleConfig(),
                DeliveryTimeCloseRule = new DeliveryTimeCloseRuleConfig(),
                SelfDeliverySessionCloseRule = new SelfDeliverySessionCloseRuleConfig(),
                SelfDeliveryStatusCloseRule = new SelfDeliveryStatusCloseRuleConfig(),
                SelfDeliveryTimeCloseRule = new SelfDeliveryTimeCloseRuleConfig()
            };
            setup(v1);
            return new PluginConfig
            {
                IsEnabled = true,
                ClosedTypes = new ClosedTypes { ClosedType = new ClosedType { IsUsedVersion = "V1" } },
                Versions = new App.Models.Config.Version { v1 }
            };
        }

        /// <summary>
        /// A source whose rules not given are inactive.
        /// </summary>
        public static OrderSource Source(string name, CloseCommonOrders common = null, CloseCommonOrders courier = null,
            CloseCommonOrders pickup = null, CloseStorageLimitOrders storageLimit = null) => new OrderSource
        {
            Name = name,
            CloseCommonOrders = common ?? new CloseCommonOrders(),
            CloseDeliveryByCourierOrders = courier ?? new CloseCommonOrders(),
            CloseDeliveryPickUpOrders = pickup ?? new CloseCommonOrders(),
            CloseStorageLimitOrders = storageLimit
        };

        public static CloseCommonOrders Rule(string closureOrderState, bool balancer = false)
            => new CloseCommonOrders { IsActive = true, ClosureOrderState = closureOrderState, IsUseBalancerStatuses = balancer };
    }
}
