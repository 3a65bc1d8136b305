/*
 * Hidden strings of DaikinClassicUnit. The strings stay hidden: os() decodes nothing and gives
 * the empty string, so the parts that use them stay inert.
 */
namespace SOLNOTEC.Devices
{
#pragma warning disable CS8981 // the name its callers use
    internal static class ax
    {
        internal static string os(int id)
        {
            return string.Empty;
        }
    }
#pragma warning restore CS8981
}
