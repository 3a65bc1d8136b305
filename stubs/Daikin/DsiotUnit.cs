/*
 * Stand-in for one DSIOT unit on the local network: POST dsiot/multireq with {"requests":[...]}.
 * Op 2 reads the node kept at the request's "to" path, op 3 merges the request's "pc" node into it
 * (children matched by "pn", a leaf's "pv" replaced, missing children added). The first tree comes
 * from dsiot.json beside this program; the MAC is made from the port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Daikin.StandIn
{
    /// <summary>
    /// Each top-level path of the starting tree is deep-copied, so units started from one parsed
    /// tree never share nodes. Every multireq entry is answered under one lock. An op 3 change is
    /// merged only when its pn equals the stored node's pn; otherwise that entry gets 400 while the
    /// other entries still run.
    /// </summary>
    internal sealed class DsiotUnit
    {
        private const string cStatusPath = "/dsiot/edge/adr_0100.dgc_status/status/dgc_status";

        private readonly object gate = new object();
        private readonly Dictionary<string, JObject> tree = new Dictionary<string, JObject>();

        internal DsiotUnit(int port, JObject initial)
        {
            foreach (JProperty path in initial.Properties()) tree[path.Name] = (JObject)path.Value.DeepClone();
            var mac = (tree[cStatusPath]["pc"] as JArray).OfType<JObject>().First(o => (string)o["pn"] == "mac");
            mac["pv"] = string.Format("02:00:00:02:{0:X2}:{1:X2}", port >> 8, port & 0xFF);
        }

        internal JObject snapshot(string path)
        {
            lock (gate) return tree.TryGetValue(path, out JObject node) ? (JObject)node.DeepClone() : null;
        }

        internal Answer handle(HttpListenerRequest request, string body)
        {
            if (StandIn.pathOf(request, out _) != "dsiot/multireq") return new Answer(404, "not found");
            if (request.HttpMethod != "POST") return new Answer(405, "POST only");
            JArray requests;
            try { requests = JObject.Parse(body)["requests"] as JArray; }
            catch (Exception) { requests = null; }
            if (requests == null) return new Answer(400, "expected {\"requests\":[...]}");

            var responses = new JArray();
            lock (gate)
            {
                foreach (JObject one in requests.OfType<JObject>())
                {
                    string to = (string)one["to"];
                    var response = new JObject { ["fr"] = to };
                    JObject node = null;
                    if (to == null || !tree.TryGetValue(to, out node))
                    {
                        response["rsc"] = 404;
                    }
                    else if ((int?)one["op"] == 2)
                    {
                        response["pc"] = node.DeepClone();
                        response["rsc"] = 200;
                    }
                    else if ((int?)one["op"] == 3 && one["pc"] is JObject change && (string)change["pn"] == (string)node["pn"])
                    {
                        merge(node, change);
                        response["rsc"] = 201;
                    }
                    else
                    {
                        response["rsc"] = 400;
                    }
                    responses.Add(response);
                }
            }
            return Answer.json(200, new JObject { ["responses"] = responses });
        }

        private static void merge(JObject into, JObject change)
        {
            if (change["pv"] != null) into["pv"] = change["pv"].DeepClone();
            if (!(change["pc"] is JArray children)) return;
            if (!(into["pc"] is JArray mine)) into["pc"] = mine = new JArray();
            foreach (JObject child in children.OfType<JObject>())
            {
                JObject match = mine.OfType<JObject>().FirstOrDefault(o => (string)o["pn"] == (string)child["pn"]);
                if (match == null) mine.Add(child.DeepClone());
                else merge(match, child);
            }
        }
    }
}
