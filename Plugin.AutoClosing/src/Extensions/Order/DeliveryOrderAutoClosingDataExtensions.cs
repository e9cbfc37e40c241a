using System;
using System.Linq;

using Plugin.AutoClosing.App.Models.Config;
using Plugin.AutoClosing.App.Storage;

using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.AutoClosing.App.Extensions.Order
{
    public static class DeliveryOrderAutoClosingDataExtensions
    {
        /// <summary>
        /// Read once per process and never reset, so later config changes to the limit are not
        /// picked up. Without a V2 entry, the limit is 20.
        /// </summary>
        private static int? _maxAttemptsCount;
        private static int MaxAttemptsCount => GetMaxAttemptsCount();

        private static int GetMaxAttemptsCount()
        {
            if (!_maxAttemptsCount.HasValue)
            {
                var versionV2 = PluginContext.PluginConfig.Versions.FirstOrDefault(x => x.VersionType == "V2") as V2;
                _maxAttemptsCount = versionV2?.MaxCloseAttemptsCount ?? 20;
            }
            return _maxAttemptsCount.Value;
        }

        /// <summary>
        /// Помечает заказ как закрывающийся автоматически
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public static IOrder MarkAsAutoClosing(this IOrder order)
        {
            var cacheData = IgnoreStorage.GetData(order.Id);
            if (cacheData == null)
            {
                cacheData = new AutoClosingData() { OrderId = order.Id };
                IgnoreStorage.AddData(cacheData);
            }
            cacheData.AutoClosing = true;
            IgnoreStorage.Save();
            return order;
        }

        /// <summary>
        /// Проверяет заказ на закрытие автоматически
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        public static bool CheckAutoClosing(this Guid orderId)
        {
            var cacheData = IgnoreStorage.GetData(orderId);
            // An order with no record is not auto-closing.
            return cacheData != null && cacheData.AutoClosing;
        }

        /// <summary>
        /// Проверяет заказ на закрытие автоматически
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public static bool CheckAutoClosing(this IOrder order)
        {
            var cacheData = IgnoreStorage.GetData(order.Id);
            return cacheData != null && cacheData.AutoClosing;
        }

        /// <summary>
        /// Проверяет заказ на активность, true - заказ подходит под закрытие
        /// </summary>
        /// <param name="order">заказ</param>
        /// <returns>true - заказ подходит под закрытие</returns>
        public static bool IsActive(this IOrder order)
        {
            var cacheData = IgnoreStorage.GetData(order.Id);
            // No record means active; only an explicit Ignore flag excludes the order.
            return cacheData == null || !cacheData.Ignore;
        }

        /// <summary>
        /// Проверяет заказ на активность, true - заказ подходит под закрытие
        /// </summary>
        /// <param name="orderId">заказ</param>
        /// <returns>true - заказ подходит под закрытие</returns>
        public static bool IsActive(this Guid orderId)
        {
            var cacheData = IgnoreStorage.GetData(orderId);
            return cacheData == null || !cacheData.Ignore;
        }

        /// <summary>
        /// Пометить заказ как игнорируемый
        /// </summary>
        /// <param name="order"></param>
        public static void Ignore(this IOrder order)
        {
            // No effect, and no log line, for an order without a record.
            var cacheData = IgnoreStorage.GetData(order.Id);
            if (cacheData != null)
            {
                cacheData.Ignore = true;
                IgnoreStorage.Save();
                PluginContext.Logger.Info($"Заказ {order.Id} Ignore=true");
            }
        }

        /// <summary>
        /// Проверить статус заказа Закрыт?
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public static bool IsClosed(this IOrder order)
        {
            // Reflects only the flag stored by SetClosed, not the order's own status.
            var cacheData = IgnoreStorage.GetData(order.Id);
            return cacheData != null && cacheData.Closed;
        }

        /// <summary>
        /// Проверить статус заказа Закрыт?
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        public static bool IsClosed(this Guid orderId)
        {
            var cacheData = IgnoreStorage.GetData(orderId);
            return cacheData != null && cacheData.Closed;
        }

        /// <summary>
        /// Пометить как закрытый заказ  
        /// </summary>
        /// <param name="order"></param>
        public static void SetClosed(this IOrder order)
        {
            var cacheData = IgnoreStorage.GetData(order.Id);
            if (cacheData != null)
            {
                cacheData.Closed = true;
                IgnoreStorage.Save();
            }
        }

        /// <summary>
        /// Увеличивает счетчик попыток закрытия заказа
        /// </summary>
        /// <param name="order"></param>
        public static void IncreaseAttemptsCount(this IOrder order)
        {
            // The counter is not saved here. It is persisted when Ignore saves at the limit, or by
            // a later Save. With the default of 20, the 20th call marks the order ignored.
            var cacheData = IgnoreStorage.GetData(order.Id);
            if (cacheData != null)
            {
                cacheData.AttemptsCount++;
                if (cacheData.AttemptsCount >= MaxAttemptsCount)
                {
                    order.Ignore();
                }
            }
        }
    }
}
