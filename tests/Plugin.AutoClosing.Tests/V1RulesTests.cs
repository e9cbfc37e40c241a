/*
 * Checks the V1 close rules, built with Configs.V1 so that only the rules a test sets are active.
 * Status rules mark prepaid delivery orders as the front reports changes, session rules mark them
 * when the cafe session opens, and time rules mark them when TimeChangeHandler is given a time
 * within the rule's minute. Courier orders are judged by their delivery status and pickup orders
 * by the cooking status of their items. CheckAutoClosing reads the mark, and each assert comes
 * right after the step that should or should not set it.
 */
using System;
using System.Linq;
using Plugin.AutoClosing.App.Extensions.Order;
using Plugin.AutoClosing.App.Handlers;
using Plugin.AutoClosing.App.Models.Config;
using Plugin.Extension;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Xunit;
using static Plugin.AutoClosing.Tests.Configs;

namespace Plugin.AutoClosing.Tests
{
    public class V1RulesTests
    {
        [Fact]
        public void StatusRulesMarkPaidDeliveryOrdersWhenTheyChange()
        {
            using var stand = new Stand(V1(v =>
            {
                v.DeliveryStatusCloseRule = new DeliveryStatusCloseRuleConfig { IsActive = true, IsClosingDeliveredStatus = true };
                v.SelfDeliveryStatusCloseRule = new SelfDeliveryStatusCloseRuleConfig { IsActive = true, IsClosingCookedStatus = true };
            }));
            stand.Start();
            var courier = stand.Front.AddDeliveryOrder(401, OrderServiceTypes.DeliveryByCourier, 100, null);
            stand.Front.SetDeliveryStatus(401, DeliveryStatus.Delivered);
            // Delivered but not yet paid, so no mark; the prepayment that follows sets it.
            Assert.False(courier.CheckAutoClosing());
            stand.Front.Prepay(401, 100);
            Assert.True(courier.CheckAutoClosing());
            Assert.Contains("Заказ 401 помечен на автозакрытие так как заказ доставлен.", stand.Output);

            var pickup = stand.Front.AddDeliveryOrder(402, OrderServiceTypes.DeliveryByClient, 100, null);
            stand.Front.AddItem(402, OrderItemStatus.CookingStarted);
            stand.Front.Prepay(402, 100);
            // Prepaid, but its only item is still cooking, so the cooked-status rule waits until
            // the items are set to completed.
            Assert.False(pickup.CheckAutoClosing());
            stand.Front.SetItemsStatus(402, OrderItemStatus.CookingCompleted);
            Assert.True(pickup.CheckAutoClosing());
        }

        [Fact]
        public void SessionRulesMarkPaidDeliveryOrdersWhenTheCafeSessionOpens()
        {
            using var stand = new Stand(V1(v =>
            {
                v.DeliverySessionCloseRule = new DeliverySessionCloseRuleConfig { IsActive = true, IsClosingOnWayStatus = true };
                v.SelfDeliverySessionCloseRule = new SelfDeliverySessionCloseRuleConfig { IsActive = true, IsClosingCookedStatus = true };
            }));
            stand.Start();
            stand.Front.AddUser("Cashier", Consts.DefaultUserPin);
            var courier = stand.Front.AddDeliveryOrder(411, OrderServiceTypes.DeliveryByCourier, 100, null);
            // 412 is on its way but never prepaid, so the session rule must skip it.
            var unpaid = stand.Front.AddDeliveryOrder(412, OrderServiceTypes.DeliveryByCourier, 100, null);
            var pickup = stand.Front.AddDeliveryOrder(413, OrderServiceTypes.DeliveryByClient, 100, null);
            stand.Front.AddItem(413, OrderItemStatus.CookingCompleted);
            stand.Front.Prepay(411, 100);
            stand.Front.Prepay(413, 100);
            stand.Front.SetDeliveryStatus(411, DeliveryStatus.OnWay);
            stand.Front.SetDeliveryStatus(412, DeliveryStatus.OnWay);
            // Nothing is marked before the session opens, although both orders already meet the
            // rule's states.
            Assert.False(courier.CheckAutoClosing() || pickup.CheckAutoClosing());

            stand.Front.OpenCafeSession();
            Assert.True(courier.CheckAutoClosing());
            Assert.True(pickup.CheckAutoClosing());
            Assert.False(unpaid.CheckAutoClosing());
            // Opening and then closing the session also flips Consts.CafeSessionOpen.
            Assert.True(Consts.CafeSessionOpen);

            stand.Front.CloseCafeSession();
            Assert.False(Consts.CafeSessionOpen);
        }

