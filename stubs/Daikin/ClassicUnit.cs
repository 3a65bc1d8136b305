/*
 * Stand-in for one classic unit on the local network: plain-text GETs under common/ and aircon/,
 * answered "name=OUTCOME,field=value,...". A unit with a key refuses (403) until register_terminal
 * gets that key. It takes whole degrees only: a fractional setpoint answers the step-mismatch
 * outcome and changes nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;

namespace Daikin.StandIn
{
    internal sealed class ClassicUnit
    {
        // Outcomes as the driver's DaikinUnit names them (cOutcomeOk, cOutcomeStepMismatch).
        private const string cOk = "OK";
        private const string cStepMismatch = "STEP NG";
        private const string cParamNg = "PARAM NG";
        // Mode codes: 0 auto, 2 dry, 3 cool, 4 heat, 6 fan. Fan codes: A auto, B quiet, 3-7 levels.
        private static readonly string[] cModeCodes = { "0", "2", "3", "4", "6" };
        private static readonly string[] cFanCodes = { "A", "B", "3", "4", "5", "6", "7" };

        private readonly int port;
        private readonly string key;
        private readonly object gate = new object();
        private bool registered;
        /// <summary>The get_control_info fields, in the order they are reported.</summary>
        private readonly List<KeyValuePair<string, string>> info = new List<KeyValuePair<string, string>>();

        internal ClassicUnit(int port, string key)
        {
            this.port = port;
            this.key = key;
            registered = key == null;
            foreach (string field in "pow=0,drynm=3,stemp=25,f_rate=A,s_ud=0,s_lr=0".Split(',')) set(field.Split('=')[0], field.Split('=')[1]);
            // the remembered setpoint and fan of each mode
            foreach (string mode in cModeCodes)
            {
                set("dt" + mode, mode == "4" ? "22" : "25");
                set("frate_" + mode, "A");
            }
        }

        internal bool isRegistered { get { lock (gate) return registered; } }

        internal IReadOnlyDictionary<string, string> snapshot() { lock (gate) return info.ToDictionary(p => p.Key, p => p.Value); }

        private string get(string name) => info.FirstOrDefault(p => p.Key == name).Value;

        private void set(string name, string value)
        {
            int at = info.FindIndex(p => p.Key == name);
            if (at < 0) info.Add(new KeyValuePair<string, string>(name, value));
            else info[at] = new KeyValuePair<string, string>(name, value);
        }

        internal Answer handle(HttpListenerRequest request, string body)
        {
            string path = StandIn.pathOf(request, out string query);
            var fields = StandIn.form(query);
            lock (gate)
            {
                if (request.HttpMethod != "GET") return new Answer(405, "GET only");
                if (path == "common/register_terminal")
                {
                    if (key != null && (!fields.TryGetValue("uuid", out string uuid) || uuid != key)) return new Answer(403, "forbidden");
                    registered = true;
                    return new Answer(200, "name=" + cOk);
                }
                if (!registered) return new Answer(403, "forbidden");
                switch (path)
                {
                    case "aircon/get_model_info":
                        return new Answer(200, string.Format("name={0},mac=02:00:00:01:{1:X2}:{2:X2},ssid={3},ver=1_2_3",
                            cOk, port >> 8, port & 0xFF, Uri.EscapeDataString("Classic " + port)));
                    case "aircon/get_control_info":
                        return new Answer(200, "name=" + cOk + "," + string.Join(",", info.Select(p => p.Key + "=" + p.Value)));
                    case "aircon/get_control_range":
                        // shum is the room temperature, en_hhumi the outdoor one.
                        return new Answer(200, "name=" + cOk + ",shum=23,en_hhumi=12");
                    case "aircon/set_control_info":
                        return new Answer(200, "name=" + write(fields));
                }
                return new Answer(404, "not found");
            }
        }

        /// <summary>Applies a set_control_info request; the outcome, and nothing changed unless it is OK.</summary>
        private string write(Dictionary<string, string> fields)
        {
            string power = fields.GetValueOrDefault("pow"), mode = fields.GetValueOrDefault("mode"), text = fields.GetValueOrDefault("stemp");
            string fan = fields.GetValueOrDefault("frate_stph", get("f_rate"));
            string vertical = fields.GetValueOrDefault("s_ud", get("s_ud")), horizontal = fields.GetValueOrDefault("s_lr", get("s_lr"));

            if ((power != "0" && power != "1") || !cModeCodes.Contains(mode) || !cFanCodes.Contains(fan)) return cParamNg;
            if ((vertical != "0" && vertical != "1") || (horizontal != "0" && horizontal != "1")) return cParamNg;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double target) || target < 10 || target > 32) return cParamNg;
            if (target % 1.0 != 0) return cStepMismatch;

            string stemp = target.ToString(CultureInfo.InvariantCulture);
            set("pow", power);
            set("drynm", mode);
            set("stemp", stemp);
            set("f_rate", fan);
            set("s_ud", vertical);
            set("s_lr", horizontal);
            set("dt" + mode, stemp);
            set("frate_" + mode, fan);
            return cOk;
        }
    }
}
