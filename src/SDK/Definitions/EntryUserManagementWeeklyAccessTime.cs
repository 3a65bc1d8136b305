/*
 * Gives a recurring weekly access window, made of a set of days plus start and stop offsets in
 * minutes, as an entity data type fixed at construction.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace SOLNOTEC.SDK.Definitions
{
    /// <summary>
    /// Representation of interval defined by day of week, start timestamp and stop timestamp
    /// </summary>
    [EntityDataType(Id = "entryUserManagement:WeeklyAccessTime")]
    public class EntryUserManagementWeeklyAccessTime
    {
        /// <summary>
        /// Initializes a new instance class using the provided parameters.
        /// </summary>
        /// <param name="activeDays">Days of the week</param>
        /// <param name="startTimeInMinutes">Start time in minutes</param>
        /// <param name="stopTimeInMinutes">Stop time in minues</param>
        public EntryUserManagementWeeklyAccessTime(ICollection<DayOfWeek> activeDays, long startTimeInMinutes, long stopTimeInMinutes)
        {
            // Values are taken as given: the day collection is stored by reference without checks,
            // and the minutes are not compared with each other or with the length of a day.
            ActiveDays = activeDays;
            StartTimeInMinutes = startTimeInMinutes;
            StopTimeInMinutes = stopTimeInMinutes;
        }

        /// <summary>
        /// Gets Days of the week
        /// </summary>
        [EntityProperty]
        public ICollection<DayOfWeek> ActiveDays { get; private set; }

        /// <summary>
        /// Gets Start time in minutes
        /// </summary>
        [EntityProperty]
        public long StartTimeInMinutes { get; private set; }

        /// <summary>
        /// Gets Stop time in minues
        /// </summary>
        [EntityProperty]
        public long StopTimeInMinutes { get; private set; }
    }
}
