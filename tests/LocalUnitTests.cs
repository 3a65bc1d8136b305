/*
 * The rules local units rest on: the classic reply parser and codes, the classic step-mismatch
 * retry, and the DSIOT decode, against the units' stand-in on free loopback ports.
 */
using System.Collections.Generic;
using SOLNOTEC.Devices;
using Xunit;
using UnitsStandIn = Daikin.StandIn.StandIn;

namespace SOLNOTEC.Tests
{
    public class LocalUnitTests
    {
        [Fact]
        public void ClassicParserTakesFieldsAndOutcome()
        {
            // The "name" field is taken out of the fields and stored as the outcome under
            // cInfoOutcome. A repeated key keeps its last value (pow 0), an empty value stays
            // empty, and "%20" is decoded.
            Dictionary<string, string> reply = DaikinClassicUnit.parse("name=OK,pow=1,stemp=,ssid=Living%20room,pow=0");
            Assert.Equal(DaikinUnit.cOutcomeOk, reply[DaikinUnit.cInfoOutcome]);
            Assert.Equal("0", reply["pow"]);
            Assert.Equal(string.Empty, reply["stemp"]);
            Assert.Equal("Living room", reply["ssid"]);
            Assert.False(reply.ContainsKey("name"));
            // A reply without the outcome field, or an empty reply, parses to null.
            Assert.Null(DaikinClassicUnit.parse("pow=1,stemp=22"));
            Assert.Null(DaikinClassicUnit.parse(string.Empty));
        }

        [Fact]
        public void ClassicModeAndFanCodes()
        {
            // Mode code "0" is auto in both directions, and the other four modes round-trip
            // through their codes.
            Assert.Equal(DaikinUnit.cModeAuto, DaikinClassicUnit.modeFromCode("0"));
            Assert.Equal("0", DaikinClassicUnit.codeFromMode(DaikinUnit.cModeAuto));
            foreach (string mode in new[] { DaikinUnit.cModeDry, DaikinUnit.cModeCool, DaikinUnit.cModeHeat, DaikinUnit.cModeFan })
            {
                Assert.Equal(mode, DaikinClassicUnit.modeFromCode(DaikinClassicUnit.codeFromMode(mode)));
            }
            // An unknown code such as "5" gives no mode, and "Off" has no mode code at all.
            Assert.Null(DaikinClassicUnit.modeFromCode("5"));
            Assert.Null(DaikinClassicUnit.codeFromMode("Off"));

            // Fan code "A" is auto and "5" is Level 3; code "8" and quiet have no mapping.
            Assert.Equal(DaikinUnit.cFanAuto, DaikinClassicUnit.fanFromCode("A"));
            Assert.Equal("Level 3", DaikinClassicUnit.fanFromCode("5"));
            Assert.Null(DaikinClassicUnit.fanFromCode("8"));
            Assert.Equal("5", DaikinClassicUnit.codeFromFan("Level 3"));
            Assert.Equal("A", DaikinClassicUnit.codeFromFan(DaikinUnit.cFanAuto));
            Assert.Null(DaikinClassicUnit.codeFromFan(DaikinUnit.cQuiet));
        }

        [Fact]
        public void ClassicStepMismatchRetriesInWholeDegrees()
        {
            int port = UnitsStandIn.FreePort();
            using (UnitsStandIn units = UnitsStandIn.Start("--classic", port.ToString()))
            {
                var unit = new DaikinClassicUnit("unit", "http://127.0.0.1:" + port, string.Empty, string.Empty);
                // The first poll must succeed so the unit knows its state before writing.
                Assert.True(unit.poll());
                unit.setCoolTemp(22.5);
                Assert.Equal("23", units.Classic(port)["stemp"]);
                Assert.Equal(1.0, unit.auto.step);
                // now whole degrees at once
                unit.setCoolTemp(20.4);
                Assert.Equal("20", units.Classic(port)["stemp"]);
                unit.muffle();
            }
        }

        [Fact]
        public void DsiotDecodesTemperaturesAndSwingBits()
        {
            int port = UnitsStandIn.FreePort();
            using (UnitsStandIn units = UnitsStandIn.Start("--dsiot", port.ToString()))
            {
                var unit = new DaikinDsiotUnit("unit", "http://127.0.0.1:" + port, null);
                Assert.True(unit.dsiotPoll());
                Assert.Equal(DaikinUnit.cModeCool, unit.acMode);
                Assert.Equal(25.0, unit.auto.value);
                Assert.Equal(23.0, unit.currentTemp);
                Assert.Equal(45.0, unit.humidity);
                Assert.Equal(21.0, unit.outdoorTemp);
                Assert.Equal(DaikinUnit.cSwingOff, unit.currentSwing);
                Assert.Equal(new[] { "Off", "Vertical", "Horizontal", "Both" }, unit.swingModes.Keys);

                // each axis has its own key, apart from the fan's
                string path = "/dsiot/edge/adr_0100.dgc_status";
                // Horizontal swing sets A005 on and A00F off, while A00D keeps "F002".
                unit.sendSwingCommand(DaikinUnit.cHorizontal);
                Assert.Equal(DaikinUnit.cBitOn, units.DsiotValue(port, path, "dgc_status", "mode", "A005"));
                Assert.Equal(DaikinUnit.cBitOff, units.DsiotValue(port, path, "dgc_status", "mode", "A00F"));
                Assert.Equal("F002", units.DsiotValue(port, path, "dgc_status", "mode", "A00D"));
                Assert.True(unit.dsiotPoll());
                Assert.Equal(DaikinUnit.cHorizontal, unit.currentSwing);
                // The poll reads back horizontal swing and the fan still on auto, so the swing
                // write did not change the fan.
                Assert.Equal(DaikinUnit.cFanAuto, unit.currentFanMode);

                // each mode reads back as itself
                unit.sendModeCommand(DaikinUnit.cModeHeat);
                Assert.True(unit.dsiotPoll());
                Assert.Equal(DaikinUnit.cModeHeat, unit.acMode);
                // The setpoint shown follows the mode: it was 25 in cool and reads 22 after
                // switching to heat.
                Assert.Equal(22.0, unit.auto.value);
                unit.muffle();
            }
        }
    }
}
