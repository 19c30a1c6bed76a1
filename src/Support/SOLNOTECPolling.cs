using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Timer poller with back-off. After Start(seconds), onTimedout fires every interval. Each
    /// Failed after the first doubles the interval, up to backoffMaximum seconds; Succeeded
    /// returns to the start interval. A tick does not overlap the previous one.
    /// </summary>
    public class SOLNOTECPolling
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onTimedout;

        /// <summary>
        /// Longest interval, in seconds, that back-off reaches. Never below the start interval.
        /// </summary>
        public int backoffMaximum { get; set; } = 900;

        /// <summary>
        /// Runs onTimedout at below-normal thread priority.
        /// </summary>
        public bool lowPriority { get; set; } = true;

        /// <summary>
        /// The owner whose release disposes this poller. Defaults to ambient at creation.
        /// </summary>
        public object scope { get; set; }

        /// <summary>
        /// The owner that pollers created from now on belong to.
        /// </summary>
        public static object ambient { get; set; }

        private static readonly List<SOLNOTECPolling> live = new List<SOLNOTECPolling>();

        private readonly object locker = new object();
        private Timer timer;
        private int start;
        private int interval;
        private int failures;
        private bool disposed;

        public SOLNOTECPolling()
        {
            scope = ambient;
            lock (live) { live.Add(this); }
        }

        /// <summary>
        /// Disposes every poller whose scope is owner.
        /// </summary>
        public static void release(object owner)
        {
            List<SOLNOTECPolling> owned;
            lock (live) { owned = live.FindAll(p => p.scope == owner); }
            foreach (var poller in owned)
                poller.Dispose();
            if (ambient == owner)
                ambient = null;
        }

        public void Start(int seconds)
        {
            onConsole?.Invoke($"SOLNOTECPolling.Start({seconds})");
            lock (locker)
            {
                if (disposed)
                    return;
                start = interval = Math.Max(1, seconds);
                failures = 0;
                timer?.Dispose();
                timer = new Timer(tick);
                schedule();
            }
        }

        public void Failed()
        {
            lock (locker)
            {
                failures++;
                if (failures > 1)
                    interval = Math.Max(start, Math.Min(interval * 2, backoffMaximum));
                onConsole?.Invoke($"SOLNOTECPolling.Failed {failures}: next in {interval} s");
                schedule();
            }
        }

        public void Succeeded()
        {
            lock (locker)
            {
                bool backedOff = interval != start;
                failures = 0;
                interval = start;
                if (backedOff)
                    schedule();
            }
        }

        private void schedule()
        {
            if (!disposed)
                timer?.Change(interval * 1000L, Timeout.Infinite);
        }

        private void tick(object state)
        {
            if (disposed)
                return;
            var thread = Thread.CurrentThread;
            var priority = thread.Priority;
            try
            {
                if (lowPriority)
                    thread.Priority = ThreadPriority.BelowNormal;
                onTimedout?.Invoke();
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECPolling", ex);
            }
            finally
            {
                thread.Priority = priority;
            }
            lock (locker) { schedule(); }
        }

        public void Dispose()
        {
            lock (locker)
            {
                disposed = true;
                timer?.Dispose();
                timer = null;
            }
            lock (live) { live.Remove(this); }
        }
    }
}
