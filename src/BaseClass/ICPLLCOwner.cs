/*
 * What a caller hands a device button list: the panel the list is drawn on, and the settings it
 * is drawn with; and the device the list belongs to.
 */
namespace SOLNOTEC.BaseClass
{
    public interface ICPLLCOwner
    {
        object getPanel();
        CPLLCOwnerConfig getConfig();
    }

    public class CPLLCOwnerConfig
    {
        public string coverType = string.Empty;
    }

    public class SOLNOTECListButtonsDevice
    {
        public string Name { get; set; } = string.Empty;
    }
}
