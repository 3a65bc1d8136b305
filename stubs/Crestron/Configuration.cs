/*
 * Stand-in for the host's data-driven configuration (the host program is not rebuilt here): the
 * form a driver describes, the errors it returns per field, and the controller through which the
 * host applies a step and keeps the values the driver asks it to store.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel.Configuration;

namespace Crestron.DeviceDrivers.SDK.EntityModel.Configuration
{
    /// <summary>One field of the form, in the step it belongs to.</summary>
    public class ConfigurationItem
    {
        public string Key { get; set; }
        public string StepId { get; set; }
        public string Kind { get; set; }
        public string Label { get; set; }
        public string Hint { get; set; }
        public object Default { get; set; }
        /// <summary>The value the host shows in the field.</summary>
        public object Value { get; set; }
        public bool Visible { get; set; } = true;
        public bool Secret { get; set; }
        public double? Min { get; set; }
        public double? Max { get; set; }
    }

    public class ConfigurationDefinition
    {
        public List<string> Steps { get; } = new List<string>();
        public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
    }

    /// <summary>The form as the host shows it.</summary>
    public class ConfigurationArgs
    {
        public ConfigurationDefinition Definition { get; } = new ConfigurationDefinition();
    }

    /// <summary>Error texts by item key; an apply that returns none succeeded.</summary>
    public class ConfigurationItemErrors : Dictionary<string, string>
    {
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { Save, Remove }

        protected DataDrivenConfigurationController(ConfigurationArgs args)
        {
            Args = args;
        }

        public ConfigurationArgs Args { get; }

        /// <summary>What the driver asked the host to keep; the host hands it back at the next start.</summary>
        public IDictionary<string, DriverEntityValue?> Stored { get; } = new ConcurrentDictionary<string, DriverEntityValue?>();

        public void Store(string key, DriverEntityValue? value)
        {
            Stored[key] = value;
        }

        /// <summary>The host applies a step with every value the form holds.</summary>
        public abstract ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
    }

    /// <summary>A controller whose apply is the driver's delegate.</summary>
    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply;

        /// <param name="validate">not used by this stand-in</param>
        /// <param name="cancel">not used by this stand-in</param>
        public DelegateDataDrivenConfigurationController(ConfigurationArgs args, Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply, object validate, object cancel)
            : base(args)
        {
            this.apply = apply;
        }

        public override ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return apply(action, stepId, values);
        }
    }
}
