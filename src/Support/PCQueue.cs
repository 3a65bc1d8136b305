/*
 * A producer/consumer queue with one named worker thread that hands each item, in order, to
 * onDequeued. It holds at most capacity items; Enqueue waits for room, TryEnqueue does not.
 * Stop ends the worker, either after the queued items (drainFirst) or dropping them.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class PCQueue<T> : IDisposable
    {
        public Action<T> onDequeued;
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private readonly string name;
        private readonly int capacity;
        private readonly Queue<T> items = new Queue<T>();
        private readonly object gate = new object();
        private readonly Thread worker;
        private bool stopping;

        public PCQueue(string name, ThreadPriority priority, int capacity)
        {
            this.name = name;
            this.capacity = Math.Max(1, capacity);
            worker = new Thread(run) { Name = name, Priority = priority, IsBackground = true };
            worker.Start();
        }

        /// <summary>Queues the item, waiting while the queue is full; after Stop the item is dropped.</summary>
        public void Enqueue(T item)
        {
            lock (gate)
            {
                while (!stopping && items.Count >= capacity) Monitor.Wait(gate);
                if (stopping)
                {
                    onConsole?.Invoke("PCQueue[" + name + "] stopped, item dropped");
                    return;
                }
                items.Enqueue(item);
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>Queues the item unless the queue is stopped or full.</summary>
        public bool TryEnqueue(T item)
        {
            lock (gate)
            {
                if (stopping || items.Count >= capacity) return false;
                items.Enqueue(item);
                Monitor.PulseAll(gate);
                return true;
            }
        }

        /// <summary>Ends the worker after the queued items (drainFirst) or dropping them, and waits for it
        /// unless called on the worker itself.</summary>
        public void Stop(bool drainFirst)
        {
            onConsole?.Invoke("PCQueue[" + name + "].Stop " + drainFirst);
            lock (gate)
            {
                stopping = true;
                if (!drainFirst) items.Clear();
                Monitor.PulseAll(gate);
            }
            if (Thread.CurrentThread != worker) worker.Join();
        }

        public void Dispose()
        {
            Stop(false);
        }

        private void run()
        {
            while (true)
            {
                T item;
                lock (gate)
                {
                    while (items.Count == 0 && !stopping) Monitor.Wait(gate);
                    // Stopping with nothing left (a drain is done, or the items were dropped).
                    if (items.Count == 0) break;
                    item = items.Dequeue();
                    Monitor.PulseAll(gate);
                }
                try { onDequeued?.Invoke(item); }
                catch (Exception e) { onException?.Invoke("PCQueue[" + name + "]", e); }
            }
            onConsole?.Invoke("PCQueue[" + name + "] ended");
        }
    }
}
