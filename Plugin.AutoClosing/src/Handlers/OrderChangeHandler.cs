/*
 * Marks paid, active, not-yet-closed orders for automatic closing once the configured closing
 * conditions are met. At construction it checks existing orders once. It then either subscribes to
 * order and kitchen-order change notifications, or, when order-status closing with V2 CloseOnClear
 * is configured, polls external kitchen data every 1.5 seconds and kitchen orders every two
 * minutes instead. Each path that marks an order goes through OrderHandle(IOrder), which picks
 * common, courier or self-delivery handling. Those handlers read the per-source config and either
 * compare an order status with a threshold or require every kitchen order to pass
 * ProcessKitchenOrder. The two poll callbacks share updateInProgress so that one skips its tick
 * while the other runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using Plugin.AutoClosing.App.Extensions;
using Plugin.AutoClosing.App.Extensions.Order;
using Plugin.AutoClosing.App.Models;
using Plugin.AutoClosing.App.Models.Config;
using Plugin.AutoClosing.App.Models.Enums;
using Plugin.AutoClosing.App.Storage;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;

namespace Plugin.AutoClosing.App.Handlers
{
    /// <summary>
    /// Owns the subscriptions created in the constructor, so disposing the handler stops all
    /// further checks.
    /// </summary>
    public class OrderChangeHandler : IDisposable
    {
        /// <summary>
        /// Holds either the two polling timers or the three notification subscriptions, depending
        /// on the mode chosen in the constructor, never both.
        /// </summary>
        private readonly IDisposable subscriptions;
        /// <summary>
        /// Holds 0 when idle and 1 while a poll callback runs. It is only read and written through
        /// Interlocked, because the timers fire on pool threads.
        /// </summary>
        private int updateInProgress;

        /// <summary>
        /// The startup pass runs before any subscription exists, so it cannot overlap with the poll
        /// callbacks or change handlers set up below.
        /// </summary>
        public OrderChangeHandler()
        {
            // Orders that exist at startup are handled once, with the checks of a change event, so
            // those that already qualify get marked without waiting for one.
            foreach (var order in PluginContext.Operations.GetOrders(true, false))
            {
                OrderHandle(new EntityChangedEventArgs<IOrder>(order, EntityEventType.UPDATE));
            }

            // Polling mode needs both order-status closing and a V2 entry with CloseOnClear set.
            // If no V2 entry exists, "as V2" gives null and the ?? false sends the constructor on
            // to notification mode.
            var config = PluginContext.PluginConfig;
            if (config.ClosedTypes.ClosedType.UseOrderStatus())
            {
                var pluginV2 = config.Versions.FirstOrDefault(x => x.VersionType == "V2") as V2;
                if(pluginV2?.CloseOnClear ?? false)
                {
                    var composite = new CompositeDisposable();
                    // Observable.Interval schedules its ticks on pool threads, so the two timers
                    // can fire at the same time. This is why both callbacks take the shared
                    // updateInProgress flag first.
                    composite.Add(Observable.Interval(TimeSpan.FromMilliseconds(1500)).Subscribe(CheckExternalStorage));
                    composite.Add(Observable.Interval(TimeSpan.FromMilliseconds(120000)).Subscribe(CheckKitchenOrder));
                    subscriptions = composite;
                    // Returning here means no change notifications are subscribed in polling mode.
                    // Orders are then picked up only by the two timers.
                    return;
                }
            }

            CompositeDisposable composite_subscriptions = new CompositeDisposable();
            // This subscription only logs, and only for active, not-closed orders. It does not
            // decide anything about closing.
            composite_subscriptions.Add(PluginContext.Notifications.OrderChanged
                .Where(item => item.Entity.IsActive())
                .Where(item => !item.Entity.IsClosed())
                .Select(item => item.Entity)
                .Subscribe(order =>
                {
                    PluginContext.Logger.InfoFormat(@"Заказ {0}:{1} был изменен.
  Сумма заказа {2}. Cумма покрытая проведенными платежами {3}
  Статус заказа: {4}
  Статус доставки: {5}
  Тип заказа: {6}
  Источник заказа: {7}",
                        order.Number,
                        order.Id,
                        order.ResultSum,
                        order.ProcessedPaymentsSum,
                        order.Status.ToString(),
                        (order as IDeliveryOrder)?.DeliveryStatus.ToString(),
                        order.OrderType?.OrderServiceType.ToString(),
                        order.OriginName);
                }));
            // Every order change is passed on unfiltered. OrderHandle(args) applies the paid,
            // active, not-closed and not-yet-marked checks itself.
            composite_subscriptions.Add(PluginContext.Notifications.OrderChanged.Subscribe(OrderHandle));
            // Kitchen order changes lead back to their base order, so a change in cooking state
            // can close an order whose own fields did not change.
            composite_subscriptions.Add(PluginContext.Notifications.KitchenOrderChanged.Subscribe(KitchenOrderChanged));
            subscriptions = composite_subscriptions;
        }

        /// <summary>
        /// Replays every kitchen order as an update event through KitchenOrderChanged, so base
        /// orders whose kitchen state moved without a notification still get checked.
        /// </summary>
        private void CheckKitchenOrder(long obj)
        {
            // This flag is shared with CheckExternalStorage and keeps the two polls from
            // overlapping. A skipped tick returns before the try, so it leaves the flag alone.
            if (Interlocked.CompareExchange(ref updateInProgress, 1, 0) != 0)
            {
                // The other poll is running, so this tick is dropped rather than queued. The next
                // interval tries again.
                return;
            }

            try
            {
                PluginContext.Logger.Info("Start CheckKitchenOrder");

                // ToList takes a snapshot before the loop, so the sequence is not enumerated while
                // handlers run.
                foreach (var kitchenOrder in PluginContext.Operations.GetKitchenOrders(false).ToList())
                {
                    KitchenOrderChanged(new EntityChangedEventArgs<IKitchenOrder>(kitchenOrder, EntityEventType.UPDATE));
                }
            }
            catch (Exception e)
            {
                // An exception that reaches here ends the pass early. The kitchen orders after the
                // failing one wait for the next tick.
                PluginContext.Logger.Error(e.Message, e);
            }
            finally
            {
                // Clearing the flag in finally lets later ticks of either timer run even after an
                // exception.
                Interlocked.Exchange(ref updateInProgress, 0);
                PluginContext.Logger.Info("Finish CheckKitchenOrder");
            }
        }

        /// <summary>
        /// Maps a kitchen processing status to a rank from 0 to 4, so ProcessKitchenOrder can
        /// compare it with the numeric ClosureOrderState. For example, ReceiptPrepared gives 3,
        /// which meets a threshold of "3" but not "4".
        /// </summary>
        public static int GetStatusForKitchenOrder(KitchenOrderProcessingStatus state)
        {
            switch (state)
            {
                case KitchenOrderProcessingStatus.NotReady:
                    return 0;
                case KitchenOrderProcessingStatus.Waiting:
                    return 1;
                case KitchenOrderProcessingStatus.KitchenDocumentPrepared:
                    return 2;
                case KitchenOrderProcessingStatus.ReceiptPrepared:
                    return 3;
                case KitchenOrderProcessingStatus.CookingCompleted:
                    return 4;
                default:
                    // Statuses not listed rank 0, the same as NotReady, so they never meet a
                    // threshold above 0.
                    return 0;
            }
        }

        /// <summary>
        /// Reads the stored external kitchen records, fills in missing base order IDs, and sends
        /// qualifying base orders to OrderHandle. Storage is saved when any record was processed.
        /// </summary>
        private void CheckExternalStorage(long obj)
        {
            if (Interlocked.CompareExchange(ref updateInProgress, 1, 0) != 0)
            {
                return;
            }

            try
            {
                // The filter keeps records whose base order is still unknown, so they can be
                // resolved below. It drops records marked Guid.Empty and records whose base order
                // is closed, inactive or already marked.
                var externalData = ExternalDataStorage.GetDataToRead()
                    .Where(x =>
                    {
                        if (!x.BaseOrderId.HasValue)
                        {
                            return true;
                        }

                        if (x.BaseOrderId.Value == Guid.Empty)
                        {
                            // Guid.Empty is the marker set further down for records whose base
                            // order could not be found. Skipping them stops repeated lookups on
                            // every tick.
                            return false;
                        }

                        if (x.BaseOrderId.Value.IsClosed())
                        {
                            return false;
                        }

                        if (!x.BaseOrderId.Value.IsActive())
                        {
                            return false;
                        }

                        return !x.BaseOrderId.Value.CheckAutoClosing();
                    }).ToList();

                externalData.ForEach(kitchenExternalData =>
                {
                    IKitchenOrder kitchenOrder = null;
                    // The kitchen order is looked up only when the base ID is missing. The result
                    // is kept in kitchenOrder so the later lookup can reuse it.
                    if (kitchenExternalData.BaseOrderId == null)
                    {
                        kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(kitchenExternalData.KitchenOrderId);
                        // This writes the resolved ID into the stored record. Save below persists
                        // it, so later polls skip this lookup.
                        kitchenExternalData.BaseOrderId = kitchenOrder?.BaseOrderId;
                    }

                    if (kitchenExternalData.BaseOrderId == null)
                    {
                        PluginContext.Logger.Warn($"Не найден базовый заказ кухонного заказа {kitchenExternalData.KitchenOrderId}");
                        // If no kitchen order or base order is found, the record gets Guid.Empty
                        // and is then excluded by the filter above on later polls.
                        kitchenExternalData.BaseOrderId = Guid.Empty;
                        return;
                    }

                    var baseOrder = PluginContext.Operations.TryGetOrderById(kitchenExternalData.BaseOrderId.Value);

                    if (baseOrder == null)
                    {
                        // An ID that no longer resolves to an order is skipped without changing
                        // the record, so it is tried again on the next poll.
                        return;
                    }

                    if (baseOrder.Status == OrderStatus.Closed)
                    {
                        return;
                    }

                    if (!baseOrder.IsPaid())
                    {
                        return;
                    }

                    if (!baseOrder.IsActive())
                    {
                        return;
                    }

                    if (baseOrder.IsClosed())
                    {
                        return;
                    }

                    // Records that already had a base ID reach this point without a kitchen order
                    // fetched, so it is loaded here.
                    kitchenOrder = kitchenOrder ?? PluginContext.Operations.TryGetKitchenOrderById(kitchenExternalData.KitchenOrderId);

                    if (kitchenOrder == null)
                    {
                        PluginContext.Logger.Warn($"Не найден кухонный заказ для заказа {baseOrder.Number}:{baseOrder.Id}");
                        // A missing kitchen order counts as a failed attempt on the base order
                        // rather than marking the record. The record stays eligible for the next
                        // poll.
                        baseOrder.IncreaseAttemptsCount();
                        return;
                    }

                    PluginContext.Logger.InfoFormat(@"Кухонный заказ {0}:{1}:{2} - {3}:{4} проверка изменения.
  Сумма заказа {5}. Cумма покрытая проведенными платежами {6}
  Статус заказа: {7}
  Статус доставки: {8}
  Тип заказа: {9}
  Источник заказа: {10}",
                        kitchenOrder.Id,
                        kitchenOrder.Number,
                        kitchenOrder.ExternalNumber,
                        baseOrder.Number,
                        baseOrder.Id,
                        baseOrder.ResultSum,
                        baseOrder.ProcessedPaymentsSum,
                        baseOrder.Status.ToString(),
                        (baseOrder as IDeliveryOrder)?.DeliveryStatus.ToString(),
                        baseOrder.OrderType?.OrderServiceType.ToString(),
                        baseOrder.OriginName);

                    // The order is handed on only if it is paid, not closed, active and not yet
                    // marked for auto-closing. The final decision is made by the type-specific
                    // handlers.
                    if (baseOrder.Status != OrderStatus.Closed && baseOrder.IsPaid() && !baseOrder.CheckAutoClosing() && baseOrder.IsActive() && !baseOrder.IsClosed())
                    {
                        OrderHandle(baseOrder);
                    }
                });

                // Saving only when at least one record passed the filter avoids writing storage on
                // idle ticks. It also persists any BaseOrderId values set above.
                if (externalData.Any())
                {
                    ExternalDataStorage.Save();
                }
            }
            catch (Exception e)
            {
                PluginContext.Logger.Error(e.Message, e);
            }
            finally
            {
                // The flag is released whether the pass succeeded or threw, matching
                // CheckKitchenOrder.
                Interlocked.Exchange(ref updateInProgress, 0);
            }
        }

        /// <summary>
        /// Entry point for order change events and the startup pass. Orders that are closed,
        /// unpaid, inactive or already marked stop here.
        /// </summary>
        private void OrderHandle(EntityChangedEventArgs<IOrder> args)
        {
            try
            {
                var order = args.Entity;
                if (order.Status != OrderStatus.Closed && order.IsPaid() && !order.CheckAutoClosing() && order.IsActive() && !order.IsClosed())
                {
                    OrderHandle(order);
                }
            }
            catch (Exception e)
            {
                // Logging here keeps a failure on one order from ending the notification
                // subscription.
                PluginContext.Logger.Error(e.ToString());
            }
        }

        /// <summary>
        /// Checks the base order's flags by ID first, so closed, inactive or already marked orders
        /// are skipped before the order is loaded.
        /// </summary>
        private void KitchenOrderChanged(EntityChangedEventArgs<IKitchenOrder> args)
        {
            try
            {
                var kitchenOrder = args.Entity;
                if (kitchenOrder.BaseOrderId.IsClosed())
                {
                    return;
                }

                if (!kitchenOrder.BaseOrderId.IsActive())
                {
                    return;
                }

                if (kitchenOrder.BaseOrderId.CheckAutoClosing())
                {
                    return;
                }

                // TryGetOrderById may return null. The log below uses ?. so a missing base order
                // still produces a log line before the null check.
                var baseOrder = PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId);

                PluginContext.Logger.InfoFormat(@"Кухонный заказ {0}:{1}:{2} - {3}:{4} был изменен.
  Сумма заказа {5}. Cумма покрытая проведенными платежами {6}
  Статус заказа: {7}
  Статус доставки: {8}
  Тип заказа: {9}
  Источник заказа: {10}",
                    kitchenOrder.Id,
                    kitchenOrder.Number,
                    kitchenOrder.ExternalNumber,
                    baseOrder?.Number,
                    baseOrder?.Id,
                    baseOrder?.ResultSum,
                    baseOrder?.ProcessedPaymentsSum,
                    baseOrder?.Status.ToString(),
                    (baseOrder as IDeliveryOrder)?.DeliveryStatus.ToString(),
                    baseOrder?.OrderType?.OrderServiceType.ToString(),
                    baseOrder?.OriginName);

                // Applies the same paid, active, not-closed and not-marked checks as
                // OrderHandle(args) before handling the base order.
                if (baseOrder != null && baseOrder.Status != OrderStatus.Closed && baseOrder.IsPaid() && !baseOrder.CheckAutoClosing() && baseOrder.IsActive() && !baseOrder.IsClosed())
                {
                    OrderHandle(baseOrder);
                }
            }
            catch (Exception e)
            {
                PluginContext.Logger.Error(e.ToString());
            }
        }

        /// <summary>
        /// Dispatches by order kind. The optional kitchenOrders list lets a caller supply the
        /// kitchen orders; when it is null, the handlers query them.
        /// </summary>
        private void OrderHandle(IOrder order, List<IKitchenOrder> kitchenOrders = null)
        {
            try
            {
                if (order == null)
                {
                    // The exception is caught just below and logged, so a null order only produces
                    // a log entry.
                    throw new ArgumentNullException(nameof(order));
                }

                // Delivery orders take their own path and do not get the kitchen orders passed in.
                // Their handlers, like the common one, query the kitchen orders themselves.
                if (order is IDeliveryOrder deliveryOrder)
                {
                    DeliveryOrderHandle(deliveryOrder);
                }
                else
                {
                    CommonOrderHandle(order, kitchenOrders);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Logger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Handles non-delivery orders. Nothing happens unless order-status closing is configured;
        /// the V1 settings are not consulted for this kind of order.
        /// </summary>
        private void CommonOrderHandle(IOrder order, List<IKitchenOrder> kitchenOrders = null)
        {
            try
            {
                PluginContext.Logger.InfoFormat("Найден подходящий заказ {0} при изменении.", order.Number);

                var config = PluginContext.PluginConfig;

                if (config.ClosedTypes.ClosedType.UseOrderStatus())
                {
                    var pluginV2 = config.Versions.FirstOrDefault(x => x.VersionType == "V2") as V2;
                    var sourceName = order.OriginName?.Trim();
                    // A blank origin matches the first source with a blank name. Otherwise names
                    // are compared after trimming, so an origin of " Site " matches a source named
                    // "Site". With no match, the order is left as it is.
                    var source = string.IsNullOrWhiteSpace(sourceName) ? pluginV2.OrderSources.FirstOrDefault(x => string.IsNullOrWhiteSpace(x.Name)) : pluginV2.OrderSources.FirstOrDefault(x => x.Name?.Trim() == sourceName);
                    if (source == null)
                    {
                        return;
                    }

                    if (!source.CloseCommonOrders.IsActive)
                    {
                        return;
                    }

                    if (source.CloseCommonOrders.IsUseBalancerStatuses)
                    {
                        // Kitchen orders are matched by BaseOrderId. Passing false to
                        // GetKitchenOrders is the same call used by the kitchen poll.
                        kitchenOrders = kitchenOrders ?? PluginContext.Operations.GetKitchenOrders(false).Where(x => x.BaseOrderId == order.Id).ToList();

                        PluginContext.Logger.Info($"Заказ {order.Number}:{order.Id} - количество кухонных заказов {kitchenOrders.Count}, ClosureOrderState: {source.CloseCommonOrders.ClosureOrderState}");
                        // At least one kitchen order must exist, and every one must pass. All
                        // stops at the first kitchen order that fails, so the ones after it are
                        // not checked or logged.
                        if (kitchenOrders.Any() && kitchenOrders.All(kitchenOrder => ProcessKitchenOrder(kitchenOrder, order, source.CloseCommonOrders.ClosureOrderState, pluginV2.CloseOnClear)))
                        {
                            PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие", order.Number);
                            order.MarkAsAutoClosing();
                            return;
                        }
                    }
                    else
                    {
                        // ClosureOrderState is parsed as an OrderStatus name. If it does not
                        // parse, state is null and the order is not marked.
                        var state = source.CloseCommonOrders.ClosureOrderState.ParseToEnum<OrderStatus>();
                        // Enum comparison uses the underlying values, so any status declared at or
                        // after the configured one counts as reached.
                        if (state != null && order.Status >= state)
                        {
                            PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие", order.Number);
                            order.MarkAsAutoClosing();
                            return;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Logger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Sends pickup orders to SelfDeliveryOrderHandle and courier orders to
        /// CourierDeliveryOrderHandle. Any other service type is left unmarked.
        /// </summary>
        private void DeliveryOrderHandle(IDeliveryOrder deliveryOrder)
        {
            try
            {
                if (deliveryOrder == null)
                {
                    throw new ArgumentNullException(nameof(deliveryOrder));
                }

                PluginContext.Logger.InfoFormat("Найден подходящий заказ {0} при изменении.", deliveryOrder.Number);

                var config = PluginContext.PluginConfig;
                if (deliveryOrder.OrderType.OrderServiceType == OrderServiceTypes.DeliveryByClient)
                {
                    SelfDeliveryOrderHandle(config, deliveryOrder);
                }
                else if (deliveryOrder.OrderType.OrderServiceType == OrderServiceTypes.DeliveryByCourier)
                {
                    CourierDeliveryOrderHandle(config, deliveryOrder);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Logger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Checks a courier order in one of two modes. Order-status mode uses the per-source V2
        /// rule. Otherwise the V1 delivery rule is used.
        /// </summary>
        private void CourierDeliveryOrderHandle(IPluginConfig pluginConfig, IDeliveryOrder deliveryOrder, List<IKitchenOrder> kitchenOrders = null)
        {
            if (deliveryOrder == null)
            {
                throw new ArgumentNullException(nameof(deliveryOrder));
            }

            if (pluginConfig.ClosedTypes.ClosedType.UseOrderStatus())
            {
                var pluginV2 = pluginConfig.Versions.FirstOrDefault(x => x.VersionType == "V2") as V2;
                var sourceName = deliveryOrder.OriginName?.Trim();
                var source = string.IsNullOrWhiteSpace(sourceName) ? pluginV2.OrderSources.FirstOrDefault(x => string.IsNullOrWhiteSpace(x.Name)) : pluginV2.OrderSources.FirstOrDefault(x => x.Name?.Trim() == sourceName);
                if(source == null)
                {
                    PluginContext.Logger.Info($"Заказ {deliveryOrder.Id} источник не задан в конфиге");
                    return;
                }

                if (!source.CloseDeliveryByCourierOrders.IsActive)
                {
                    PluginContext.Logger.Info($"Заказ {deliveryOrder.Id} CloseDeliveryByCourierOrders не активно");
                    return;
                }

                if (source.CloseDeliveryByCourierOrders.IsUseBalancerStatuses)
                {
                    // The caller may pass kitchenOrders, but DeliveryOrderHandle does not, so in
                    // practice they are queried here by BaseOrderId.
                    kitchenOrders = kitchenOrders ?? PluginContext.Operations.GetKitchenOrders(false).Where(x => x.BaseOrderId == deliveryOrder.Id).ToList();

                    PluginContext.Logger.Info($"Заказ {deliveryOrder.Number}:{deliveryOrder.Id} - количество кухонных заказов {kitchenOrders.Count}, ClosureOrderState: {source.CloseDeliveryByCourierOrders.ClosureOrderState}");
                    // As for common orders, every kitchen order of this order must pass
                    // ProcessKitchenOrder, and an order with no kitchen orders is never marked.
                    if (kitchenOrders.Any() && kitchenOrders.All(kitchenOrder => ProcessKitchenOrder(kitchenOrder, deliveryOrder, source.CloseDeliveryByCourierOrders.ClosureOrderState, pluginV2.CloseOnClear)))
                    {
                        PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие", deliveryOrder.Number);
                        deliveryOrder.MarkAsAutoClosing();
                    }
                }
                else
                {
                    // The threshold is a DeliveryStatus name. Delivery statuses at or above it by
                    // enum value mark the order.
                    var closureState = source.CloseDeliveryByCourierOrders.ClosureOrderState.ParseToEnum<DeliveryStatus>();
                    if (closureState != null && deliveryOrder.DeliveryStatus >= closureState)
                    {
                        PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие", deliveryOrder.Number);
                        deliveryOrder.MarkAsAutoClosing();
                    }
                    else
                    {
                        // Logs the current and configured status, which helps when an order is
                        // unexpectedly left open.
                        PluginContext.Logger.Info($"Заказ {deliveryOrder.Id} статус меньше {source.CloseDeliveryByCourierOrders.ClosureOrderState} ({deliveryOrder.DeliveryStatus}<{closureState})");
                    }
                }
            }
            else
            {
                // V1 mode looks only at the delivery rule switches, not at order sources.
                var pluginV1 = pluginConfig.Versions.FirstOrDefault(x => x.VersionType == "V1") as V1;
                if (!pluginV1.DeliveryStatusCloseRule.IsActive)
                {
                    return;
                }

                // In V1 mode only OnWay and Delivered can close a courier order. Every other
                // delivery status leaves the order as it is.
                if (deliveryOrder.DeliveryStatus == DeliveryStatus.OnWay)
                {
                    if (!pluginV1.DeliveryStatusCloseRule.IsClosingOnWayStatus)
                    {
                        return;
                    }

                    PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие так как заказ в пути.", deliveryOrder.Number);
                    deliveryOrder.MarkAsAutoClosing();
                }
                else if (deliveryOrder.DeliveryStatus == DeliveryStatus.Delivered)
                {
                    if (!pluginV1.DeliveryStatusCloseRule.IsClosingDeliveredStatus)
                    {
                        return;
                    }

                    PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие так как заказ доставлен.", deliveryOrder.Number);
                    deliveryOrder.MarkAsAutoClosing();
                }
            }
        }

        /// <summary>
        /// Checks a pickup order, the DeliveryByClient service type. It uses per-source V2 rules in
        /// order-status mode and the V1 self-delivery rule otherwise.
        /// </summary>
        private void SelfDeliveryOrderHandle(IPluginConfig pluginConfig, IDeliveryOrder deliveryOrder)
        {
            if (deliveryOrder == null)
            {
                throw new ArgumentNullException(nameof(deliveryOrder));
            }

            if (pluginConfig.ClosedTypes.ClosedType.UseOrderStatus())
            {
                var pluginV2 = pluginConfig.Versions.FirstOrDefault(x => x.VersionType == "V2") as V2;
                var sourceName = deliveryOrder.OriginName?.Trim();
                var source = string.IsNullOrWhiteSpace(sourceName) ? pluginV2.OrderSources.FirstOrDefault(x => string.IsNullOrWhiteSpace(x.Name)) : pluginV2.OrderSources.FirstOrDefault(x => x.Name?.Trim() == sourceName);
                if (source == null)
                {
                    PluginContext.Logger.Info($"Заказ {deliveryOrder.Id} источник не задан в конфиге");
                    return;
                }

                if (!source.CloseDeliveryPickUpOrders.IsActive)
                {
                    PluginContext.Logger.Info($"Заказ {deliveryOrder.Id} CloseDeliveryPickUpOrders не активно");
                    return;
                }

                if (source.CloseDeliveryPickUpOrders.IsUseBalancerStatuses)
                {
                    // Unlike the courier handler, this one takes no kitchen order list and always
                    // queries the kitchen orders itself.
                    var kitchenOrders = PluginContext.Operations.GetKitchenOrders(false).Where(x => x.BaseOrderId == deliveryOrder.Id).ToList();

                    PluginContext.Logger.Info($"Заказ {deliveryOrder.Number}:{deliveryOrder.Id} - количество кухонных заказов {kitchenOrders.Count}, ClosureOrderState: {source.CloseDeliveryPickUpOrders.ClosureOrderState}");
                    if (kitchenOrders.Any() && kitchenOrders.All(kitchenOrder => ProcessKitchenOrder(kitchenOrder, deliveryOrder, source.CloseDeliveryPickUpOrders.ClosureOrderState, pluginV2.CloseOnClear)))
                    {
                        PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие", deliveryOrder.Number);
                        deliveryOrder.MarkAsAutoClosing();
                    }
                }
                else
                {
                    // Pickup closing uses the plugin's own DeliveryPickUpEnum stages rather than
                    // DeliveryStatus. A name that does not parse is logged and the order is left
                    // open.
                    var closeState = source.CloseDeliveryPickUpOrders.ClosureOrderState.ParseToEnum<DeliveryPickUpEnum>();
                    if (closeState == null)
                    {
                        PluginContext.Logger.Info($"Заказ {deliveryOrder.Id} статус из конфига не найден {source.CloseDeliveryPickUpOrders.ClosureOrderState}");
                        return;
                    }

                    var isClose = false;
                    // New applies only while the delivery status is exactly WaitingForSending, not at any
                    // later stage.
                    if (closeState == DeliveryPickUpEnum.New && deliveryOrder.DeliveryStatus == DeliveryStatus.WaitingForSending)
                    {
                        isClose = true;
                    }
                    else if (closeState == DeliveryPickUpEnum.CookingStarted && deliveryOrder.IsFullCookingStarted())
                    {
                        isClose = true;
                    }
                    else if (closeState == DeliveryPickUpEnum.CookingCompleted && deliveryOrder.IsFullCookingCompleted())
                    {
                        isClose = true;
                    }

                    if (isClose)
                    {
                        PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие", deliveryOrder.Number);
                        deliveryOrder.MarkAsAutoClosing();
                    }
                }
            }
            else
            {
                // V1 mode uses the self-delivery rule switches for cooking and cooked states.
                var pluginV1 = pluginConfig.Versions.FirstOrDefault(x => x.VersionType == "V1") as V1;
                if (!pluginV1.SelfDeliveryStatusCloseRule.IsActive)
                {
                    return;
                }

                // Cooking started is tested first. When it holds, the cooked switch is never
                // consulted, even if IsFullCookingCompleted is also true.
                if (deliveryOrder.IsFullCookingStarted())
                {
                    if (!pluginV1.SelfDeliveryStatusCloseRule.IsClosingCookingStatus)
                    {
                        return;
                    }

                    PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие так как заказ в готовке.", deliveryOrder.Number);
                    deliveryOrder.MarkAsAutoClosing();
                }
                else if (deliveryOrder.IsFullCookingCompleted())
                {
                    if (!pluginV1.SelfDeliveryStatusCloseRule.IsClosingCookedStatus)
                    {
                        return;
                    }

                    PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие так как заказ приготовлен.", deliveryOrder.Number);
                    deliveryOrder.MarkAsAutoClosing();
                }
            }
        }

        /// <summary>
        /// Decides whether one kitchen order has reached the numeric ClosureOrderState. The live
        /// processing rank is checked first, then the stored external record.
        /// </summary>
        private bool ProcessKitchenOrder(IKitchenOrder kitchenOrder, IOrder order, string closureOrderState, bool closeOnClear)
        {
            if(kitchenOrder != null) 
            {
                var kitchenOrderExternal = ExternalDataStorage.GetData(kitchenOrder.Id);
                PluginContext.Logger.Info($"Заказ {kitchenOrder.Number}:{kitchenOrder.Id} {order.Number}:{order.Id}, State = {kitchenOrderExternal?.State} ({GetStatusForKitchenOrder(kitchenOrder.ProcessingStatus)}) / Clear = {kitchenOrderExternal?.Clear} / Deleted = {kitchenOrderExternal?.Deleted}");
                // Non-numeric thresholds such as a status name make every kitchen order fail, so
                // balancer mode then never marks the order.
                if (!int.TryParse(closureOrderState, out var state))
                {
                    return false;
                }

                // For example, with threshold "2", a kitchen order in KitchenDocumentPrepared
                // (rank 2) passes at once, whatever its stored record says.
                if (GetStatusForKitchenOrder(kitchenOrder.ProcessingStatus) >= state)
                {
                    return true;
                }

                if (kitchenOrderExternal == null)
                {
                    return false;
                }

                // A deleted record fails before Clear or State are looked at. For example, State 4
                // against threshold "3" still returns false when Deleted is set.
                if (kitchenOrderExternal.Deleted)
                {
                    return false;
                }

                // A cleared kitchen order counts as done only when CloseOnClear is enabled in the
                // V2 settings.
                if (closeOnClear && kitchenOrderExternal.Clear)
                {
                    return true;
                }

                // The stored State uses the same 0 to 4 scale as GetStatusForKitchenOrder, so
                // balancer progress can meet the threshold while the live status lags behind.
                if (kitchenOrderExternal.State >= state)
                {
                    return true;
                }
            }
            else
            {
                // A null kitchen order is logged and counted as not reached.
                PluginContext.Logger.Info($"Заказ {order.Number} - кухонный заказ не найден");
            }

            return false;
        }

        /// <summary>
        /// Releases the subscriptions and skips finalization, since there is nothing left to clean
        /// up.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// When called from the finalizer (disposing false), nothing is done, so the subscription
        /// objects are not touched on the finalizer thread.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing && subscriptions != null)
            {
                subscriptions.Dispose();
            }
        }

        /// <summary>
        /// The finalizer only calls Dispose(false), which releases nothing.
        /// </summary>
        ~OrderChangeHandler()
        {
            Dispose(false);
        }
    }
}
