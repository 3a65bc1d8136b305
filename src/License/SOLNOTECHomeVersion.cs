/*
 * Learns the control system's program version by sending a console command and finding a version
 * in the reply, then caches it for version() and atLeast(). Both public methods hold one lock
 * while ensure() runs, so only one query runs at a time. Until a version is found, each call may
 * query again, within the retry limit in ensure().
 */
using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    public static class SOLNOTECHomeVersion
    {
        public static Action<string> onConsole;
        public static Action<string, Exception> onException;

        private static readonly object _lock = new object();
        private static string ver = string.Empty;
        private static int curMajor;
        private static int curMinor;
        private static int tries;
        private static int triedAt;

        // program version like "4.7.110"
        public static string version()
        {
            if (onConsole != null) { onConsole("SOLNOTEC_Home:version()"); }
            lock (_lock)
            {
                ensure();
                return ver;
            }
        }

        // return true if at least (major,minor) - returns unknown if version not known
        public static bool atLeast(int major, int minor, bool unknown = false)
        {
            if (onConsole != null) { onConsole(string.Format("SOLNOTEC_Home:atLeast({0}.{1})", major, minor)); }
            lock (_lock)
            {
                ensure();
                // An unknown version returns the caller's chosen answer, false by default.
                if (ver == string.Empty) { return unknown; }
                // Compares the major number, then the minor one. With 4.7 known, atLeast(4,7) and
                // atLeast(3,9) are true and atLeast(4,8) is false; the patch number is ignored.
                return (curMajor > major) || (curMajor == major && curMinor >= minor);
            }
        }

        // asks the control system for its version, a few tries and then once a minute
        private static void ensure()
        {
            if (ver != string.Empty) { return; }
            // The first five calls each send a query; after that, at most one query goes out per
            // 60000 ms of TickCount.
            if (tries >= 5 && Environment.TickCount - triedAt < 60000) { return; }

            tries++;
            // The attempt is counted before sending, so a query that throws still uses up a try.
            triedAt = Environment.TickCount;

            if (onConsole != null) { onConsole(string.Format("SOLNOTEC_Home:ensure({0})", tries)); }

            try
            {
                string reply = string.Empty;

                bool sent = CrestronConsole.SendControlSystemCommand("$$ EISC", ref reply);
                Match match = findVersion(reply);
                if (onConsole != null) { onConsole(string.Format("SOLNOTEC_Home:ensure({0} sent:{1} match:{2})", tries, sent, match.Success)); }

                if (!match.Success) { return; }

                curMajor = Int32.Parse(match.Groups[2].Value);
                curMinor = Int32.Parse(match.Groups[3].Value);
                // ver is set last, so a parse failure above leaves the cache empty and the next
                // call tries again.
                ver = match.Groups[1].Value;
            }
            catch (Exception e)
            {
                if (onException != null) { onException("SOLNOTEC_Home:parse", e); }
            }
        }

        // finds the version in the reply
        private static Match findVersion(string text)
        {
            if (onConsole != null) { onConsole("SOLNOTEC_Home:findVersion()"); }
            Match match = Match.Empty;
            // The labels are tried in order and the first match wins.
            foreach (string context in new string[] { "Home-ow Application", "UNIVPANEL" })
            {
                // Matches the label, optional spaces and colon, then "v" and three numbers.
                // "UNIVPANEL: v4.7.110" yields group 1 "4.7.110", group 2 "4" and group 3 "7".
                match = Regex.Match(text ?? string.Empty, Regex.Escape(context) + @"\s*:?\s*v((\d+)\.(\d+)\.(\d+))");
                if (match.Success) { break; }
            }
            return match;
        }
    }
}
