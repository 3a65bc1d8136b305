/*
 * Stand-in for the air-conditioning units and their cloud, for tests and hand runs: one HttpListener
 * per port on 127.0.0.1, state in memory, changed only by requests. Start takes the same arguments
 * as the command line; the snapshots let tests see what the requests changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Daikin.StandIn
{
    /// <summary>
    /// Start reads the arguments as flag and value pairs. It opens each unit's listener as soon as
    /// its flag is read, and the cloud's only after every flag is known. Any failure disposes the
    /// listeners already opened and rethrows. Each listener has a background thread that takes
    /// requests and hands each one to the thread pool, where a handler exception becomes a 500
    /// answer.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public const string cUsage = "usage: Daikin.StandIn [--classic PORT[:KEY]]... [--dsiot PORT]... [--cloud PORT [--client ID:SECRET]... [--cloud-unit NAME]... [--budget N]]";

        private readonly List<HttpListener> listeners = new List<HttpListener>();
        private readonly Dictionary<int, ClassicUnit> classic = new Dictionary<int, ClassicUnit>();
        private readonly Dictionary<int, DsiotUnit> dsiot = new Dictionary<int, DsiotUnit>();
        private readonly List<string> serving = new List<string>();
        private Cloud cloud;

        private StandIn() { }

        /// <summary>One line per thing served, as the command line prints them.</summary>
        public IReadOnlyList<string> Serving => serving;

        public static StandIn Start(params string[] args)
        {
            var standIn = new StandIn();
            int cloudPort = 0, budget = 1000;
            var clients = new Dictionary<string, string>();
            var units = new List<string>();
            JObject tree = null;
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    string name = args[i];
                    if (i + 1 >= args.Length) throw new ArgumentException("missing value after " + name);
                    string value = args[++i];
                    int colon = value.IndexOf(':');
                    // For example, 8080:abc gives port 8080 and key abc. Both 8080 and 8080: give
                    // an empty key, which --classic turns into null, a unit that needs no
                    // registration.
                    string key = colon < 0 ? string.Empty : value.Substring(colon + 1);
                    switch (name)
                    {
                        case "--classic":
                            int port = portOf(colon < 0 ? value : value.Substring(0, colon));
                            var classic = standIn.classic[port] = new ClassicUnit(port, key == string.Empty ? null : key);
                            standIn.listen(port, classic.handle, "classic unit on http://127.0.0.1:" + port + "/" + (key == string.Empty ? string.Empty : " (key " + key + ")"));
                            break;
                        case "--dsiot":
                            port = portOf(value);
                            // The JSON file is read and parsed only on the first --dsiot. Each
                            // DsiotUnit deep-copies it, so later units start from the same
                            // untouched tree.
                            tree = tree ?? JObject.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(StandIn).Assembly.Location), "dsiot.json")));
                            var dsiot = standIn.dsiot[port] = new DsiotUnit(port, tree);
                            standIn.listen(port, dsiot.handle, "dsiot unit on http://127.0.0.1:" + port + "/");
                            break;
                        case "--cloud": cloudPort = portOf(value); break;
                        case "--client":
                            if (colon <= 0) throw new ArgumentException("--client takes ID:SECRET, not " + value);
                            clients[value.Substring(0, colon)] = key;
                            break;
                        case "--cloud-unit": units.Add(value); break;
                        case "--budget":
                            if (!int.TryParse(value, out budget) || budget < 0) throw new ArgumentException("--budget takes a whole number, not " + value);
                            break;
                        default: throw new ArgumentException("unknown argument " + name);
                    }
                }
                if (cloudPort != 0)
                {
                    standIn.cloud = new Cloud(clients, units, budget);
                    standIn.listen(cloudPort, standIn.cloud.handle, string.Format("cloud on http://127.0.0.1:{0}/v1 (clients: {1}; units: {2}; budget {3} a day)",
                        cloudPort, string.Join(", ", clients.Keys), string.Join(", ", units), budget));
                }
                else if (clients.Count > 0 || units.Count > 0 || args.Contains("--budget")) throw new ArgumentException("--client, --cloud-unit and --budget need --cloud");
                if (standIn.serving.Count == 0) throw new ArgumentException("nothing to serve");
                return standIn;
            }
            catch
            {
                standIn.Dispose();
                throw;
            }
        }

        private static int portOf(string text)
        {
            if (!int.TryParse(text, out int port) || port < 1 || port > 65535) throw new ArgumentException("not a port: " + text);
            return port;
        }

        /// <summary>A loopback port that was free a moment ago.</summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void listen(int port, Func<HttpListenerRequest, string, Answer> handler, string line)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            listeners.Add(listener);
            serving.Add(line);
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    // Dispose closes the listener, which makes GetContext throw and ends this
                    // loop.
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        Answer answer;
                        try
                        {
                            string body;
                            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                            answer = handler(context.Request, body);
                        }
                        catch (Exception e) { answer = new Answer(500, e.Message); }
                        try { answer.send(context.Response); } catch (Exception) { }
                    });
                }
            }) { IsBackground = true, Name = "stand-in " + port }.Start();
        }

        // ------------------------------------------------------------------ snapshots

        /// <summary>The get_control_info fields of the classic unit on that port.</summary>
        public IReadOnlyDictionary<string, string> Classic(int port) => classic[port].snapshot();

        /// <summary>Whether the classic unit on that port has taken its key (always true without one).</summary>
        public bool ClassicRegistered(int port) => classic[port].isRegistered;

        /// <summary>A copy of the node the DSIOT unit on that port keeps at that path, or null.</summary>
        public JObject Dsiot(int port, string path) => dsiot[port].snapshot(path);

        /// <summary>The pv of the node reached from the node at path through children named names, or null.</summary>
        public string DsiotValue(int port, string path, params string[] names)
        {
            JToken node = Dsiot(port, path);
            foreach (string name in names) node = (node?["pc"] as JArray)?.OfType<JObject>().FirstOrDefault(o => (string)o["pn"] == name);
            return (string)node?["pv"];
        }

        /// <summary>A copy of the cloud's device list as gateway-devices returns it.</summary>
        public JArray CloudDevices() => cloud.snapshot();

        /// <summary>The cloud's requests left today, as the x-ratelimit-remaining-day header tells it.</summary>
        public int CloudRemaining => cloud.remaining;

        public void Dispose()
        {
            foreach (var listener in listeners) listener.Close();
            listeners.Clear();
        }

        // ------------------------------------------------------------------ shared helpers

        /// <summary>name=value pairs joined by '&amp;'; a part without '=' is left out.</summary>
        internal static Dictionary<string, string> form(string text)
        {
            var fields = new Dictionary<string, string>();
            foreach (string part in (text ?? string.Empty).Split('&'))
            {
                int equals = part.IndexOf('=');
                // equals <= 0 also drops a part that starts with '=', whose name would be empty.
                if (equals <= 0) continue;
                fields[decode(part.Substring(0, equals))] = decode(part.Substring(equals + 1));
            }
            return fields;
        }

        private static string decode(string text) => Uri.UnescapeDataString(text.Replace('+', ' '));

        /// <summary>The request's path without its leading slash, and its raw query.</summary>
        internal static string pathOf(HttpListenerRequest request, out string query)
        {
            string raw = request.RawUrl ?? string.Empty;
            int mark = raw.IndexOf('?');
            query = mark < 0 ? string.Empty : raw.Substring(mark + 1);
            return (mark < 0 ? raw : raw.Substring(0, mark)).TrimStart('/');
        }
    }

    /// <summary>One reply of the stand-in: status, body, its type and extra headers.</summary>
    internal sealed class Answer
    {
        private readonly int status;
        private readonly string body, type;
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>();

        internal Answer(int status, string body, string type = "text/plain") { this.status = status; this.body = body; this.type = type; }

        internal static Answer json(int status, JToken body) => new Answer(status, body.ToString(Newtonsoft.Json.Formatting.None), "application/json");

        internal Answer header(string name, string value) { headers[name] = value; return this; }

        internal void send(HttpListenerResponse response)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = status;
            foreach (var pair in headers) response.AddHeader(pair.Key, pair.Value);
            if (bytes.Length > 0) response.ContentType = type + "; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
