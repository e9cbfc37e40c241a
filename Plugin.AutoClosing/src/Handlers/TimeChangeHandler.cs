/*
 * A periodic worker that marks paid, unclosed delivery orders for automatic closing at the hour
 * and minute set in the first V1 config entry. Elapsed reads the config and passes the current
 * time to TimeChange, which runs the courier rule and the pickup rule independently. Each rule
 * filters orders by service type, payment, and the stored auto-closing, ignore and closed flags.
 * Courier orders are then marked by delivery status and pickup orders by the cooking status of
 * their items. Marking only sets the AutoClosing flag in IgnoreStorage.
 */
using System;
using System.Linq;

using Plugin.AutoClosing.App.Extensions;
using Plugin.AutoClosing.App.Extensions.Order;
using Plugin.AutoClosing.App.Models.Config;
using Plugin.AutoClosing.App.Workers;

using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;

namespace Plugin.AutoClosing.App.Handlers
{
    /// <summary>
    /// Пометка заказов на автозакрытие по времени
    /// </summary>
    public class TimeChangeHandler : BaseWorker, IDisposable
    {
        /// <summary>
        /// Passes the worker's name and a ten-second span to BaseWorker.
        /// </summary>
        public TimeChangeHandler() : base(nameof(TimeChangeHandler), TimeSpan.FromSeconds(10), true, null)
        {
        }

        public override void Elapsed()
        {
            // Only the first entry whose VersionType is V1 is used; without one, the worker does
            // nothing on this call.
            var pluginV1 = PluginContext.PluginConfig.Versions.FirstOrDefault(x => x.VersionType == "V1") as V1;
            if (pluginV1 != null)
                this.TimeChange(pluginV1, DateTime.Now);
        }

        /// <summary>
        /// pluginConfig must not be null. Elapsed calls this only when a V1 entry exists.
        /// </summary>
        public void TimeChange(V1 pluginConfig, DateTime dateTime)
        {
            if (pluginConfig.DeliveryTimeCloseRule.IsActive)
            {
                var hours = pluginConfig.DeliveryTimeCloseRule.Time.Hours;
                var minutes = pluginConfig.DeliveryTimeCloseRule.Time.Minutes;

                // Only hour and minute are compared, so every call during the matching minute
                // passes: a rule time of 23:30 matches 23:30:00 through 23:30:59 but not 23:31.
                // Orders marked on an earlier call in that minute are dropped by the
                // CheckAutoClosing filter on later calls.
                if (dateTime.Hour == hours && dateTime.Minute == minutes)
                {
                    // Courier orders, like pickup orders below, are taken only if they are not yet
                    // marked.
                    PluginContext.Operations.GetDeliveryOrders(false)
                        .Where(item => item.OrderType.OrderServiceType == OrderServiceTypes.DeliveryByCourier)
                        .Where(item => item.Status != OrderStatus.Closed)
                        .Where(item => item.IsPaid())
                        .Where(item => !item.CheckAutoClosing())
                        .Where(item => item.IsActive())
                        .Where(item => !item.IsClosed())
                        .ToList()
                        .ForEach(item =>
                        {
                            // The list was built before this loop, so marking an order here does
                            // not change which orders the filters selected.
                            PluginContext.Logger.InfoFormat("Найден подходящий заказ {0} для закрытия по времени {1}.", item.Number, pluginConfig.DeliveryTimeCloseRule.Time);
                            CourierDeliveryOrderHandle(pluginConfig, item);
                        });
                }
            }

            if (pluginConfig.SelfDeliveryTimeCloseRule.IsActive)
            {
                var hours = pluginConfig.SelfDeliveryTimeCloseRule.Time.Hours;
                var minutes = pluginConfig.SelfDeliveryTimeCloseRule.Time.Minutes;

                if (dateTime.Hour == hours && dateTime.Minute == minutes)
                {
                    PluginContext.Operations.GetDeliveryOrders(false)
                        .Where(item => item.OrderType.OrderServiceType == OrderServiceTypes.DeliveryByClient)
                        .Where(item => item.Status != OrderStatus.Closed)
                        .Where(item => item.IsPaid())
                        .Where(item => !item.CheckAutoClosing())
                        .Where(item => item.IsActive())
                        .Where(item => !item.IsClosed())
                        .ToList()
                        .ForEach(item =>
                        {
                            PluginContext.Logger.InfoFormat("Найден подходящий заказ {0} для закрытия по времени {1}.", item.Number, pluginConfig.SelfDeliveryTimeCloseRule.Time);
                            SelfDeliveryOrderHandle(pluginConfig, item);
                        });
                }
            }
        }

        private void CourierDeliveryOrderHandle(V1 pluginConfig, IDeliveryOrder deliveryOrder)
        {
            if (deliveryOrder == null)
                throw new ArgumentNullException(nameof(deliveryOrder));

            // The status is the one in the snapshot returned by GetDeliveryOrders. An on-way order
            // that gets marked then falls through to the Delivered check, fails it and returns.
            if (deliveryOrder.DeliveryStatus == DeliveryStatus.OnWay)
            {
                if (!pluginConfig.DeliveryTimeCloseRule.IsClosingOnWayStatus)
                {
                    return;
                }
                PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие так как заказ в пути.", deliveryOrder.Number);
                deliveryOrder.MarkAsAutoClosing();
            }

            // Any status other than OnWay and Delivered leaves the order unmarked.
            if (deliveryOrder.DeliveryStatus != DeliveryStatus.Delivered)
                return;

            if (!pluginConfig.DeliveryTimeCloseRule.IsClosingDeliveredStatus)
            {
                return;
            }
            PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие так как заказ доставлен.", deliveryOrder.Number);
            deliveryOrder.MarkAsAutoClosing();
        }

        private void SelfDeliveryOrderHandle(V1 pluginConfig, IDeliveryOrder deliveryOrder)
        {
            if (deliveryOrder == null)
                throw new ArgumentNullException(nameof(deliveryOrder));

            // An order whose items are all CookingStarted, or that has no items, returns from this
            // branch whether or not it is marked, so it never reaches the cooked check. Orders
            // with mixed item statuses match neither branch.
            if (deliveryOrder.IsFullCookingStarted())
            {
                if (!pluginConfig.SelfDeliveryTimeCloseRule.IsClosingCookingStatus)
                {
                    return;
                }
                PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие так как заказ готовится.", deliveryOrder.Number);
                deliveryOrder.MarkAsAutoClosing();
                return;
            }

            if (deliveryOrder.IsFullCookingCompleted())
            {
                if (!pluginConfig.SelfDeliveryTimeCloseRule.IsClosingCookedStatus)
                {
                    return;
                }
                PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие так как заказ приготовлен.", deliveryOrder.Number);
                deliveryOrder.MarkAsAutoClosing();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Both the public Dispose and the finalizer end here, passing the disposing flag on to
            // BaseWorker.
            base.Dispose(disposing);
        }

        ~TimeChangeHandler()
        {
            Dispose(false);
        }
    }
}
