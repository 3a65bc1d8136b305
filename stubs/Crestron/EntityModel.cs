/*
 * Stand-in for the host's entity model (the host program is not rebuilt here): what the host
 * hands a driver when it creates it, a field's value, and the attributes that mark entity types.
 * What the host keeps for a driver lives here, where the example host reads and hands it back.
 */
using System;
using System.Collections.Generic;

namespace Crestron.DeviceDrivers.EntityModel
{
    public class DriverControllerCreationArgs
    {
        /// <summary>Form values the host kept from an earlier run, by item key.</summary>
        public IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?> Values { get; } = new Dictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?>();
        /// <summary>Hidden values the driver asked the host to keep, handed back at the next start.</summary>
        public IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?> Stored { get; } = new Dictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?>();
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>One field's value as the host passes it.</summary>
    public readonly struct DriverEntityValue
    {
        public DriverEntityValue(object value) { Value = value; }
        public object Value { get; }
        public override string ToString() => Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>What the host offers a driver; the devices the driver pairs are kept here.</summary>
    public class DriverImplementationResources
    {
        /// <summary>Paired devices by id, with the category the driver gave each.</summary>
        public IDictionary<string, object> PairedDevices { get; } = new System.Collections.Concurrent.ConcurrentDictionary<string, object>();
        public IDictionary<string, string> Categories { get; } = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
        /// <summary>Raised by the driver each time a pass looking for devices ends.</summary>
        public Action DiscoveryEnded { get; set; }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum)]
    public class EntityDataTypeAttribute : Attribute
    {
        public string Id { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class EntityPropertyAttribute : Attribute
    {
    }
}
