/*
 * Local units through Platform as the host joins it: units typed into the form are found, paired
 * and shown, commands reach them, and a refused key flags the address field.
 */
using System.Linq;
using SOLNOTEC.SDK.Platform;
using Xunit;
using static SOLNOTEC.Tests.TestHost;
using UnitsStandIn = Daikin.StandIn.StandIn;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// Runs one test at a time with the other classes in the "files" collection.
    /// </summary>
    [Collection("files")]
    public class LocalPlatformTests
    {
        private const string cMode = "/dsiot/edge/adr_0100.dgc_status";

        [Fact]
        public void UnitsOfBothKindsArePairedAndShowTheirState()
        {
            int classic = UnitsStandIn.FreePort(), dsiot = UnitsStandIn.FreePort();
            // "port:secret" makes the classic unit on that port expect the key "secret"; the DSIOT
            // unit needs no key.
            using (UnitsStandIn units = UnitsStandIn.Start("--classic", classic + ":secret", "--dsiot", dsiot.ToString()))
            using (TestHost host = new TestHost().Start())
            {
                // A key goes before "@" in an address, and addresses are separated by a comma. A
                // null result from Save means no field had an error.
                Assert.Null(host.Set(cServer, "secret@127.0.0.1:" + classic + ", 127.0.0.1:" + dsiot).Save("2:_cloud"));
                // Pairing finishes some time after the save, so the test polls until both units
                // are listed.
                Assert.True(until(() => host.Paired.Count == 2));
                Assert.True(units.ClassicRegistered(classic));
                CPLLCSDKPairedHVAC unit = host.Paired[0];
                // Paired keeps the order the addresses were typed in, so the classic unit comes
                // first and is named after its port.
                Assert.Equal(("Classic " + classic, true, "Off", 25.0, "Auto", "Off", 23.0), (unit.Name, unit.Available, unit.Mode, unit.Setpoint, unit.Fan, unit.Swing, unit.RoomTemperature));
                Assert.Equal(new[] { "Off", "Auto", "Cool", "Heat", "Fan", "Dry" }, unit.Modes);
                unit = host.Paired[1];
                // The DSIOT unit also shows a smart mode and humidity, which the classic unit's
                // check above does not read.
                Assert.Equal(("Off", 25.0, "Auto", "Off", "Normal", 23.0, 45.0), (unit.Mode, unit.Setpoint, unit.Fan, unit.Swing, unit.Smart, unit.RoomTemperature, unit.Humidity));
                Assert.Equal(new[] { "Normal", "Powerful", "Econo" }, unit.Smarts);
            }
        }

        [Fact]
        public void CommandsReachEachKindAndTheShownStateFollows()
        {
            int classic = UnitsStandIn.FreePort(), dsiot = UnitsStandIn.FreePort();
            using (UnitsStandIn units = UnitsStandIn.Start("--classic", classic.ToString(), "--dsiot", dsiot.ToString()))
            using (TestHost host = new TestHost().Start())
            {
                // Addresses separated by a space alone are split the same way as those separated
                // by a comma.
                host.Set(cServer, "127.0.0.1:" + classic + " 127.0.0.1:" + dsiot).Save("2:_cloud");
                Assert.True(until(() => host.Paired.Count == 2));
                foreach (CPLLCSDKPairedHVAC unit in host.Paired)
                {
                    unit.SetMode("Heat");
                    unit.SetSetpoint(23);
                    unit.SetFan("Level 3");
                    unit.SetSwing("Both");
                }
                Assert.True(until(() => host.Paired.All(u => (u.Mode, u.Setpoint, u.Fan, u.Swing) == ("Heat", 23.0, "Level 3", "Both"))));
                // These are the classic fields after Heat, setpoint 23, fan Level 3 and swing
                // Both; f_rate 5 is the same code codeFromFan gives for "Level 3".
                Assert.Equal("1 4 23 5 1 1", string.Join(" ", new[] { "pow", "drynm", "stemp", "f_rate", "s_ud", "s_lr" }.Select(f => units.Classic(classic)[f])));
                Assert.Equal("01 F004 2E F005 01 01", string.Join(" ", new[] { new[] { "power", "status" }, new[] { "mode", "status" }, new[] { "mode", "A001" }, new[] { "mode", "A003" }, new[] { "mode", "A011" }, new[] { "mode", "A007" } }
                    .Select(path => units.DsiotValue(dsiot, cMode, new[] { "dgc_status" }.Concat(path).ToArray()))));

                // Only the DSIOT unit has smart modes, so SetSmart is sent to the second unit
                // only.
                host.Paired[1].SetSmart("Powerful");
                Assert.True(until(() => host.Paired[1].Smart == "Powerful"));
                foreach (CPLLCSDKPairedHVAC unit in host.Paired) unit.SetMode("Off");
                Assert.True(until(() => host.Paired.All(u => u.Mode == "Off")));
                Assert.Equal("0", units.Classic(classic)["pow"]);
                Assert.Equal("00", units.DsiotValue(dsiot, cMode, "dgc_status", "power", "status"));
                // Switching the DSIOT unit off also leaves "01" under dgc_status_ex timer nice on
                // the control resource.
                Assert.Equal("01", units.DsiotValue(dsiot, cMode + "/control/dgc_status", "dgc_status_ex", "timer", "nice"));
            }
        }

        [Fact]
        public void ARefusedKeyFlagsTheAddressField()
        {
            int classic = UnitsStandIn.FreePort();
            using (UnitsStandIn units = UnitsStandIn.Start("--classic", classic + ":secret"))
            using (TestHost host = new TestHost().Start())
            {
                // The classic unit expects "secret", so the wrong key is refused. Save returns an
                // error on the server field and no link pass runs.
                var errors = host.Set(cServer, "wrong@127.0.0.1:" + classic).Save("2:_cloud");
                Assert.Contains("refused", errors[cServer]);
                Assert.Equal(0, host.Passes);
            }
        }
    }
}
