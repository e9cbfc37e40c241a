/*
 * Runs a derived class's Elapsed repeatedly on the thread pool, waiting the given interval between
 * runs, until the worker is stopped or disposed. Start hands the loop to a Polly retry policy
 * without awaiting it, so Start returns at once. Stop and Dispose only change the two flags, and
 * Stop also cancels the pending wait.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Polly;
using Polly.Retry;
using Resto.Front.Api;

namespace Plugin.AutoClosing.App.Workers
{
    public abstract class BaseWorker : IDisposable
    {
        private bool _disposed;
        /// <summary>
        /// Starts true so the first Start passes its guard.
        /// </summary>
        private bool _stoped;
        private readonly TimeSpan _interval;
        private readonly string _name;
        private readonly AsyncRetryPolicy<bool> _retryPolicy;
        private CancellationTokenSource _cancellation;

        public ILog Logger { get; private set; }

        /// <summary>
        /// With isRunOnInitialization, Start runs inside this base constructor, so the first
        /// Elapsed may begin on a pool thread before a derived constructor finishes.
        /// </summary>
        protected BaseWorker(string name, TimeSpan interval, bool isRunOnInitialization = false, ILog logger = null)
        {
            _name = name;
            Logger = logger ?? PluginContext.Logger;
            _interval = interval;
            _disposed = false;
            _stoped = true;

            // The predicate ignores the result, so a run that returned false, such as one where
            // Elapsed threw, is retried just like a success.
            _retryPolicy = Policy.HandleResult<bool>(_ => !_disposed && !_stoped)
                .WaitAndRetryForeverAsync(item => interval);

            if (isRunOnInitialization)
                Start();
        }

        public void Start()
        {
            try
            {
                if (!_disposed && _stoped)
                {
                    _stoped = false;
                    _cancellation = new CancellationTokenSource();
                    _retryPolicy.ExecuteAsync(_ => Execute(), _cancellation.Token);
                    Logger?.InfoFormat("Worker {0} started with interval: {1}", _name, _interval);
                }
            }
            catch (Exception ex)
            {
                Logger?.Error(string.Format("Start Error: {0}", ex));
            }
        }

        /// <summary>
        /// A running Elapsed finishes, and the pending wait is cancelled, so the loop ends there
        /// and a later Start runs only its own loop.
        /// </summary>
        public void Stop()
        {
            if (!_disposed && !_stoped)
            {
                _stoped = true;
                _cancellation.Cancel();
                Logger?.InfoFormat("Worker {0} stoped", _name);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private Task<bool> Execute()
        {
            try
            {
                return Task.Run(() =>
                {
                    // A run queued when Stop or Dispose is called exits here without calling
                    // Elapsed. The policy then sees the changed flags and ends the loop.
                    if (_disposed || _stoped)
                        return false;

                    try
                    {
                        Elapsed();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Worker " + _name + " return exception: " + ex.Message, ex);
                        return false;
                    }
                });
            }
            catch (Exception ex)
            {
                Logger?.Error(string.Format("Execute Error: {0}", ex));
                return Task.FromResult(false);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // The token is not cancelled here, so a pending wait runs out before the loop sees the
            // flags and ends.
            if (!_disposed)
            {
                _stoped = true;
                _disposed = true;
            }
        }

        ~BaseWorker()
        {
            Dispose(false);
        }

        public abstract void Elapsed();
    }
}
