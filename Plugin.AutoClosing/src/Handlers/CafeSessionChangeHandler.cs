/*
 * Reacts to the cafe session opening and closing by keeping a session-open flag up to date. On
 * opening, it runs one of two paths, chosen by whether the closing type uses order status. Without
 * order status, it scans paid, active, unclosed delivery orders and marks some for auto-closing
 * using the V1 rules. With order status, it releases and prunes the ignore storage and the
 * external data storage using the V2 settings. The two paths run in separate try blocks, so a
 * failure in the order scan is logged and does not stop the storage cleanup.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using Plugin.AutoClosing.App.Models.Config;
using Plugin.AutoClosing.App.Extensions;
using Plugin.AutoClosing.App.Extensions.Order;
using Plugin.AutoClosing.App.Storage;
using Resto.Front.Api.Data.Orders;
using static Plugin.Extension.Consts;

namespace Plugin.AutoClosing.App.Handlers
{
    public class CafeSessionChangeHandler: IDisposable
    {
        private readonly IDisposable subscriptions;
        public CafeSessionChangeHandler()
        {
            // Both subscriptions are held in one CompositeDisposable, so disposing this field
            // detaches both handlers together; the handlers are live from construction onward.
            subscriptions = new CompositeDisposable()
            {
                PluginContext.Notifications.CafeSessionOpening.Subscribe(item => CafeSessionOpeningHandle()),
                PluginContext.Notifications.CafeSessionClosing.Subscribe(item => CafeSessionClosingHandle())
            };
        }

        /// <summary>
        /// Обработчик события открытия смены
        /// </summary>
        private void CafeSessionOpeningHandle()
        {
            try
            {
                PluginContext.Logger.Info("CafeSessionOpeningHandle");
                // The flag is set before any config or order work, so it stays true even if the
                // steps below throw.
                CafeSessionOpen = true;

                var pluginConfig = PluginContext.PluginConfig;

                // This condition and the one at the second try block are exact opposites, so only
                // one of the two paths does work on a given opening.
                if (!pluginConfig.ClosedTypes.ClosedType.UseOrderStatus())
                {
                    // The `as` cast yields null if no "V1" entry exists or the entry is not a V1.
                    var pluginV1 = pluginConfig
                            .Versions
                            .FirstOrDefault(x => x.VersionType == "V1")
                        as V1;

                    // Orders pass only if they are not deleted, paid and active, not already
                    // closed, and CheckAutoClosing returns false. ToList runs all filtering before
                    // any order is marked.
                    PluginContext
                        .Operations
                        .GetDeliveryOrders(false)
                        .Where(item => item.Status != OrderStatus.Deleted)
                        .Where(item => item.IsPaid())
                        .Where(item => !item.CheckAutoClosing())
                        .Where(item => item.IsActive())
                        .Where(item => !item.IsClosed())
                        .ToList()
                        .ForEach(item =>
                        {
                            DeliveryOrderHandle(pluginV1, item);
                        });
                }
            }
            catch (Exception exception)
            {
                PluginContext.Logger.Error(exception.Message, exception);
            }

            try
            {
                var pluginConfig = PluginContext.PluginConfig;
                if (pluginConfig.ClosedTypes.ClosedType.UseOrderStatus())
                {
                    var pluginV2 = pluginConfig
                            .Versions
                            .FirstOrDefault(x => x.VersionType == "V2")
                        as V2;
                    
                    // A null CloseOrdersOnOpenSession counts as true, so ignored data is released
                    // unless the setting is explicitly false.
                    if (!pluginV2.CloseOrdersOnOpenSession.HasValue || 
                        pluginV2.CloseOrdersOnOpenSession.Value)
                    {
                        IgnoreStorage.UnignoreData();
                    }
                    
                    // Outdated entries are removed on every opening, whatever
                    // CloseOrdersOnOpenSession says, and Save persists each storage after its
                    // cleanup.
                    IgnoreStorage.RemoveOutdatedData();
                    IgnoreStorage.Save(); 
                    
                    ExternalDataStorage.RemoveOutdatedData();
                    ExternalDataStorage.Save();
                }
            }
            catch (Exception exception)
            {
                PluginContext.Logger.Error(exception.Message, exception);
            }
        }
        
        /// <summary>
        /// Обработчик закрытия смены
        /// </summary>
        private void CafeSessionClosingHandle()
        {
            PluginContext.Logger.Info("CafeSessionClosingHandle");
            CafeSessionOpen = false;
        }

        /// <summary>
        /// Обработчик заказа доставки
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        private void DeliveryOrderHandle(V1 pluginConfig, IDeliveryOrder deliveryOrder)
        {
            if (deliveryOrder == null)
            {
                throw new ArgumentNullException(nameof(deliveryOrder));
            }
		
            PluginContext.Logger.InfoFormat("Найден подходящий заказ {0} при открытии смены.", deliveryOrder.Number);

            // Only pickup (DeliveryByClient) and courier orders are handled; any other service
            // type is silently skipped.
            if (deliveryOrder.OrderType.OrderServiceType == Resto.Front.Api.Data.Organization.OrderServiceTypes.DeliveryByClient)
            {
                SelfDeliveryOrderHandle(pluginConfig, deliveryOrder);
            }
            else if (deliveryOrder.OrderType.OrderServiceType == Resto.Front.Api.Data.Organization.OrderServiceTypes.DeliveryByCourier)
            {
                CourierDeliveryOrderHandle(pluginConfig, deliveryOrder);
            }
        }

        /// <summary>
        /// Обработчик заказа доставки курьером
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        private void CourierDeliveryOrderHandle(V1 pluginConfig, IDeliveryOrder deliveryOrder)
        {
            if (deliveryOrder == null)
            {
                throw new ArgumentNullException(nameof(deliveryOrder));
            }

            // An inactive courier rule skips the order entirely, before its delivery status is
            // read.
            if (!pluginConfig.DeliverySessionCloseRule.IsActive)
            {
                return;
            }
            
            // Only OnWay and Delivered are considered, each gated by its own rule flag; any other
            // delivery status leaves the order unmarked.
            if (deliveryOrder.DeliveryStatus == Resto.Front.Api.Data.Brd.DeliveryStatus.OnWay)
            {
                if (!pluginConfig.DeliverySessionCloseRule.IsClosingOnWayStatus)
                {
                    return;
                }
                
                PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие так как заказ в пути.", deliveryOrder.Number);
                deliveryOrder.MarkAsAutoClosing();
            }
            else if (deliveryOrder.DeliveryStatus == Resto.Front.Api.Data.Brd.DeliveryStatus.Delivered)
            {
                if (!pluginConfig.DeliverySessionCloseRule.IsClosingDeliveredStatus)
                {
                    return;
                }
                
                PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие так как заказ доставлен.", deliveryOrder.Number);
                deliveryOrder.MarkAsAutoClosing();
            }
        }
        
        /// <summary>
        /// Обработчик заказа доставки самовывоза
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        private void SelfDeliveryOrderHandle(V1 pluginConfig, IDeliveryOrder deliveryOrder)
        {
            if (deliveryOrder == null)
            {
                throw new ArgumentNullException(nameof(deliveryOrder));
            }
            
            if (!pluginConfig.SelfDeliverySessionCloseRule.IsActive)
            {
                return;
            }

            // isCooking means every item is CookingStarted, and isCooked means every item is
            // CookingCompleted. For items [CookingStarted, CookingCompleted], both are false and
            // nothing is marked. For an order with no items, both are true, and the cooking branch
            // wins because it is checked first.
            var isCooking = !deliveryOrder.Items.Any(productitem => productitem.Status != OrderItemStatus.CookingStarted); 
            var isCooked = !deliveryOrder.Items.Any(productitem => productitem.Status != OrderItemStatus.CookingCompleted);
            
            if (isCooking)
            {
                if (!pluginConfig.SelfDeliverySessionCloseRule.IsClosingCookingStatus)
                {
                    return;
                }
                
                PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие так как заказ готовится.", deliveryOrder.Number);
                deliveryOrder.MarkAsAutoClosing();
            }
            else if (isCooked)
            {
                // If the order is fully cooked but the cooked rule is off, this branch returns and
                // the order stays unmarked.
                if (!pluginConfig.SelfDeliverySessionCloseRule.IsClosingCookedStatus)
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
            // Explicit disposal makes the finalizer unnecessary, so it is suppressed.
            GC.SuppressFinalize(this);
        }
        
        private void Dispose(bool disposing)
        {
            // Subscriptions are released only on explicit disposal; on the finalizer path this
            // method does nothing.
            if (disposing)
            {
                subscriptions?.Dispose();
            }
        }
        
        /// <summary>
        /// Обработчик закрытия плагина
        /// </summary>
        ~CafeSessionChangeHandler()
        {
            // Passing false means the finalizer never touches the subscriptions, so an undisposed
            // handler keeps its notification subscriptions.
            Dispose(false);
        }
    }
}
