/*
 * Exercises the version-two auto-closing rules end to end. Each test builds a Stand from a config
 * made with the V2, Source and Rule helpers and calls Start. It then drives orders through Front
 * by adding them, prepaying, changing order, delivery, item and kitchen statuses, and posting
 * balancer JSON, and finally checks CheckAutoClosing on the order. Balancer records are posted
 * under one channel name as JSON with KitchenOrderId plus State, Clear or Deleted fields. Effects
 * that land later, such as stored records and the saved file, are polled with Eventually.
 */
using System;
using System.IO;
using System.Threading;
using Plugin.AutoClosing.App.Extensions.Order;
using Plugin.AutoClosing.App.Models.Config;
using Plugin.AutoClosing.App.Storage;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Xunit;
using static Plugin.AutoClosing.Tests.Configs;

namespace Plugin.AutoClosing.Tests
{
    public class V2RulesTests
    {
        /// <summary>
        /// Channel name under which every balancer notification in these tests is posted through
        /// stand.Front.Post.
        /// </summary>
        private const string Balancer = "Resto.Front.Api.KDSBalancePlugin.Data";

        [Fact]
        public void PaidCommonOrderIsMarkedWhenItReachesItsSourceState()
        {
            // Orders from origin Hall are marked on reaching Bill, but the asserts show they must
            // also be fully paid.
            using var stand = new Stand(V2(Source("Hall", Rule("Bill"))));
            var unpaidAtStart = stand.Front.AddOrder(300, 100, "Hall", null);
            stand.Front.SetStatus(300, OrderStatus.Bill);
            stand.Start();
            // Order 300 reached Bill before Start and is unpaid, so it stays unmarked.
            Assert.False(unpaidAtStart.CheckAutoClosing());
            var order = stand.Front.AddOrder(301, 100, "Hall", null);
            stand.Front.SetStatus(301, OrderStatus.Bill);
            // Order 301 is at Bill but not yet prepaid, so the rule does not fire yet.
            Assert.False(order.CheckAutoClosing());

            // The status is already Bill, so prepaying the full 100 is what turns the mark on.
            stand.Front.Prepay(301, 100);

            Assert.True(order.CheckAutoClosing());
        }

        [Fact]
        public void DeliveryOrdersAreMarkedByDeliveryStatusAndByPickupState()
        {
            // The blank-named source sets courier and pickup rules, while the Phone source sets
            // only a pickup rule at New, which order 313 uses because its origin is Phone.
            using var stand = new Stand(V2(Source("", courier: Rule("OnWay"), pickup: Rule("CookingCompleted")),
                Source("Phone", pickup: Rule("New"))));
            stand.Start();
            var courier = stand.Front.AddDeliveryOrder(311, OrderServiceTypes.DeliveryByCourier, 100, null);
            stand.Front.Prepay(311, 100);
            stand.Front.SetDeliveryStatus(311, DeliveryStatus.WaitingForSending);
            // WaitingForSending is short of OnWay, so the courier order is not marked.
            Assert.False(courier.CheckAutoClosing());
            stand.Front.SetDeliveryStatus(311, DeliveryStatus.Delivered);
            // The test expects Delivered, a status past OnWay, to count as reaching the rule
            // state.
            Assert.True(courier.CheckAutoClosing());

            var pickup = stand.Front.AddDeliveryOrder(312, OrderServiceTypes.DeliveryByClient, 100, null);
            stand.Front.AddItem(312, OrderItemStatus.CookingCompleted);
            stand.Front.AddItem(312, OrderItemStatus.CookingStarted);
            stand.Front.Prepay(312, 100);
            // One of the two items is still CookingStarted, so the pickup order has not reached
            // CookingCompleted.
            Assert.False(pickup.CheckAutoClosing());
            stand.Front.SetItemsStatus(312, OrderItemStatus.CookingCompleted);
            Assert.True(pickup.CheckAutoClosing());

            var waiting = stand.Front.AddDeliveryOrder(313, OrderServiceTypes.DeliveryByClient, 100, "Phone");
            stand.Front.Prepay(313, 100);
            // Order 313 stays unmarked until a delivery status is set, and WaitingForSending then
            // satisfies its New rule.
            Assert.False(waiting.CheckAutoClosing());
            stand.Front.SetDeliveryStatus(313, DeliveryStatus.WaitingForSending);
            Assert.True(waiting.CheckAutoClosing());
        }

