/*
 * One unit as the host's thermostat: a snapshot of the unit's state the host reads (taken again on
 * each refresh), and the host's commands handed to the unit. The setpoint belongs to the mode the
 * unit runs in: Heat sets the heat target, Cool the cool target, any other mode the auto target.
 */
using System.Globalization;
using System.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedHVAC
    {
        private readonly CPLLCSDKPlatform platform;
        private readonly CPLLCHVACDevice device;
        private readonly bool debug;
        private readonly object snapshotLock = new object();

        public CPLLCSDKPairedHVAC(CPLLCSDKPlatform platform, CPLLCHVACDevice device, bool debug)
        {
            this.platform = platform;
            this.device = device;
            this.debug = debug;
            refresh();
        }

        public string UxCategory { get { return "Thermostat"; } }

        public string Id { get; private set; }
        public string Name { get; private set; }
        public bool Available { get; private set; }
        // the mode shown, "Off" while the unit is off
        public string Mode { get; private set; }
        public string[] Modes { get; private set; }
        public double Setpoint { get; private set; }
        public double SetpointMin { get; private set; }
        public double SetpointMax { get; private set; }
        public double SetpointStep { get; private set; }
        public string Fan { get; private set; }
        public string[] Fans { get; private set; }
        public string Swing { get; private set; }
        public string[] Swings { get; private set; }
        public string Smart { get; private set; }
        public string[] Smarts { get; private set; }
        // null while the unit reports none
        public double? RoomTemperature { get; private set; }
        public double? Humidity { get; private set; }

        // takes the unit's state again
        internal void refresh()
        {
            lock (snapshotLock)
            {
                SOLNOTECRange range = setpointRange();
                Id = device.ID;
                Name = device.Name;
                Available = device.isAvailable;
                Mode = device.currentMode;
                Modes = device.modes.Keys.ToArray();
                Setpoint = range.value;
                SetpointMin = range.min;
                SetpointMax = range.max;
                SetpointStep = range.step;
                Fan = device.currentFanMode;
                Fans = device.fanModes.Keys.ToArray();
                Swing = device.currentSwing;
                Swings = device.swingModes.Keys.ToArray();
                Smart = device.currentSmart;
                Smarts = device.smartModes.Keys.ToArray();
                RoomTemperature = device.hasCurrentTemp ? device.currentTemp : (double?)null;
                Humidity = device.hasHumidity ? device.humidity : (double?)null;
            }
        }

        // one of Modes, "Off" included
        public void SetMode(string mode)
        {
            trace("SetMode " + mode);
            if (platform.isDisposed) { return; }
            device.sendModeCommand(mode);
        }

        public void SetSetpoint(double value)
        {
            trace("SetSetpoint " + value);
            if (platform.isDisposed) { return; }
            switch (device.acMode)
            {
                case "Heat": device.setHeatTemp(value); break;
                case "Cool": device.setCoolTemp(value); break;
                default: device.setAutoTemp(value); break;
            }
        }

        public void SetFan(string fan)
        {
            trace("SetFan " + fan);
            if (platform.isDisposed) { return; }
            device.sendFanCommand(fan);
        }

        public void SetSwing(string swing)
        {
            trace("SetSwing " + swing);
            if (platform.isDisposed) { return; }
            device.sendSwingCommand(swing);
        }

        public void SetSmart(string smart)
        {
            trace("SetSmart " + smart);
            if (platform.isDisposed) { return; }
            device.sendSmartCommand(smart);
        }

        public override string ToString()
        {
            lock (snapshotLock)
            {
                return string.Format(CultureInfo.InvariantCulture, "{0} \"{1}\" available:{2} mode:{3} [{4}] setpoint:{5} ({6}-{7} step {8}) fan:{9} [{10}] swing:{11} [{12}] smart:{13} [{14}] room:{15} humidity:{16}",
                    Id, Name, Available, Mode, string.Join(", ", Modes), Setpoint, SetpointMin, SetpointMax, SetpointStep,
                    Fan, string.Join(", ", Fans), Swing, string.Join(", ", Swings), Smart, string.Join(", ", Smarts),
                    RoomTemperature?.ToString(CultureInfo.InvariantCulture) ?? "-", Humidity?.ToString(CultureInfo.InvariantCulture) ?? "-");
            }
        }

        private SOLNOTECRange setpointRange()
        {
            switch (device.acMode)
            {
                case "Heat": return device.heat;
                case "Cool": return device.cool;
                default: return device.auto;
            }
        }

        private void trace(string message)
        {
            if (debug) { platform.toConsole("CPLLCSDKPairedHVAC " + device.Name + " " + message); }
        }
    }
}
