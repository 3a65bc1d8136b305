/*
 * A flag that is set while a file exists. After Start it polls the file and raises onChanged
 * when the flag flips.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECFileFlag : IDisposable
    {
        public Action<bool> onChanged;
        public Action<string, Exception> onException;

        public bool isSet { get; private set; }

        private const int cPollMilliseconds = 300;
        private readonly string folder;
        private readonly string name;
        private readonly object gate = new object();
        private Timer timer;
        private bool disposed;

        public SOLNOTECFileFlag(string folder, string name)
        {
            this.folder = folder;
            this.name = name;
        }

        /// <summary>Reads the flag, then watches it.</summary>
        public void Start()
        {
            lock (gate)
            {
                if (disposed || timer != null) return;
                try { isSet = SOLNOTECFile.Exists(folder, name); }
                catch (Exception e) { onException?.Invoke("SOLNOTECFileFlag.Start " + name, e); }
                // One-shot timer, armed again after each check, so checks never overlap.
                timer = new Timer(check, null, cPollMilliseconds, Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                disposed = true;
                timer?.Dispose();
                timer = null;
            }
        }

        private void check(object state)
        {
            lock (gate) if (disposed) return;
            try
            {
                bool now = SOLNOTECFile.Exists(folder, name);
                if (now != isSet)
                {
                    isSet = now;
                    onChanged?.Invoke(now);
                }
            }
            catch (Exception e) { onException?.Invoke("SOLNOTECFileFlag " + name, e); }
            lock (gate)
            {
                if (!disposed) timer?.Change(cPollMilliseconds, Timeout.Infinite);
            }
        }
    }
}
