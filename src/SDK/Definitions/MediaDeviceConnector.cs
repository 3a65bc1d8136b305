/*
 * Describes one connector on a media device for the entity model, combining identifiers, a type,
 * content attributes and references to other connectors. Every value is fixed by the constructor
 * and exposed through properties with private setters.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace SOLNOTEC.SDK.Definitions
{
    /// <summary>
    /// Representation of media device connector describing properties of a single media device connector that exists on the device
    /// </summary>
    [EntityDataType(Id = "mediaDevice:Connector")]
    public class MediaDeviceConnector
    {
        /// <summary>
        /// Initializes a new instance of MediaDeviceConnector class using the provided parameters.
        /// </summary>
        /// <param name="name">Name of the connector</param>
        /// <param name="node">Node identifier to be used when constructing target paths for Remus destinations that refer to this connector</param>
        /// <param name="group">Group identifier associating this connector to other connectors into an atomic unit</param>
        /// <param name="contentAttributes">Content attributes of the connector</param>
        /// <param name="slotLabel">Slot label</param>
        /// <param name="type">Type of the connector</param>
        /// <param name="mutuallyExclusiveConnectors">Mutually exclusive connectors</param>
        /// <param name="compatibilityIds">Compatibility Ids</param>
        public MediaDeviceConnector(string name, string node, string group, ICollection<MediaDeviceContentAttribute> contentAttributes, string slotLabel, MediaDeviceConnectorType type, ICollection<string> mutuallyExclusiveConnectors, ICollection<string> compatibilityIds)
        {
            // Each argument is stored as given; the three collections keep the caller's
            // references, so later changes the caller makes to them show through these properties,
            // and null is not rejected.
            Name = name;
            Node = node;
            // The group and the mutually exclusive connector names are plain strings; nothing here
            // checks that the connectors they name exist.
            Group = group;
            ContentAttributes = contentAttributes;
            SlotLabel = slotLabel;
            Type = type;
            MutuallyExclusiveConnectors = mutuallyExclusiveConnectors;
            CompatibilityIds = compatibilityIds;
        }

        /// <summary>
        /// Gets Name of the connector
        /// </summary>
        [EntityProperty]
        public string Name { get; private set; }

        /// <summary>
        /// Gets Node identifier to be used when constructing target paths for Remus destinations that refer to this connector
        /// </summary>
        [EntityProperty]
        public string Node { get; private set; }

        /// <summary>
        /// Gets Group identifier associating this connector to other connectors into an atomic unit
        /// </summary>
        [EntityProperty]
        public string Group { get; private set; }

        /// <summary>
        /// Gets Content attributes of the connector
        /// </summary>
        [EntityProperty]
        public ICollection<MediaDeviceContentAttribute> ContentAttributes { get; private set; }

        /// <summary>
        /// Gets Slot label
        /// </summary>
        [EntityProperty]
        public string SlotLabel { get; private set; }

        /// <summary>
        /// Gets Type of the connector
        /// </summary>
        [EntityProperty]
        public MediaDeviceConnectorType Type { get; private set; }

        /// <summary>
        /// Gets Mutually exclusive connectors
        /// </summary>
        [EntityProperty]
        public ICollection<string> MutuallyExclusiveConnectors { get; private set; }

        /// <summary>
        /// Gets Compatibility Ids
        /// </summary>
        [EntityProperty]
        public ICollection<string> CompatibilityIds { get; private set; }
    }
}
