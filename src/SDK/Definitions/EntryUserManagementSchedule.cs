/*
 * Bundles an access type, a recurring weekly window and an absolute interval into one entity data
 * type that describes when a user may get in. All three values are fixed at construction.
 */
using System;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace SOLNOTEC.SDK.Definitions
{
    /// <summary>
    /// Representation of schedule for user's access
    /// </summary>
    [EntityDataType(Id = "entryUserManagement:Schedule")]
    public class EntryUserManagementSchedule
    {
        /// <summary>
        /// Initializes a new instance class using the provided parameters.
        /// </summary>
        /// <param name="accessType">Type of access which should be allowed</param>
        /// <param name="weeklyAccessSchedule">Weekly access schedule</param>
        /// <param name="timeInterval">Time interval for which the access should be enabled</param>
        public EntryUserManagementSchedule(EntryUserManagementAccessType accessType, EntryUserManagementWeeklyAccessTime weeklyAccessSchedule, EntryUserManagementTimeInterval timeInterval)
        {
            // The references are kept as passed, with no null check on the weekly or interval
            // part.
            AccessType = accessType;
            WeeklyAccessSchedule = weeklyAccessSchedule;
            TimeInterval = timeInterval;
        }

        /// <summary>
        /// Gets Type of access which should be allowed
        /// </summary>
        [EntityProperty]
        public EntryUserManagementAccessType AccessType { get; private set; }

        /// <summary>
        /// Gets Weekly access schedule
        /// </summary>
        [EntityProperty]
        public EntryUserManagementWeeklyAccessTime WeeklyAccessSchedule { get; private set; }

        /// <summary>
        /// Gets Time interval for which the access should be enabled
        /// </summary>
        [EntityProperty]
        public EntryUserManagementTimeInterval TimeInterval { get; private set; }
    }
}
