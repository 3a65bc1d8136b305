/*
 * Records one lock event, its type and the user ID tied to it, as an entity data type that is
 * read-only after construction.
 */
using System;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace SOLNOTEC.SDK.Definitions
{
    /// <summary>
    /// Representation of event that occurred against lock
    /// </summary>
    [EntityDataType(Id = "lock:Event")]
    public class LockEvent
    {
        /// <summary>
        /// Initializes a new instance of LockEvent class using the provided parameters.
        /// </summary>
        /// <param name="eventType">Type of the event</param>
        /// <param name="associatedUserId">User-id of the user associated with the event</param>
        public LockEvent(LockEventType eventType, string associatedUserId)
        {
            // The user ID is stored without a null check.
            EventType = eventType;
            AssociatedUserId = associatedUserId;
        }

        /// <summary>
        /// Gets Type of the event
        /// </summary>
        [EntityProperty]
        public LockEventType EventType { get; private set; }

        /// <summary>
        /// Gets User-id of the user associated with the event
        /// </summary>
        [EntityProperty]
        public string AssociatedUserId { get; private set; }
    }
}
