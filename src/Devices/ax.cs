/*
 * Hidden strings of DaikinClassicUnit. The strings stay hidden: os() decodes nothing and gives
 * the empty string, so the parts that use them stay inert.
 */
namespace SOLNOTEC.Devices
{
    internal static class ax
    {
        internal static string os(int id)
        {
            return string.Empty;
        }
    }
}
