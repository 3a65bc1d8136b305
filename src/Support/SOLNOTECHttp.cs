/*
 * One HTTP client for one link (a unit or a service). Requests go one at a time, paths resolve
 * against the linked address as URIs do, and after each request the answer is described by
 * Answered, Succeeded, Status, Outcome, NoAnswerReason and Response (kept until the next one).
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace SOLNOTEC.Support
{
    public class SOLNOTECHttp : IDisposable
    {
        /// <summary>
        /// Receives a trace line for each Link, each attempt, each answer with its status and
        /// outcome, each attempt that got no answer, and Dispose.
        /// </summary>
        public Action<string> onConsole;
        /// <summary>
        /// Receives only failures other than HttpRequestException and OperationCanceledException,
        /// and none once Dispose has set disposed; after such a failure no further try is made.
        /// </summary>
        public Action<string, Exception> onException;

        /// <summary>
        /// Set only inside request under requestLock, which resets all six at its start; they
        /// describe the latest request until the next one begins.
        /// </summary>
        public bool Answered { get; private set; }
        public bool Succeeded { get; private set; }
        public int Status { get; private set; }
        public string NoAnswerReason { get; private set; } = string.Empty;
        /// <summary>
        /// None only before the first request; from then on it is NoAnswer or what classify gives
        /// for the status.
        /// </summary>
        public HttpOutcome Outcome { get; private set; } = HttpOutcome.None;
        /// <summary>
        /// Owned here: it is disposed when the next request starts, and its body has already been
        /// read into the string that request returned.
        /// </summary>
        public HttpResponseMessage Response { get; private set; }

        // the top-level media types; a kind that starts with one of these is an Accept value
        private static readonly HashSet<string> mediaTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "application", "audio", "font", "image", "message", "model", "multipart", "text", "video" };

        /// <summary>
        /// Both are read only when Link builds a handler, so every client keeps what was given at
        /// construction.
        /// </summary>
        private readonly bool acceptAnyCertificate;
        private readonly bool allowRedirect;
        private readonly object requestLock = new object();
        /// <summary>
        /// Kept apart from requestLock so headers and the bearer can be changed while a request
        /// runs; build holds it only while copying them.
        /// </summary>
        private readonly object headerLock = new object();
        private readonly Dictionary<string, string> defaultHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private HttpClient client;
        private Uri baseUri;
        private string bearer;
        /// <summary>
        /// Volatile because Dispose sets it without a lock, while a request holding requestLock
        /// checks it between tries and in its catches.
        /// </summary>
        private volatile bool disposed;

        public SOLNOTECHttp(bool acceptAnyCertificate, bool allowRedirect)
        {
            this.acceptAnyCertificate = acceptAnyCertificate;
            this.allowRedirect = allowRedirect;
        }

        /// <summary>Points the client at url; kind is the Accept media type or, when it is not one, the User-Agent.</summary>
        public void Link(string url, int timeoutSeconds, string kind)
        {
            onConsole?.Invoke("SOLNOTECHttp.Link " + url + " " + timeoutSeconds + "s " + kind);
            HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = allowRedirect };
            if (acceptAnyCertificate) handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
            // A timeout of zero or below falls back to 100 seconds; the handler is disposed with
            // the client because the second argument is true.
            HttpClient fresh = new HttpClient(handler, true) { Timeout = TimeSpan.FromSeconds(timeoutSeconds > 0 ? timeoutSeconds : 100) };
            if (!string.IsNullOrEmpty(kind))
            {
                // The part before the first slash decides: "application/json" gives "application",
                // a top-level type, so it becomes Accept; "Agent/2.0", or "agent" with no slash,
                // becomes the User-Agent.
                int slash = kind.IndexOf('/');
                if (slash > 0 && mediaTypes.Contains(kind.Substring(0, slash))) fresh.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(kind));
                else fresh.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", kind);
            }
            // Taken so a running request finishes with the old client before that client is
            // disposed and swapped; the handler is built outside the lock.
            lock (requestLock)
            {
                client?.Dispose();
                client = fresh;
                baseUri = new Uri(url, UriKind.Absolute);
            }
        }

        public void AddDefaultHeader(string name, string value)
        {
            // A later call with the same name, in any letter case, replaces the value; a null
            // value is sent as an empty header.
            lock (headerLock) defaultHeaders[name] = value ?? string.Empty;
        }

        /// <summary>Sends this token as the bearer on every later request, in place of an earlier one.</summary>
        public void AddBearerAuthentication(string token)
        {
            // A null or empty token stops the Authorization header from being set at all.
            lock (headerLock) bearer = token;
        }

        /// <summary>GETs path, trying up to tries times while no answer comes; returns the body.</summary>
        public string getString(string path, int tries)
        {
            // The only caller that passes tries above one; posts and other sends are attempted
            // once.
            return request("GET", path, null, null, null, tries);
        }

        public string postString(string path, string body, IDictionary<string, string> headers, string contentType)
        {
            return request("POST", path, body, headers, contentType, 1);
        }

        public string sendString(string method, string path, string body, IDictionary<string, string> headers, string contentType)
        {
            return request(method, path, body, headers, contentType, 1);
        }

        /// <summary>Url-encodes name/value pairs as a=1&amp;b=2; a null value is empty.</summary>
        public static string form(params string[] namesAndValues)
        {
            StringBuilder text = new StringBuilder();
            // An odd count leaves the last name with an empty value: form("q", "a b", "x") gives
            // "q=a%20b&x=".
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                if (text.Length > 0) text.Append('&');
                text.Append(Uri.EscapeDataString(namesAndValues[i] ?? string.Empty)).Append('=');
                if (i + 1 < namesAndValues.Length) text.Append(Uri.EscapeDataString(namesAndValues[i + 1] ?? string.Empty));
            }
            return text.ToString();
        }

        /// <summary>
        /// Returns the body for any status, error statuses included, and an empty string when
        /// nothing was answered; callers tell the two apart through Answered and Outcome.
        /// </summary>
        private string request(string method, string path, string body, IDictionary<string, string> headers, string contentType, int tries)
        {
            lock (requestLock)
            {
                // The previous answer is released first, so Response never outlives the next call.
                Response?.Dispose();
                Response = null;
                Answered = false;
                Succeeded = false;
                Status = 0;
                Outcome = HttpOutcome.NoAnswer;
                NoAnswerReason = string.Empty;
                // A local copy, so the timeout message reads the client this request used.
                HttpClient http = client;
                if (disposed || http == null)
                {
                    NoAnswerReason = disposed ? "closed" : "not linked";
                    return string.Empty;
                }
                Uri uri = new Uri(baseUri, path ?? string.Empty);
                // Only a request that got no answer is tried again; any status ends the loop.
                for (int attempt = 1; attempt <= Math.Max(1, tries) && !disposed; attempt++)
                {
                    onConsole?.Invoke("SOLNOTECHttp " + method + " " + uri + (attempt > 1 ? " (try " + attempt + ")" : string.Empty));
                    try
                    {
                        HttpResponseMessage answer;
                        // Send blocks this thread until the whole answer, body included, is
                        // buffered or the timeout passes; the request message is disposed once
                        // sent, while the answer is kept in Response.
                        using (HttpRequestMessage message = build(method, uri, body, headers, contentType))
                            answer = http.Send(message);
                        Response = answer;
                        Answered = true;
                        Status = (int)answer.StatusCode;
                        Succeeded = answer.IsSuccessStatusCode;
                        Outcome = classify(Status);
                        // Send buffered the body already, so this reads from memory on the calling
                        // thread.
                        string text = answer.Content.ReadAsStringAsync().GetAwaiter().GetResult() ?? string.Empty;
                        onConsole?.Invoke("SOLNOTECHttp " + method + " " + uri + " " + Status + " " + Outcome);
                        return text;
                    }
                    catch (HttpRequestException e) { NoAnswerReason = e.Message; }
                    catch (OperationCanceledException) { NoAnswerReason = disposed ? "closed" : "no answer within " + http.Timeout.TotalSeconds + "s"; }
                    catch (Exception e)
                    {
                        // A client closed under a running request is no fault to report.
                        if (!Answered) NoAnswerReason = disposed ? "closed" : e.Message;
                        if (!disposed) onException?.Invoke("SOLNOTECHttp " + method + " " + uri, e);
                        return string.Empty;
                    }
                    // Reached after a transport failure or a timeout; the next try starts at once,
                    // with no pause.
                    onConsole?.Invoke("SOLNOTECHttp " + method + " " + uri + " no answer: " + NoAnswerReason);
                }
                // Every try ended without an answer, or Dispose stopped the loop: Answered stays
                // false and Outcome stays NoAnswer.
                return string.Empty;
            }
        }

        private HttpRequestMessage build(string method, Uri uri, string body, IDictionary<string, string> headers, string contentType)
        {
            HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method), uri);
            // With no body no content is sent; with one, the text goes as UTF-8 under contentType,
            // or text/plain when that is empty.
            if (body != null) message.Content = new StringContent(body, Encoding.UTF8, string.IsNullOrEmpty(contentType) ? "text/plain" : contentType);
            lock (headerLock)
            {
                // Defaults go first and per-call headers are added after them, not in their place;
                // a content header such as Content-Type is refused by request headers and so
                // dropped, so it must come through contentType.
                foreach (KeyValuePair<string, string> header in defaultHeaders) message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                // Set through the typed property, so it replaces any Authorization that came from
                // the default headers.
                if (!string.IsNullOrEmpty(bearer)) message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            }
            if (headers != null)
                foreach (KeyValuePair<string, string> header in headers) message.Headers.TryAddWithoutValidation(header.Key, header.Value);
            return message;
        }

        private static HttpOutcome classify(int status)
        {
            // For example, 204 is Ok; 401 and 403 are Refused; 429 and 503 are Later; 400, 404 and
            // a 3xx that was not followed are Failed.
            if (status >= 200 && status < 300) return HttpOutcome.Ok;
            if (status == 401 || status == 403) return HttpOutcome.Refused;
            if (status == 429 || status >= 500) return HttpOutcome.Later;
            return HttpOutcome.Failed;
        }

        /// <summary>Closes the client; a request under way ends without an answer.</summary>
        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECHttp.Dispose");
            // Set before the client is disposed, so a request cut short reports "closed" and
            // raises no onException; no lock is taken, so a running Send is cancelled rather than
            // waited for, and every later request answers "closed".
            disposed = true;
            client?.Dispose();
        }
    }
}
