/*
 * Keeps the state of one split air-conditioning unit and turns control-system commands into change
 * records for a subclass to send. A subclass reports what the unit offers through the establish
 * and setRange methods, then pushes its readings through show(). Commands are checked against the
 * published lists, packed into a change and handed to write(), either directly or through the
 * onWrite hook. After every write attempt, and on sync(), onChanged is raised so the owner can
 * republish state. The heat, cool and auto ranges always hold the same value, so one target serves
 * all three.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    public abstract class DaikinUnit : CPLLCHVACDevice
    {
        // Support modes - what the unit can do
        public const string cQuiet = "Quiet";
        public const string cNormal = "Normal";
        public const string cPowerful = "Powerful";
        public const string cEcono = "Econo";

        public const string cVertical = "Vertical";
        public const string cHorizontal = "Horizontal";
        public const string cBoth = "Both";

        // Words of cModes, cFans and cSwings that are also used on their own; the mode words are
        // case labels, so they are constants.
        public const string cModeAuto = "Auto";
        public const string cModeCool = "Cool";
        public const string cModeHeat = "Heat";
        public const string cModeFan = "Fan";
        public const string cModeDry = "Dry";
        public const string cFanAuto = "Auto";
        public const string cSwingOff = "Off";

        // Protocol keys. Classic replies: parse() moves the reply's name= field under cInfoOutcome.
        public const string cInfoOutcome = "outcome";
        public const string cOutcomeOk = "OK";
        public const string cOutcomeStepMismatch = "STEP NG";
        // The kind of a DSIOT unit.
        public const string kDeviceDsiot = "dsiot";
        // DSIOT tree: a node's children, its name and value, and a response's code.
        public const string metaKeyPc = "pc";
        public const string metaKeyPnLower = "pn";
        public const string metaKeyValue = "pv";
        public const string metaKeyCode = "rsc";
        // DSIOT node names.
        public const string metaKeyDgcStatus = "dgc_status";
        public const string metaKeyDgcStatusEx = "dgc_status_ex";
        public const string metaKeyPowerOp = "power";
        public const string metaKeyStatusControl = "status";
        public const string metaKeyEmModeSt = "mode";
        public const string metaKeyEmObjectX = "edge";
        public const string metaKeyWlanMac = "mac";
        public const string metaKeyRevision = "revision";
        public const string metaKeyModel = "model";
        public const string metaKeyScheduleTimer = "timer";
        public const string metaKeyNicemode = "nice";
        public const string metaKeyTemperature = "temperature";
        public const string metaKeyRoomTempX2 = "room";
        // DSIOT flag values; hexBit holds the hex digit of each bit, low bit last.
        public static readonly string[] hexBit = new string[] { "8", "4", "2", "1" };
        public const string cBitOn = "01";
        public const string cBitOff = "00";

        public const double cMin = 10d;
        public const double cMax = 32d;

        protected readonly object _lock = new object();

        private string myKind = string.Empty;
        private bool hadOutdoor;
        private double outdoor;

        internal Action<DaikinUnit> onChanged;
        internal Action<Action> onWrite;
        internal Action<string> onTrace;

        // sends the change to the unit, true when it was applied
        protected abstract bool write(DaikinChange change);

        /// <summary>
        /// The order of these arrays sets the order entries are published in, and for cFans it also
        /// sets the level numbers used by fanName() and fanLevel().
        /// </summary>
        public static readonly string[] cModes = new string[] { "Auto", "Cool", "Heat", "Fan", "Dry" };
        public static readonly string[] cFans = new string[] { "Auto", "Quiet", "Level 1", "Level 2", "Level 3", "Level 4", "Level 5" };
        public static readonly string[] cSwings = new string[] { "Off", "Vertical", "Horizontal", "Both" };

        public string Kind
        {
            get { return myKind; }
            protected set { myKind = value; }
        }

        public bool hasOutdoorTemp
        {
            get { return hadOutdoor; }
            protected set { hadOutdoor = value; }
        }

        public double outdoorTemp
        {
            get { return outdoor; }
            protected set { outdoor = value; }
        }

        /// <summary>
        /// Starts true so setTarget() accepts setpoints before the first show() report arrives.
        /// </summary>
        private bool hasTarg = true;

        public bool hasTarget
        {
            get { return hasTarg; }
            protected set { hasTarg = value; }
        }

        private int fetchingWait;

        internal int FetchingWait
        {
            get { return fetchingWait; }
            set { fetchingWait = value; }
        }

        private string unitAddress = string.Empty;

        internal string UnitAddress
        {
            get { return unitAddress; }
            set { unitAddress = value; }
        }

        // Constructor

        protected DaikinUnit(string id, string kind)
        {
            // The given id serves as both ID and serial until consoleInfo() learns a MAC and
            // replaces them.
            ID = id;
            SerialNumber = id;
            Name = nameFor(id);
            Kind = kind;
            Manufacturer = "DAIKIN";
            Model = "DAIKIN";
            isCentigrade = true;
            hasThermostat = true;
            hasSync = true;
            useSingleSetPoint = true;
            hasCurrentTemp = false;
            // acMode starts as Cool so a power-on report with no mode still has a mode to show.
            // currentMode stays Off until show() reports otherwise.
            currentMode = "Off";
            acMode = cModeCool;
            // Half-degree steps across cMin to cMax. A subclass can narrow this later with its own
            // setRange() call.
            setRange(cMin, cMax, 0.5);
        }

        // Diagnostic

        public override string ToString()
        {
            // auto.value stands for the target because show() and setRange() keep all three ranges
            // equal.
            return string.Format("{0}, kind:{1} on:{2} mode:{3} target:{4} targeting:{5} fan:{6} swing:{7} smart:{8} temp:{9} humidity:{10} outdoor:{11} available:{12}",
                base.ToString(), Kind,
                isOn, acMode, auto.value, hasTarget,
                currentFanMode, currentSwing, currentSmart,
                currentTemp, humidity, outdoorTemp, isAvailable);
        }

        internal virtual void setConsole(Action<string> consoleCallback)
        {
            onConsole = consoleCallback;
        }

        // releases what the unit holds to reach the device; a subclass with a link drops it here
        internal virtual void muffle()
        {
            if (onConsole != null) { onConsole("DAIKIN:" + Name + ":muffle()"); }
        }

        internal virtual void getInfo()
        {
            if (onConsole != null) { onConsole("DAIKIN:" + Name + ":getInfo()"); }
        }

        internal void consoleInfo()
        {
            if (onConsole != null) { onConsole("DAIKIN:" + Name + ":consoleInfo() mac:" + MAC); }
            // Nothing changes when no MAC is known or the MAC is already the ID, so repeated calls
            // are harmless.
            if (string.IsNullOrEmpty(MAC) || MAC == ID) { return; }
            // Checked before ID changes: a name the user set is kept, while a name that nameFor()
            // made from the old id is remade from the MAC.
            bool nameWasFabricated = Name == nameFor(ID);

            ID = MAC;
            SerialNumber = MAC;
            if (nameWasFabricated) { Name = nameFor(MAC); }
        }

        internal static string nameFor(string id)
        {
            // Keeps the last four characters, or all of a shorter id, in upper case; "a1b2c3"
            // keeps "B2C3" after the fixed prefix. A null id throws.
            string keep = (id.Length > 4) ? id.Substring(id.Length - 4) : id;
            return "Daikin " + keep.ToUpperInvariant();
        }

        // does up to cModes, intersecting it with what the unit offers
        protected void establishModes(IEnumerable<string> has)
        {
            if (onConsole != null) { onConsole("DAIKIN:" + Name + ":establishModes()"); }

            // "Off" goes in first, whatever the unit reports, because powering off is chosen
            // through the mode list in sendModeCommand().
            if (!modes.ContainsKey("Off"))
            {
                modes.Add("Off", "Off");
            }

            // Walks cModes rather than the unit's list, so only known names get in and they keep
            // cModes order. Calls only add, so an entry never drops out on a later call.
            foreach (string variable in cModes.Where(x => has.Contains(x)))
            {
                if (!modes.ContainsKey(variable))
                {
                    modes.Add(variable, variable);
                }
            }
        }

        // does up to cFans, intersecting it with what the unit offers
        protected void establishFans(IEnumerable<string> has)
        {
            if (onConsole != null) { onConsole("DAIKIN:" + Name + ":establishFans()"); }

            // Same intersection as establishModes(): a unit offering "Turbo" and "Level 1"
            // publishes only "Level 1".
            foreach (string variable in cFans.Where(x => has.Contains(x)))
            {
                if (!fanModes.ContainsKey(variable))
                {
                    fanModes.Add(variable, variable);
                }
            }
        }

        // does up to cSwings, intersecting it with what the unit offers
        protected void establishSwings(IEnumerable<string> has)
        {
            if (onConsole != null) { onConsole("DAIKIN:" + Name + ":establishSwings()"); }

            foreach (string variable in cSwings.Where(x => has.Contains(x)))
            {
                if (!swingModes.ContainsKey(variable))
                {
                    swingModes.Add(variable, variable);
                }
            }
        }

        protected void establishSmart(bool powerful, bool econo)
        {
            if (onConsole != null) { onConsole(string.Format("DAIKIN:establishSmart({0} powerful:{1} econo:{2})", Name, powerful, econo)); }
            // With neither option there is no smart list at all, not even Normal.
            if (!powerful && !econo) { return; }

            // Normal is added whenever either option exists, so the user can switch back from
            // Powerful or Econo.
            if (!smartModes.ContainsKey(cNormal))
            {
                smartModes.Add(cNormal, cNormal);
            }

            if (powerful && !smartModes.ContainsKey(cPowerful))
            {
                smartModes.Add(cPowerful, cPowerful);
            }

            if (econo && !smartModes.ContainsKey(cEcono))
            {
                smartModes.Add(cEcono, cEcono);
            }
        }

        // the same range for heat, cool and auto; a value outside it is pulled back in
        protected void setRange(double min, double max, double step)
        {
            if (onConsole != null) { onConsole(string.Format("DAIKIN:setRange({0} min:{1} max:{2} step:{3})", Name, min, max, step)); }
            foreach (SOLNOTECRange range in new SOLNOTECRange[] { heat, cool, auto })
            {
                range.min = min; range.max = max; range.step = step;
                // A value outside the new range is reset to 22, clamped into the range. With min
                // 16 and max 30, a value of 5 becomes 22; with min 10 and max 18 it becomes 18.
                if (range.value < min || range.value > max) { range.value = Math.Max(min, Math.Min(max, 22)); }
            }
        }

        // 1-5 are the fan levels in cFans, anything else is the first entry
        public static string fanName(int level)
        {
            // Levels sit two places into cFans, after Auto and Quiet, so level 1 maps to index 2
            // "Level 1" and level 5 to index 6. Values of 0, 6 or -1 give "Auto".
            if (level < 1 || level > 5) { return cFans[0]; }
            return cFans[level + 1];
        }

        public static int fanLevel(string name)
        {
            // Inverse of fanName(): "Level 3" sits at index 4 and gives 3, while "Auto", "Quiet",
            // null or an unknown name give 0.
            int at = Array.IndexOf(cFans, name ?? string.Empty);
            if (at < 2) { return 0; }
            return at - 1;
        }

        // any null value means "leave unchanged"
        protected void show(bool power, string mode, double? target, string fan, string swing, string smart, double? room, double? hum, double? outdoor)
        {
            if (onConsole != null) { onConsole(string.Format("DAIKIN:show({0} power:{1} mode:{2} target:{3} fan:{4} swing:{5} smart:{6} room:{7} humidity:{8} outdoor:{9})",
                Name, power, mode, target, fan, swing, smart, room, hum, outdoor)); }

            isOn = power;
            if (!string.IsNullOrEmpty(mode)) { acMode = mode; }

            // acMode survives power-off, so the last mode returns as currentMode when the unit is
            // next reported on.
            currentMode = power ? acMode : "Off";
            // Fan and Dry have no setpoint unless the report carries one. Every other mode keeps a
            // target even when this report left it out.
            hasTarget = (target != null) || (acMode != cModeFan && acMode != cModeDry);

            // All three ranges take the same value, which keeps them equal for ToString() and
            // setTarget().
            if (target != null) { foreach (SOLNOTECRange range in new SOLNOTECRange[] { heat, cool, auto }) { range.value = (double)target; } }

            if (fan != null) { currentFanMode = fan; }

            if (swing != null) { currentSwing = swing; }

            if (smart != null) { currentSmart = smart; }

            // Once a room temperature has been seen, the flag stays set even when later reports
            // omit it. The humidity and outdoor flags below work the same way.
            hasCurrentTemp = (room != null) || hasCurrentTemp;
            if (room != null) { currentTemp = (double)room; }

            if (hum != null)
            {
                hasHumidity = true;
                humidity = (double)hum;
            }

            if (outdoor != null)
            {
                hasOutdoorTemp = true;
                outdoorTemp = (double)outdoor;
            }
        }

        protected static double? number(string text)
        {
            // Null becomes an empty string, which fails the parse and yields null, the "leave
            // unchanged" value that show() expects.
            string clean = (text ?? string.Empty).Trim();
            double value;
            // Uses invariant culture with a float style: "21.5" and " 2.15e1 " give 21.5, while
            // "21,5" gives null.
            if (!double.TryParse(clean, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) { return null; }
            return value;
        }
        protected static string format(double value)
        {
            // At most three decimals, no trailing zeros, invariant culture: 22 gives "22", 22.5
            // gives "22.5", and 22.12345 gives "22.123".
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        // hands the change to onWrite when it is set, otherwise writes it right away
        private void queue(DaikinChange change)
        {
            if (onConsole != null) { onConsole(string.Format("DAIKIN:write({0} change)", Name, change)); }
            // Copied to a local so a hook cleared by another thread between the check and the call
            // is never invoked as null.
            Action<Action> defer = onWrite;
            // The lambda captures this change object, so the deferred write sends exactly what was
            // queued here.
            if (defer != null) { defer(() => doWrite(change)); } else { doWrite(change); }
        }

        private void doWrite(DaikinChange change)
        {
            if (onConsole != null) { onConsole(string.Format("DAIKIN:doWrite({0} change:{1})", Name, change)); }
            bool applied;
            try { applied = write(change); }
            catch (Exception e) { if (onException != null) { onException("DAIKIN:" + Name + " unit worker threw", e); } applied = false; }
            if (!applied) { if (onConsole != null) { onConsole("DAIKIN:" + Name + " not applied"); } }
            // Raised whether or not the change applied, so the owner republishes the unit's state
            // after a failed write too.
            Action<DaikinUnit> done = onChanged;
            if (done != null) { done(this); }
        }

        // Commands

        public override void sendModeCommand(string mode)
        {
            if (onConsole != null) { onConsole("DAIKIN:" + Name + ":sendModeCommand mode:" + mode); }
            // Only modes the unit published are sent; unknown or null requests are dropped without
            // notice.
            if (mode == null || !modes.ContainsKey(mode)) { return; }

            // Off only turns power off and leaves the mode alone, so the unit keeps its last mode
            // for the next power-on.
            if (mode == "Off") { queue(new DaikinChange { power = false }); return; }

            queue(new DaikinChange { power = true, mode = mode });
        }

        public void setPower(bool on)
        {
            if (onConsole != null) { onConsole(string.Format("DAIKIN:setPower({0} on:{1})", Name, on)); }
            queue(new DaikinChange { power = on });
        }

        public override void sendFanCommand(string command)
        {
            if (onConsole != null) { onConsole("DAIKIN:" + Name + ":sendFanCommand command:" + command); }
            if (command == null || !fanModes.ContainsKey(command)) { return; }
            queue(new DaikinChange { fan = command });
        }

        public override void sendSwingCommand(string command)
        {
            if (onConsole != null) { onConsole("DAIKIN:" + Name + ":sendSwingCommand command:" + command); }
            if (command == null || !swingModes.ContainsKey(command)) { return; }
            queue(new DaikinChange { swing = command });
        }

        public override void sendSmartCommand(string command)
        {
            if (onConsole != null) { onConsole("DAIKIN:" + Name + ":sendSmartCommand command:" + command); }
            if (command == null || !smartModes.ContainsKey(command)) { return; }
            queue(new DaikinChange { smart = command });
        }

        // Temperature

        public override void setAutoTemp(double temp) { setTarget(temp); }
        public override void setHeatTemp(double temp) { setTarget(temp); }
        public override void setCoolTemp(double temp) { setTarget(temp); }

        private void setTarget(double value)
        {
            if (onConsole != null) { onConsole(string.Format("DAIKIN:setTarget({0} value:{1})", Name, value)); }
            // Setpoints are ignored while show() says the current mode has no target, as with Fan
            // or Dry without a reported setpoint.
            if (!hasTarget) { return; }
            // Falls back to half-degree steps when the range step is zero or negative, which keeps
            // the division below from being by zero.
            double step = auto.step > 0 ? auto.step : 0.5;
            // Clamped before rounding. With range 10 to 32 and step 0.5, a value of 22.3 becomes
            // 44.6 steps, rounds to 45 and sends 22.5, while 40 sends 32.
            double snapped = Math.Max(auto.min, Math.Min(auto.max, value));
            snapped = Math.Round(snapped / step, MidpointRounding.AwayFromZero) * step;
            queue(new DaikinChange { target = snapped });
        }

        public override void sync()
        {
            if (onConsole != null) { onConsole("DAIKIN:" + Name + ":sync()"); }
            Action<Action> defer = onWrite;
            // Goes through the same onWrite path as writes, so when that hook runs work in order,
            // the refresh follows any writes already handed to it.
            if (defer != null) { defer(refreshChanged); } else { refreshChanged(); }
        }

        private void refreshChanged()
        {
            Action<DaikinUnit> done = onChanged;
            if (done != null) { done(this); }
        }
    }
}
