/*
 * Calls onTimedout every interval on its own thread; calls never overlap. Failed() doubles the
 * wait (up to backoffMaximum), Succeeded() returns it to the interval, and the wait is never under
 * minimum. PollNow() runs a poll at once on the same thread.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECPolling : IDisposable
    {
        public Action onTimedout;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        // the shortest wait in seconds, when above zero
        public double minimum;
        // the longest wait Failed() backs off to, in seconds, when above zero
        public double backoffMaximum;
        // runs the polling thread below normal priority
        public bool lowPriority;

        /// <summary>The current wait between polls, in seconds.</summary>
        public double Interval { get; private set; }

        private readonly object gate = new object();
        private double interval;
        private long due;
        private bool pollNow;
        private bool stopped;
        private Thread thread;

        /// <summary>Polls every seconds from now on, starting the thread on the first call.</summary>
        public void Start(double seconds)
        {
            onConsole?.Invoke("SOLNOTECPolling.Start " + seconds);
            lock (gate)
            {
                if (stopped) return;
                interval = seconds;
                Interval = floor(seconds);
                due = Environment.TickCount64 + milliseconds(Interval);
                if (thread == null)
                {
                    thread = new Thread(run) { Name = "SOLNOTECPolling", IsBackground = true, Priority = lowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal };
                    thread.Start();
                }
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>Doubles the wait, up to backoffMaximum when that is set.</summary>
        public void Failed()
        {
            lock (gate)
            {
                double next = Interval * 2;
                if (backoffMaximum > 0) next = Math.Min(next, Math.Max(backoffMaximum, floor(interval)));
                Interval = floor(next);
                onConsole?.Invoke("SOLNOTECPolling.Failed next wait " + Interval + "s");
            }
        }

        /// <summary>Returns the wait to the interval given to Start.</summary>
        public void Succeeded()
        {
            lock (gate) Interval = floor(interval);
        }

        /// <summary>Runs a poll at once on the polling thread.</summary>
        public void PollNow()
        {
            lock (gate)
            {
                pollNow = true;
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>Stops polling; waits for a running call unless called from it.</summary>
        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECPolling.Dispose");
            Thread running;
            lock (gate)
            {
                stopped = true;
                running = thread;
                Monitor.PulseAll(gate);
            }
            if (running != null && Thread.CurrentThread != running) running.Join();
        }

        private double floor(double seconds)
        {
            return minimum > 0 ? Math.Max(seconds, minimum) : seconds;
        }

        private static long milliseconds(double seconds)
        {
            return (long)Math.Min(seconds * 1000, int.MaxValue);
        }

        private void run()
        {
            while (true)
            {
                lock (gate)
                {
                    while (!stopped && !pollNow)
                    {
                        long left = due - Environment.TickCount64;
                        if (left <= 0) break;
                        Monitor.Wait(gate, (int)Math.Min(left, int.MaxValue));
                    }
                    if (stopped) return;
                    pollNow = false;
                }
                try { onTimedout?.Invoke(); }
                catch (Exception e) { onException?.Invoke("SOLNOTECPolling", e); }
                // The next wait is counted from the end of this call, so it sees a Failed() or
                // Succeeded() made during the call.
                lock (gate) due = Environment.TickCount64 + milliseconds(Interval);
            }
        }
    }
}
