/*
 * Drives DeliveryCloseWorker.Elapsed by hand against a fresh Stand, an in-memory front whose
 * printed output is captured. Each test checks which marked orders end closed, how failed attempts
 * are counted in IgnoreStorage and how many popup requests show up in the output. Orders are
 * prepaid and marked through Marked, which reaches the front through PluginContext.Operations, so
 * it works only after a Stand has set that context. A user with the default pin and an open cafe
 * session are what a close needs here, and the failure tests take away one or the other. One test
 * instead runs a small BaseWorker subclass on its own timer to check what Stop followed by Start
 * does to the loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Plugin.AutoClosing.App.Extensions.Order;
using Plugin.AutoClosing.App.Models;
using Plugin.AutoClosing.App.Models.Config;
using Plugin.AutoClosing.App.Storage;
using Plugin.AutoClosing.App.Workers;
using Plugin.Extension;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Xunit;
using static Plugin.AutoClosing.Tests.Configs;

namespace Plugin.AutoClosing.Tests
{
    public class CloseWorkerTests
    {
        /// <summary>
        /// Text whose occurrences in the captured output are counted with Stand.Count to tell how
        /// many popups were asked for.
        /// </summary>
        private const string Popup = "[EXTERNAL] 21053302 InterPluginInteractionService.ShowPopupAsync";

        /// <summary>
        /// A V2 config with one unnamed source whose rules are all inactive, with error
        /// notifications turned on; the tests that count popups use this config.
        /// </summary>
        private static PluginConfig Notifying()
        {
            var config = V2(Source(""));
            ((V2)config.Versions.Single()).SendErrorNotification = true;
            return config;
        }

        /// <summary>
        /// Paid in advance and marked for auto-closing.
        /// </summary>
        private static T Marked<T>(T order) where T : FrontOrder
        {
            ((InMemoryFront)Resto.Front.Api.PluginContext.Operations).Prepay(order.Number, order.ResultSum);
            // The same order object is returned, so a test can keep asserting on its live status
            // after the worker has run.
            order.MarkAsAutoClosing();
            return order;
        }

        /// <summary>
        /// Adds a user with the default pin and opens the cafe session, the two conditions the
        /// worker needs before it can close anything.
        /// </summary>
        private static InMemoryFront OpenFront(Stand stand)
        {
            stand.Front.AddUser("Cashier", Consts.DefaultUserPin);
            stand.Front.OpenCafeSession();
            return stand.Front;
        }

        [Fact]
        public void MarkedPaidOrdersAreClosedOnceEach()
        {
            using var stand = new Stand(Notifying());
            var front = OpenFront(stand);
            var common = Marked(front.AddOrder(501, 300, null, null));
            var pickup = Marked(front.AddDeliveryOrder(502, OrderServiceTypes.DeliveryByClient, 300, null));
            // 503 is set on its way and 504 only to cooking completed; the asserts expect 503
            // closed and finally delivered with its times filled in, while 504 stays new.
            var onWay = Marked(front.AddDeliveryOrder(503, OrderServiceTypes.DeliveryByCourier, 300, null));
            var notSent = Marked(front.AddDeliveryOrder(504, OrderServiceTypes.DeliveryByCourier, 300, null));
            var closed = Marked(front.AddOrder(505, 300, null, null));
            front.SetDeliveryStatus(503, DeliveryStatus.OnWay);
            front.SetDeliveryStatus(504, DeliveryStatus.CookingCompleted);
            // 505 is closed before any run and is expected to count as closed afterwards.
            front.SetStatus(505, OrderStatus.Closed);
            // Built with isRun false, and each run below is a direct Elapsed call made by the
            // test.
            var worker = new DeliveryCloseWorker(isRun: false);

            // Two runs: 501, closed in the first, must not be tried again, so its log line appears
            // once, while 504, which cannot be closed here, is tried and logged in both.
            worker.Elapsed();
            worker.Elapsed();

            Assert.Equal(OrderStatus.Closed, common.Status);
            Assert.Equal(OrderStatus.Closed, pickup.Status);
            Assert.Equal((OrderStatus.Closed, DeliveryStatus.FinallyDelivered), (onWay.Status, onWay.DeliveryStatus));
            Assert.NotNull(onWay.ActualDeliverTime);
            Assert.NotNull(onWay.CloseTime);
            Assert.Equal((OrderStatus.New, false), (notSent.Status, notSent.IsClosed()));
            Assert.True(common.IsClosed() && pickup.IsClosed() && onWay.IsClosed() && closed.IsClosed());
            Assert.Equal(1, stand.Count("Order 501:" + common.Id + " try to close"));
            Assert.Equal(2, stand.Count("Order 504:" + notSent.Id + " try to close"));
        }

        [Fact]
        public void ClosedCafeSessionClosesNothingCountsTheAttemptAndAsksForOnePopupUntilItOpens()
        {
            using var stand = new Stand(Notifying());
            stand.Front.AddUser("Cashier", Consts.DefaultUserPin);
            var first = Marked(stand.Front.AddOrder(511, 100, null, null));
            var second = Marked(stand.Front.AddOrder(512, 100, null, null));
            var worker = new DeliveryCloseWorker(isRun: false);

            // Only a user was added and the session was never opened, so both runs fail: attempts
            // for 511 reach 2, yet the popup is asked for just once.
            worker.Elapsed();
            worker.Elapsed();

            Assert.Equal(OrderStatus.New, first.Status);
            Assert.Equal(2, IgnoreStorage.GetData(first.Id).AttemptsCount);
            Assert.False(Consts.CafeSessionOpen);
            Assert.Equal(1, stand.Count(Popup));

            // Once the session is open, the next run closes the remaining order.
            stand.Front.OpenCafeSession();
            worker.Elapsed();
            Assert.Equal(OrderStatus.Closed, second.Status);

            // Closing the session again and marking a new order starts a new run of failures,
            // which asks for a second popup.
            stand.Front.CloseCafeSession();
            Marked(stand.Front.AddOrder(513, 100, null, null));
            worker.Elapsed();
            Assert.Equal(2, stand.Count(Popup));
        }

        [Fact]
        public void OrderIsIgnoredAfterTheMaximumOfFailedAttempts()
        {
            using var stand = new Stand(V2(Source("")));
            // The only user has pin 1111, not the default, so the worker's sign-in cannot succeed
            // and every attempt fails.
            stand.Front.AddUser("Waiter", "1111");
            stand.Front.OpenCafeSession();
            var order = Marked(stand.Front.AddOrder(521, 100, null, null));
            var worker = new DeliveryCloseWorker(isRun: false);

            // 25 runs, but the asserts expect the count to stop at 20 with the order no longer
            // active, so runs after the 20th leave it alone.
            for (var i = 0; i < 25; i++)
                worker.Elapsed();

            Assert.False(order.IsActive());
            Assert.Equal(20, IgnoreStorage.GetData(order.Id).AttemptsCount);
            Assert.Equal(OrderStatus.New, order.Status);
        }

        /// <summary>
        /// A BaseWorker with a 300 ms period whose run only records the milliseconds since it was
        /// created; the test waits for runs without calling Start, so passing true starts the loop
        /// at construction.
        /// </summary>
        private sealed class TimedWorker : BaseWorker
        {
            private readonly Stopwatch clock = Stopwatch.StartNew();
            public readonly List<long> Runs = new List<long>();

            public TimedWorker() : base(nameof(TimedWorker), TimeSpan.FromMilliseconds(300), true) { }

            public override void Elapsed()
            {
                // Runs is locked because the loop adds from its own thread while the test reads
                // and clears the list.
                lock (Runs)
                    Runs.Add(clock.ElapsedMilliseconds);
            }
        }

        [Fact]
        public void AWorkerStoppedAndStartedAgainRunsOneLoop()
        {
            using var stand = new Stand(V2(Source("")));
            using var worker = new TimedWorker();
            // Waits up to 5 seconds for a first run, so the loop is known to be going before it is
            // stopped.
            SpinWait.SpinUntil(() => { lock (worker.Runs) return worker.Runs.Count > 0; }, 5000);
            worker.Stop();
            // Clearing after Stop leaves only the runs of the restarted loop.
            lock (worker.Runs)
                worker.Runs.Clear();
            worker.Start();

            // The stopped loop, had it gone on, would run between the new loop's runs.
            Thread.Sleep(1000);
            worker.Dispose();

            lock (worker.Runs)
                Assert.All(worker.Runs.Zip(worker.Runs.Skip(1), (first, next) => next - first), gap => Assert.InRange(gap, 250, long.MaxValue));
        }

        [Fact]
        public void ThePlugInSignsInWithThePinOfItsConfig()
        {
            var config = V2(Source(""));
            // The config pin replaces the default and the only user has this pin, so the order can
            // be closed only if the worker signs in with 5555.
            config.UserPin = "5555";
            using var stand = new Stand(config);
            stand.Front.AddUser("Cashier", "5555");
            stand.Front.OpenCafeSession();
            var order = Marked(stand.Front.AddOrder(571, 100, null, null));

            new DeliveryCloseWorker(isRun: false).Elapsed();

            Assert.Equal(OrderStatus.Closed, order.Status);
        }

        [Fact]
        public void ReCloseButtonClearsTheIgnoreMarksSoTheNextRunClosesTheOrders()
        {
            using var stand = new Stand(Notifying());
            // Start creates the plugin, which adds the button pressed below.
            stand.Start();
            var front = OpenFront(stand);
            var order = front.AddOrder(531, 100, null, null);
            // Marked and set ignored by hand, then prepaid; the first run leaves the ignored order
            // open.
            order.MarkAsAutoClosing().Ignore();
            front.Prepay(531, 100);
            var worker = new DeliveryCloseWorker(isRun: false);
            worker.Elapsed();
            Assert.Equal(OrderStatus.New, order.Status);

            Assert.True(front.PressButton("OrderClose:Повторно закрыть заказы"));
            Assert.True(order.IsActive());
            // The record in data.json must show the order still marked, not closed, its attempts
            // reset to 0 and its ignore flag cleared; the match depends on the properties being
            // written in this order.
            Assert.Contains($"\"OrderId\":\"{order.Id}\",\"AutoClosing\":true,\"Closed\":false,\"AttemptsCount\":0,\"Ignore\":false",
                System.IO.File.ReadAllText(System.IO.Path.Combine(Stand.DataDirectory, "data.json")));
            worker.Elapsed();
            Assert.Equal(OrderStatus.Closed, order.Status);
        }

        [Fact]
        public void OpeningTheCafeSessionClearsIgnoreMarksUnlessTurnedOffAndPrunesTheStorages()
        {
            // Two passes, with the setting left unset (null) and set to false; order numbers in
            // the 540s and 550s keep the passes apart.
            foreach (var closeOnOpen in new bool?[] { null, false })
            {
                var config = V2(Source(""));
                ((V2)config.Versions.Single()).CloseOrdersOnOpenSession = closeOnOpen;
                using var stand = new Stand(config);
                stand.Start();
                var number = closeOnOpen == null ? 540 : 550;
                var ignored = Marked(stand.Front.AddOrder(number + 1, 100, null, null));
                ignored.Ignore();
                var closed = Marked(stand.Front.AddOrder(number + 2, 100, null, null));
                closed.SetClosed();
                var old = new KitchenOrderData { KitchenOrderId = Guid.NewGuid() };
                var fresh = new KitchenOrderData { KitchenOrderId = Guid.NewGuid() };
                ExternalDataStorage.AddOrUpdate(old);
                ExternalDataStorage.AddOrUpdate(fresh);
                // Backdated to 25 hours ago after being stored; opening the session must drop this
                // entry and keep the fresh one.
                old.LastUpdated = DateTime.Now.AddHours(-25);

                stand.Front.OpenCafeSession();

                // Ignore marks are cleared only when the setting is unset: null leaves the order
                // active, false leaves it ignored.
                Assert.Equal(closeOnOpen == null, ignored.IsActive());
                Assert.Null(IgnoreStorage.GetData(closed.Id));
                Assert.Null(ExternalDataStorage.GetData(old.KitchenOrderId));
                Assert.NotNull(ExternalDataStorage.GetData(fresh.KitchenOrderId));
            }
        }

        [Fact]
        public void FailuresOfElapsedAreCountedAndAnUnexpectedOneAsksForOnePopupPerStreak()
        {
            using var stand = new Stand(Notifying());
            var front = OpenFront(stand);
            // A pickup order already closed on the front: the run logs it as already closed,
            // counts one attempt and leaves the stored closed flag false.
            var pickup = Marked(front.AddDeliveryOrder(561, OrderServiceTypes.DeliveryByClient, 100, null));
            front.SetStatus(561, OrderStatus.Closed);
            var worker = new DeliveryCloseWorker(isRun: false);
            worker.Elapsed();
            Assert.Contains($"Order 561:{pickup.Id} already closed.", stand.Output);
            Assert.Equal(1, IgnoreStorage.GetData(pickup.Id).AttemptsCount);
            Assert.False(pickup.IsClosed());

            var broken = Marked(front.AddOrder(562, 100, null, null));
            var signIn = front.CurrentUser;
            // Changing the signed-in user's pin makes sign-in fail for the marked order, so two
            // runs give two attempts but only one popup.
            signIn.Pin = "0000";
            worker.Elapsed();
            worker.Elapsed();
            Assert.Equal(1, stand.Count(Popup));
            Assert.Equal(2, IgnoreStorage.GetData(broken.Id).AttemptsCount);

            // With the pin restored the next run closes the order, which ends the run of failures;
            // failing again with a new order asks for a second popup.
            signIn.Pin = Consts.DefaultUserPin;
            worker.Elapsed();
            Assert.Equal(OrderStatus.Closed, broken.Status);
            signIn.Pin = "0000";
            Marked(front.AddOrder(563, 100, null, null));
            worker.Elapsed();
            Assert.Equal(2, stand.Count(Popup));
        }
    }
}
