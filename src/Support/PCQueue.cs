using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class PCQueue<T> : IDisposable
    {
        public Action<T> onDequeued;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public PCQueue(string name, ThreadPriority priority, int capacity) { throw new NotImplementedException(); }
        public void Enqueue(T item) { throw new NotImplementedException(); }
        public bool TryEnqueue(T item) { throw new NotImplementedException(); }
        public void Stop(bool drainFirst) { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
    }
}
