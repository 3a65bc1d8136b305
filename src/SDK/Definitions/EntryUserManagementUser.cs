/*
 * Describes an entry user with an ID, a name, an optional enabled flag and an access schedule;
 * unlike the other definitions, its properties have public setters. A credential is kept alongside
 * them in a private field reachable only through internal methods.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace SOLNOTEC.SDK.Definitions
{
    /// <summary>
    /// Representation of user model
    /// </summary>
    [EntityDataType(Id = "entryUserManagement:User")]
    public class EntryUserManagementUser
    {
        /// <summary>
        /// This field has no EntityProperty attribute, so the credential is not among the entity's
        /// declared properties.
        /// </summary>
        private string mAccessCredential;

        /// <summary>
        /// Initializes a new instance class using the provided parameters.
        /// </summary>
        /// <param name="userId">User id</param>
        /// <param name="name">Name</param>
        /// <param name="enabled">Enabled status</param>
        /// <param name="accessSchedule">Schedule for user's access</param>
        public EntryUserManagementUser(string userId, string name, bool? enabled, EntryUserManagementSchedule accessSchedule)
        {
            // The credential is not a constructor parameter and stays null until the internal
            // setter runs.
            UserId = userId;
            Name = name;
            Enabled = enabled;
            AccessSchedule = accessSchedule;
        }

        /// <summary>
        /// Gets Unique user id
        /// </summary>
        [EntityProperty]
        public string UserId { get; set; }

        /// <summary>
        /// Gets Name
        /// </summary>
        [EntityProperty]
        public string Name { get; set; }

        /// <summary>
        /// Gets Enabled status
        /// </summary>
        [EntityProperty]
        public bool? Enabled { get; set; }

        /// <summary>
        /// Gets Schedule for user's access
        /// </summary>
        [EntityProperty]
        public EntryUserManagementSchedule AccessSchedule { get; set; }

        /// <summary>
        /// Overloaded pair: the form without an argument reads the credential, and the one-argument
        /// form replaces it.
        /// </summary>
        internal string accessCredential()
        {
            return mAccessCredential;
        }
        internal void accessCredential(string value)
        {
            mAccessCredential = value;
        }
    }
}
