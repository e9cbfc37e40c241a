/*
 * Checks StorageLimitCloseWorker, which the tests expect to delete orders kept past a source's
 * StorageLimit of 30 minutes, writing an external-data mark on the deleted order and on its
 * kitchen order and items. Orders are built through Order, which adds a dish, prepays and
 * backdates the open time. Each test varies one of these, or the source, type or status, to show
 * which orders the worker leaves alone. Both tests need a user with the default pin and a single
 * Elapsed call.
 */
using System;
using Plugin.AutoClosing.App.Models.Config;
using Plugin.AutoClosing.App.Workers;
using Plugin.Extension;
using Resto.Front.Api;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Xunit;
using static Plugin.AutoClosing.Tests.Configs;

namespace Plugin.AutoClosing.Tests
{
    public class StorageLimitTests
    {
        private const string Mark = "Resto.Front.Api.OrderClosingPlugin.CancelledLimit";

        /// <summary>
        /// The 29- and 31-minute orders show the limit is in minutes; OrderTypes is a
        /// comma-separated list such as "Takeaway, Hall", and both listed types are matched.
        /// </summary>
        private static CloseStorageLimitOrders Limit(string orderTypes)
            => new CloseStorageLimitOrders { IsActive = true, OrderTypes = orderTypes, StorageLimit = 30 };

        /// <summary>
        /// An order opened the given minutes ago, with a dish of the given status when one is given.
        /// </summary>
        private static FrontOrder Order(InMemoryFront front, int number, string source, string type, int minutesAgo,
            decimal prepaid = 100, OrderItemStatus? dish = OrderItemStatus.New)
        {
            var order = front.AddOrder(number, 100, source, type);
            if (dish != null)
                front.AddItem(number, dish.Value);
            if (prepaid > 0)
                front.Prepay(number, prepaid);
            // The open time is set relative to the current clock, so a 31-minute order is past the
            // limit when Elapsed runs right after.
            front.SetOpenTime(number, DateTime.Now.AddMinutes(-minutesAgo));
            return order;
        }

        [Fact]
        public void OrdersKeptPastTheLimitWithNothingCookedAreDeletedWithTheMark()
        {
            using var stand = new Stand(V2(Source("Kiosk", storageLimit: Limit("Takeaway, Hall"))));
            var front = stand.Front;
            front.AddUser("Cashier", Consts.DefaultUserPin);
            using var worker = new StorageLimitCloseWorker();
            var prepaid = Order(front, 601, "Kiosk", "Takeaway", 31);
            // Unpaid, but its kitchen order is NotReady; the asserts expect it deleted too, with
            // the mark on the kitchen order and its first item.
            var queued = Order(front, 602, "Kiosk", "Hall", 31, prepaid: 0);
            var kitchenOrder = front.SetKitchenStatus(602, KitchenOrderProcessingStatus.NotReady);
            // 29 minutes is inside the 30-minute limit, so the order stays.
            var recent = Order(front, 603, "Kiosk", "Takeaway", 29);
            // A dish already cooking and a Waiting kitchen order keep this one, although it is
            // past the limit.
            var cooking = Order(front, 604, "Kiosk", "Hall", 31, dish: OrderItemStatus.CookingStarted);
            front.SetKitchenStatus(604, KitchenOrderProcessingStatus.Waiting);

            worker.Elapsed();

            Assert.Equal(OrderStatus.Deleted, prepaid.Status);
            Assert.Equal("true", prepaid.ExternalData[Mark].Value);
            Assert.Equal(OrderStatus.Deleted, queued.Status);
            Assert.True(kitchenOrder.ExternalData.ContainsKey(Mark) && kitchenOrder.KitchenItems[0].ExternalData.ContainsKey(Mark));
            Assert.Equal(OrderStatus.New, recent.Status);
            Assert.Equal(OrderStatus.New, cooking.Status);
            Assert.Contains("Worker StorageLimitCloseWorker started", stand.Output);
        }

        [Fact]
        public void OnlyTheConfiguredTypesAndSourcesOfNewPrepaidOrdersWithDishesCount()
        {
            // The second source's name is a single space; 617, whose source is null, is expected
            // to match it and be deleted, while 615, a null-source Takeaway order, stays because
            // that source lists only Hall.
            using var stand = new Stand(V2(Source("Kiosk", storageLimit: Limit("Takeaway")), Source(" ", storageLimit: Limit("Hall"))));
            var front = stand.Front;
            front.AddUser("Cashier", Consts.DefaultUserPin);
            using var worker = new StorageLimitCloseWorker();
            // Each kept order fails one condition: a type Kiosk does not list, an unknown source,
            // no prepayment, no dish, or a type the blank source does not list.
            var kept = new[]
            {
                Order(front, 611, "Kiosk", "Hall", 31),
                Order(front, 612, "Street", "Takeaway", 31),
                Order(front, 613, "Kiosk", "Takeaway", 31, prepaid: 0),
                Order(front, 614, "Kiosk", "Takeaway", 31, dish: null),
                Order(front, 615, null, "Takeaway", 31)
            };
            var billed = Order(front, 616, "Kiosk", "Takeaway", 31);
            // An order in Bill status is left as it is, although it meets every other condition.
            front.SetStatus(616, OrderStatus.Bill);
            var blank = Order(front, 617, null, "Hall", 31);

            worker.Elapsed();

            Assert.All(kept, order => Assert.Equal(OrderStatus.New, order.Status));
            Assert.Equal(OrderStatus.Bill, billed.Status);
            Assert.Equal(OrderStatus.Deleted, blank.Status);
        }
    }
}
