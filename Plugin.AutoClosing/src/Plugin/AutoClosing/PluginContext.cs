/*
 * Gives the plugin static access to its services through one Ninject kernel. Each property asks
 * the kernel again on every read. Whether a read returns a shared instance or a new one therefore
 * follows the bindings of the current module, which SetModule and ResetModule replace.
 */
using System;
using LazyCache;
using Ninject;
using Plugin.AutoClosing.App.DependencyInjection.Modules;
using Plugin.AutoClosing.App.Models.Config;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;

namespace Plugin.AutoClosing
{
    public static class PluginContext
    {
        /// <summary>
        /// Created once, with PluginContextModule as the starting module.
        /// </summary>
        private static readonly NinjectController Controller = new NinjectController(new PluginContextModule());
        public static IKernel Kernel => Controller.Kernel;

        public static ILog Logger => Kernel.Get<ILog>();

        public static IAppCache AppCache => Kernel.Get<IAppCache>();

        public static ICredentials Credentials => Kernel.Get<ICredentials>();

        public static IServiceProvider Services => Kernel.Get<IServiceProvider>();

        public static ILicensingService Licensing => Kernel.Get<ILicensingService>();

        public static IOperationService Operations => Kernel.Get<IOperationService>();

        public static INotificationService Notifications => Kernel.Get<INotificationService>();

        public static IPluginIntegrationService Integration => Kernel.Get<IPluginIntegrationService>();

        public static IPluginConfig PluginConfig => Kernel.Get<IPluginConfig>();

        public static void ResetModule() => Controller.ResetModule();

        public static void SetModule(Ninject.Modules.NinjectModule module) => Controller.SetModule(module);

        public static void Initialize()
        {
            // do nothing
        }

    }
}
