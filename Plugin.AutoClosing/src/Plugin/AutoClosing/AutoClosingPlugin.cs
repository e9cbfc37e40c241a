using System;
using System.Collections.Generic;
using Resto.Front.Api;

namespace Plugin.AutoClosing
{
    /// <summary>
    /// The class the front creates when it loads the plugin and disposes when it unloads it.
    /// </summary>
    public sealed class AutoClosingPlugin : IFrontPlugin
    {
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        public AutoClosingPlugin()
        {
            Main.Run(subscriptions);
        }

        public void Dispose()
        {
            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }

            Main.Stop();
        }
    }
}
