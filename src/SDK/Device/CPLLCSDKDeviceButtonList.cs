/*
 * A device's list of buttons, drawn on the panel its owner hands in. The list itself is made by
 * newList, which a subclass overrides to make another kind of list.
 */
using System;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;

        private readonly ICPLLCOwner owner;
        private readonly SOLNOTECListButtonsDevice device;
        protected CPLLCSDKExtensionUIButtonList _list;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
        {
            this.owner = owner;
            this.device = device;
            _list = newList(item, number);
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(getPanel(), getConfig().coverType, 100, item, number);
        }

        protected SOLNOTECListButtonsDevice getDevice() { return device; }
        protected object getPanel() { return owner.getPanel(); }
        protected CPLLCOwnerConfig getConfig() { return owner.getConfig(); }
    }
}
