/*
 * The enumerations the entity definitions name. No member is named anywhere yet, so none is
 * declared.
 */
namespace SOLNOTEC.SDK.Definitions
{
    public enum EntryUserManagementErrorCode
    {
    }

    public enum EntryUserManagementAccessType
    {
    }

    public enum LockEventType
    {
    }

    public enum MediaDeviceContentAttribute
    {
    }

    public enum MediaDeviceConnectorType
    {
    }
}
