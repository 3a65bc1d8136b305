/*
 * Tests of the framework's library parts as outside callers use them: license entry names and the
 * embedded manifest, flag files, the control system's version, the debug switch and the
 * interlocked button list. The test assembly embeds its own manifest, SOLNOTEC.Daikin.Tests.json.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using Xunit;

using static SOLNOTEC.License.SOLNOTECLicenseFiles;
using static SOLNOTEC.License.SOLNOTECLicensePaths;

namespace SOLNOTEC.Tests
{
    // tests that touch files or the static console reply run one at a time
    [CollectionDefinition("files", DisableParallelization = true)]
    public class FilesCollection { }

    public class FrameworkTests
    {
        [Fact]
        public void NamesParseBackWithTheirMarkers()
        {
            // entryName trims and upper-cases the key, drops the colons from the id but keeps its
            // letter case, and strips the leading "v" and every character but digits and dots from
            // the version, so " v1.2.3-rc4 " becomes "1.2.34"; parse then reads back all five
            // parts and marks the name as an entry.
            SkuKey sk = parse(entryName("s1", " ab-12 ", "00:1A:2b", " v1.2.3-rc4 ", "HOME"));
            Assert.Equal(("AB-12", "s1", "001A2b", "1.2.34", "HOME", true), (sk.key, sk.sku, sk.id, sk.version, sk.bundle, sk.isEntry));
            // empty inner parts keep their place, an unknown bundle is dropped
            Assert.Equal("AB~s1~~2.0", entryName("s1", "ab", "", "2.0", "NOPE"));

            // A free name puts cFree in the key slot, then the sku and the id, with "~" between
            // the parts.
            Assert.Equal(cFree + "~s1~X1", freeName("s1", "X1"));
            // A key that trims to nothing gives the same name as freeName, so a blank key counts
            // as a free entry.
            Assert.Equal(freeName("s1", "X1"), entryName("s1", " ", "X1"));
            // isFree needs the sku part as well: a bare cFree with nothing after it parses as not
            // free.
            Assert.True(isFree(parse(freeName("s1"))));
            Assert.False(isFree(parse(cFree)));

            // "xyz" is not taken as a key, so the key slot becomes cInvalid; parse still reads the
            // name as an entry of sku "s1" but with an empty key.
            string invalid = entryName("s1", "xyz");
            Assert.Equal(cInvalid + "~s1", invalid);
            Assert.Equal(("", "s1", true), (parse(invalid).key, parse(invalid).sku, parse(invalid).isEntry));

            // bundleName stores the bundle's own sku, which bundleOfSku maps back to "HOME"; an
            // unknown bundle has no sku and a plain sku has no bundle, and both give "".
            Assert.Equal("HOME", bundleOfSku(parse(bundleName("HOME", "AB")).sku));
            Assert.Equal("", bundleSku("NOPE"));
            Assert.Equal("", bundleOfSku("s1"));

            // A name without "~" is read as a sku alone, with no key and not an entry; six parts
            // are more than an entry holds, so that name is not an entry either.
            Assert.Equal(("readme", "", false), (parse("readme").sku, parse("readme").key, parse("readme").isEntry));
            Assert.False(parse("a~b~c~d~e~f").isEntry);
        }

        [Fact]
        public void PartsStopAtTheirLimits()
        {
            // Each part is cut to its limit after cleaning: the key keeps all 64 characters,
            // upper-cased; the id loses its "-" and is cut from 40 characters to 32; the version
            // loses its "v" and is cut from 20 digits to 16.
            SkuKey sk = parse(entryName("s1", new string('f', 64), "-" + new string('b', 40), "v" + new string('9', 20), "PRO"));
            Assert.Equal((new string('F', 64), new string('b', 32), new string('9', 16), "PRO"), (sk.key, sk.id, sk.version, sk.bundle));
            // A 65-character key is refused as a whole rather than cut, while the 64-character key
            // above passed.
            Assert.Equal(cInvalid, fileKey(new string('A', 65)));
        }

        [Fact]
        public void ManifestGivesVersionAndLicenceSetting()
        {
            // licenseRequired returns a nullable bool: null for the driver assembly's manifest and
            // true for this assembly's. driverVersion gives "1" for the driver and an empty string
            // when the manifest has no version.
            Assembly driver = typeof(SOLNOTECLicenseFiles).Assembly, own = typeof(FrameworkTests).Assembly;
            Assert.Equal("1", driverVersion(driver));
            Assert.Null(licenseRequired(driver));
            Assert.Equal("", driverVersion(own));
            Assert.True(licenseRequired(own));
        }

        [Fact]
        public void InterlockKeepsOneModeCurrent()
        {
            SOLNOTECListButtonsDevice device = new SOLNOTECListButtonsDevice { Name = "unit" };
            CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(new Owner(), device, "mode");
            // No mode is current until setMode is called; the loop returns to "Cool" to show that
            // a mode used earlier can be made current again.
            Assert.Equal("", list.Current);
            foreach (string mode in new string[] { "Cool", "Heat", "Cool" })
            {
                list.setMode(mode);
                Assert.Equal(mode, list.Current);
            }
            // With newList overridden to return a plain button list, setMode leaves Current empty,
            // so Current only follows modes when the list is an interlock.
            PlainList plain = new PlainList(new Owner(), device);
            plain.setMode("Cool");
            Assert.Equal("", plain.Current);
        }

        /// <summary>
        /// The smallest owner the lists need: PlainList.newList reads getPanel() and
        /// getConfig().coverType from it.
        /// </summary>
        class Owner : ICPLLCOwner
        {
            public object getPanel() { return "panel"; }
            public CPLLCOwnerConfig getConfig() { return new CPLLCOwnerConfig(); }
        }

        // a subclass whose list is a plain button list, not an interlock
        class PlainList : CPLLCSDKDeviceListInterlock
        {
            public PlainList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device) : base(owner, device, "mode") { }
            /// <summary>
            /// Builds a plain list from the owner's panel and cover type instead of the interlock
            /// the base class would build.
            /// </summary>
            protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
            {
                return new CPLLCSDKExtensionUIButtonList(getPanel(), getConfig().coverType, 100, item, number);
            }
        }
    }

    /// <summary>
    /// Runs in the "files" collection because these tests write flag files and set
    /// CrestronConsole.ControlSystemReply, which is static.
    /// </summary>
    [Collection("files")]
    public class FrameworkFileTests : IDisposable
    {
        /// <summary>
        /// A sku used only by these tests, so its flag file can be deleted without touching any
        /// other sku's flag.
        /// </summary>
        const string cSku = "FrameworkTestSku";
        private readonly Assembly own = typeof(FrameworkFileTests).Assembly;

        /// <summary>
        /// xUnit makes a new instance for each test, so the flag folders are made ready before
        /// every test.
        /// </summary>
        public FrameworkFileTests() { ensureDirs(); }

        /// <summary>
        /// Runs after each test: it deletes every flag these tests may write and clears the console
        /// reply, so the next test starts with no flags and an unknown version.
        /// </summary>
        public void Dispose()
        {
            delete(cSFlagRoot, cSku);
            delete(cSFlagRoot, cDebugFolder);
            delete(cFFlagRoot, own.GetName().Name);
            CrestronConsole.ControlSystemReply = null;
        }

        // polls the condition for up to 3 s
        private static bool within(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Checks every 20 ms. The condition is evaluated once more after the loop, so a result
            // that turns true right at the deadline still counts.
            while (!condition() && watch.ElapsedMilliseconds < 3000) { Thread.Sleep(20); }
            return condition();
        }

        [Fact]
        public void FlagExistsForItsSkuOrTheSharedDebugFlag()
        {
            // The shared debug flag makes flagExists true for any sku, cSku included. Deleting it
            // makes the sku's own flag the only thing that counts.
            Assert.False(flagExists(cSFlagRoot, cSku));
            writeFlag(cSFlagRoot, cDebugFolder);
            Assert.True(flagExists(cSFlagRoot, cSku));
            delete(cSFlagRoot, cDebugFolder);
            Assert.False(flagExists(cSFlagRoot, cSku));
            writeFlag(cSFlagRoot, cSku);
            Assert.True(flagExists(cSFlagRoot, cSku));
        }

        // SOLNOTECHomeVersion is static and caches, so its checks run here in order
        [Fact]
        public void HomeVersionFromTheReply()
        {
            // findVersion is private, so it is called through reflection; it returns a Match, and
            // group 1 holds the version text.
            MethodInfo find = typeof(SOLNOTECHomeVersion).GetMethod("findVersion", BindingFlags.NonPublic | BindingFlags.Static);
            Func<string, string> found = text => ((Match)find.Invoke(null, new object[] { text })).Groups[1].Value;
            Assert.Equal("4.7.110", found("UNIVPANEL: v4.7.110"));
            // When an application version follows the panel version, the later "v1.2.3" is the one
            // returned.
            Assert.Equal("1.2.3", found("UNIVPANEL: v4.7.110 Home-ow Application v1.2.3"));
            // The reply must start with "UNIVPANEL:" and the version must carry a "v"; otherwise
            // the group is empty.
            Assert.Equal("", found("PANEL: v4.7.110"));
            Assert.Equal("", found("UNIVPANEL: 4.7.110"));

            // unknown: five queries, each answering the caller's default
            CrestronConsole.ControlSystemReply = null;
            // With no reply the version is unknown, so atLeast returns the caller's default: false
            // when none is given, true when true is passed. These two calls are the first two of
            // the five queries.
            Assert.False(SOLNOTECHomeVersion.atLeast(1, 0));
            Assert.True(SOLNOTECHomeVersion.atLeast(1, 0, true));
            CrestronConsole.ControlSystemReply = "UNIVPANEL: 4.7";
            // A reply with no "v" still leaves the version unknown; these three calls bring the
            // count of queries to five.
            for (int i = 0; i < 3; i++) { Assert.Equal("", SOLNOTECHomeVersion.version()); }

            // past the retry limit nothing is asked within a minute
            CrestronConsole.ControlSystemReply = "UNIVPANEL: v4.7.110";
            // The reply is valid now, but the retry limit has been reached, so version() does not
            // ask and still returns "".
            Assert.Equal("", SOLNOTECHomeVersion.version());

            // a minute later it asks again, and keeps what it found
            typeof(SOLNOTECHomeVersion).GetField("triedAt", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Environment.TickCount - 60001);
            // Moving triedAt back by 60001 ms on the line above makes the minute look past, so
            // this call queries again and reads 4.7.110.
            Assert.Equal("4.7.110", SOLNOTECHomeVersion.version());
            CrestronConsole.ControlSystemReply = "UNIVPANEL: v9.9.9";
            // Once found, the version is kept, so a changed reply is not read again.
            Assert.Equal("4.7.110", SOLNOTECHomeVersion.version());
            // atLeast compares the major number first: 4.7.110 passes 4.7, and passes 3.9 even
            // though 9 > 7. It fails 4.8 even with a default of true, because the default only
            // applies while the version is unknown.
            Assert.True(SOLNOTECHomeVersion.atLeast(4, 7));
            Assert.True(SOLNOTECHomeVersion.atLeast(3, 9));
            Assert.False(SOLNOTECHomeVersion.atLeast(4, 8, true));
        }

        [Fact]
        public void DebugSwitchFollowsItsFlagFileAndAlsoOn()
        {
            // Records every value passed to onChanged, in order, so the test can check that there
            // are no repeats.
            ConcurrentQueue<bool> changes = new ConcurrentQueue<bool>();
            using (SOLNOTECDebugSwitch flagged = new SOLNOTECDebugSwitch(own, "test", false))
            {
                flagged.onChanged = changes.Enqueue;
                flagged.Start();
                Assert.False(flagged.isOn);
                writeFlag(cFFlagRoot, own.GetName().Name);
                // The switch notices the flag file some time after it is written, so the test
                // polls instead of asserting at once.
                Assert.True(within(() => flagged.isOn));
                delete(cFFlagRoot, own.GetName().Name);
                Assert.True(within(() => !flagged.isOn));
                // Writing and then deleting the flag gives exactly one change to on and one back
                // to off.
                Assert.Equal(new bool[] { true, false }, changes.ToArray());
            }
            using (SOLNOTECDebugSwitch wired = new SOLNOTECDebugSwitch(own, "test", false))
            {
                // alsoOn returning true turns the switch on as soon as it starts, with no flag
                // file present.
                wired.alsoOn = () => true;
                wired.Start();
                Assert.True(wired.isOn);
            }
        }

        [Fact]
        public void DebugSwitchStartedOnStaysOn()
        {
            int checks = 0, flips = 0;
            using (SOLNOTECDebugSwitch started = new SOLNOTECDebugSwitch(own, "test", true))
            {
                // A console line ending in "onChange()" is counted as one check, so the test can
                // wait until the switch has looked at each flag change.
                started.onConsole = message => { if (message.EndsWith("onChange()")) { Interlocked.Increment(ref checks); } };
                started.onChanged = on => Interlocked.Increment(ref flips);
                started.Start();
                writeFlag(cFFlagRoot, own.GetName().Name);
                Assert.True(within(() => checks >= 1));
                delete(cFFlagRoot, own.GetName().Name);
                Assert.True(within(() => checks >= 2));
                // After both the write and the delete were checked, a switch started on is still
                // on and has never reported a change.
                Assert.True(started.isOn);
                Assert.Equal(0, flips);
            }
        }
    }
}