        [Fact]
        public void OrderIsMarkedWhenItsKitchenOrderReachesTheLevelByStatusOrByThePostedState()
        {
            // A balancer rule at level 3, which either the kitchen processing status or a posted
            // State of 3 can reach.
            using var stand = new Stand(V2(Source("", Rule("3", balancer: true))));
            stand.Start();
            var byStatus = stand.Front.AddOrder(321, 100, null, null);
            stand.Front.Prepay(321, 100);
            stand.Front.SetKitchenStatus(321, KitchenOrderProcessingStatus.KitchenDocumentPrepared);
            // KitchenDocumentPrepared is below the level, while ReceiptPrepared on the next line
            // reaches it.
            Assert.False(byStatus.CheckAutoClosing());
            stand.Front.SetKitchenStatus(321, KitchenOrderProcessingStatus.ReceiptPrepared);
            Assert.True(byStatus.CheckAutoClosing());

            var byPost = stand.Front.AddOrder(322, 100, null, null);
            stand.Front.Prepay(322, 100);
            var kitchenOrder = stand.Front.SetKitchenStatus(322, KitchenOrderProcessingStatus.Waiting);
            // Posting State 3 alone does not mark the order. The next kitchen status change, still
            // Waiting, does, so the posted state takes effect once the kitchen order is updated.
            stand.Front.Post(Balancer, $"{{\"KitchenOrderId\":\"{kitchenOrder.Id}\",\"State\":3}}");
            Assert.False(byPost.CheckAutoClosing());
            stand.Front.SetKitchenStatus(322, KitchenOrderProcessingStatus.Waiting);
            Assert.True(byPost.CheckAutoClosing());

            var twoKitchenOrders = stand.Front.AddOrder(323, 100, null, null);
            stand.Front.Prepay(323, 100);
            stand.Front.SetKitchenStatus(323, KitchenOrderProcessingStatus.Waiting);
            // A second kitchen order is added. With kitchen orders at Waiting and CookingCompleted
            // the order is not marked, and the ReceiptPrepared change then brings it to the level.
            stand.Front.SetKitchenStatus(323, KitchenOrderProcessingStatus.CookingCompleted, newKitchenOrder: true);
            Assert.False(twoKitchenOrders.CheckAutoClosing());
            stand.Front.SetKitchenStatus(323, KitchenOrderProcessingStatus.ReceiptPrepared);
            Assert.True(twoKitchenOrders.CheckAutoClosing());
        }

        [Fact]
        public void CloseOnClearFindsTheBaseOrderOfAStoredRecordAndSavesIt()
        {
            var config = V2(Source("", Rule("4", balancer: true)));
            ((V2)config.Versions[0]).CloseOnClear = true;
            using var stand = new Stand(config);
            stand.Start();
            var order = stand.Front.AddOrder(331, 100, null, null);
            stand.Front.Prepay(331, 100);
            var kitchenOrder = stand.Front.SetKitchenStatus(331, KitchenOrderProcessingStatus.Waiting);
            var unknown = Guid.NewGuid();

            stand.Front.Post(Balancer, $"{{\"KitchenOrderId\":\"{kitchenOrder.Id}\",\"Clear\":true}}");
            // A State record for a kitchen order id that no order owns, and its stored record is
            // expected to keep an empty BaseOrderId.
            stand.Front.Post(Balancer, $"{{\"KitchenOrderId\":\"{unknown}\",\"State\":4}}");

            // The mark and the stored records are checked by polling, so the assertions tolerate
            // them arriving after Post returns.
            Assert.True(Eventually(() => order.CheckAutoClosing()));
            Assert.True(Eventually(() => ExternalDataStorage.GetData(unknown).BaseOrderId == Guid.Empty));
            var saved = Path.Combine(Stand.DataDirectory, "externalData.json");
            // The records are saved as externalData.json in the stand's data directory, and the
            // cleared kitchen order's record carries the base order id.
            Assert.True(Eventually(() => File.Exists(saved) && File.ReadAllText(saved).Contains($"\"BaseOrderId\":\"{order.Id}\"")));
        }

