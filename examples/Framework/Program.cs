/*
 * One short run of the framework's library parts, each called once as a caller outside this
 * repository would: a license entry name and its parse, a flag file (under SOLNOTEC/ in the
 * working folder), the control system's version from the reply the host was given, an
 * interlocked button list on the caller's own owner, and one entity definition.
 */
using System;

using Crestron.SimplSharp;

using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;

class Program
{
    // what the caller hands the list: the panel it is drawn on and the settings it is drawn with
    class Owner : ICPLLCOwner
    {
        private readonly CPLLCOwnerConfig config = new CPLLCOwnerConfig { coverType = "plain" };
        public object getPanel() { return "panel-1"; }
        public CPLLCOwnerConfig getConfig() { return config; }
    }

    static void Main(string[] args)
    {
        SOLNOTECLicenseFiles.onException = (where, e) => Console.WriteLine(where + " failed: " + e.Message);

        // a license entry name, and the parts parse() finds in it
        string entry = SOLNOTECLicenseFiles.entryName("DAIKIN", " ab-12 ", "00:1A:2b", "v1.2", "HOME");
        SkuKey parsed = SOLNOTECLicenseFiles.parse(entry);
        Console.WriteLine("entry name:  " + entry);
        Console.WriteLine(string.Format("parsed:      key={0} sku={1} id={2} version={3} bundle={4} entry={5}",
            parsed.key, parsed.sku, parsed.id, parsed.version, parsed.bundle, parsed.isEntry));
        Console.WriteLine("driver:      version " + SOLNOTECLicenseFiles.driverVersion(typeof(SOLNOTECLicenseFiles).Assembly));

        // a flag file, written and found; removed again so the next run starts the same
        SOLNOTECLicenseFiles.ensureDirs();
        string folder = SOLNOTECLicensePaths.cSFlagRoot;
        bool before = SOLNOTECLicenseFiles.flagExists(folder, "DAIKIN");
        SOLNOTECLicenseFiles.writeFlag(folder, "DAIKIN");
        bool after = SOLNOTECLicenseFiles.flagExists(folder, "DAIKIN");
        SOLNOTECLicenseFiles.delete(folder, "DAIKIN");
        Console.WriteLine(string.Format("flag:        {0}/DAIKIN before={1} after={2}", folder, before, after));

        // the control system's version, from the reply the host was given
        CrestronConsole.ControlSystemReply = "UNIVPANEL: v4.7.110";
        Console.WriteLine(string.Format("home:        version {0} atLeast(4,7)={1} atLeast(4,8)={2}",
            SOLNOTECHomeVersion.version(), SOLNOTECHomeVersion.atLeast(4, 7), SOLNOTECHomeVersion.atLeast(4, 8)));

        // an interlocked list: one mode current at a time
        SOLNOTECListButtonsDevice device = new SOLNOTECListButtonsDevice { Name = "Living room" };
        CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(new Owner(), device, "mode", 4);
        list.onConsole = message => Console.WriteLine("list:        " + message);
        foreach (string mode in new string[] { "Cool", "Heat" })
        {
            list.setMode(mode);
            Console.WriteLine("current:     " + list.Current);
        }

        // one entity definition
        LevelTransition transition = new LevelTransition(75.0, 1500, 20.0);
        Console.WriteLine(string.Format("transition:  {0} -> {1} over {2} ms", transition.Start, transition.Target, transition.Duration));
    }
}
