/*
 * The folders and markers the license files use. Folders are relative to the working folder;
 * cDebugFolder is both a folder and the name of the shared debug flag file.
 */
namespace SOLNOTEC.License
{
    public static class SOLNOTECLicensePaths
    {
        public const string cLicFileRoot = "SOLNOTEC/licenses";
        public const string cSFlagRoot = "SOLNOTEC/sflags";
        public const string cFFlagRoot = "SOLNOTEC/fflags";
        public const string cDebugFolder = "debug";

        // key markers: an entry without a key, and a key that did not pass fileKey()
        public const string cFree = "FREE";
        public const string cInvalid = "INVALID";

        public const string cSkuSite = "SITE";
        // a bundle's sku is this prefix and the bundle's name
        public const string cSkuBundle = "BUNDLE-";
        public static readonly string[] cBundles = new string[] { "HOME", "PRO" };
    }

    /// <summary>The parts of a license entry name; isEntry is false for a name that is not one.</summary>
    public struct SkuKey
    {
        public string sku;
        public string key;
        public string id;
        public string version;
        public string bundle;
        public bool isEntry;
    }
}
