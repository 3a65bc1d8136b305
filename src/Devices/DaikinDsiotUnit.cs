/*
 * Drives one air-conditioning unit through its DSIOT JSON gateway by POSTing request envelopes to
 * the dsiot/multireq path and matching each response's fr path to the to path of its request.
 * dsiotPoll reads three status objects in one envelope and takes identity fields from them.
 * dsiotApplyPairs then decodes power, mode, target, fan, swing, smart mode, humidity and
 * temperatures and hands them to show. The same decoding records which swing axes and smart
 * options the unit exposes in the dsiotSwing and dsiotSmart flags. write later uses those flags with the
 * cDsiotBlock table so it builds only keys the last poll found. dsiotLink must run before polls or
 * writes can reach the unit, since dsiotPost returns null while no HTTP link exists, and link,
 * poll and write all take _lock so they never overlap.
 */
using Crestron.SimplSharp;
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Holds per-unit link state and the capability flags the latest poll decoded; the flags stay
    /// false until a poll succeeds, so a write before then sends no swing or smart keys.
    /// </summary>
    public class DaikinDsiotUnit : DaikinUnit
    {
        /// <summary>
        /// Path passed to every POST; dsiotLink always gives Url a trailing slash before the link
        /// is opened on it.
        /// </summary>
        public const string cPath = @"dsiot/multireq";
        /// <summary>
        /// Replaced under _lock by dsiotLink and cleared by muffle; while it is null every dsiotPost
        /// returns null.
        /// </summary>
        private SOLNOTECHttp dsiotHttp;
        /// <summary>
        /// Last pair A that passed the power and mode checks in dsiotPoll.
        /// </summary>
        private JObject dsiotLastPairA;
        /// <summary>
        /// True when the last poll found a value under any mode's up/down swing key, column 3 of
        /// cDsiotBlock; write sends that axis only then.
        /// </summary>
        private bool dsiotSwingUpDown;
        /// <summary>
        /// True when the last poll found a value under any mode's left/right swing key, column 4 of
        /// cDsiotBlock; write sends that axis only then.
        /// </summary>
        private bool dsiotSwingLeftRight;
        /// <summary>
        /// True when the last poll's control object held the metaKeyNicemode leaf under
        /// metaKeyScheduleTimer; gates the HighRW write, which goes in the control request.
        /// </summary>
        private bool dsiotSmartHighRW;
        /// <summary>
        /// True when pair A held the A011 leaf under metaKeyScheduleTimer; gates the power-save
        /// write in the main request.
        /// </summary>
        private bool dsiotSmartPowerSave;

        /// <summary>
        /// Empty until the constructor calls dsiotLink, which stores the slash-terminated form.
        /// </summary>
        private string dsiotUrl = string.Empty;
        public string Url => dsiotUrl;

        private void setUrl(string value) => this.dsiotUrl = value;

        /// <summary>
        /// One DSIOT gateway at the base URL <paramref name="ipOrUrl"/>.
        /// </summary>
        internal DaikinDsiotUnit(string device, string ipOrUrl, string name)
            : base(device, DaikinUnit.kDeviceDsiot)
        {
            // A null or empty name keeps whatever Name the base constructor set.
            if (!string.IsNullOrEmpty(name)) this.Name = name;
            // Opens the link at once; the HTTP object copies onConsole and onException as they are
            // at this moment, so a console handler assigned later reaches it only through
            // setConsole(Action<string>) or a new dsiotLink.
            this.dsiotLink(ipOrUrl);
        }

        /// <summary>
        /// Mode word -> (mode byte, target key, fan key, up/down swing key, left/right swing key);
        /// null where the mode has no such setting.
        /// </summary>
        private static readonly Dictionary<string, string[]> cDsiotBlock = new Dictionary<string, string[]>
        {
            { DaikinUnit.cModeAuto, new[] { "F003", "A00B", "A00E", "A002", "A004" } },
            { DaikinUnit.cModeCool, new[] { "A002", "A00B", "A00D", "A00F", "A005" } },
            { DaikinUnit.cModeHeat, new[] { "F004", "A001", "A003", "A011", "A007" } },
            { DaikinUnit.cModeFan, new[] { "F006", null, "A006", "A011", "A008" } },
            { DaikinUnit.cModeDry, new[] { "F005", null, null, "A00C", "A009" } },
        };

        #region Connection

        /// <summary>
        /// (Re)opens the HTTP link to the gateway at <paramref name="url"/>.
        /// </summary>
        internal void dsiotLink(string url)
        {
            this.onConsole?.Invoke("DSIOT " + this.Name + " link " + url);
            // Locked so a relink never swaps the HTTP object while a poll or write is using it.
            lock (this._lock)
            {
                // Releases the previous link object before replacing it.
                this.dsiotHttp?.Dispose();
                this.setUrl(url.EndsWith("/") ? url : url + "/");
                this.dsiotHttp = new SOLNOTECHttp(false, true) { onConsole = this.onConsole, onException = this.onException };
                this.dsiotHttp.Link(this.Url, 5, "application/json");

                Uri uri;
                // Address becomes the host part only when Url parses as an absolute URI; otherwise
                // Address is left unchanged.
                if (Uri.TryCreate(this.Url, UriKind.Absolute, out uri)) this.Address = uri.Host;
            }
        }

        /// <summary>
        /// Forwards a new console callback to the live HTTP link as well as to the base; copying
        /// the field to a local first means a concurrent dispose that nulls it cannot cause a null
        /// dereference here.
        /// </summary>
        internal override void setConsole(Action<string> onConsole)
        {
            base.setConsole(onConsole);
            var http = this.dsiotHttp;
            if (http != null) http.onConsole = onConsole;
        }

        /// <summary>
        /// Releases the link under _lock; afterwards dsiotPost returns null, so polls and any
        /// non-empty write fail until dsiotLink runs again.
        /// </summary>
        internal override void muffle()
        {
            this.onConsole?.Invoke("DSIOT " + this.Name + " dispose");
            lock (this._lock)
            {
                this.dsiotHttp?.Dispose();
                this.dsiotHttp = null;
            }
        }

        /// <summary>
        /// POST a DSIOT request envelope; returns the `responses` array, or null on a
        /// transport/parse failure.
        /// </summary>
        private JArray dsiotPost(JObject requests)
        {
            this.onConsole?.Invoke("DSIOT " + this.Name + " dsiotPost");
            // Reads the field once; both callers already hold _lock, so the link cannot be
            // replaced mid-request.
            var http = this.dsiotHttp;
            if (http == null) return null;

            // The whole envelope goes as one compact JSON body to cPath.
            string body = http.postString(
                DaikinDsiotUnit.cPath,
                requests.ToString(Formatting.None),
                null,
                "application/json");
            // An unsuccessful request and an empty body both count as transport failure.
            if (!http.Succeeded || string.IsNullOrEmpty(body)) return null;

            try
            {
                // A body that is not a JSON object throws and lands in the catch; a body whose
                // responses member is missing or not an array yields null through the as-cast.
                return JObject.Parse(body)["responses"] as JArray;
            }
            catch (Exception e)
            {
                this.onConsole?.Invoke("DSIOT " + this.Name + " DSIOT parse failed (" + e.Message + ")");
            }
            return null;
        }

        #endregion Connection

        #region Requests & decoding

        /// <summary>
        /// Reads the three status objects within one envelope.
        /// </summary>
        internal static JObject dsiotBuildRequests()
        {
            // All three reads use op 2 and travel in one POST; their to paths are the fr values
            // dsiotPoll later looks up, so the strings must stay identical in both places.
            return new JObject
            {
                ["requests"] = new JArray
                {
                    new JObject { ["op"] = 2, ["to"] = "/dsiot/edge/adr_0100.dgc_status" },
                    new JObject { ["op"] = 2, ["to"] = "/dsiot/edge/adr_0100.dgc_status/control/dgc_status" },
                    new JObject { ["op"] = 2, ["to"] = "/dsiot/edge/adr_0100.dgc_status/status/dgc_status" },
                },
            };
        }

        /// <summary>
        /// The response in <paramref name="responses"/> that answers the given path, or null.
        /// </summary>
        internal static JObject dsiotFindResponse(JArray responses, string from)
        {
            // A null array, as dsiotPost returns on failure, gives null so callers can chain with
            // ?. safely.
            if (responses == null) return null;

            // Matches the response's fr path against the request's to path; the first match wins
            // and non-object entries are skipped.
            return responses.OfType<JObject>().FirstOrDefault(o => (string)o["fr"] == from);
        }

        /// <summary>
        /// Walks the `pc` children by name along <paramref name="path"/>.
        /// </summary>
        internal static JObject dsiotFindProperty(JToken node, string[] path)
        {
            // A non-object node, including null, gives null; an empty path returns the node
            // itself.
            var obj = node as JObject;
            foreach (var segment in path)
            {
                // A missing step at any depth ends the walk with null, so callers never get a
                // partial match.
                if (obj == null) return null;
                var pc = obj[DaikinUnit.metaKeyPc] as JArray;
                // Each step looks in the current object's metaKeyPc array for the first child
                // whose metaKeyPnLower equals the segment.
                obj = pc?.OfType<JObject>().FirstOrDefault(o => (string)o[DaikinUnit.metaKeyPnLower] == segment);
            }
            return obj;
        }

        /// <summary>
        /// Reads the metaKeyValue member of the object at path as a string, or null when any step
        /// is missing.
        /// </summary>
        internal static string dsiotValueAt(JToken node, string[] path)
        {
            JObject target = dsiotFindProperty(node, path);
            return target == null ? null : (string)target[DaikinUnit.metaKeyValue];
        }

        /// <summary>
        /// Reads one hex byte at byte index <paramref name="index"/> of a DSIOT hex string, or null.
        /// </summary>
        private static int? dsiotHexByte(string hex, int index)
        {
            // Needs two characters from offset index*2: for "2E00", index 1 reads "00", and index
            // 2 is out of range and gives null.
            if (hex == null || hex.Length < (index * 2) + 2) return null;

            int parsed;
            // Characters that are not hex make TryParse fail, which also gives null.
            return int.TryParse(hex.Substring(index * 2, 2), NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out parsed) ? parsed : (int?)null;
        }

        /// <summary>
        /// Formats a target temperature as the DSIOT half-degree hex byte (38.0 -> "4C").
        /// </summary>
        internal static string dsiotTempToHex(double c)
        {
            // Doubles, then rounds half away from zero: 21.25 becomes 42.5, rounds to 43 and
            // formats as "2B".
            return ((int)Math.Round(c * 2.0, MidpointRounding.AwayFromZero)).ToString("X2");
        }

        /// <summary>
        /// Decodes an ASCII hex string into text, dropping non-printable bytes.
        /// </summary>
        private static string dsiotAsciiFromHex(string hex)
        {
            // Odd-length or empty input gives the empty string, which dsiotPoll treats as no
            // model.
            if (string.IsNullOrEmpty(hex) || (hex.Length % 2) != 0) return string.Empty;

            StringBuilder sb = new StringBuilder();
            for (int index = 0; index < hex.Length; index += 2)
            {
                int value;
                // Keeps only printable ASCII from 32 to 126; other bytes are skipped, so
                // "41004200" gives "AB".
                if (int.TryParse(hex.Substring(index, 2), NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out value) && value >= 32 && value < 127)
                {
                    sb.Append((char)value);
                }
            }
            // Trims leading and trailing spaces that passed the filter.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Samples the unit and applies what it reports. Returns false on a transport failure.
        /// </summary>
        internal bool dsiotPoll()
        {
            this.onConsole?.Invoke("DSIOT " + this.Name + " dsiotPoll");

            try
            {
                // The whole read and decode run under _lock, so write sees either the old or the
                // new capability flags, never a mix.
                lock (this._lock)
                {
                    JArray responses = this.dsiotPost(DaikinDsiotUnit.dsiotBuildRequests());
                    // Pair A is the metaKeyDgcStatus child within the metaKeyPc of the response
                    // from the dgc_status path; a failed POST makes responses null, which flows
                    // through as a null pair A.
                    JObject pairA = DaikinDsiotUnit.dsiotFindProperty(
                        DaikinDsiotUnit.dsiotFindResponse(responses, "/dsiot/edge/adr_0100.dgc_status")?[DaikinUnit.metaKeyPc],
                        new[] { DaikinUnit.metaKeyDgcStatus });

                    // Without both a power value and a mode value in pair A the sample counts as
                    // failed, and nothing is shown or stored.
                    if (pairA == null
                        || DaikinDsiotUnit.dsiotValueAt(pairA, new[] { DaikinUnit.metaKeyPowerOp, DaikinUnit.metaKeyStatusControl }) == null
                        || DaikinDsiotUnit.dsiotValueAt(pairA, new[] { DaikinUnit.metaKeyEmModeSt, DaikinUnit.metaKeyStatusControl }) == null)
                    {
                        return false;
                    }

                    // Pair B, the status response, is optional: if it is missing, MAC and
                    // FirmwareVersion stay as they were.
                    JToken pairB = DaikinDsiotUnit.dsiotFindResponse(
                        responses, "/dsiot/edge/adr_0100.dgc_status/status/dgc_status")?[DaikinUnit.metaKeyPc];

                    string mac = DaikinDsiotUnit.dsiotValueAt(pairB, new[] { DaikinUnit.metaKeyWlanMac }) ?? string.Empty;
                    // Colons are removed and letters uppercased; an empty result keeps the
                    // previous MAC.
                    mac = mac.Replace(":", string.Empty).ToUpperInvariant();
                    if (mac != string.Empty) this.MAC = mac;

                    string revision = DaikinDsiotUnit.dsiotValueAt(pairB, new[] { DaikinUnit.metaKeyRevision });
                    // Underscores in the revision become dots.
                    if (!string.IsNullOrEmpty(revision)) this.FirmwareVersion = revision.Replace('_', '.');

                    // The model arrives as hex-encoded ASCII and replaces Model only when some
                    // printable text decodes.
                    string model = DaikinDsiotUnit.dsiotAsciiFromHex(DaikinDsiotUnit.dsiotValueAt(pairA, new[] { DaikinUnit.metaKeyModel, DaikinUnit.metaKeyStatusControl }));
                    if (model != string.Empty) this.Model = model;

                    // Pair C comes from the control response under metaKeyDgcStatusEx and may be
                    // null; the decoder then finds no HighRW or indoor temperature values.
                    JObject pairC = DaikinDsiotUnit.dsiotFindProperty(
                        DaikinDsiotUnit.dsiotFindResponse(responses, "/dsiot/edge/adr_0100.dgc_status/control/dgc_status")?[DaikinUnit.metaKeyPc],
                        new[] { DaikinUnit.metaKeyDgcStatusEx });

                    // Stored only after the power and mode checks have passed.
                    this.dsiotLastPairA = pairA;
                    this.dsiotApplyPairs(pairA, pairC);
                    return true;
                }
            }
            catch (Exception e)
            {
                // Any exception in the request or the decode is reported through onException, and
                // the poll returns false.
                this.onException?.Invoke("DSIOT " + this.Name + " dsiotPoll", e);
            }
            return false;
        }

        /// <summary>
        /// Names the driver's <c>acMode</c> word whose mode byte the unit reports, or null.
        /// </summary>
        private static string dsiotModeFromByte(string modeByte)
        {
            // Returns the Key of the first table entry whose column 0 equals the byte; no match or
            // a null byte gives the default pair, whose Key is null.
            return DaikinDsiotUnit.cDsiotBlock.FirstOrDefault(e => e.Value[0] == modeByte).Key;
        }

        /// <summary>
        /// Inverse of the command encoding: names the driver's <c>acFan</c> word for a fan byte.
        /// </summary>
        internal static string dsiotFanFromByte(string fanByte)
        {
            // Matching ignores case; null or unknown bytes give null.
            switch ((fanByte ?? string.Empty).ToUpperInvariant())
            {
                case "F002": return DaikinUnit.cFanAuto;
                case "F00B": return DaikinUnit.cQuiet;
                // Numbered levels run from F003 for level 1 to F007 for level 5, always two above
                // the level.
                case "F003": return DaikinUnit.fanName(1);
                case "F004": return DaikinUnit.fanName(2);
                case "F005": return DaikinUnit.fanName(3);
                case "F006": return DaikinUnit.fanName(4);
                case "F007": return DaikinUnit.fanName(5);
                default: return null;
            }
        }

        /// <summary>
        /// The fan byte for a driver fan word, or null.
        /// </summary>
        internal static string dsiotFanToByte(string fan)
        {
            if (fan == DaikinUnit.cFanAuto) return "F002";
            if (fan == DaikinUnit.cQuiet) return "F00B";

            // Uses the same offset of two in reverse, so level 3 gives "F005"; a level of zero or
            // below gives null, and write then rejects the change.
            int level = DaikinUnit.fanLevel(fan);
            return level <= 0 ? null : string.Format("F00{0}", level + 2);
        }

        /// <summary>
        /// Decodes the main status object (pair A) and the control object (pair C) and shows
        /// the result.
        /// </summary>
        private void dsiotApplyPairs(JObject pairA, JObject pairC)
        {
            this.onConsole?.Invoke("DSIOT " + this.Name + " dsiotApplyPairs");

            // The mode word comes from the mode byte in metaKeyEmModeSt; an unknown byte gives a
            // null mode and a null block, which turns off target, fan and swing decoding.
            string mode = DaikinDsiotUnit.dsiotModeFromByte(
                DaikinDsiotUnit.dsiotValueAt(pairA, new[] { DaikinUnit.metaKeyEmModeSt, DaikinUnit.metaKeyStatusControl }));
            // Every mode in cModes is offered regardless of what the unit reports.
            this.establishModes(DaikinUnit.cModes);
            string[] block = mode != null ? DaikinDsiotUnit.cDsiotBlock[mode] : null;

            double? target = null;
            if (block != null && block[1] != null)
            {
                // The target byte counts half degrees: "2D" is 45, shown as 22.5.
                int? halfDegrees = DaikinDsiotUnit.dsiotHexByte(DaikinDsiotUnit.dsiotValueAt(pairA, new[] { DaikinUnit.metaKeyEmModeSt, block[1] }), 0);
                if (halfDegrees != null) target = halfDegrees.Value / 2.0;
            }

            string fan = null;
            // Fan capability is checked across all modes' fan keys, so fan speeds are offered even
            // when the current mode, such as dry with no fan key, has none.
            if (DaikinDsiotUnit.cDsiotBlock.Values.Any(v => v[2] != null
                && DaikinDsiotUnit.dsiotValueAt(pairA, new[] { DaikinUnit.metaKeyEmModeSt, v[2] }) != null))
            {
                this.establishFans(DaikinUnit.cFans);
            }

            if (block != null && block[2] != null)
            {
                fan = DaikinDsiotUnit.dsiotFanFromByte(DaikinDsiotUnit.dsiotValueAt(pairA, new[] { DaikinUnit.metaKeyEmModeSt, block[2] }));
            }

            string swing = null;
            // Swing axes are also found across all modes, up/down from column 3 and left/right
            // from column 4; either axis alone narrows the offered swings to off plus that axis.
            bool hasUpDown = DaikinDsiotUnit.cDsiotBlock.Values.Any(v => v[3] != null
                && DaikinDsiotUnit.dsiotValueAt(pairA, new[] { DaikinUnit.metaKeyEmModeSt, v[3] }) != null);
            bool hasLeftRight = DaikinDsiotUnit.cDsiotBlock.Values.Any(v => v[4] != null
                && DaikinDsiotUnit.dsiotValueAt(pairA, new[] { DaikinUnit.metaKeyEmModeSt, v[4] }) != null);
            // These flags decide which axes write will send.
            this.dsiotSwingUpDown = hasUpDown;
            this.dsiotSwingLeftRight = hasLeftRight;
            if (hasUpDown && hasLeftRight) this.establishSwings(DaikinUnit.cSwings);
            else if (hasUpDown) this.establishSwings(new[] { DaikinUnit.cSwingOff, DaikinUnit.cVertical });
            else if (hasLeftRight) this.establishSwings(new[] { DaikinUnit.cSwingOff, DaikinUnit.cHorizontal });

            // With no current mode or no swing axis at all, swing stays null.
            if (block != null && (hasUpDown || hasLeftRight))
            {
                // An axis counts as on when its uppercased value contains the hexBit[3] string; a
                // missing key reads as empty and so as off.
                bool up = (DaikinDsiotUnit.dsiotValueAt(pairA, new[] { DaikinUnit.metaKeyEmModeSt, block[3] }) ?? string.Empty)
                    .ToUpperInvariant().Contains(DaikinUnit.hexBit[3]);
                bool right = (DaikinDsiotUnit.dsiotValueAt(pairA, new[] { DaikinUnit.metaKeyEmModeSt, block[4] }) ?? string.Empty)
                    .ToUpperInvariant().Contains(DaikinUnit.hexBit[3]);

                // Both axes on gives cBoth, up/down alone gives cVertical, left/right alone
                // gives cHorizontal, and neither gives cSwingOff.
                swing = up && right ? DaikinUnit.cBoth : up ? DaikinUnit.cVertical : right ? DaikinUnit.cHorizontal : DaikinUnit.cSwingOff;
            }

            // Power save lives in pair A under metaKeyScheduleTimer and HighRW in pair C; the
            // presence of each leaf alone marks that option as supported.
            string powerSave = DaikinDsiotUnit.dsiotValueAt(pairA, new[] { DaikinUnit.metaKeyScheduleTimer, "A011" });
            string highRW = DaikinDsiotUnit.dsiotValueAt(pairC, new[] { DaikinUnit.metaKeyScheduleTimer, DaikinUnit.metaKeyNicemode });
            this.dsiotSmartPowerSave = powerSave != null;
            this.dsiotSmartHighRW = highRW != null;
            this.establishSmart(this.dsiotSmartHighRW, this.dsiotSmartPowerSave);

            string smart = null;
            if (this.dsiotSmartPowerSave || this.dsiotSmartHighRW)
            {
                // HighRW wins when both read cBitOn; when an option is supported but neither is
                // on, the result is cNormal.
                smart = highRW == DaikinUnit.cBitOn ? DaikinUnit.cPowerful
                    : powerSave == DaikinUnit.cBitOn ? DaikinUnit.cEcono
                    : DaikinUnit.cNormal;
            }

            // The first byte of the temperature value is passed on as a whole number, so "16"
            // becomes 22.
            int? tempCoarse = DaikinDsiotUnit.dsiotHexByte(
                DaikinDsiotUnit.dsiotValueAt(pairA, new[] { DaikinUnit.metaKeyTemperature, DaikinUnit.metaKeyStatusControl }), 0);

            int humidity;
            // Humidity is the entire value parsed as hex and kept only from 1 to 100: "32" gives
            // 50, while "00" or a missing key gives no humidity.
            bool hasHumidity = int.TryParse(
                DaikinDsiotUnit.dsiotValueAt(pairA, new[] { DaikinUnit.metaKeyTemperature, "A00B" }) ?? string.Empty,
                NumberStyles.HexNumber, CultureInfo.InvariantCulture, out humidity)
                && humidity > 0 && humidity <= 100;

            string indoorHex = DaikinDsiotUnit.dsiotValueAt(pairC, new[] { DaikinUnit.metaKeyRoomTempX2, DaikinUnit.metaKeyStatusControl });
            int? indoorLow = DaikinDsiotUnit.dsiotHexByte(indoorHex, 0);
            int? indoorHigh = DaikinDsiotUnit.dsiotHexByte(indoorHex, 1);
            double? indoor = null;
            if (indoorLow != null && indoorHigh != null)
            {
                // The two bytes form a little-endian signed 16-bit count of half degrees: "2E00"
                // gives 46 and 23.0, and "F6FF" gives -10 and -5.0.
                indoor = (short)((indoorHigh.Value << 8) | indoorLow.Value) / 2.0;
            }

            // Power is on only when the value equals cBitOn exactly; any other value reads as off.
            bool power = DaikinDsiotUnit.dsiotValueAt(pairA, new[] { DaikinUnit.metaKeyPowerOp, DaikinUnit.metaKeyStatusControl }) == DaikinUnit.cBitOn;

            this.show(
                power,
                mode,
                target,
                fan,
                swing,
                smart,
                tempCoarse,
                hasHumidity ? (double?)humidity : null,
                indoor);

            // A mode that has a target but reports none: record the target as unsettable.
            if (block != null && block[1] != null && target == null)
            {
                // Runs after show, so in this case the poll always ends with hasTarget false,
                // whatever show did with it.
                this.hasTarget = false;
            }
        }

        /// <summary>
        /// Builds a leaf: metaKeyPnLower names it and metaKeyValue holds its string value.
        /// </summary>
        private static JObject dsiotNode(string key, string value)
        {
            return new JObject { [DaikinUnit.metaKeyPnLower] = key, [DaikinUnit.metaKeyValue] = value };
        }

        /// <summary>
        /// Builds a branch whose metaKeyPc array holds the given children in order.
        /// </summary>
        private static JObject dsiotNode(string key, IEnumerable<JObject> leaves)
        {
            return new JObject { [DaikinUnit.metaKeyPnLower] = key, [DaikinUnit.metaKeyPc] = new JArray(leaves) };
        }

        /// <summary>
        /// Builds one write request to <paramref name="to"/>: the grouped entries sit under
        /// <paramref name="key"/>.
        /// </summary>
        private static JObject dsiotRequest(string to, string key, Dictionary<string, List<JObject>> group)
        {
            // The request has op 3 and a metaKeyPc object named metaKeyEmObjectX; beneath it sits
            // one node named key, and beneath that one node per group entry holding that entry's
            // leaves.
            JObject block = new JObject();
            block["op"] = 3;
            block[DaikinUnit.metaKeyPc] = dsiotNode(DaikinUnit.metaKeyEmObjectX, new JObject[]
            {
                dsiotNode(key, group.Select(e => dsiotNode(e.Key, e.Value))),
            });
            block["to"] = to;
            return block;
        }

        private static void dsiotAdd(Dictionary<string, List<JObject>> group, string mainKey, string key, string mainValue)
        {
            // Creates the list on the first use of mainKey; later calls append, so a leaf name
            // added twice is written twice rather than replaced.
            if (!group.TryGetValue(mainKey, out var items)) group[mainKey] = items = new List<JObject>();
            items.Add(dsiotNode(key, mainValue));
        }

        /// <summary>
        /// Builds and POSTs the command envelope. Returns false when the change cannot be
        /// expressed for the mode, on a transport failure, or when the unit does not accept it.
        /// </summary>
        protected override bool write(DaikinChange change)
        {
            this.onConsole?.Invoke(string.Format("{0} <- {1}", this.Name, change));

            string[] values;
            Dictionary<string, List<JObject>> group = new Dictionary<string, List<JObject>>();

            lock (this._lock)
            {
                Dictionary<string, List<JObject>> pairC = new Dictionary<string, List<JObject>>();
                // A change without a mode uses the current acMode, so its target, fan and swing
                // keys come from the mode the unit is in; a change with a mode uses the new mode's
                // keys.
                string mode = change.mode ?? this.acMode;

                // An unknown or null mode rejects the whole change before anything is sent.
                if (!DaikinDsiotUnit.cDsiotBlock.TryGetValue(mode ?? string.Empty, out values))
                {
                    return false;
                }

                if (change.power != null)
                {
                    DaikinDsiotUnit.dsiotAdd(group, DaikinUnit.metaKeyPowerOp, DaikinUnit.metaKeyStatusControl, change.power.Value ? DaikinUnit.cBitOn : DaikinUnit.cBitOff);
                }

                if (change.mode != null)
                {
                    // Column 0 holds the mode byte of the requested mode.
                    DaikinDsiotUnit.dsiotAdd(group, DaikinUnit.metaKeyEmModeSt, DaikinUnit.metaKeyStatusControl, values[0]);
                }

                if (change.target != null)
                {
                    // Modes with no target key, fan and dry here, reject a target change; since
                    // this returns before the POST, no other part of the change is sent either.
                    if (values[1] == null)
                    {
                        return false;
                    }
                    DaikinDsiotUnit.dsiotAdd(group, DaikinUnit.metaKeyEmModeSt, values[1], DaikinDsiotUnit.dsiotTempToHex(change.target.Value));
                }

                if (change.fan != null)
                {
                    string fanByte = DaikinDsiotUnit.dsiotFanToByte(change.fan);
                    // Rejects a fan change in a mode without a fan key, or for a fan word that has
                    // no byte.
                    if (values[2] == null || fanByte == null)
                    {
                        return false;
                    }
                    DaikinDsiotUnit.dsiotAdd(group, DaikinUnit.metaKeyEmModeSt, values[2], fanByte);
                }

                if (change.swing != null)
                {
                    // Only axes the last poll found are written; a requested cVertical turns the
                    // up/down axis on and, when that axis exists, the left/right axis off.
                    if (dsiotSwingUpDown)
                    {
                        DaikinDsiotUnit.dsiotAdd(group, DaikinUnit.metaKeyEmModeSt, values[3], change.swing == DaikinUnit.cVertical || change.swing == DaikinUnit.cBoth ? DaikinUnit.cBitOn : DaikinUnit.cBitOff);
                    }
                    if (dsiotSwingLeftRight)
                    {
                        DaikinDsiotUnit.dsiotAdd(group, DaikinUnit.metaKeyEmModeSt, values[4], change.swing == DaikinUnit.cHorizontal || change.swing == DaikinUnit.cBoth ? DaikinUnit.cBitOn : DaikinUnit.cBitOff);
                    }
                }

                if (change.smart != null)
                {
                    // Choosing one smart option writes the other off, so cNormal clears both;
                    // HighRW goes in the separate control group.
                    if (dsiotSmartPowerSave) DaikinDsiotUnit.dsiotAdd(group, DaikinUnit.metaKeyScheduleTimer, "A011", change.smart == DaikinUnit.cEcono ? DaikinUnit.cBitOn : DaikinUnit.cBitOff);
                    if (dsiotSmartHighRW) DaikinDsiotUnit.dsiotAdd(pairC, DaikinUnit.metaKeyScheduleTimer, DaikinUnit.metaKeyNicemode, change.smart == DaikinUnit.cPowerful ? DaikinUnit.cBitOn : DaikinUnit.cBitOff);
                }

                // Main-status entries go to the dgc_status path and control entries to its control
                // path, each as its own request within one envelope.
                var changeset = new JArray();

                if (group.Count > 0)
                {
                    changeset.Add(DaikinDsiotUnit.dsiotRequest("/dsiot/edge/adr_0100.dgc_status", DaikinUnit.metaKeyDgcStatus, group));
                }

                if (pairC.Count > 0)
                {
                    changeset.Add(DaikinDsiotUnit.dsiotRequest("/dsiot/edge/adr_0100.dgc_status/control/dgc_status", DaikinUnit.metaKeyDgcStatusEx, pairC));
                }

                // If there is nothing to send, for example a swing change when neither axis was
                // found, the write counts as success without a POST.
                if (changeset.Count == 0)
                {
                    return true;
                }

                var responses = this.dsiotPost(new JObject { ["requests"] = changeset });
                if (responses == null)
                {
                    return false;
                }

                // Every request needs a matching response whose metaKeyCode is 201; a missing
                // response counts as refused.
                bool accepted = changeset.OfType<JObject>().All(request =>
                {
                    JObject response = DaikinDsiotUnit.dsiotFindResponse(responses, (string)request["to"]);
                    return (int?)response?[DaikinUnit.metaKeyCode] == 201;
                });
                if (!accepted)
                {
                    // A refusal is reported through onError as well as by the false result,
                    // while a transport failure above only returns false.
                    this.onError?.Invoke(string.Format("{0} <- {1} refused", this.Name, change));
                }
                return accepted;
            }
        }

        #endregion
    }
}
