/*
 * Closes paid, active orders that pass the auto-closing check, once a minute. Elapsed selects the
 * non-deleted candidates, hands each to CloseOrder and sorts the outcome. A success marks the
 * order closed, and each caught exception raises the order's attempt count. CloseOrder first
 * requires an open cafe session, then picks a self-delivery, courier-delivery or common close by
 * order kind. Two instance flags, cafeSessionOpenError and commonError, limit UI popups to one per
 * streak of failures, and both popups also depend on the order-status close type and the V2
 * SendErrorNotification setting.
 */
using Newtonsoft.Json;
using Plugin.AutoClosing.App.Extensions;
using Plugin.AutoClosing.App.Extensions.Order;
using Plugin.AutoClosing.App.Models;
using Plugin.AutoClosing.App.Models.Config;
using Plugin.Extension;
using Resto.Front.Api.Data.Brd;
using System;
using System.Linq;

namespace Plugin.AutoClosing.App.Workers
{
    public class DeliveryCloseWorker : BaseWorker
    {
        /// <summary>
        /// Runs on a one-minute interval; isRun defaults to true, unlike StorageLimitCloseWorker,
        /// which passes false and calls Start only when it has constraints.
        /// </summary>
        public DeliveryCloseWorker(bool isRun = true)
            : base(nameof(DeliveryCloseWorker), TimeSpan.FromMinutes(1), isRun)
        {}

        /// <summary>
        /// Set after the first call that finds no open cafe session, so the session popup is not
        /// repeated; cleared by CloseOrder as soon as a session is found open.
        /// </summary>
        private bool cafeSessionOpenError;
        /// <summary>
        /// Set by any unexpected exception in Elapsed and cleared only by a successful close, so a
        /// run of generic failures sends at most one popup. Example: three orders failing with the
        /// same error in one tick give one popup and three error logs.
        /// </summary>
        private bool commonError;

