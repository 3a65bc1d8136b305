using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Configuration;

namespace SOLNOTEC.SDK.Platform
{
    public static class CPLLCSDK
    {
        public class CPLLCIO
        {
            public Action<string> onConsole;
            public Action<string, Exception> onException;
            public CPLLCIO(IDictionary<string, DriverEntityValue?> items, IDictionary<string, DriverEntityValue?> restore) { throw new NotImplementedException(); }
            public ConfigurationArgs Args { get; }
            public DataDrivenConfigurationController ConfigurationController { get; set; }
            public void addStep(string stepId) { throw new NotImplementedException(); }
            public void addLM(string url) { throw new NotImplementedException(); }
            public void addString(string key, string label, string hint, string defaultValue, bool required, bool secret = false) { throw new NotImplementedException(); }
            public void addPollingSeconds(int defaultSeconds, int minimum, int maximum, string label, string key) { throw new NotImplementedException(); }
            public void addTempScale() { throw new NotImplementedException(); }
            public void addURL(string key, string label, string text, string url, string description, bool visible) { throw new NotImplementedException(); }
            public void addBoolean(string key, string label, string text, bool defaultValue, bool required, bool readOnly) { throw new NotImplementedException(); }
            public void addNumber(string key, string label, string unit, long defaultValue, long minimum, long maximum, bool visible, bool required) { throw new NotImplementedException(); }
            public void addSaved(string name, string defaultValue) { throw new NotImplementedException(); }
            public void errorsOn(string errorName, string itemKey) { throw new NotImplementedException(); }
            public T getSaved<T>(string name, T defaultValue) { throw new NotImplementedException(); }
            public void storeSaved(string name, object value, DataDrivenConfigurationController controller) { throw new NotImplementedException(); }
            public string getString(string key) { throw new NotImplementedException(); }
            public long getLong(string key) { throw new NotImplementedException(); }
            public bool getBool(string key) { throw new NotImplementedException(); }
            public int getPollingSeconds(string key) { throw new NotImplementedException(); }
            public void setLive(string key, string value) { throw new NotImplementedException(); }
            public static void fillIn(List<ConfigurationItem> items) { throw new NotImplementedException(); }
        }
    }
}
