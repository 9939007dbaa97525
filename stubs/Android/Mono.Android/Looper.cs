// Stands in for Android's main Looper: one thread that runs posted work in order, the app's UI thread.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Android.OS
{
    public sealed class Looper
    {
        private static readonly object _lock = new object();
        private static Looper _mainLooper;
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly Thread _thread;

        private Looper()
        {
            // The main thread starts on first use of MainLooper and is a background thread, so it
            // does not keep the process alive; Android runs the main looper on the app's starting
            // thread.
            _thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            _thread.Start();
        }

        /// <summary>
        /// Raised on the main thread when posted work throws; Android would end the app here.
        /// </summary>
        public static event Action<Exception> Failed;

        public static Looper MainLooper
        {
            get
            {
                lock (_lock)
                {
                    return _mainLooper ?? (_mainLooper = new Looper());
                }
            }
        }

        public bool IsCurrentThread => Thread.CurrentThread == _thread;

        public void Post(Action action) => _queue.Add(action);

        public void PostDelayed(Action action, long delayMillis)
        {
            Timer timer = null;
            timer = new Timer(_ =>
            {
                timer.Dispose();
                Post(action);
            });
            timer.Change(Math.Max(0, delayMillis), Timeout.Infinite);
        }

        /// <summary>
        /// Runs the action on the main thread and waits until it has run.
        /// </summary>
        public void Send(Action action)
        {
            if (IsCurrentThread)
            {
                action();
                return;
            }

            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    done.Set();
                });
                done.Wait();
            }
            if (error != null)
                throw new AggregateException(error);
        }

        private void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new LooperSynchronizationContext(this));
            // The loop never ends, since this stub has no quit, unlike Android's Looper.
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    if (Failed != null)
                        Failed(e);
                    else
                        Console.Error.WriteLine(e);
                }
            }
        }

        private sealed class LooperSynchronizationContext : SynchronizationContext
        {
            private readonly Looper _looper;

            public LooperSynchronizationContext(Looper looper)
            {
                _looper = looper;
            }

            public override void Post(SendOrPostCallback d, object state) => _looper.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => _looper.Send(() => d(state));

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
