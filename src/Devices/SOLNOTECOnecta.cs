/*
 * Keeps a connection to a heat-pump cloud service. An OAuth authorization code is exchanged for
 * tokens, the access token is renewed from the refresh token when it runs out, and a poll schedule
 * reads the gateway devices into unit objects. Token requests, each poll and each change take
 * tokenLock, so only one request is in flight at a time and Dispose waits for it. Every API answer
 * passes through readRateLimit, which records the day's remaining quota and, on a 429, sets a time
 * before which rateLimited blocks further requests. Link must run first: it creates the API
 * client, the action queue and the schedule, and units send their changes back through patch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Daikin units through the Onecta cloud: the identity service issues the tokens, the API lists the gateway
    /// devices and takes changes. Polls on a schedule, keeps the daily request count the service reports and
    /// stops asking while a 429 wait is running.</summary>
    public class SOLNOTECOnecta : SOLNOTECBaseActions
    {
        #region "SOLNOTECOnecta constants..."
        public const string cIdp = "https://idp.onecta.daikineurope.com/";
        public const string cApi = "https://api.onecta.daikineurope.com/";
        public const string cScope = "openid onecta:basic.integration";
        public const int    cMinimum = 600;                                                                 // Shortest poll interval, in seconds.
        /// <summary>
        /// Default poll interval in seconds; Link raises any value below cMinimum to cMinimum, so
        /// 300 would become 600.
        /// </summary>
        public const int    cDefault = 900;
        public const int    cHoldSeconds = 90;
        /// <summary>
        /// Timeout passed to the long-lived identity and API clients; the throwaway client in
        /// checkLogin is given 8 instead.
        /// </summary>
        public const int    cTimeout = 20;
        #endregion

        #region "SOLNOTECOnecta variables..."
        private SOLNOTECHttp                       apiHttp;                                                    // Onecta.
        private SOLNOTECHttp                       idpHttp;                                                    // Identity.

        private SOLNOTECPolling                    polling;

        /// <summary>
        /// Actions handed in by units through onWrite; the dequeue handler set in Link just
        /// invokes each one.
        /// </summary>
        private PCQueue<Action>                 queue;
        /// <summary>
        /// Volatile because Dispose sets it on one thread while the poll and Link read it on
        /// others.
        /// </summary>
        private volatile bool                   disposed;
        /// <summary>
        /// Keeps a run of refused polls from raising the same error every cycle; it is cleared on
        /// the first poll that is not refused.
        /// </summary>
        private bool                            refusedReported;
        /// <summary>
        /// Raised only when the identity service hands back a refresh token that differs from the
        /// stored one, so the host can save it.
        /// </summary>
        public Action<string>                   onRefreshToken;
        /// <summary>
        /// Guards unitList only; callers get copies through units, so no lock is held while events
        /// run.
        /// </summary>
        private readonly object                 unitsLock = new object();
        /// <summary>
        /// Makes concurrent Link calls run one after another, so two schedules cannot both be
        /// started.
        /// </summary>
        private readonly object                 linkLock = new object();

        /// <summary>Serialises token renewal, the poll and changes against each other and against Dispose.</summary>
        private readonly object                 tokenLock = new object();

        private readonly List<DaikinOnectaUnit> unitList = new List<DaikinOnectaUnit>();
        private string                          accessToken = string.Empty;
        private DateTime                        accessExpires = DateTime.MinValue;
        /// <summary>No request is sent before this time after a 429 answer.</summary>
        private DateTime                        rateLimitUntil = DateTime.MinValue;
        private string                          _clientId = string.Empty;
        private string                          _clientSecret = string.Empty;
        private string                          _redirectUri = string.Empty;
        private string                          _refreshToken = string.Empty;
        private string                          _idpUrl = cIdp;
        private string                          _apiUrl = cApi;

        public string                           clientId                                                    { get { return _clientId; } set { _clientId = value; } }
        public string                           clientSecret                                                { get { return _clientSecret; } set { _clientSecret = value; } }
        public string                           redirectUri                                                 { get { return _redirectUri; } set { _redirectUri = value; } }
        public string                           refreshToken                                                { get { return _refreshToken; } set { _refreshToken = value; } }
        public string                           idpUrl                                                      { get { return _idpUrl; } set { _idpUrl = value; } }
        public string                           apiUrl                                                      { get { return _apiUrl; } set { _apiUrl = value; } }

        private int _remainingToday = -1;
        /// <summary>The requests left today as reported on the last answer, -1 until one has come.</summary>
        public int remainingToday                                  { get { return _remainingToday; } }
        private void setRemaining(int remaining) { _remainingToday = remaining; }

        /// <summary>
        /// Returns a snapshot, so the list can be walked while a poll adds units.
        /// </summary>
        public List<DaikinOnectaUnit>           units                                                       { get { lock (unitsLock) { return unitList.ToList(); } } }
        #endregion

        public SOLNOTECOnecta()
        {
            isCentigrade    = true;                                                                         // Onecta reports Celsius.
            pollingSeconds  = cDefault;
        }

        public override string ToString()
        {
            return string.Format("SOLNOTECOnecta units={0} remaining={1}", units.Count, remainingToday);
        }

        #region "SOLNOTECOnecta methods..."
        /// <summary>
        /// Pushes the console callback to every unit, client and queue that already exists; objects
        /// created later copy onConsole when they are made.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            lock (unitsLock)
                foreach (DaikinOnectaUnit unit in unitList) unit.setConsole(console);
            if (apiHttp != null) apiHttp.onConsole = console;
            if (idpHttp != null) idpHttp.onConsole = console;
            if (queue != null) queue.onConsole = console;
        }

        /// <summary>The URL to open for someone to sign their Daikin account in.</summary>
        public static string authorizeUrl(string clientId, string redirectUri, string state, string idp = cIdp)
        {
            // Builds an OAuth authorization-code request; every value is escaped and null becomes
            // empty. The caller's state travels through the sign-in and comes back to the redirect
            // address unchanged.
            return idp.TrimEnd('/') + "/authorize?response_type=code"
                + "&client_id=" + Uri.EscapeDataString(clientId ?? string.Empty)
                + "&redirect_uri=" + Uri.EscapeDataString(redirectUri ?? string.Empty)
                + "&scope=" + Uri.EscapeDataString(cScope)
                + "&state=" + Uri.EscapeDataString(state ?? string.Empty);
        }

        /// <summary>Exchanges the authorization code for tokens. True on a token, false if refused, null if there was
        /// no usable answer.</summary>
        public bool? signIn(string code)
        {
            // Only the length of the code is logged, never the code itself.
            onConsole?.Invoke("Onecta signIn code " + (code ?? string.Empty).Length + " char(s)");
            // Runs under tokenLock so a sign-in cannot overlap a poll or a renewal that is
            // replacing the same tokens.
            lock (tokenLock) return requestToken(SOLNOTECHttp.form("grant_type", "authorization_code", "code", (code ?? string.Empty).Trim(), "redirect_uri", redirectUri, "client_id", clientId, "client_secret", clientSecret));
        }

        /// <summary>Checks a client id and secret against the identity service. False when they are refused, true on
        /// a 400 or a success, null when there was no answer or the answer says nothing about the pair.</summary>
        public bool? checkLogin(string clientId, string clientSecret)
        {
            onConsole?.Invoke("Onecta checkLogin clientId=" + clientId);
            try
            {
                // A client used only for this check, so the stored tokens and idpHttp stay
                // untouched.
                using (SOLNOTECHttp http = new SOLNOTECHttp(false, true))
                {
                    http.onConsole = onConsole;
                    http.onException = onException;
                    http.Link(idpUrl, 8, "application/json");
                    // Sends a refresh grant with a placeholder token. Under OAuth, a wrong client
                    // gets 401 or invalid_client, while a known client gets 400 because the grant
                    // itself is bad; that is why 400 counts as a pass.
                    string answer = http.postString("v1/token", SOLNOTECHttp.form("grant_type", "refresh_token", "refresh_token", "check", "client_id", clientId, "client_secret", clientSecret), null, "application/x-www-form-urlencoded");
                    if (!http.Answered) return null;
                    if (http.Status == 401 || http.Status == 403 || (answer ?? string.Empty).Contains("invalid_client")) return false;
                    return http.Status == 400 || http.Succeeded ? true : null;
                }
            }
            catch (Exception ex) { onException?.Invoke("Onecta checkLogin failed", ex); }
            return null;
        }

        /// <summary>Renews the access token with the refresh token. False if there is none or it was refused.</summary>
        private bool? renewToken()
        {
            onConsole?.Invoke("Onecta renewToken");
            // With no refresh token nothing is sent, and the answer is a plain refusal.
            if (string.IsNullOrEmpty(refreshToken)) return false;
            return requestToken(SOLNOTECHttp.form("grant_type", "refresh_token", "refresh_token", refreshToken, "client_id", clientId, "client_secret", clientSecret));
        }

        private bool? requestToken(string form)
        {
            onConsole?.Invoke("Onecta token request");
            try
            {
                // The identity client is created on first use and then reused for every later
                // token request.
                if (idpHttp == null)
                {
                    SOLNOTECHttp http = new SOLNOTECHttp(false, true);
                    http.onConsole = onConsole;
                    http.onException = onException;
                    http.Link(idpUrl, cTimeout, "application/json");
                    idpHttp = http;
                }
                string answer = idpHttp.postString("v1/token", form, null, "application/x-www-form-urlencoded");
                if (!idpHttp.Answered) return null;
                if (!idpHttp.Succeeded)
                {
                    onConsole?.Invoke("Onecta token refused status=" + idpHttp.Status + " " + answer);
                    // An outcome of Later means try again, so it gives null and tokenValid does
                    // not ask for a new sign-in; any other failure is a refusal.
                    return idpHttp.Outcome == HttpOutcome.Later ? null : false;
                }
                JObject                 json = JObject.Parse(answer);
                string                  token = (string)json["access_token"] ?? string.Empty;
                if (token == string.Empty) return false;
                // With expires_in 3600 the token is treated as expired after 3540 seconds; with 90
                // it would be max(60, 30) = 60 seconds. The missing-value default is 3600.
                int                     expires = (int?)json["expires_in"] ?? 3600;
                accessToken = token;
                accessExpires = DateTime.UtcNow.AddSeconds(Math.Max(60, expires - 60));
                string                  renewed = (string)json["refresh_token"] ?? string.Empty;
                // The service may rotate the refresh token; a new value replaces the stored one,
                // and an answer without one keeps the old value.
                if (renewed != string.Empty && renewed != refreshToken)
                {
                    refreshToken = renewed;
                    onRefreshToken?.Invoke(renewed);
                }
                // Puts the new token on the API client when it exists; when it does not, Link adds
                // the header as it creates the client.
                apiHttp?.AddBearerAuthentication(accessToken);
                return true;
            }
            catch (Exception ex) { onException?.Invoke("Onecta token failed", ex); }
            return null;
        }

        /// <summary>True while there is a live access token, renewing it when it has run out. A refused renewal
        /// clears the token and asks for a new sign-in.</summary>
        private bool tokenValid()
        {
            onConsole?.Invoke("Onecta tokenValid");
            // The cached token is used while its reduced lifetime lasts; only after that does a
            // renewal go to the identity service.
            if (accessToken != string.Empty && DateTime.UtcNow < accessExpires) return true;
            bool? renewed = renewToken();
            // Only an outright refusal clears the token and asks for a sign-in; null, meaning no
            // usable answer, just gives false for this call.
            if (renewed == false)
            {
                accessToken = string.Empty;
                isOnline = false;
                onError?.Invoke("The Daikin One refresh token was refused; please sign in again");
                onInvalidToken?.Invoke();
            }
            return renewed == true;
        }

        /// <summary>Creates the clients and the queue, polls once and starts the poll schedule.</summary>
        public void Link()
        {
            onConsole?.Invoke("Onecta link");
            // Dispose does not take linkLock, so this check and the later one cover a Dispose that
            // runs before or during Link.
            if (disposed) return;
            lock (linkLock)
            {
                onBegin?.Invoke();
                try
                {
                    // The old schedule is stopped before a new one starts, so repeated Link calls
                    // never leave two timers polling.
                    polling?.Dispose();
                    polling = null;
                    if (apiHttp == null)
                    {
                        SOLNOTECHttp http = new SOLNOTECHttp(false, true);
                        http.onConsole = onConsole;
                        http.onException = onException;
                        http.Link(apiUrl, cTimeout, "application/json");
                        if (accessToken != string.Empty) http.AddBearerAuthentication(accessToken);
                        apiHttp = http;
                    }
                    if (queue == null)
                    {
                        PCQueue<Action>     actions = new PCQueue<Action>("SOLNOTECOnecta", ThreadPriority.Normal, 100);
                        actions.onConsole = onConsole;
                        actions.onException = onException;
                        actions.onDequeued = action => action();
                        queue = actions;
                    }
                    // Without a refresh token there is no first poll and the unit is not marked
                    // linked, but the schedule below still starts; each timed poll then returns at
                    // once until a token is set.
                    if (string.IsNullOrEmpty(refreshToken))
                    {
                        onError?.Invoke("Onecta needs a refresh token before this unit can connect");
                        onInvalidToken?.Invoke();
                    }
                    else { pollGateways(); isLinked = true; }
                    SOLNOTECPolling poll = new SOLNOTECPolling();
                    poll.onConsole = onConsole;
                    poll.onException = onException;
                    poll.onTimedout = pollGateways;
                    poll.minimum = cMinimum;
                    // Upper bound handed to the schedule for the gap between polls after failures,
                    // which are reported through Failed.
                    poll.backoffMaximum = 3600;
                    polling = poll;
                    poll.Start(Math.Max(cMinimum, pollingSeconds));
                    // If Dispose ran while this schedule was being made, it may have missed this
                    // one, so it is stopped here.
                    if (disposed) { poll.Dispose(); polling = null; }
                }
                catch (Exception ex) { onException?.Invoke("Onecta link", ex); }
                onEnd?.Invoke();
            }
        }

        private bool rateLimited()
        {
            // Compared in UTC; rateLimitUntil starts at MinValue, so nothing is blocked until a
            // 429 has been seen.
            if (DateTime.UtcNow >= rateLimitUntil) return false;
            onConsole?.Invoke("Onecta rate limit holding until " + rateLimitUntil);
            return true;
        }

        /// <summary>Reads the remaining daily requests from the last answer's headers and, on a 429, how long to wait.</summary>
        private void readRateLimit()
        {
            try
            {
                HttpResponseMessage response = apiHttp?.Response;
                if (response == null || !apiHttp.Answered) return;
                // Read on every answer, not just on a 429; a missing or non-numeric header keeps
                // the previous count.
                if (response.Headers.TryGetValues("x-ratelimit-remaining-day", out IEnumerable<string> values) && int.TryParse(values.FirstOrDefault(), out int remaining))
                    setRemaining(remaining);
                if (apiHttp.Status != 429) return;
                // Retry-After may hold a number of seconds or a date. Seconds are tried first,
                // then the time left until the date; if neither is usable, cMinimum (600) is used.
                double                  wait = response.Headers.RetryAfter?.Delta?.TotalSeconds ?? 0;
                if (wait <= 0 && response.Headers.RetryAfter?.Date != null) wait = (response.Headers.RetryAfter.Date.Value.UtcDateTime - DateTime.UtcNow).TotalSeconds;
                if (wait <= 0) wait = cMinimum;
                // Capped at one day. 120 seconds is reported as 2 min, and the 600-second fallback
                // as 10 min.
                wait = Math.Min(wait, 86400);
                rateLimitUntil = DateTime.UtcNow.AddSeconds(wait);
                onError?.Invoke("Daikin One calls exceeded; waiting " + Math.Ceiling(wait / 60) + " min");
            }
            catch (Exception ex) { onException?.Invoke("Daikin One rate limit read failed", ex); }
        }

        public void Refresh()
        {
            onConsole?.Invoke("Onecta refresh");
            // Asks the schedule for an immediate poll instead of calling pollGateways directly, so
            // the schedule's own handling stays in charge.
            polling?.PollNow();
        }

        /// <summary>Reads the gateway devices, adds new units, updates known ones and marks missing ones unavailable.
        /// A refused answer clears the access token and is tried once more.</summary>
        private void pollGateways()
        {
            onConsole?.Invoke("Onecta pollGateways");
            // Checked before taking tokenLock so a disposed or unsigned object does not wait
            // behind a running request.
            if (disposed || string.IsNullOrEmpty(refreshToken)) return;
            JArray                      list = null;
            lock (tokenLock)
            {
                // Checked again inside the lock because Dispose may have cleared apiHttp while
                // this thread waited.
                if (disposed || apiHttp == null) return;
                string answer = string.Empty;
                // At most two requests. If the first is refused, the token is cleared, so
                // tokenValid renews it before the second; a second refusal is reported below.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    // A rate-limit wait or a token that cannot be renewed ends the poll at once,
                    // without marking the unit offline or telling the schedule.
                    if (rateLimited() || !tokenValid()) return;
                    answer = apiHttp.getString("v1/gateway-devices", 1);
                    readRateLimit();
                    if (apiHttp.Outcome != HttpOutcome.Refused) break;
                    accessToken = string.Empty;
                }
                // Outcome still reflects the last attempt, so this branch means both tries were
                // refused.
                if (apiHttp.Outcome == HttpOutcome.Refused)
                {
                    isOnline = false;
                    polling?.Failed();
                    if (!refusedReported) onError?.Invoke("Daikin One token was refused (" + apiHttp.Status + ")");
                    refusedReported = true;
                    onInvalidToken?.Invoke();
                    return;
                }
                refusedReported = false;
                if (!apiHttp.Succeeded) { isOnline = false; polling?.Failed(); onConsole?.Invoke("Daikin One poll failed: " + (apiHttp.Answered ? apiHttp.Status.ToString() : apiHttp.NoAnswerReason)); return; }
                try
                {
                    // Parsed inside the lock, while the answer still belongs to this request; a
                    // body that is not an array leaves list null, and the poll stops.
                    list = JArray.Parse(answer);
                }
                catch (Exception ex) { onConsole?.Invoke("Daikin One poll failed: not a device list (" + ex.Message + ")"); }
            }
            if (list == null) return;
            isOnline = true;
            polling?.Succeeded();
            HashSet<string>             seen = new HashSet<string>();
            foreach (JObject device in list.OfType<JObject>())
            {
                // Devices without the point returned by adapter, or without an id, are
                // skipped and never added to seen.
                JObject                 point = DaikinOnectaUnit.adapter(device);
                if (point == null) continue;
                string                  id = (string)device["id"] ?? string.Empty;
                if (id == string.Empty) continue;
                seen.Add(id);
                bool added = false;
                DaikinOnectaUnit unit;
                lock (unitsLock)
                {
                    unit = unitList.FirstOrDefault(i => i.deviceId == id);
                    if (unit == null)
                    {
                        unit = new DaikinOnectaUnit(this, id, (string)point["embeddedId"]);
                        unit.onConsole = onConsole;
                        unit.onException = onException;
                        unit.onError = onError;
                        unit.onChanged = changed => onUpdate?.Invoke(changed);
                        unit.onWrite = action => queue?.Enqueue(action);
                        unitList.Add(unit);
                        added = true;
                    }
                }
                // Comparing ToString before and after update means onUpdate fires only when the
                // visible state changed; a new unit gets onAdd instead.
                string                  before = unit.ToString();
                unit.refresh(device, false);
                if (added) onAdd?.Invoke(unit);
                else if (unit.ToString() != before) onUpdate?.Invoke(unit);
            }
            // Walks a snapshot, so units that were known but are missing from this answer are
            // marked unavailable without unitsLock being held. They stay in the list and are
            // flagged again on each poll they are missing from.
            foreach (DaikinOnectaUnit unit in units.Where(i => !seen.Contains(i.deviceId)))
            {
                unit.isAvailable = false;
                onUpdate?.Invoke(unit);
            }
        }
        #endregion

        /// <summary>Sets one characteristic of a unit's management point. False when it was not sent or not accepted.</summary>
        internal bool patch(string deviceId, string embeddedId, string name, JToken value, string path)
        {
            onConsole?.Invoke("Onecta patch " + deviceId + " " + embeddedId + " " + name + "=" + value + " " + path);
            lock (tokenLock)
            {
                // Returns false without sending anything while a 429 wait runs or when no token
                // can be had; the change is not queued again.
                if (apiHttp == null || rateLimited() || !tokenValid()) return false;
                JObject                 body = new JObject { ["value"] = value };
                // The path field is added only when a path is given, so the body is either
                // {"value":…} or {"value":…,"path":…}.
                if (!string.IsNullOrEmpty(path)) body["path"] = path;
                apiHttp.sendString("PATCH", "v1/gateway-devices/" + deviceId + "/management-points/" + embeddedId + "/characteristics/" + name, body.ToString(Formatting.None), null, "application/json");
                readRateLimit();
                if (apiHttp.Succeeded) return true;
                // A refused change clears the token so the next request renews it first; this
                // change is not retried.
                if (apiHttp.Outcome == HttpOutcome.Refused) accessToken = string.Empty;
                // A 429 is not reported again here, because readRateLimit has already raised its
                // own message.
                if (apiHttp.Answered && apiHttp.Status != 429) onError?.Invoke("Daikin One change " + name + "/" + value + " failed: " + apiHttp.Status);
                return false;
            }
        }

        public override void Dispose()
        {
            onConsole?.Invoke("Onecta Dispose");
            // Set first, so a poll or Link that starts after this point returns before touching
            // the clients.
            disposed = true;
            polling?.Dispose();
            queue?.Dispose();
            polling = null;
            queue = null;
            // Taking tokenLock waits for any poll, renewal or change in progress to finish before
            // its clients are disposed.
            lock (tokenLock)
            {
                apiHttp?.Dispose();
                idpHttp?.Dispose();
                apiHttp = null;
                idpHttp = null;
            }
            lock (unitsLock)
                unitList.Clear();
        }
    }

    /// <summary>One change to put to a Daikin unit; a null property is left out.</summary>
    public class DaikinChange
    {
        /// <summary>
        /// Each null property is left out of the change; ToString prints empty text for it.
        /// </summary>
        public bool?                            power                                                       { get; set; }
        public string                           mode                                                        { get; set; }
        public double?                          target                                                      { get; set; }
        public string                           fan                                                         { get; set; }
        public string                           swing                                                       { get; set; }
        public string                           smart                                                       { get; set; }

        public override string ToString()
        {
            return string.Format("power={0} mode={1} target={2} fan={3} swing={4} smart={5}", power, mode, target, fan, swing, smart);
        }
    }
}
