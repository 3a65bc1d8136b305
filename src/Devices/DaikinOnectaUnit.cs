/*
 * Wraps one cloud-reported air-conditioning unit as a DaikinUnit. It turns the unit's JSON into
 * the base class's modes, ranges, fans, swings and smart settings, and turns requested changes
 * back into one write per setting. Incoming data goes through refresh, which locks and hands it to
 * refreshCore. refreshCore stores the JSON as _data, reads the gateway, deviceModel and
 * climateControl entries from its adapters array, and passes the current values to show. Each
 * successful send patches _data in place and starts a 90-second cooldown, during which unforced
 * refreshes are dropped. write ends by forcing a refresh from the patched cache, so the shown
 * state follows the change at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    public class DaikinOnectaUnit : DaikinUnit
    {
        /// <summary>
        /// Performs the actual cloud writes inside send; this unit only patches its cached copy
        /// after the parent reports success.
        /// </summary>
        private readonly SOLNOTECOnecta _parent;

        /// <summary>
        /// Last accepted JSON for the unit. It is null until the first refresh passes the cooldown
        /// check, and until then write finds no climateControl entry and returns false.
        /// </summary>
        private JObject _data;
        private string _deviceId;
        private string _embeddedId;
        /// <summary>
        /// Time before which unforced refreshes are ignored. MinValue means no cooldown, and each
        /// successful send moves it to 90 seconds after that send.
        /// </summary>
        private DateTime _unitCooldown = DateTime.MinValue;

        internal DaikinOnectaUnit
        (
            SOLNOTECOnecta parent, string deviceIdentifier, string embeddedPath
        ) : base(deviceIdentifier, "Daikin Thermostat")
        {
            _parent = parent;

            setDeviceId(deviceIdentifier);
            setEmbeddedId(embeddedPath);
        }

        /// <summary>
        /// Maps cloud mode keys to the base class's mode labels and is looked up both ways, so
        /// "auto" becomes cModeAuto and cModeCool becomes "cool".
        /// </summary>
        private static readonly Dictionary<string, string> onectaModes = new Dictionary<string, string>
        {
            { "auto", cModeAuto },
            { "dry", cModeDry },
            { "cool", cModeCool },
            { "heat", cModeHeat },
            { "fan", cModeFan }
        };

        public string deviceId => _deviceId;

        private void setDeviceId(string value)
        {
            _deviceId = value;
        }

        public string embeddedId => _embeddedId;

        private void setEmbeddedId(string value)
        {
            _embeddedId = value;
        }

        /// <summary>
        /// Accepts only entries whose type is "gateway" or "adapter" and that have an adapters
        /// array. The whole entry is rejected if any adapter reports isInErrorState as the string
        /// "true". Otherwise the first adapter is returned, or null when the array holds no
        /// objects.
        /// </summary>
        internal static JObject adapter(JObject raw)
        {
            var type = (string)raw["type"] ?? string.Empty;
            if (type != "gateway" && type != "adapter") return null;

            var adapters = raw["adapters"] as JArray;
            if (adapters == null) return null;

            // If any adapter is in error -> ignore this device entirely.
            if (adapters.OfType<JObject>().Any(a => (string)a["isInErrorState"] == "true"))
                return null;

            // Otherwise, pick the first operational adapter.
            return adapters
                .OfType<JObject>()
                .FirstOrDefault(a => (string)a["isInErrorState"] != "true");
        }

        /// <summary>
        /// Finds the adapter in _data whose embeddedId equals id. It returns null when there is no
        /// data, no adapters array or no match.
        /// </summary>
        private JObject embedded(string id)
        {
            var adapters = _data?["adapters"] as JArray;

            if (adapters == null) return null;
            return adapters.OfType<JObject>().FirstOrDefault(x => (string)x["embeddedId"] == id);
        }

        // Safe scalar extract. Empty string on missing.
        private static string scalar(JToken parent, string tokenId)
        {
            // Reads a setting's inner value as text, so {"operationMode":{"value":"cool"}} gives
            // "cool". Callers compare the result against string.Empty to mean absent.
            return (string)parent?[tokenId]?["value"] ?? string.Empty;
        }

        // Safe double extract — returns null when missing or non-numeric.
        private static double? number(JToken token)
        {
            // Only JSON number tokens count, so a string such as "21.5" yields null and the
            // caller's fallback applies.
            if (token == null || (token.Type != JTokenType.Float && token.Type != JTokenType.Integer)) return null;
            return (double)token;
        }

        // Convert Onecta mode key -> existing mode label.
        internal static string humanMode(string key)
        {
            return onectaModes.TryGetValue(key ?? string.Empty, out var label) ? label : null;
        }

        internal static string onectaModeKey(string mode)
        {
            // Reverse lookup. An unknown label matches nothing, so the default pair's null Key is
            // returned, which write treats as failure.
            return onectaModes.FirstOrDefault(kv => kv.Value == mode).Key;
        }

        internal void refresh(JObject data, bool force)
        {
            onConsole?.Invoke($"{Name} - Refreshing device state. Force: {force}");

            // write also holds _lock and calls this method at its end. C# locks are reentrant for
            // the same thread, so that nested call does not block.
            lock (_lock)
            {
                refreshCore(data, force);
            }
        }

        private void refreshCore(JObject raw, bool force)
        {
            // A forced refresh skips the cooldown. write relies on this to apply its own patched
            // cache, while unforced pushes that arrive during the cooldown are ignored.
            if (!force && DateTime.UtcNow < _unitCooldown)
            {
                onConsole?.Invoke($"{Name} in Unit Cooldown, dropping thermostat data");
                return;
            }

            _data = raw;

            var gateway = embedded("gateway");
            // Example: "aa:bb:cc:dd:ee:ff" becomes "AABBCCDDEEFF". Empty values leave the earlier
            // MAC, firmware or model in place.
            var mac = scalar(gateway, "macAddress").Replace(":", string.Empty).ToUpperInvariant();
            if (mac != string.Empty) MAC = mac;

            // Underscores become dots, so "1_2_3" is shown as "1.2.3".
            var firmware = scalar(gateway, "fwVersion").Replace('_', '.');
            if (firmware != string.Empty) FirmwareVersion = firmware;

            var deviceModel = scalar(embedded("deviceModel"), "modelInfo");
            if (deviceModel != string.Empty)
                Model = deviceModel;
            else if (scalar(gateway, "modelInfo") != string.Empty)
                Model = scalar(gateway, "modelInfo");

            var climate = embedded("climateControl");
            // Without a climateControl adapter, only the identity fields above are updated and
            // show is not called.
            if (climate == null) return;

            var deviceName = scalar(climate, "name").Trim();
            if (deviceName != string.Empty) Name = deviceName;

            // A missing isOnline reading counts as available.
            isAvailable = (bool?)raw["isOnline"]?["value"] ?? true;

            // Discover supported modes from climateControl.operationMode.values
            var capabilities = climate["operationMode"]?["values"] as JArray;
            var supportedModes = capabilities?.Select(x => x.Value<string>()).ToList() ?? new List<string>();
            // Mode keys absent from onectaModes are dropped rather than passed on as null.
            establishModes(supportedModes.Select(humanMode).Where(x => x != null));

            var onectaMode = scalar(climate, "operationMode");
            var reportedMode = humanMode(onectaMode);
            // onOffMode decides power when it is present; otherwise any operationMode other than
            // "off" or empty counts as on.
            var onState = (climate["onOffMode"] != null) ? scalar(climate, "onOffMode") == "on" : onectaMode != "off" && onectaMode != string.Empty;

            // While the unit is off, parameters are read under acMode's key, so setpoint and fan
            // still follow the last active mode. If that key is null, every lookup below uses an
            // empty name and finds nothing.
            var modeForParams = onectaMode == "off" || onectaMode == string.Empty ? onectaModeKey(acMode) : onectaMode;

            var tempRange = climate["temperatureControl"]?["value"]?["operationModes"]?[modeForParams ?? string.Empty]?["setpoints"]?["roomTemperature"];
            var target = number(tempRange?["value"]);
            if (tempRange != null)
            {
                // Missing bounds fall back to 10–32 in 0.5 steps. setRange is called only when a
                // value differs from auto's current ones.
                var min = number(tempRange["minValue"]) ?? cMin;
                var max = number(tempRange["maxValue"]) ?? cMax;
                var step = number(tempRange["stepValue"]) ?? 0.5;
                if (auto.min != min || auto.max != max || auto.step != step)
                    setRange(min, max, step);
            }

            var fanControlModes = climate["fanControl"]?["value"]?["operationModes"] as JObject;
            string currentFan = null, currentSwing = null;
            if (fanControlModes != null)
            {
                var fanSet = new HashSet<string>();
                var sawVertical = false;
                var sawHorizontal = false;
                // Fan and swing capabilities are collected across all modes, not just the active
                // one.
                foreach (var mode in fanControlModes.Properties())
                {
                    var speed = mode.Value["fanSpeed"];
                    var options = speed?["currentMode"]?["values"] as JArray;
                    foreach (var option in options?.Select(x => x.Value<string>()) ?? new string[0])
                    {
                        if (option == "auto")
                            fanSet.Add(cFanAuto);

                        if (option == "quiet")
                            fanSet.Add(cQuiet);
                    }

                    // Fixed speeds add fanName(1) up to fanName(maxValue), capped at five. A
                    // maxValue of 7 still adds five entries, and a missing one adds none.
                    var steps = (int)(number(speed?["modes"]?["fixed"]?["maxValue"]) ?? 0);
                    for (var i = 1; i <= Math.Min(5, steps); i++) fanSet.Add(fanName(i));

                    sawVertical |= mode.Value["fanDirection"]?["vertical"] != null;
                    sawHorizontal |= mode.Value["fanDirection"]?["horizontal"] != null;
                }
                establishFans(fanSet);

                // When neither direction is reported, establishSwings is not called.
                if (sawVertical && sawHorizontal)
                    establishSwings(cSwings);
                else if (sawVertical)
                    establishSwings(new[] { cSwingOff, cVertical });
                else if (sawHorizontal)
                    establishSwings(new[] { cSwingOff, cHorizontal });

                var active = fanControlModes[modeForParams ?? string.Empty];
                var fanSpeedMode = (string)active?["fanSpeed"]?["currentMode"]?["value"];
                if (fanSpeedMode == "auto")
                    currentFan = cFanAuto;
                else if (fanSpeedMode == "quiet")
                    currentFan = cQuiet;

                else if (fanSpeedMode == "fixed")
                {
                    // A missing fixed value gives 0, which is passed to fanName as it is.
                    var level = (int)(number(active["fanSpeed"]["modes"]?["fixed"]?["value"]) ?? 0);
                    currentFan = fanName(level);
                }

                var verticalSwing = (string)active?["fanDirection"]?["vertical"]?["currentMode"]?["value"];
                var horizontalSwing = (string)active?["fanDirection"]?["horizontal"]?["currentMode"]?["value"];
                if (verticalSwing != null || horizontalSwing != null)
                {
                    var v = verticalSwing != null && verticalSwing != "stop";
                    var h = horizontalSwing != null && horizontalSwing != "stop";

                    // Any direction that is not "stop" counts as swinging. Vertical "swing" with
                    // horizontal "stop" gives cVertical, and both stopped gives cSwingOff.
                    currentSwing = v && h ? cBoth : v ? cVertical : h ? cHorizontal : cSwingOff;
                }
            }

            var powerfulAvailable = climate["powerfulMode"] != null;
            var economyAvailable = climate["econoMode"] != null;
            establishSmart(powerfulAvailable, economyAvailable);

            string currentSmart = null;
            if (powerfulAvailable || economyAvailable)
                currentSmart = scalar(climate, "econoMode") == "on" ? cEcono : scalar(climate, "powerfulMode") == "on" ? cPowerful : cNormal;

            var measured = climate["sensoryData"]?["value"];
            show(onState, reportedMode, target,
                        currentFan, currentSwing, currentSmart,
                        number(measured?["roomTemperature"]?["value"]),
                        number(measured?["humidity"]?["value"]),
                        number(measured?["outdoorTemperature"]?["value"]));
        }

        private bool send(string characteristic, JToken value, string path)
        {
            // A failed cloud write leaves both the cache and the cooldown untouched.
            if (!_parent.patch(deviceId, embeddedId, characteristic, value, path)) return false;

            if (_data != null && embedded("climateControl") is JObject cc && cc[characteristic] is JObject branch)
            {
                if (path == null)
                    branch["value"] = value;

                else
                {
                    var node = branch["value"];
                    // The path is walked from the setting's value object;
                    // "/operationModes/cool/setpoints/roomTemperature" steps through
                    // operationModes, cool, setpoints and roomTemperature. The last node's value
                    // field is replaced. If any segment is missing nothing is patched, yet the
                    // send still returns true.
                    foreach (var segment in path.Trim('/').Split('/'))
                    {
                        if (node == null) break;
                        node = node[segment];
                    }
                    if (node is JObject writable) writable["value"] = value;
                }
            }

            // Unforced refreshes in the next 90 seconds are dropped, so they cannot replace the
            // locally patched values.
            _unitCooldown = DateTime.UtcNow.AddSeconds(SOLNOTECOnecta.cHoldSeconds);
            return true;
        }

        protected override bool write(DaikinChange change)
        {
            onConsole?.Invoke($"{Name} - Writing device state. Change: {change}");

            lock (_lock)
            {
                var cc = embedded("climateControl");
                if (cc == null) return false;

                var success = true;

                var hasOnOff = cc["onOffMode"] != null;
                var onectaMode = scalar(cc, "operationMode");
                // Without a requested mode, targetMode is the current mode, or acMode's key when
                // the unit is off. Setpoint, fan and swing are written under that mode's path.
                var targetMode = change.mode != null ? onectaModeKey(change.mode) : (onectaMode == "off" || onectaMode == string.Empty ? onectaModeKey(acMode) : onectaMode);
                // Reached when the requested or remembered mode has no key; nothing is sent.
                if (targetMode == null) return false;

                // &= evaluates every send, so later settings are still tried after one fails, but
                // the result becomes false. Power-off goes first, through onOffMode when the unit
                // has it, otherwise by setting operationMode to "off"; such a unit then takes no
                // mode write, since that would switch it back on.
                if (change.power == false)
                    success &= hasOnOff ? send("onOffMode", "off", null) : send("operationMode", "off", null);

                if (change.mode != null && onectaMode != targetMode && (hasOnOff || change.power != false))
                    success &= send("operationMode", targetMode, null);

                if (change.power == true && hasOnOff && scalar(cc, "onOffMode") != "on")
                    success &= send("onOffMode", "on", null);

                // Units without onOffMode are switched on by writing the target mode. This is
                // needed only when no mode change was already sent above.
                if (change.power == true && !hasOnOff && change.mode == null && (onectaMode == "off" || onectaMode == string.Empty))
                    success &= send("operationMode", targetMode, null);

                if (change.target != null)
                    success &= send("temperatureControl", change.target.Value, $"/operationModes/{targetMode}/setpoints/roomTemperature");

                if (change.fan != null)
                {
                    if (change.fan == cFanAuto)
                        success &= send("fanControl", "auto", $"/operationModes/{targetMode}/fanSpeed/currentMode");

                    else if (change.fan == cQuiet)
                        success &= send("fanControl", "quiet", $"/operationModes/{targetMode}/fanSpeed/currentMode");

                    else
                    {
                        // A fixed speed takes two writes: first the mode "fixed", then the level
                        // from fanLevel under modes/fixed.
                        success &= send("fanControl", "fixed", $"/operationModes/{targetMode}/fanSpeed/currentMode");
                        success &= send("fanControl", fanLevel(change.fan), $"/operationModes/{targetMode}/fanSpeed/modes/fixed");
                    }
                }
   
                if (change.swing != null)
                {
                    // Each axis is written only if the unit offered it. cBoth sets both to
                    // "swing", and any other value that does not name the axis sets it to "stop".
                    if (swingModes.ContainsKey(cVertical))
                        success &= send("fanControl", change.swing == cVertical || change.swing == cBoth ? "swing" : "stop", $"/operationModes/{targetMode}/fanDirection/vertical/currentMode");

                    if (swingModes.ContainsKey(cHorizontal))
                        success &= send("fanControl", change.swing == cHorizontal || change.swing == cBoth ? "swing" : "stop", $"/operationModes/{targetMode}/fanDirection/horizontal/currentMode");
                }

                if (change.smart != null)
                {
                    if (change.smart == cEcono)
                        success &= send("econoMode", "on", null);

                    else if (change.smart == cPowerful)
                        success &= send("powerfulMode", "on", null);

                    else
                    {
                        // Turning smart off sends "off" only for a setting that the cache shows as
                        // on.
                        if (scalar(cc, "econoMode") == "on")
                            success &= send("econoMode", "off", null);

                        if (scalar(cc, "powerfulMode") == "on")
                            success &= send("powerfulMode", "off", null);
                    }
                }

                // Forced so that the cooldown send just started does not drop it; show then
                // reflects the patched cache.
                if (_data != null) refresh(_data, true);
                return success;
            }
        }
    }
}
