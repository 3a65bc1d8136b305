/*
 * Carries the outcome of adding an entry user, the user ID paired with an error code, as an entity
 * data type whose values are set only through the constructor.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace SOLNOTEC.SDK.Definitions
{
    /// <summary>
    /// Representation of result of adding user
    /// </summary>
    [EntityDataType(Id = "entryUserManagement:AddUserResult")]
    public class EntryUserManagementAddUserResult
    {
        /// <summary>
        /// Initializes a new instance of EntryUserManagementAddUserResult class using the provided parameters.
        /// </summary>
        /// <param name="userId">Id of the user being added</param>
        /// <param name="errorCode">Error code indicating the reason for failure if adding of the user failed</param>
        public EntryUserManagementAddUserResult(string userId, EntryUserManagementErrorCode errorCode)
        {
            // Values are stored as given and nothing is checked, so a null user ID passes through.
            UserId = userId;
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Gets Id of the user being added
        /// </summary>
        [EntityProperty]
        public string UserId { get; private set; }

        /// <summary>
        /// Gets Error code indicating the reason for failure if adding of the user failed
        /// </summary>
        [EntityProperty]
        public EntryUserManagementErrorCode ErrorCode { get; private set; }
    }
}
