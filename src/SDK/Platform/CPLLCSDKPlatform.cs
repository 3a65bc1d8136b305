using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Configuration;
using SOLNOTEC.BaseClass;
using static SOLNOTEC.SDK.Platform.CPLLCSDK;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPlatform : IDisposable
    {
        public Action<string> onConsole;
        public CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice platform, string typeName, string name) { throw new NotImplementedException(); }
        public DataDrivenConfigurationController ConfigurationController { get; protected set; }
        protected string linkedKey { get; private set; }
        protected void toConsole(string message) { throw new NotImplementedException(); }
        protected void onException(string message, Exception exception) { throw new NotImplementedException(); }
        protected void onError(string message) { throw new NotImplementedException(); }
        protected void onEnd() { throw new NotImplementedException(); }
        protected void onUpdate(SOLNOTECBaseDevice device) { throw new NotImplementedException(); }
        protected void setIO(CPLLCIO io) { throw new NotImplementedException(); }
        protected CPLLCIO cachedIO() { throw new NotImplementedException(); }
        protected IDictionary<string, DriverEntityValue?> cachedItems() { throw new NotImplementedException(); }
        protected IDictionary<string, DriverEntityValue?> cacheRestore() { throw new NotImplementedException(); }
        protected bool debugDisableIO() { throw new NotImplementedException(); }
        protected void invalidIPAddress() { throw new NotImplementedException(); }
        protected void invalidOption(string key, string message) { throw new NotImplementedException(); }
        protected ConfigurationItemErrors handleApplyConfigurationItemsReturn() { throw new NotImplementedException(); }
        protected void linkInBackground(string key, Action action) { throw new NotImplementedException(); }
        protected ICollection<string> cachedLinks() { throw new NotImplementedException(); }
        protected bool filterPairedDevice(SOLNOTECBaseDevice device) { throw new NotImplementedException(); }
        protected void establishPairedDevice(CPLLCSDKPairedHVAC paired, SOLNOTECBaseDevice device, string category) { throw new NotImplementedException(); }
        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) { throw new NotImplementedException(); }
        protected virtual void handleDebug() { throw new NotImplementedException(); }
        public virtual void Dispose() { throw new NotImplementedException(); }
    }
}