        [Fact]
        public void TimeRulesMarkPaidDeliveryOrdersAtTheirMinuteOnly()
        {
            // A time the real clock does not reach during the test, so only the chosen times count.
            var time = TimeSpan.FromMinutes((int)DateTime.Now.AddHours(2).TimeOfDay.TotalMinutes);
            var config = V1(v =>
            {
                v.DeliveryTimeCloseRule = new DeliveryTimeCloseRuleConfig { IsActive = true, IsClosingDeliveredStatus = true, Time = time };
                v.SelfDeliveryTimeCloseRule = new SelfDeliveryTimeCloseRuleConfig { IsActive = true, IsClosingCookingStatus = true, Time = time };
            });
            using var stand = new Stand(config);
            using var handler = new TimeChangeHandler();
            var courier = stand.Front.AddDeliveryOrder(421, OrderServiceTypes.DeliveryByCourier, 100, null);
            var pickup = stand.Front.AddDeliveryOrder(422, OrderServiceTypes.DeliveryByClient, 100, null);
            stand.Front.AddItem(422, OrderItemStatus.CookingStarted);
            stand.Front.SetDeliveryStatus(421, DeliveryStatus.Delivered);
            stand.Front.Prepay(421, 100);
            stand.Front.Prepay(422, 100);
            var v1 = (V1)config.Versions.Single();

            // One minute past the rule time falls outside its minute, so nothing is marked.
            handler.TimeChange(v1, DateTime.Today.Add(time).AddMinutes(1));
            Assert.False(courier.CheckAutoClosing() || pickup.CheckAutoClosing());

            // 30 seconds past falls within the same minute, so both orders are marked: the
            // delivered courier order and the pickup order with its item cooking.
            handler.TimeChange(v1, DateTime.Today.Add(time).AddSeconds(30));
            Assert.True(courier.CheckAutoClosing());
            Assert.True(pickup.CheckAutoClosing());

            // A tick without a V1 entry has no rule to run.
            config.Versions.Remove(v1);
            handler.Elapsed();
        }

        [Fact]
        public void FlagsChooseTheStatesAndAnInactiveRuleMarksNothing()
        {
            // Runs once with the rules active and once inactive, on orders 431 to 435 and 441 to
            // 445.
            foreach (var active in new[] { true, false })
            {
                using var stand = new Stand(V1(v =>
                {
                    // Only the on-way and cooking flags are set, so delivered and cooked orders
                    // stay unmarked even while the rules are active.
                    v.DeliveryStatusCloseRule = new DeliveryStatusCloseRuleConfig { IsActive = active, IsClosingOnWayStatus = true };
                    v.SelfDeliveryStatusCloseRule = new SelfDeliveryStatusCloseRuleConfig { IsActive = active, IsClosingCookingStatus = true };
                }));
                stand.Start();
                var front = stand.Front;
                var number = active ? 430 : 440;
                var onWay = front.AddDeliveryOrder(number + 1, OrderServiceTypes.DeliveryByCourier, 100, null);
                var delivered = front.AddDeliveryOrder(number + 2, OrderServiceTypes.DeliveryByCourier, 100, null);
                var cooking = front.AddDeliveryOrder(number + 3, OrderServiceTypes.DeliveryByClient, 100, null);
                var cooked = front.AddDeliveryOrder(number + 4, OrderServiceTypes.DeliveryByClient, 100, null);
                var mixed = front.AddDeliveryOrder(number + 5, OrderServiceTypes.DeliveryByClient, 100, null);
                front.SetDeliveryStatus(number + 1, DeliveryStatus.OnWay);
                front.SetDeliveryStatus(number + 2, DeliveryStatus.Delivered);
                front.AddItem(number + 3, OrderItemStatus.CookingStarted);
                front.AddItem(number + 4, OrderItemStatus.CookingCompleted);
                front.AddItem(number + 5, OrderItemStatus.CookingStarted);
                // An order with one cooking and one cooked item is expected to stay unmarked in
                // both passes.
                front.AddItem(number + 5, OrderItemStatus.CookingCompleted);
                foreach (var order in new[] { onWay, delivered, cooking, cooked, mixed })
                    front.Prepay(order.Number, 100);

                // With the rules inactive the same orders that match the flags are not marked.
                Assert.Equal(active, onWay.CheckAutoClosing());
                Assert.Equal(active, cooking.CheckAutoClosing());
                Assert.False(delivered.CheckAutoClosing() || cooked.CheckAutoClosing() || mixed.CheckAutoClosing());
            }
        }
    }
}
