using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Producer-consumer queue: one worker thread, named after the queue, hands each item to
    /// onDequeued in order. At most size items wait; TryEnqueue refuses more, and refuses all
    /// after Stop.
    /// </summary>
    public class PCQueue<T>
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<T> onDequeued;

        private readonly string name;
        private readonly int size;
        private readonly Queue<T> items = new Queue<T>();
        private readonly Thread worker;
        private bool stopped;

        public PCQueue(string name, ThreadPriority priority, int size)
        {
            this.name = name;
            this.size = size;
            worker = new Thread(run) { Name = name, Priority = priority, IsBackground = true };
            worker.Start();
        }

        public bool TryEnqueue(T item)
        {
            lock (items)
            {
                if (stopped || items.Count >= size)
                {
                    onConsole?.Invoke($"{name}: refused ({(stopped ? "stopped" : "full")})");
                    return false;
                }
                items.Enqueue(item);
                Monitor.Pulse(items);
                return true;
            }
        }

        private void run()
        {
            while (true)
            {
                T item;
                lock (items)
                {
                    while (items.Count == 0 && !stopped)
                        Monitor.Wait(items);
                    if (items.Count == 0)
                        return;
                    item = items.Dequeue();
                }
                try
                {
                    onDequeued?.Invoke(item);
                }
                catch (Exception ex)
                {
                    onException?.Invoke(name, ex);
                }
            }
        }

        /// <summary>
        /// Ends the worker. With wait, the waiting items are still handled and Stop returns when
        /// they are done; without, they are dropped and the item in hand finishes on its own.
        /// </summary>
        public void Stop(bool wait)
        {
            onConsole?.Invoke($"{name}: stop (wait {wait})");
            lock (items)
            {
                stopped = true;
                if (!wait)
                    items.Clear();
                Monitor.PulseAll(items);
            }
            if (wait && Thread.CurrentThread != worker)
                worker.Join();
        }

        public void Dispose()
        {
            Stop(false);
        }
    }
}
