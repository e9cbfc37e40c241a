/*
 * Starts the auto-closing plugin. Run sets defaults for the V2 settings and logs the storage paths
 * and the config as JSON. It then does one of three things: shuts the plugin down when it is not
 * enabled, stops with a warning when the config fails validation, or registers the handlers, the
 * re-close menu buttons, the balancer subscription and the workers. Every registration is pushed
 * onto the caller's stack of disposables, so the holder of that stack decides their lifetime. The
 * enabled check and validation both run before any registration, so a rejected config leaves
 * nothing subscribed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Plugin.AutoClosing.App.Extensions.Order;
using Plugin.AutoClosing.App.Handlers;
using Plugin.AutoClosing.App.Models;
using Plugin.AutoClosing.App.Models.Config;
using Plugin.AutoClosing.App.Models.Enums;
using Plugin.AutoClosing.App.Storage;
using Plugin.AutoClosing.App.Workers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Plugin.AutoClosing
{
    public static class Main
    {
        /// <summary>
        /// Caption passed with both warning messages this class shows to the user.
        /// </summary>
        private const string PluginName = "Плагин автозакрытие";

        public static void Run(Stack<IDisposable> subscriptions)
        {
            var pluginConfig = PluginContext.PluginConfig;
            // Defaults apply only in order-status mode with a V2 entry present. An unset flag
            // becomes true, and an explicit false is kept.
            if (pluginConfig?.ClosedTypes?.ClosedType?.UseOrderStatus() == true)
            {
                if (pluginConfig.Versions?.FirstOrDefault(x => x.VersionType == "V2") is V2 v2)
                {
                    if (!v2.SendErrorNotification.HasValue)
                        v2.SendErrorNotification = true;
                    if (!v2.CloseOrdersOnOpenSession.HasValue)
                        v2.CloseOrdersOnOpenSession = true;
                }
            }

            // The config is logged before the enabled check, so it reaches the log even when the
            // plugin then shuts down.
            PluginContext.Logger.InfoFormat("Storage directory: {0}\nConfigs directory: {1}\nPlugin config: {2}\n",
                PluginContext.Integration.GetDataStorageDirectoryPath(),
                PluginContext.Integration.GetConfigsDirectoryPath(),
                JsonConvert.SerializeObject(PluginContext.PluginConfig));

            // A null IsEnabled counts as disabled, so the flag must be set to true explicitly.
            if (!ConfigIsEnabled())
            {
                Resto.Front.Api.PluginContext.Shutdown("Not Enabled");
                return;
            }

            // Returns without shutting down, so the plugin stays loaded with no handlers, buttons
            // or workers.
            if (ConfigContainsError())
            {
                PluginContext.Operations.AddWarningMessage("При чтении конфига обнаружены ошибки", PluginName);
                return;
            }

            subscriptions.Push(new CafeSessionChangeHandler());
            subscriptions.Push(new OrderChangeHandler());
            subscriptions.Push(new TimeChangeHandler());

            // ConfigContainsError has already returned true for a null config or ClosedType, so
            // this chain is reached only with both set.
            if (pluginConfig.ClosedTypes.ClosedType.UseOrderStatus())
            {
                // Overload resolution picks whichever CloseIgnored overload matches each menu's
                // callback type. Both overloads end in the tuple version.
                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("OrderClose:Повторно закрыть заказы", CloseIgnored));
                subscriptions.Push(PluginContext.Operations.AddButtonToWindowsServiceMenu("OrderClose:Повторно закрыть заказы", CloseIgnored));
            }

            subscriptions.Push(PluginContext.Operations.GetExternalNotificationSubscription("Resto.Front.Api.KDSBalancePlugin.Data").Subscribe(BalancerNotification));

            // Workers start last, after all handlers and buttons are in place.
            Workers.Initialize(subscriptions);
        }

        /// <summary>
        /// Any failure, including malformed JSON, is logged here, so no exception leaves this
        /// callback.
        /// </summary>
        private static void BalancerNotification(string obj)
        {
            try
            {
                if (obj == null)
                {
                    PluginContext.Logger.Warn("Empty body: Resto.Front.Api.KDSBalancePlugin.Data");
                    return;
                }

                // A body of the literal JSON null deserializes to null, and the property access on
                // the next line then throws into the catch below.
                var balancerData = JsonConvert.DeserializeObject<KitchenOrderData>(obj);

                PluginContext.Logger.Info($"Write ExternalData {balancerData.KitchenOrderId}, State = {balancerData.State}");

                ExternalDataStorage.AddOrUpdate(balancerData);
            }
            catch (Exception ee)
            {
                PluginContext.Logger.Error("BalancerNotificationError: " + ee.Message, ee);
            }
        }

        /// <summary>
        /// Neither the view manager nor a printer is used.
        /// </summary>
        private static void CloseIgnored(IViewManager manager)
            => CloseIgnored((manager, null));

        private static void CloseIgnored((IViewManager ViewManager, IReceiptPrinter Printer) tuple)
        {
            PluginContext.Logger.Info("Click close orders button");
            try
            {
                // Save runs only if UnignoreData returned without throwing. An exception from
                // either call is logged and not shown to the user.
                IgnoreStorage.UnignoreData();
                IgnoreStorage.Save();
            }
            catch (Exception ee)
            {
                PluginContext.Logger.Error(ee.Message, ee);
            }
        }

        /// <summary>
        /// Gives false when IsEnabled is null or false. If reading the config throws, for example
        /// because it is null, this returns true, and ConfigContainsError then reports the missing
        /// config instead.
        /// </summary>
        private static bool ConfigIsEnabled()
        {
            try
            {
                var pluginConfig = PluginContext.PluginConfig;

                return pluginConfig.IsEnabled.HasValue && pluginConfig.IsEnabled.Value;
            }
            catch (Exception ex)
            {
                PluginContext.Logger.Warn("ConfigIsEnabled error: " + ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Returns true at the first problem found, after logging it, so later sources are not
        /// checked. It returns false only when every check passes. Any exception during checking,
        /// such as one from a null OrderSources list, also counts as an error.
        /// </summary>
        private static bool ConfigContainsError()
        {
            try
            {
                var pluginConfig = PluginContext.PluginConfig;

                if (pluginConfig == null)
                {
                    PluginContext.Logger.Warn("Не найден конфиг");
                    return true;
                }

                if (pluginConfig?.ClosedTypes?.ClosedType == null)
                {
                    PluginContext.Logger.Warn("Ошибка конфига (не заполнен)");
                    return true;
                }

                if (pluginConfig.ClosedTypes.ClosedType.UseOrderStatus())
                {
                    if (!(pluginConfig.Versions?.FirstOrDefault(v => v.VersionType == "V2") is V2 config))
                    {
                        PluginContext.Logger.Warn("Ошибка конфига (не найдена версия V2)");
                        return true;
                    }


                    // Names are compared after trimming, so "Hall" and " Hall " clash. Two sources
                    // with no name both group under null and clash too. The log shows the first
                    // untrimmed name of each group.
                    var dublicatesName = config.OrderSources
                        .GroupBy(x => x.Name?.Trim())
                        .Where(x => x.Count() > 1)
                        .Select(x => x.First().Name).ToArray();

                    if (dublicatesName.Any())
                    {
                        PluginContext.Logger.Warn("Ошибка конфига (одинаковые записи OrderSourceName: " + string.Join(", ", dublicatesName) + ")");
                        return true;
                    }

                    foreach (var source in config.OrderSources)
                    {

                        // The three closure blocks are checked the same way. A non-blank
                        // ClosureOrderState is required. With IsUseBalancerStatuses it must parse
                        // as an integer such as "3"; otherwise it must name a member of that
                        // block's enum. These blocks are read without a null check, so a missing
                        // one throws and is reported through the catch.
                        if (source.CloseCommonOrders.IsActive)
                        {
                            if (string.IsNullOrWhiteSpace(source.CloseCommonOrders.ClosureOrderState))
                            {
                                PluginContext.Logger.Warn("Source " + source.Name + " не установлен ClosureOrderState");
                                return true;
                            }

                            if (source.CloseCommonOrders.IsUseBalancerStatuses)
                            {
                                if (string.IsNullOrWhiteSpace(source.CloseCommonOrders.ClosureOrderState) || !int.TryParse(source.CloseCommonOrders.ClosureOrderState, out _))
                                {
                                    PluginContext.Logger.Warn("Source " + source.Name + " ClosureOrderState должен быть числом при IsUseBalancerStatuses = true");
                                    return true;
                                }
                            }
                            else
                            {
                                // ParseToEnum gives null for a name outside OrderStatus. Closed
                                // and Deleted are rejected as targets, and any other member falls
                                // through the switch as valid.
                                var x = source.CloseCommonOrders.ClosureOrderState.ParseToEnum<OrderStatus>();

                                switch (x)
                                {
                                    case OrderStatus.Closed:
                                    case OrderStatus.Deleted:
                                        PluginContext.Logger.Warn($"Source {source.Name} ClosureOrderState невозможно закрыть заказ со статусом {x}");
                                        EnumExtensions.PrintEnum<OrderStatus>();
                                        return true;
                                    case null:
                                        PluginContext.Logger.Warn("Source " + source.Name + " " + source.CloseCommonOrders.ClosureOrderState + " не существует в OrderStatus");
                                        EnumExtensions.PrintEnum<OrderStatus>();
                                        return true;
                                }
                            }
                        }

                        if (source.CloseDeliveryByCourierOrders.IsActive)
                        {
                            if (string.IsNullOrWhiteSpace(source.CloseDeliveryByCourierOrders.ClosureOrderState))
                            {
                                PluginContext.Logger.Warn("Source " + source.Name + " не установлен ClosureOrderState");
                                return true;
                            }

                            if (source.CloseDeliveryByCourierOrders.IsUseBalancerStatuses)
                            {
                                if (!int.TryParse(source.CloseDeliveryByCourierOrders.ClosureOrderState, out _))
                                {
                                    PluginContext.Logger.Warn("Source " + source.Name + " ClosureOrderState должен быть числом при IsUseBalancerStatuses = true");
                                    return true;
                                }
                            }
                            else
                            {
                                // For courier delivery, New, CookingStarted and CookingCompleted
                                // are rejected as targets, and other members pass.
                                var x = source.CloseDeliveryByCourierOrders.ClosureOrderState.ParseToEnum<DeliveryStatus>();

                                switch (x)
                                {
                                    case DeliveryStatus.New:
                                    case DeliveryStatus.CookingStarted:
                                    case DeliveryStatus.CookingCompleted:
                                        PluginContext.Logger.Warn("Source " + source.Name + " при ClosureOrderState=" + source.CloseDeliveryByCourierOrders.ClosureOrderState + " невозможно закрыть заказ");
                                        EnumExtensions.PrintEnum<DeliveryStatus>();
                                        return true;
                                    case null:
                                        PluginContext.Logger.Warn("Source " + source.Name + " ClosureOrderState=" + source.CloseDeliveryByCourierOrders.ClosureOrderState + " не существует в DeliveryStatus");
                                        EnumExtensions.PrintEnum<DeliveryStatus>();
                                        return true;
                                }
                            }
                        }

                        if (source.CloseDeliveryPickUpOrders.IsActive)
                        {
                            if (string.IsNullOrWhiteSpace(source.CloseDeliveryPickUpOrders.ClosureOrderState))
                            {
                                PluginContext.Logger.Warn("Source " + source.Name + " не установлен ClosureOrderState");
                                return true;
                            }

                            if (source.CloseDeliveryPickUpOrders.IsUseBalancerStatuses)
                            {
                                if (!int.TryParse(source.CloseDeliveryPickUpOrders.ClosureOrderState, out _))
                                {
                                    PluginContext.Logger.Warn("Source " + source.Name + " ClosureOrderState должен быть числом при IsUseBalancerStatuses = true");
                                    return true;
                                }
                            }
                            else
                            {
                                // Pickup rejects only names outside DeliveryPickUpEnum.
                                var x = source.CloseDeliveryPickUpOrders.ClosureOrderState.ParseToEnum<DeliveryPickUpEnum>();

                                switch (x)
                                {
                                    case null:
                                        PluginContext.Logger.Warn("Source " + source.Name + " ClosureOrderState=" + source.CloseDeliveryPickUpOrders.ClosureOrderState + " не существует в DeliveryPickUpEnum");
                                        EnumExtensions.PrintEnum<DeliveryPickUpEnum>();
                                        return true;
                                }
                            }
                        }
                        // CloseStorageLimitOrders may be absent, which skips its checks.
                        if (source.CloseStorageLimitOrders?.IsActive == true)
                        {
                            if (string.IsNullOrWhiteSpace(source.CloseStorageLimitOrders.OrderTypes))
                            {
                                PluginContext.Logger.Warn("Source " + source.Name + " не установлен OrderTypes для CloseStorageLimitOrders");
                                return true;
                            }
                            // A limit such as 0 or -5 is rejected, so an active block needs a
                            // positive limit.
                            if (source.CloseStorageLimitOrders.StorageLimit <= 0)
                            {
                                PluginContext.Logger.Warn("Source " + source.Name + " некорректное значение StorageLimit для CloseStorageLimitOrders");
                                return true;
                            }
                        }
                    }
                }
                else
                {
                    // Outside order-status mode only the presence of a V1 entry is checked, and
                    // its contents are not validated.
                    if (!(pluginConfig.Versions?.FirstOrDefault(v => v.VersionType == "V1") is V1))
                    {
                        PluginContext.Operations.AddWarningMessage("Ошибка конфига (не найдена версия V1)", PluginName);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Logger.Error("Error reading config: " + ex.Message, ex);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Nothing is released here, because every registration made in Run is held on the caller's
        /// stack.
        /// </summary>
        public static void Stop()
        {
            // do nothing
        }
    }
}
