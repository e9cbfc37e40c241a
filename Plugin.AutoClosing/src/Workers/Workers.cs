/*
 * Builds both close workers and pushes them as one CompositeDisposable onto the subscription
 * stack, so a single disposal releases both.
 */
using System;
using System.Reactive.Disposables;
using System.Collections.Generic;

namespace Plugin.AutoClosing.App.Workers
{
    public static class Workers
    {
        public static void Initialize(Stack<IDisposable> subscriptions)
        {
            subscriptions.Push(new CompositeDisposable()
            {
                new DeliveryCloseWorker(),
				new StorageLimitCloseWorker()
			});
        }
    }
}
