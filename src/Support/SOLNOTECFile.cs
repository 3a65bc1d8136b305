using System;
using System.Collections.Generic;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECFile
    {
        public static void EnsureDirectory(string folder) { throw new NotImplementedException(); }
        public static List<string> List(string folder, string pattern) { throw new NotImplementedException(); }
        public static bool Exists(string folder, string name) { throw new NotImplementedException(); }
        public static void WriteAtomic(string folder, string name, string text) { throw new NotImplementedException(); }
        public static void Delete(string folder, string name) { throw new NotImplementedException(); }
    }

    public class SOLNOTECFileFlag : IDisposable
    {
        public Action<bool> onChanged;
        public Action<string, Exception> onException;
        public SOLNOTECFileFlag(string folder, string name) { throw new NotImplementedException(); }
        public bool isSet { get; private set; }
        public void Start() { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
    }

    public class SOLNOTECLogger
    {
        public Action<string> displayMessage;
        public void Start() { throw new NotImplementedException(); }
        public void Stop() { throw new NotImplementedException(); }
        public void Log(string message) { throw new NotImplementedException(); }
    }
}
