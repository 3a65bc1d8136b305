/*
 * The local-network client: finds the units typed into the form as [key@]host[:port] entries,
 * trying the DSIOT protocol first and the classic one after it, and polls them on a schedule. A
 * unit is reported through onAdd after its first good poll, and through onUpdate whenever what it
 * shows changes. Writes from the units run one at a time on a queue, each followed by a poll, so
 * the shown state follows a command. Link may run again with other text: units whose entry stays
 * are kept, the others are released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    public class SOLNOTECDaikin : SOLNOTECBaseActions
    {
        /// <summary>Raised when Link is given an entry that is not an address.</summary>
        public Action onInvalidIP;

        /// <summary>One entry of the address field and the unit found there, null until found.</summary>
        private class Entry
        {
            public string address;
            public string key;
            public DaikinUnit unit;
            public bool added;
        }

        // as Platform separates the entries of the address field
        private static readonly char[] cSeparators = new char[] { ',', ';', ' ', '\t', '\r', '\n' };

        private readonly object unitsLock = new object();
        private readonly object linkLock = new object();
        private readonly List<Entry> entries = new List<Entry>();
        private SOLNOTECPolling polling;
        private PCQueue<Action> queue;
        private volatile bool disposed;

        public SOLNOTECDaikin()
        {
            isCentigrade = true;
            pollingSeconds = 60;
        }

        /// <summary>The units found so far, as a copy.</summary>
        public List<DaikinUnit> units
        {
            get { lock (unitsLock) { return entries.Where(e => e.added).Select(e => e.unit).ToList(); } }
        }

        public void setConsole(Action<string> console)
        {
            onConsole = console;
            lock (unitsLock)
            {
                foreach (Entry entry in entries.Where(e => e.unit != null)) { entry.unit.setConsole(console); }
            }
            if (queue != null) { queue.onConsole = console; }
            if (polling != null) { polling.onConsole = console; }
        }

        /// <summary>
        /// Host[:port] and key of each entry that is an address, an empty key where none is given.
        /// Entries are separated by commas, semicolons or white space.
        /// </summary>
        public Dictionary<string, string> checkLogins(string text)
        {
            onConsole?.Invoke("SOLNOTECDaikin checkLogins " + text);
            var logins = new Dictionary<string, string>();
            foreach (string entry in split(text))
            {
                int at = entry.LastIndexOf('@');
                string address = entry.Substring(at + 1);
                if (isAddress(address)) { logins[address] = at < 0 ? string.Empty : entry.Substring(0, at); }
            }
            return logins;
        }

        private static string[] split(string text)
        {
            return (text ?? string.Empty).Split(cSeparators, StringSplitOptions.RemoveEmptyEntries);
        }

        // host[:port], the host an IPv4 address or a name that is not all digits and dots
        private static bool isAddress(string address)
        {
            string host = address;
            int colon = address.LastIndexOf(':');
            if (colon >= 0)
            {
                host = address.Substring(0, colon);
                if (!int.TryParse(address.Substring(colon + 1), out int port) || port < 1 || port > 65535) { return false; }
            }
            if (host.All(c => char.IsDigit(c) || c == '.'))
            {
                return host.Split('.').Length == 4 && IPAddress.TryParse(host, out _);
            }
            return Uri.CheckHostName(host) == UriHostNameType.Dns;
        }

        /// <summary>
        /// Asks a classic unit to register the key: false when it refuses, true when it accepts,
        /// null when there is no answer that tells.
        /// </summary>
        public bool? checkLogin(string host, string login)
        {
            onConsole?.Invoke("SOLNOTECDaikin checkLogin " + host);
            try
            {
                using (SOLNOTECHttp http = new SOLNOTECHttp(false, true) { onConsole = onConsole, onException = onException })
                {
                    http.Link("http://" + host + "/", 5, "Daikin/V1");
                    string answer = http.getString("common/register_terminal?uuid=" + Uri.EscapeDataString(login ?? string.Empty), 1);
                    if (http.Outcome == HttpOutcome.Refused) { return false; }
                    if (!http.Succeeded) { return null; }
                    Dictionary<string, string> reply = DaikinClassicUnit.parse(answer);
                    return reply == null ? null : reply[DaikinUnit.cInfoOutcome] == DaikinUnit.cOutcomeOk;
                }
            }
            catch (Exception ex) { onException?.Invoke("SOLNOTECDaikin checkLogin", ex); }
            return null;
        }

        /// <summary>Takes the address field's text, polls once and starts the poll schedule.</summary>
        public void Link(string text)
        {
            onConsole?.Invoke("SOLNOTECDaikin Link " + text);
            if (disposed) { return; }
            lock (linkLock)
            {
                onBegin?.Invoke();
                try
                {
                    polling?.Dispose();
                    polling = null;
                    if (queue == null)
                    {
                        queue = new PCQueue<Action>("SOLNOTECDaikin", ThreadPriority.Normal, 100) { onConsole = onConsole, onException = onException };
                        queue.onDequeued = action => action();
                    }
                    Dictionary<string, string> logins = checkLogins(text);
                    if (logins.Count != split(text).Length)
                    {
                        onInvalidIP?.Invoke();
                    }
                    List<Entry> dropped;
                    lock (unitsLock)
                    {
                        dropped = entries.Where(e => !logins.TryGetValue(e.address, out string key) || key != e.key).ToList();
                        entries.RemoveAll(e => dropped.Contains(e));
                        foreach (var login in logins.Where(l => !entries.Any(e => e.address == l.Key)))
                        {
                            entries.Add(new Entry { address = login.Key, key = login.Value });
                        }
                    }
                    foreach (Entry entry in dropped.Where(e => e.unit != null))
                    {
                        entry.unit.muffle();
                        entry.unit.isAvailable = false;
                        if (entry.added) { onUpdate?.Invoke(entry.unit); }
                    }
                    pollAll();
                    isLinked = true;
                    SOLNOTECPolling poll = new SOLNOTECPolling { onConsole = onConsole, onException = onException, onTimedout = pollAll };
                    polling = poll;
                    poll.Start(pollingSeconds);
                    // Dispose does not wait for Link, so a schedule it may have missed is stopped here
                    if (disposed) { poll.Dispose(); polling = null; }
                }
                catch (Exception ex) { onException?.Invoke("SOLNOTECDaikin Link", ex); }
                onEnd?.Invoke();
            }
        }

        private void pollAll()
        {
            List<Entry> snapshot;
            lock (unitsLock) { snapshot = entries.ToList(); }
            foreach (Entry entry in snapshot)
            {
                if (disposed) { return; }
                pollEntry(entry);
            }
        }

        // finds the entry's unit, reports it once its first poll succeeds, then keeps it polled
        private void pollEntry(Entry entry)
        {
            if (entry.unit == null)
            {
                entry.unit = find(entry.address, entry.key);
                if (entry.unit == null) { return; }
            }
            else if (!entry.added && !poll(entry.unit)) { return; }

            if (!entry.added)
            {
                entry.unit.consoleInfo();
                entry.added = true;
                onAdd?.Invoke(entry.unit);
                return;
            }
            string before = entry.unit.ToString();
            entry.unit.isAvailable = poll(entry.unit);
            if (entry.unit.ToString() != before) { onUpdate?.Invoke(entry.unit); }
        }

        // the unit answering at the address, DSIOT tried first; null when neither answers
        private DaikinUnit find(string address, string key)
        {
            string url = "http://" + address + "/";
            DaikinUnit dsiot = wire(new DaikinDsiotUnit(address, url, null));
            if (poll(dsiot)) { return dsiot; }
            dsiot.muffle();
            DaikinUnit classic = wire(new DaikinClassicUnit(address, url, key, string.Empty));
            if (poll(classic)) { return classic; }
            classic.muffle();
            return null;
        }

        private DaikinUnit wire(DaikinUnit unit)
        {
            unit.setConsole(onConsole);
            unit.onException = onException;
            unit.onError = onError;
            unit.onWrite = action => queue?.Enqueue(action);
            unit.onChanged = changed =>
            {
                changed.isAvailable = poll(changed);
                onUpdate?.Invoke(changed);
            };
            return unit;
        }

        private static bool poll(DaikinUnit unit)
        {
            return unit is DaikinDsiotUnit dsiot ? dsiot.dsiotPoll() : ((DaikinClassicUnit)unit).poll();
        }

        public override void Dispose()
        {
            onConsole?.Invoke("SOLNOTECDaikin Dispose");
            disposed = true;
            polling?.Dispose();
            queue?.Dispose();
            lock (unitsLock)
            {
                foreach (Entry entry in entries.Where(e => e.unit != null)) { entry.unit.muffle(); }
            }
            isLinked = false;
        }
    }
}
