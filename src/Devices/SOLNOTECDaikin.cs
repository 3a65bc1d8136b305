using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    public class SOLNOTECDaikin : SOLNOTECBaseActions
    {
        public Action onInvalidIP;
        public List<DaikinUnit> units { get { throw new NotImplementedException(); } }
        public void setConsole(Action<string> console) { throw new NotImplementedException(); }
        public Dictionary<string, string> checkLogins(string text) { throw new NotImplementedException(); }
        public bool? checkLogin(string host, string login) { throw new NotImplementedException(); }
        public void Link(string text) { throw new NotImplementedException(); }
        public override void Dispose() { throw new NotImplementedException(); }
    }
}
