/*
 * The names of the errors the Daikin driver raises against its form's fields.
 */
namespace SOLNOTEC.Devices
{
    public static class DaikinError
    {
        // the cloud sign-in is missing, shown against the user token field
        public const string missingURL = "missingURL";
    }
}
