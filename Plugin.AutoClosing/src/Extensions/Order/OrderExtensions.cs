using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;

namespace Plugin.AutoClosing.App.Extensions.Order
{
    /// <summary>
    /// Методы расширения для управления заказами.
    /// </summary>
    public static class OrderExtensions
    {
        /// <summary>
        /// Получает актуальную версию объекта Order для маины.
        /// </summary>
        /// <param name="order">объект Order с которым работается.</param>
        /// <returns>Актуальная версия объекта Order.</returns>
        public static IOrder GetCurrentVersion(this IOrder order)
        {
            // A null order does not throw here; the lookup is made with Guid.Empty.
            return PluginContext.Operations.GetOrderById(order?.Id ?? Guid.Empty);
        }
    }
}
