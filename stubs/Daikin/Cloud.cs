/*
 * Stand-in for the units' cloud, identity and API under one base, http://127.0.0.1:PORT/v1:
 * GET v1/authorize shows a one-time code for a known client (the sign-in stand-in), POST v1/token
 * trades a code or a refresh token for tokens, GET v1/gateway-devices lists one device per unit
 * and PATCH v1/gateway-devices/{id}/management-points/{embeddedId}/characteristics/{name} changes
 * one. API answers carry the requests left today; past the daily budget they are 429.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace Daikin.StandIn
{
    internal sealed class Cloud
    {
        private const string cRemaining = "x-ratelimit-remaining-day";
        private static readonly string[] cModes = { "auto", "dry", "cool", "heat", "fan" };
        private static readonly string[] cOnOff = { "on", "off" };
        private static readonly string[] cSwing = { "stop", "swing" };

        private readonly object gate = new object();
        private readonly Dictionary<string, string> clients;
        private readonly Dictionary<string, string> codes = new Dictionary<string, string>();            // code -> client
        private readonly Dictionary<string, string> refreshTokens = new Dictionary<string, string>();    // token -> client
        private readonly Dictionary<string, DateTime> accessTokens = new Dictionary<string, DateTime>(); // token -> expiry
        private readonly JArray devices = new JArray();
        private readonly int budget;
        private DateTime day = DateTime.UtcNow.Date;
        private int used;

        internal Cloud(Dictionary<string, string> clients, List<string> units, int budget)
        {
            this.clients = clients;
            this.budget = budget;
            for (int i = 0; i < units.Count; i++) devices.Add(device(i + 1, units[i]));
        }

        internal JArray snapshot() { lock (gate) return (JArray)devices.DeepClone(); }

        internal int remaining { get { lock (gate) { rollDay(); return budget - used; } } }

        private void rollDay()
        {
            if (DateTime.UtcNow.Date != day) { day = DateTime.UtcNow.Date; used = 0; }
        }

        private static JObject device(int number, string name)
        {
            var setpoints = new JObject();
            var fans = new JObject();
            foreach (string mode in cModes)
            {
                if (mode == "auto" || mode == "cool" || mode == "heat")
                    setpoints[mode] = JObject.FromObject(new { setpoints = new { roomTemperature = new { value = mode == "heat" ? 22.0 : 25.0, minValue = 18.0, maxValue = 30.0, stepValue = 0.5 } } });
                fans[mode] = JObject.FromObject(new
                {
                    fanSpeed = new { currentMode = new { value = "auto", values = new[] { "auto", "quiet", "fixed" } }, modes = new { @fixed = new { value = 1, minValue = 1, maxValue = 5, stepValue = 1 } } },
                    fanDirection = new { vertical = new { currentMode = new { value = "stop", values = cSwing } }, horizontal = new { currentMode = new { value = "stop", values = cSwing } } },
                });
            }
            JObject climate = JObject.FromObject(new
            {
                embeddedId = "climateControl", name = new { value = name },
                onOffMode = new { value = "off", values = cOnOff }, operationMode = new { value = "cool", values = cModes },
                econoMode = new { value = "off", values = cOnOff }, powerfulMode = new { value = "off", values = cOnOff },
                sensoryData = new { value = new { roomTemperature = new { value = 23.5 }, outdoorTemperature = new { value = 11.0 } } },
            });
            climate["temperatureControl"] = new JObject { ["value"] = new JObject { ["operationModes"] = setpoints } };
            climate["fanControl"] = new JObject { ["value"] = new JObject { ["operationModes"] = fans } };
            JObject gateway = JObject.FromObject(new
            {
                embeddedId = "gateway", macAddress = new { value = string.Format("02:00:00:03:00:{0:X2}", number) },
                fwVersion = new { value = "1_2_3" }, modelInfo = new { value = "stand-in" },
            });
            return new JObject
            {
                ["id"] = string.Format("00000000-0000-4000-8000-{0:D12}", number),
                ["type"] = "gateway",
                ["isOnline"] = new JObject { ["value"] = true },
                ["adapters"] = new JArray(climate, gateway),
            };
        }

        internal Answer handle(HttpListenerRequest request, string body)
        {
            string path = StandIn.pathOf(request, out string query);
            string[] segments = path.Split('/');
            lock (gate)
            {
                if (path == "v1/authorize" && request.HttpMethod == "GET") return authorize(StandIn.form(query));
                if (path == "v1/token" && request.HttpMethod == "POST") return token(StandIn.form(body));
                if (segments.Length >= 2 && segments[0] == "v1" && segments[1] == "gateway-devices") return api(request, segments, body);
                return new Answer(404, "not found");
            }
        }

        /// <summary>
        /// Only client_id and response_type are read; redirect_uri, state and scope are ignored,
        /// and the code is shown on a page, where an OAuth 2.0 authorization endpoint hands it back
        /// by redirecting to redirect_uri.
        /// </summary>
        private Answer authorize(Dictionary<string, string> fields)
        {
            string client = fields.GetValueOrDefault("client_id");
            if (client == null || !clients.ContainsKey(client)) return new Answer(400, "unknown client");
            if (fields.GetValueOrDefault("response_type") != "code") return new Answer(400, "response_type must be code");
            string code = RandomNumberGenerator.GetHexString(16, true);
            // Codes here never expire and stay valid until traded, whereas OAuth 2.0 requires
            // authorization codes to expire shortly after they are issued.
            codes[code] = client;
            return new Answer(200, "<!DOCTYPE html><html><head><title>Sign-in stand-in</title></head><body>"
                + "<p>This page stands in for the cloud's sign-in; no account is asked for.</p>"
                + "<p>One-time code for " + WebUtility.HtmlEncode(client) + ": <code id=\"code\">" + code + "</code></p>"
                + "<p>Type it into the driver's User Token field.</p></body></html>", "text/html");
        }

        private Answer token(Dictionary<string, string> fields)
        {
            string client = fields.GetValueOrDefault("client_id"), grant = fields.GetValueOrDefault("grant_type"), owner;
            // Client credentials are read only from the form body; an OAuth 2.0 token endpoint
            // also takes them through HTTP Basic authentication, which this ignores, so such a
            // client gets invalid_client.
            if (client == null || !clients.TryGetValue(client, out string secret) || secret != fields.GetValueOrDefault("client_secret")) return error(401, "invalid_client");
            if (grant == "authorization_code")
            {
                string code = fields.GetValueOrDefault("code");
                if (code == null || !codes.TryGetValue(code, out owner) || owner != client) return error(400, "invalid_grant");
                codes.Remove(code);
            }
            else if (grant == "refresh_token")
            {
                string old = fields.GetValueOrDefault("refresh_token");
                if (old == null || !refreshTokens.TryGetValue(old, out owner) || owner != client) return error(400, "invalid_grant");
                refreshTokens.Remove(old);
            }
            else return error(400, "unsupported_grant_type");
            string access = RandomNumberGenerator.GetHexString(32, true), refresh = RandomNumberGenerator.GetHexString(32, true);
            accessTokens[access] = DateTime.UtcNow.AddSeconds(3600);
            refreshTokens[refresh] = client;
            return Answer.json(200, new JObject { ["access_token"] = access, ["refresh_token"] = refresh, ["expires_in"] = 3600, ["token_type"] = "Bearer" });
        }

        private static Answer error(int status, string code) => Answer.json(status, new JObject { ["error"] = code });

        private Answer api(HttpListenerRequest request, string[] segments, string body)
        {
            rollDay();
            if (used >= budget)
            {
                int wait = (int)Math.Ceiling((day.AddDays(1) - DateTime.UtcNow).TotalSeconds);
                return error(429, "too_many_requests").header("Retry-After", Math.Max(1, wait).ToString()).header(cRemaining, "0");
            }
            used++;
            return apiCore(request, segments, body).header(cRemaining, (budget - used).ToString());
        }

        private Answer apiCore(HttpListenerRequest request, string[] segments, string body)
        {
            string bearer = request.Headers["Authorization"] ?? string.Empty;
            string access = bearer.StartsWith("Bearer ") ? bearer.Substring(7).Trim() : string.Empty;
            if (!accessTokens.TryGetValue(access, out DateTime expiry) || expiry < DateTime.UtcNow) return error(401, "invalid_token");

            if (segments.Length == 2 && request.HttpMethod == "GET") return Answer.json(200, devices);
            if (segments.Length != 7 || segments[3] != "management-points" || segments[5] != "characteristics" || request.HttpMethod != "PATCH") return error(404, "not_found");

            JObject change;
            try { change = JObject.Parse(body); }
            catch (Exception) { change = null; }
            if (change?["value"] == null || (change["path"] != null && change["path"].Type != JTokenType.String)) return error(400, "bad_body");

            JObject device = devices.OfType<JObject>().FirstOrDefault(d => (string)d["id"] == segments[2]);
            JObject point = (device?["adapters"] as JArray)?.OfType<JObject>().FirstOrDefault(p => (string)p["embeddedId"] == segments[4]);
            JObject node = point?[segments[6]] as JObject;
            // A path walks the characteristic's value, "/a/b" to value.a.b, and sets that node's value.
            string walk = (string)change["path"];
            if (walk != null && node != null)
            {
                JToken at = node["value"];
                foreach (string step in walk.Split('/', StringSplitOptions.RemoveEmptyEntries)) at = (at as JObject)?[step];
                node = at as JObject;
            }
            if (node?["value"] == null) return error(404, "not_found");
            node["value"] = change["value"].DeepClone();
            return new Answer(204, string.Empty);
        }
    }
}
