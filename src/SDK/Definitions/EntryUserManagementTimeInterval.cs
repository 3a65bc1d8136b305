/*
 * Holds a start and a stop time as raw strings in an entity data type that is read-only after
 * construction.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace SOLNOTEC.SDK.Definitions
{
    /// <summary>
    /// Representation of interval defined by start timestamp and stop timestamp
    /// </summary>
    [EntityDataType(Id = "entryUserManagement:TimeInterval")]
    public class EntryUserManagementTimeInterval
    {
        /// <summary>
        /// Initializes a new instance class using the provided parameters.
        /// </summary>
        /// <param name="startTime">Start time</param>
        /// <param name="stopTime">Stop time</param>
        public EntryUserManagementTimeInterval(string startTime, string stopTime)
        {
            // Neither string is parsed or compared, so their format and order are left to the
            // caller.
            StartTime = startTime;
            StopTime = stopTime;
        }

        /// <summary>
        /// Gets Start time
        /// </summary>
        [EntityProperty]
        public string StartTime { get; private set; }

        /// <summary>
        /// Gets Stop time
        /// </summary>
        [EntityProperty]
        public string StopTime { get; private set; }
    }
}
