/*
 * Extension checks and actions for delivery and ordinary orders. The checks test whether an order
 * is fully paid or whether all its items share one cooking status. The actions pay and close
 * orders through PluginContext.Operations with PluginContext.Credentials.
 */
using System;
using System.Linq;

using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;

namespace Plugin.AutoClosing.App.Extensions
{
    public static class DeliveryOrderExtensions
    {
        /// <summary>
        /// Проверка заказа на статус полностью оплачено
        /// </summary>
        /// <param name="deliveryOrder"></param>
        /// <returns></returns>
        public static bool IsPaid(this IOrder deliveryOrder)
        {
            // Both conditions matter: an order with ResultSum 0 and no payments gives 0 > 0 false,
            // so it never counts as paid. ResultSum 500 with 500 processed gives true.
            return deliveryOrder.ProcessedPaymentsSum > 0
                   && deliveryOrder.ProcessedPaymentsSum >= deliveryOrder.ResultSum;
        }

        /// <summary>
        /// Проверка заказа на статус готовится (все позиции в статусе CookingStarted)
        /// </summary>
        /// <param name="deliveryOrder"></param>
        /// <returns></returns>
        public static bool IsFullCookingStarted(this IDeliveryOrder deliveryOrder)
        {
            // With no items, Any is false, so an empty order counts as fully cooking, and the
            // completed check below also returns true for it.
            return !deliveryOrder.Items.Any(productitem => productitem.Status != OrderItemStatus.CookingStarted);
        }

        /// <summary>
        /// Проверка заказа на статус приготовлено (все позиции в статусе CookingCompleted)
        /// </summary>
        /// <param name="deliveryOrder"></param>
        /// <returns></returns>
        public static bool IsFullCookingCompleted(this IDeliveryOrder deliveryOrder)
        {
            return !deliveryOrder.Items.Any(productitem => productitem.Status != OrderItemStatus.CookingCompleted);
        }

        /// <summary>
        /// Оплачивает и закрывает заказ курьерской доставки
        /// </summary>
        /// <param name="deliveryOrder"></param>
        public static void CloseAsCourierDelivery(this IDeliveryOrder deliveryOrder)
        {
            try
            {
                // Payment uses a fresh copy of the order fetched by id. A
                // PaymentActionFailedException is only logged and the method goes on to close the
                // order, while other exceptions leave the method here.
                PluginContext.Operations.PayOrder(PluginContext.Operations.GetOrderById(deliveryOrder.Id), true, PluginContext.Credentials, null);
                PluginContext.Logger.InfoFormat("Order {0} paid successfully", deliveryOrder.Id);
            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Logger.WarnFormat("Order {0} may have been paid : {1}", deliveryOrder.Id, ex.Message);
            }

            // The order is re-read after paying so that the edit session works on the current
            // revision.
            deliveryOrder = PluginContext.Operations.GetDeliveryOrderById(deliveryOrder.Id);
            var editSession = PluginContext.Operations.CreateEditSession();

            // An order still on its way is first submitted as delivered with the current time. It
            // is then re-read into a new session, so the close time is set on the delivered
            // revision.
            if (deliveryOrder.DeliveryStatus == DeliveryStatus.OnWay)
            {
                editSession.SetDeliveryDelivered(deliveryOrder);
                editSession.ChangeDeliveryActualDeliverTime(DateTime.Now, deliveryOrder);
                PluginContext.Operations.SubmitChanges(editSession, PluginContext.Credentials);

                deliveryOrder = PluginContext.Operations.GetDeliveryOrderById(deliveryOrder.Id);
                editSession = PluginContext.Operations.CreateEditSession();
            }

            editSession.SetDeliveryCloseTime(DateTime.Now, deliveryOrder);
            PluginContext.Operations.SubmitChanges(editSession, PluginContext.Credentials);
        }

        /// <summary>
        /// Оплачивает заказ самовывоза
        /// </summary>
        /// <param name="deliveryOrder"></param>
        public static void CloseAsSelfDelivery(this IDeliveryOrder deliveryOrder)
        {
            // Unlike the courier path, the passed object is paid as it is, and any payment
            // exception reaches the caller.
            PluginContext.Operations.PayOrder(deliveryOrder, true, PluginContext.Credentials, null);
        }

        /// <summary>
        /// Оплачивает обычный заказ
        /// </summary>
        /// <param name="order"></param>
        public static void CloseCommonOrder(this IOrder order)
        {
            PluginContext.Operations.PayOrder(order, true, PluginContext.Credentials, null);
        }
    }
}