        public override void Elapsed()
        {
            var deliveryOrders = PluginContext.Operations
                                              .GetOrders()
                                              .Where(item => item.Status != Resto.Front.Api.Data.Orders.OrderStatus.Deleted)
                                              .Where(item => item.IsPaid())
                                              .Where(item => item.CheckAutoClosing())
                                              .Where(item => item.IsActive())
                                              .Where(item => !item.IsClosed());

            // ToList evaluates the whole filter chain once, before the first order is closed, and
            // each order is handled in its own try so one failure does not stop the rest.
            deliveryOrders.ToList().ForEach(order =>
            {
                try
                {
                    PluginContext.Logger.InfoFormat("Order {0}:{1} try to close. Status: {2}",
                                        order.Number, order.Id, order.Status);

                    // A false result is not an exception: it covers a closed cafe session, an
                    // order already in Closed status, or a courier order not yet sent, and only
                    // the first of these raises the attempt count.
                    if (CloseOrder(order))
                    {
                        // A successful close ends the current streak of generic failures, so the
                        // next unexpected exception may send a popup again.
                        commonError = false;
                        order.SetClosed();
                        PluginContext.Logger.InfoFormat("Order {0}:{1} closed successfully.",
                                        order.Number, order.Id);
                    }
                    else
                    {
                        PluginContext.Logger.WarnFormat("Order {0}:{1} not closed.",
                                       order.Number, order.Id);
                    }
                }
                catch (Resto.Front.Api.Exceptions.EntityNotFoundException e)
                {
                    // Every catch branch below raises the order's attempt count, whatever else it
                    // does.
                    order.IncreaseAttemptsCount();
                    Logger.Error(e.Message, e);
                }
                catch (Resto.Front.Api.Exceptions.EntityAlreadyInUseException)
                {
                    order.IncreaseAttemptsCount();
                    // A locked order gets a warning message in the front UI and an info log, but
                    // no popup through the other plugin.
                    PluginContext.Operations.AddWarningMessage($"Заказ {order.Number} заблокирован", "Плагин автозакрытия");

                    PluginContext.Logger.InfoFormat("Failed to close order {0}:{1} because it was being edited at the time of closing.",
                                        order.Number, order.Id);
                }
                catch (Resto.Front.Api.Exceptions.PaymentActionFailedException e)
                {
                    order.IncreaseAttemptsCount();
                    // The exception text is matched case-insensitively for "already", in Russian
                    // or English, and that case is logged as a warning instead of an error.
                    if (e.Message.ToLower().Contains("уже") || e.Message.ToLower().Contains("already"))
                    {
                        PluginContext.Logger.WarnFormat("Order {0}:{1} already closed.",
                                        order.Number, order.Id);
                    }
                    else
                    {
                        PluginContext.Logger.Error(
                            $"Failed to close order {order.Number}:{order.Id}. Error: {e.Message}.",
                            e);
                    }
                }
                catch (Resto.Front.Api.Exceptions.EntityUsingException e)
                {
                    order.IncreaseAttemptsCount();
                    PluginContext.Logger.Error(
                        $"Failed to close order {order.Number}:{order.Id}. Error: {e.Message}.");
                }
                catch (Exception e)
                {
                    // The popup goes out only for the first generic failure since the last
                    // successful close, and only when the order-status close type is used and V2
                    // SendErrorNotification is unset or true.
                    if (!commonError)
                    {
                        var pluginConfig = PluginContext.PluginConfig;
                        if (pluginConfig.ClosedTypes.ClosedType.UseOrderStatus())
                        {
                            try
                            {
                                var v2 = pluginConfig.Versions.FirstOrDefault(x => x.VersionType == "V2") as V2;
                                if (!v2.SendErrorNotification.HasValue || v2.SendErrorNotification.Value)
                                {
                                    // The request is serialized to indented JSON and passed as a
                                    // string to another plugin's ShowPopupAsync through
                                    // CallExternalOperation; the string response is only logged.
                                    var request = new NotificationRequest()
                                    {
                                        Header = "Проблема",
                                        Content = "Проблема с автоматическим закрытием заказов. Обратитесь в службу технической поддержки."
                                    }.ToJson(Formatting.Indented);

                                    PluginContext.Logger.Info("Send Request: " + request);

                                    var result = PluginContext.Operations.CallExternalOperation<string, string>(21053302,
                                        "InterPluginInteractionService", "ShowPopupAsync", request);

                                    PluginContext.Logger.Info("Response from UINotificationPlugin: " + result);
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failed popup is logged and swallowed so it does not replace
                                // the close error logged below.
                                PluginContext.Logger.Error($"Unable to send notification: {ex}");
                            }
                        }
                    }

                    // Set even when no popup was sent or sending failed, so the popup is not
                    // retried until a successful close clears the flag.
                    commonError = true;
                    order.IncreaseAttemptsCount();
                    PluginContext.Logger.Error(
                            $"Failed to close order {order.Number}:{order.Id}. Error: {e.Message}.", e);
                }
            });
        }

        /// <summary>
        /// Returns true after a close call, or for a delivery order of another service type, and
        /// false without closing when no cafe session is open, the order is already closed, or a
        /// courier order is not yet sent. Exceptions from the close calls reach the catch blocks in
        /// Elapsed.
        /// </summary>
        private bool CloseOrder(Resto.Front.Api.Data.Orders.IOrder order)
        {
            if (!Consts.CafeSessionOpen.HasValue)
            {
                var cashier = PluginContext.Operations.GetCurrentUser() ?? PluginContext.Operations.GetUsers().FirstOrDefault(u  => u.IsSessionOpen);
                if (cashier != null)
                {
                    PluginContext.Logger.Info($"Смена {cashier.Name} {(cashier.IsSessionOpen ? "открыта" : "закрыта")}");
                    Consts.CafeSessionOpen = cashier.IsSessionOpen;
                }
            }

            // The shared Consts.CafeSessionOpen is taken from whether any cafe session is still
            // open, on every call.
            Consts.CafeSessionOpen = !PluginContext.Operations.IsAllCafeSessionsClosed();
            PluginContext.Logger.Info($"Call IsAllCafeSessionsClosed: {PluginContext.Operations.IsAllCafeSessionsClosed()}");

            // With no open session the attempt count is raised here; the caller adds none for a
            // false result.
            if (!Consts.CafeSessionOpen.HasValue ||
                !Consts.CafeSessionOpen.Value)
            {
                PluginContext.Logger.Warn($"Невозможно закрыть заказ. Смена закрыта {Consts.CafeSessionOpen}");
                order.IncreaseAttemptsCount();

                try
                {
                    // Sends the popup once per streak: if the session stays closed for three ticks
                    // with two candidate orders each, six calls reach here but only the first
                    // sends a popup.
                    if (!cafeSessionOpenError)
                    {
                        var pluginConfig = PluginContext.PluginConfig;
                        if (pluginConfig.ClosedTypes.ClosedType.UseOrderStatus())
                        {
                            var v2 = pluginConfig.Versions.FirstOrDefault(x => x.VersionType == "V2") as V2;
                            if (!v2.SendErrorNotification.HasValue || v2.SendErrorNotification.Value)
                            {
                                var request = new NotificationRequest()
                                {
                                    Header = "Проблема",
                                    Content = "Проблема с автоматическим закрытием заказов. Не открыта кассовая смена на главной кассе. Обратитесь в службу технической поддержки.",
                                    Buttons = new System.Collections.Generic.List<Models.Button>() {
                                        new Models.Button()
                                        {
                                            Content = "Закрыть",
                                            Id = Guid.NewGuid()
                                        }
                                    }
                                }.ToJson(Formatting.Indented);

                                PluginContext.Logger.Info("Send Request: " + request);

                                var result = PluginContext.Operations.CallExternalOperation<string, string>(21053302,
                                    "InterPluginInteractionService", "ShowPopupAsync", request);

                                PluginContext.Logger.Info("Response from UINotificationPlugin: " + result);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Logger.Error($"Unable to send notification: {ex}");
                }

                // Set even if the popup was disabled or failed, so later calls in the same streak
                // skip it.
                cafeSessionOpenError = true;

                return false;
            }
            else
            {
                // Clearing it lets a fresh popup be sent the next time the session is found
                // closed.
                cafeSessionOpenError = false;
            }

            var deliveryOrder = order as Resto.Front.Api.Data.Orders.IDeliveryOrder;
            if (deliveryOrder != null)
            {
                // A delivery order already in Closed status and Delivered or FinallyDelivered is
                // only marked closed and reported as false, so Elapsed logs a warning rather than
                // success; a closed order with any other delivery status still goes on to the
                // close calls below.
                if (deliveryOrder.Status == Resto.Front.Api.Data.Orders.OrderStatus.Closed)
                { 
                    if (deliveryOrder.DeliveryStatus == DeliveryStatus.Delivered ||
                        deliveryOrder.DeliveryStatus == DeliveryStatus.FinallyDelivered)
                    {
                        PluginContext.Logger.InfoFormat("Заказ {0}:{1} уже закрыт", order.Number, order.Id);
                        order.SetClosed();
                        return false;
                    }
                }

                // The service type chooses the close path; self-delivery orders are closed without
                // any delivery status check.
                if (deliveryOrder.OrderType.OrderServiceType == Resto.Front.Api.Data.Organization.OrderServiceTypes.DeliveryByClient)
                { 
                    CloseSelfDeliveryOrder(deliveryOrder);
                }
                else if (deliveryOrder.OrderType.OrderServiceType == Resto.Front.Api.Data.Organization.OrderServiceTypes.DeliveryByCourier)
                {
                    // Relies on the DeliveryStatus enum order: any status before WaitingForSending
                    // leaves the order for a later tick, with a log asking for a courier and no
                    // rise in its attempt count.
                    if (deliveryOrder.DeliveryStatus < DeliveryStatus.WaitingForSending)
                    {
                        PluginContext.Logger.InfoFormat("Заказ {0}:{1} - для закрытия заказа необходимо отправить курьера",  order.Number, order.Id);
                        return false;
                    }
                       
                    CloseCourierDeliveryOrder(deliveryOrder);
                }
            }
            else
            {
                // Non-delivery orders in Closed status are marked closed and return false like
                // delivery orders above, but with no delivery status check.
                if (order.Status == Resto.Front.Api.Data.Orders.OrderStatus.Closed)
                {
                    PluginContext.Logger.InfoFormat("Заказ {0}:{1} уже закрыт", order.Number, order.Id);
                    order.SetClosed();
                    return false;
                }
                CloseCommonOrder(order);
            }
            // Also reached when a delivery order's service type is neither DeliveryByClient nor
            // DeliveryByCourier, so no close call is made but the caller still treats it as closed.
            return true;

        }

        /// <summary>
        /// These three wrappers forward to DeliveryOrderExtensions and let any exception propagate
        /// up to Elapsed.
        /// </summary>
        private void CloseCourierDeliveryOrder(Resto.Front.Api.Data.Orders.IDeliveryOrder deliveryOrder)
        {
            DeliveryOrderExtensions.CloseAsCourierDelivery(deliveryOrder);
        }

        private void CloseSelfDeliveryOrder(Resto.Front.Api.Data.Orders.IDeliveryOrder deliveryOrder)
        {
            DeliveryOrderExtensions.CloseAsSelfDelivery(deliveryOrder);
        }
        private void CloseCommonOrder(Resto.Front.Api.Data.Orders.IOrder order)
        {
            DeliveryOrderExtensions.CloseCommonOrder(order);
        }
    }
}
