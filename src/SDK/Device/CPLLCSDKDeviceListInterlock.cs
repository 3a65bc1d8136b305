/*
 * Gives a device button list an interlock list, where newList supplies the list and Current and
 * setMode reach it through _list, logging to onConsole.
 */
using System;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
            : base(owner, device, item, number)
        {
        }

        /// <summary>
        /// Creates the interlock list for the device
        /// </summary>
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"Done create in device {getDevice().Name}, mode {item}, list interlock.");
            return new CPLLCSDKExtensionUIListInterlock(getPanel(), getConfig().coverType, 100, item, number);
        }

        /// <summary>
        /// Gives an empty string when _list is null, is not an interlock list, or has no current
        /// mode.
        /// </summary>
        public string Current { get => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? String.Empty; }

        public void setMode(string mode)
        {
            // The message is logged even when _list is not an interlock list and the call below
            // does nothing.
            onConsole?.Invoke("Done set mode in device " + getDevice().Name + ", mode " + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    } 
}
