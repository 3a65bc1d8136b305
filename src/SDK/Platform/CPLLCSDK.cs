/*
 * The configuration form a driver shows through the host: its steps and fields, the values the
 * fields hold now (the cached items, falling back to each field's default), and hidden values the
 * driver keeps between starts by handing them to the host (storeSaved). Errors are raised by name;
 * errorsOn says which field shows each name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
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

            // current values by field key, shared with the platform
            private readonly IDictionary<string, DriverEntityValue?> items;
            // the values the host handed back at start
            private readonly IDictionary<string, DriverEntityValue?> restore;
            // hidden values by name; written from the platform's queue thread
            private readonly ConcurrentDictionary<string, object> saved = new ConcurrentDictionary<string, object>();
            // field key by error name
            private readonly Dictionary<string, string> errorItems = new Dictionary<string, string>();
            private string step = string.Empty;
            private string pollingKey;

            public CPLLCIO(IDictionary<string, DriverEntityValue?> items, IDictionary<string, DriverEntityValue?> restore)
            {
                this.items = items;
                this.restore = restore;
            }

            public ConfigurationArgs Args { get; } = new ConfigurationArgs();
            public DataDrivenConfigurationController ConfigurationController { get; set; }

            public void addStep(string stepId)
            {
                onConsole?.Invoke("CPLLCIO.addStep " + stepId);
                step = stepId;
                Args.Definition.Steps.Add(stepId);
            }

            // a "learn more" link for the current step
            public void addLM(string url)
            {
                add(new ConfigurationItem { Key = prefix() + "/LearnMore", Kind = "Link", Label = "Learn More", Default = url });
            }

            public void addString(string key, string label, string hint, string defaultValue, bool required, bool secret = false)
            {
                add(new ConfigurationItem { Key = key, Kind = "String", Label = label, Hint = hint, Default = defaultValue, Secret = secret });
            }

            // a null key gives the step's own polling field, which getPollingSeconds(null) reads
            public void addPollingSeconds(int defaultSeconds, int minimum, int maximum, string label, string key)
            {
                pollingKey = key ?? prefix() + "/PollingSeconds";
                add(new ConfigurationItem { Key = pollingKey, Kind = "Number", Label = label, Hint = "Seconds", Default = (long)defaultSeconds, Min = minimum, Max = maximum });
            }

            public void addTempScale()
            {
                add(new ConfigurationItem { Key = prefix() + "/TempScale", Kind = "Choice", Label = "Temperature Scale", Hint = "Celsius or Fahrenheit", Default = "Celsius" });
            }

            // a button opening url; setLive changes the address it opens
            public void addURL(string key, string label, string text, string url, string description, bool visible)
            {
                add(new ConfigurationItem { Key = key, Kind = "Url", Label = label, Hint = text + ": " + description, Default = url, Visible = visible });
            }

            public void addBoolean(string key, string label, string text, bool defaultValue, bool required, bool readOnly)
            {
                add(new ConfigurationItem { Key = key, Kind = "Boolean", Label = label, Hint = text, Default = defaultValue });
            }

            public void addNumber(string key, string label, string unit, long defaultValue, long minimum, long maximum, bool visible, bool required)
            {
                add(new ConfigurationItem { Key = key, Kind = "Number", Label = label, Hint = unit, Default = defaultValue, Min = minimum, Max = maximum, Visible = visible });
            }

            // a hidden value, taken from what the host handed back when it has it
            public void addSaved(string name, string defaultValue)
            {
                onConsole?.Invoke("CPLLCIO.addSaved " + name);
                saved[name] = restore != null && restore.TryGetValue(name, out DriverEntityValue? value) && value.HasValue ? value.Value.Value : defaultValue;
            }

            public void errorsOn(string errorName, string itemKey)
            {
                errorItems[errorName] = itemKey;
            }

            // the field that shows the error name, null when none was given
            internal string errorItem(string errorName)
            {
                return errorItems.TryGetValue(errorName, out string key) ? key : null;
            }

            public T getSaved<T>(string name, T defaultValue)
            {
                return saved.TryGetValue(name, out object value) && value is T typed ? typed : defaultValue;
            }

            // keeps the value and hands it to the host to keep
            public void storeSaved(string name, object value, DataDrivenConfigurationController controller)
            {
                onConsole?.Invoke("CPLLCIO.storeSaved " + name);
                saved[name] = value;
                controller?.Store(name, new DriverEntityValue(value));
            }

            public string getString(string key)
            {
                object value = current(key);
                return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            public long getLong(string key)
            {
                object value = current(key);
                if (double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                {
                    return (long)Math.Round(number);
                }
                // a value that is no number reads as the field's default
                object fallback = item(key)?.Default;
                return fallback == null ? 0 : Convert.ToInt64(fallback, CultureInfo.InvariantCulture);
            }

            public bool getBool(string key)
            {
                object value = current(key);
                if (value is bool flag) { return flag; }
                if (bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out flag)) { return flag; }
                return item(key)?.Default is bool fallback && fallback;
            }

            // the polling field's seconds within its minimum and maximum
            public int getPollingSeconds(string key)
            {
                ConfigurationItem polling = item(key ?? pollingKey);
                double seconds = getLong(polling.Key);
                if (polling.Min.HasValue) { seconds = Math.Max(polling.Min.Value, seconds); }
                if (polling.Max.HasValue) { seconds = Math.Min(polling.Max.Value, seconds); }
                return (int)seconds;
            }

            // what the field shows, without changing its value
            public void setLive(string key, string value)
            {
                onConsole?.Invoke("CPLLCIO.setLive " + key);
                ConfigurationItem live = item(key);
                if (live != null) { live.Value = value; }
            }

            // each field without a shown value shows its default
            public static void fillIn(List<ConfigurationItem> items)
            {
                foreach (ConfigurationItem item in items.Where(i => i.Value == null))
                {
                    item.Value = item.Default;
                }
            }

            // the field's cached value, or its default
            private object current(string key)
            {
                if (items.TryGetValue(key, out DriverEntityValue? value) && value.HasValue && value.Value.Value != null)
                {
                    return value.Value.Value;
                }
                return item(key)?.Default;
            }

            private ConfigurationItem item(string key)
            {
                return Args.Definition.Items.FirstOrDefault(i => i.Key == key);
            }

            // the step's number, "1" of "1:_main"
            private string prefix()
            {
                int colon = step.IndexOf(':');
                return colon < 0 ? step : step.Substring(0, colon);
            }

            // a field of the current step, showing the value kept for it
            private void add(ConfigurationItem field)
            {
                onConsole?.Invoke("CPLLCIO.add " + field.Key);
                field.StepId = step;
                if ((items.TryGetValue(field.Key, out DriverEntityValue? value) || (restore != null && restore.TryGetValue(field.Key, out value))) && value.HasValue)
                {
                    field.Value = value.Value.Value;
                }
                Args.Definition.Items.Add(field);
            }
        }
    }
}
