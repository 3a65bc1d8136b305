/*
 * What a client of devices (a local network or a cloud account) shares with the driver: its
 * settings, whether it is online and linked, and the callbacks through which it reports the
 * devices it finds and the passes it makes.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseActions : IDisposable
    {
        public bool isCentigrade { get; set; }
        public int pollingSeconds { get; set; }
        public bool isOnline { get; set; }
        public bool isLinked { get; set; }

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onError;
        // a discovery pass begins and ends
        public Action onBegin;
        public Action onEnd;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;
        // the account's token no longer works, a new sign-in is needed
        public Action onInvalidToken;

        public virtual void Dispose()
        {
        }
    }
}
