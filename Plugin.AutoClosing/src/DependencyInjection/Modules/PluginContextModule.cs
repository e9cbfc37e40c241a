/*
 * Registers the plugin's services with Ninject: one shared cache, the front API's log, operations,
 * notifications, integration and service provider read from PluginContext on each resolve, and a
 * plugin config cached for a minute.
 */
using System;

using LazyCache;

using Ninject.Modules;

using Plugin.AutoClosing.App.Helpers.Config;
using Plugin.AutoClosing.App.Models.Config;

using Resto.Front.Api;
using Resto.Front.Api.Data.Security;

namespace Plugin.AutoClosing.App.DependencyInjection.Modules
{
    public class PluginContextModule : NinjectModule
    {
        public override void Load()
        {
            // InSingletonScope makes every resolve share one CachingService. The other bindings
            // set no scope, so their lambdas run again on each resolve.
            Bind<IAppCache>().ToMethod(context => new CachingService()).InSingletonScope();

            this.Bind<ILog>().ToMethod(context => Resto.Front.Api.PluginContext.Log);
            // Each resolve of ICredentials authenticates again with the plugin user's PIN, the
            // config's UserPin when it is set.
            Bind<ICredentials>().ToMethod(context => Resto.Front.Api.PluginContext.Operations.AuthenticateByPin(PluginContext.PluginConfig.UserPin ?? Plugin.Extension.Consts.DefaultUserPin));
            Bind<IServiceProvider>().ToMethod(context => Resto.Front.Api.PluginContext.Services);
            Bind<IOperationService>().ToMethod(context => Resto.Front.Api.PluginContext.Operations);
            Bind<INotificationService>().ToMethod(context => Resto.Front.Api.PluginContext.Notifications);
            Bind<IPluginIntegrationService>().ToMethod(context => Resto.Front.Api.PluginContext.Integration);
            // The loaded config is stored under the key PluginConfig with an absolute expiry one
            // minute after it is added. A resolve after that time loads it again through
            // PluginConfigLoader.
            Bind<IPluginConfig>().ToMethod(context =>
                PluginContext.AppCache.GetOrAdd("PluginConfig", () => new PluginConfigLoader().Load(), DateTimeOffset.Now.AddMinutes(1)));
        }
    }
}