        [Fact]
        public void SourceIsMatchedByTrimmedNameOrBlank()
        {
            // Source names are matched after trimming and case-sensitively. Hall matches " Hall "
            // and a whitespace origin falls to the blank source. Street and "hall" match no
            // source, and Off has only a courier rule, so its common order is not marked.
            using var stand = new Stand(V2(Source(" Hall ", Rule("Bill")), Source("", Rule("Bill")), Source("Off", courier: Rule("Delivered"))));
            stand.Start();
            (int Number, string Origin, bool Marked)[] cases =
            {
                (341, "Hall", true), (342, "  ", true), (343, "Street", false), (344, "Off", false), (345, "hall", false)
            };
            foreach (var c in cases)
            {
                stand.Front.AddOrder(c.Number, 100, c.Origin, null);
                stand.Front.Prepay(c.Number, 100);
                stand.Front.SetStatus(c.Number, OrderStatus.Bill);
            }

            foreach (var c in cases)
                Assert.True(c.Marked == stand.Front.FindOrder(c.Number).CheckAutoClosing(), $"order {c.Number}");
        }

        [Fact]
        public void StateThatDoesNotParseIsRefusedAtStartAndMarksNothingWhenTheConfigChangesLater()
        {
            // Each config gives a rule a state its kind cannot parse, or a balancer flag on a
            // pickup rule, and Start is expected to report config errors in the output.
            foreach (var source in new[] { Source("", Rule("Billed")), Source("", Rule("Closed")), Source("", courier: Rule("CookingCompleted")),
                Source("", courier: Rule("Sent")), Source("", pickup: Rule("Packed")), Source("", pickup: Rule("Bill", balancer: true)) })
            {
                using var refused = new Stand(V2(source));
                refused.Start();
                Assert.Contains("При чтении конфига обнаружены ошибки", refused.Output);
            }

            using var stand = new Stand(V2(Source("", Rule("Bill"), Rule("Delivered"))));
            stand.Start();
            // The config module is swapped after Start for one with unparsable states, and the
            // orders below are then expected to stay unmarked.
            PluginContext.SetModule(new Stand.ConfigModule(V2(Source("", Rule("Billed"), Rule("Sent")))));
            var common = stand.Front.AddOrder(346, 100, null, null);
            var courier = stand.Front.AddDeliveryOrder(347, OrderServiceTypes.DeliveryByCourier, 100, null);
            foreach (var number in new[] { 346, 347 })
                stand.Front.Prepay(number, 100);
            stand.Front.SetStatus(346, OrderStatus.Bill);
            stand.Front.SetDeliveryStatus(347, DeliveryStatus.FinallyDelivered);

            Assert.False(common.CheckAutoClosing());
            Assert.False(courier.CheckAutoClosing());
        }

        [Fact]
        public void BalancerRecordsCountUnlessDeletedAndClearOnlyWithCloseOnClearWhileAnOrderNeedsAKitchenOrder()
        {
            // A balancer rule at level 2.
            using var stand = new Stand(V2(Source("", Rule("2", balancer: true))));
            stand.Start();
            var noKitchen = stand.Front.AddOrder(351, 100, null, null);
            stand.Front.Prepay(351, 100);
            stand.Front.SetStatus(351, OrderStatus.Bill);
            // Under a balancer rule, an order with no kitchen order stays unmarked even at Bill.
            Assert.False(noKitchen.CheckAutoClosing());

            // A Deleted record is ignored despite State 4, and a Clear record does not count
            // without CloseOnClear, so both orders stay unmarked after the kitchen order update.
            foreach (var (number, record) in new[] { (352, "\"State\":4,\"Deleted\":true"), (353, "\"State\":0,\"Clear\":true") })
            {
                var order = stand.Front.AddOrder(number, 100, null, null);
                stand.Front.Prepay(number, 100);
                var kitchenOrder = stand.Front.SetKitchenStatus(number, KitchenOrderProcessingStatus.NotReady);
                stand.Front.Post(Balancer, $"{{\"KitchenOrderId\":\"{kitchenOrder.Id}\",{record}}}");
                stand.Front.SetKitchenStatus(number, KitchenOrderProcessingStatus.Waiting);
                Assert.False(order.CheckAutoClosing(), $"order {number}");
            }

            stand.Front.Post(Balancer, "");
            stand.Front.Post(Balancer, "{not json");
            // The empty body and the malformed body are each expected to log one
            // BalancerNotificationError.
            Assert.Equal(2, stand.Count("BalancerNotificationError"));
        }

        /// <summary>
        /// Polls the condition up to 100 times with 50 ms pauses, about five seconds, then returns
        /// one final evaluation so that a condition turning true on the last wait is still seen.
        /// </summary>
        private static bool Eventually(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
            return condition();
        }
    }
}
