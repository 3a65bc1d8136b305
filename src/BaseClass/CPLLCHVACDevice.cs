/*
 * A thermostat as the framework shows it to the host: the state a unit reports, the lists of
 * modes it offers, the setpoint ranges, and the commands the host sends it.
 */
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public abstract class CPLLCHVACDevice : SOLNOTECBaseDevice
    {
        public bool isOn { get; set; }
        // the mode the unit runs in when on
        public string acMode { get; set; } = string.Empty;
        // the mode shown, "Off" while the unit is off
        public string currentMode { get; set; } = string.Empty;
        public string currentFanMode { get; set; } = string.Empty;
        public string currentSwing { get; set; } = string.Empty;
        public string currentSmart { get; set; } = string.Empty;
        public double currentTemp { get; set; }
        public double humidity { get; set; }
        public bool hasHumidity { get; set; }
        public bool hasCurrentTemp { get; set; }
        public bool isCentigrade { get; set; }
        public bool hasThermostat { get; set; }
        public bool hasSync { get; set; }
        public bool useSingleSetPoint { get; set; }

        public Dictionary<string, string> modes { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> fanModes { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> swingModes { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> smartModes { get; } = new Dictionary<string, string>();

        public SOLNOTECRange heat { get; } = new SOLNOTECRange();
        public SOLNOTECRange cool { get; } = new SOLNOTECRange();
        public SOLNOTECRange auto { get; } = new SOLNOTECRange();

        public abstract void sendModeCommand(string mode);
        public abstract void sendFanCommand(string command);
        public abstract void sendSwingCommand(string command);
        public abstract void sendSmartCommand(string command);
        public abstract void setAutoTemp(double temp);
        public abstract void setHeatTemp(double temp);
        public abstract void setCoolTemp(double temp);
        // asks the device to report its state again
        public abstract void sync();
    }

    public class SOLNOTECRange
    {
        public double min;
        public double max;
        public double step;
        public double value;
    }
}
