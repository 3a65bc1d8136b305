/*
 * The identity and callbacks every device of the framework carries: names and addresses the host
 * shows, whether the device answers, and where its console lines, exceptions and user-facing
 * messages go.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseDevice
    {
        public string Name { get; set; } = string.Empty;
        public string URL { get; set; } = string.Empty;
        public string ID { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string MAC { get; set; } = string.Empty;
        public string FirmwareVersion { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public bool isAvailable { get; set; } = true;

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        // messages for the user, such as a refused write
        public Action<string> onError;

        public override string ToString()
        {
            return string.Format("{0} id:{1} address:{2} mac:{3} model:{4} firmware:{5}", Name, ID, Address, MAC, Model, FirmwareVersion);
        }
    }
}
