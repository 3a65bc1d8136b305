using System;
using System.Net.Http;

namespace SOLNOTEC.Support
{
    public enum HttpOutcome { None, Ok, Refused, Later, Failed, NoAnswer }

    public class SOLNOTECHttp : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public SOLNOTECHttp(bool a, bool b) { throw new NotImplementedException(); }
        public bool Answered { get; private set; }
        public bool Succeeded { get; private set; }
        public int Status { get; private set; }
        public string NoAnswerReason { get; private set; }
        public HttpOutcome Outcome { get; private set; }
        public HttpResponseMessage Response { get; private set; }
        public void Link(string url, int timeoutSeconds, string kind) { throw new NotImplementedException(); }
        public void AddDefaultHeader(string name, string value) { throw new NotImplementedException(); }
        public void AddBearerAuthentication(string token) { throw new NotImplementedException(); }
        public string getString(string path, int tries) { throw new NotImplementedException(); }
        public string postString(string path, string body, object headers, string contentType) { throw new NotImplementedException(); }
        public string sendString(string method, string path, string body, object headers, string contentType) { throw new NotImplementedException(); }
        public static string form(params string[] namesAndValues) { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
    }
}
