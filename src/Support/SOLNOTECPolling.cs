using System;

namespace SOLNOTEC.Support
{
    public class SOLNOTECPolling : IDisposable
    {
        public Action onTimedout;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public double minimum;
        public double backoffMaximum;
        public bool lowPriority;
        public double Interval { get; private set; }
        public void Start(double seconds) { throw new NotImplementedException(); }
        public void Failed() { throw new NotImplementedException(); }
        public void Succeeded() { throw new NotImplementedException(); }
        public void PollNow() { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
    }
}
