/*
 * Cloud units through Platform as the host joins it: the Obtain link, sign-in with a one-time
 * code, commands, and the errors a bad client, a used code, a refused refresh token and the
 * request budget give.
 */
using System;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel.Configuration;
using Newtonsoft.Json.Linq;
using SOLNOTEC.SDK.Platform;
using Xunit;
using static SOLNOTEC.Tests.TestHost;
using UnitsStandIn = Daikin.StandIn.StandIn;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// xUnit runs the tests of one named collection one after another, so these never overlap with
    /// the other tests in the "files" collection.
    /// </summary>
    [Collection("files")]
    public class CloudPlatformTests
    {
        /// <summary>
        /// The form key for the one-time code. A save that still needs a code, or got a used one,
        /// returns its errors under this key.
        /// </summary>
        private const string cToken = "2/Daikin/C1C_Token";
        /// <summary>
        /// The stored key the refresh token is read from. The tests wait for it to fill after
        /// sign-in or to become empty after a refusal.
        /// </summary>
        private const string cRefresh = "SAVE_1C1C_RefreshToken";

        private static TestHost cloudForm(TestHost host, int port, string client)
        {
            return host.Set("2/Daikin/C1C_ServerIdpUrl", "http://127.0.0.1:" + port).Set("2/Daikin/C1C_ClientID", client)
                .Set("2/Daikin/C1C_ClientSecret", "secret").Set("2/Daikin/C1C_Cloud", true);
        }

        // the code the page behind the Obtain link shows
        private static string obtain(TestHost host)
        {
            // The Obtain link is the value of the one "2/Action/OpenWindow" item. Single throws if
            // there is none or more than one, and codeAt turns that URL into the code its page
            // shows.
            return codeAt((string)host.Items.Single(i => i.Key == "2/Action/OpenWindow").Value);
        }

        [Fact]
        public void SignInWithTheObtainedCodePairsTheUnitsAndCommandsReachThem()
        {
            int port = UnitsStandIn.FreePort();
            using (marker())
            using (UnitsStandIn cloud = UnitsStandIn.Start("--cloud", port.ToString(), "--client", "id:secret", "--cloud-unit", "Hall", "--cloud-unit", "Den"))
            using (TestHost host = new TestHost().Start())
            {
                // Before a code is entered, saving the cloud form fails on the token key alone,
                // and that save is what publishes the Obtain link.
                ConfigurationItemErrors errors = cloudForm(host, port, "id").Save("2:_cloud");
                Assert.Equal(new[] { cToken }, errors.Keys);
                // With the obtained code in the token field, the same save comes back with no
                // errors.
                Assert.Null(host.Set(cToken, obtain(host)).Save("2:_cloud"));
                Assert.True(until(() => host.Paired.Count == 2 && !string.IsNullOrEmpty(host.Stored(cRefresh))));
                Assert.Equal(new[] { "Den", "Hall" }, host.Paired.Select(d => d.Name));

                CPLLCSDKPairedHVAC hall = host.Paired[1];
                hall.SetMode("Heat");
                hall.SetSetpoint(23);
                hall.SetFan("Level 3");
                hall.SetSmart("Econo");
                // The tuple compares all four read-backs at once. The setpoint is the double 23.0.
                Assert.True(until(() => (hall.Mode, hall.Setpoint, hall.Fan, hall.Smart) == ("Heat", 23.0, "Level 3", "Econo")));
                // Re-reads the cloud each time it is called, because CloudDevices returns a copy.
                // It finds the device whose first adapter is named Hall and returns that adapter.
                Func<JToken> hallPoint = () => cloud.CloudDevices().Single(d => (string)d["adapters"][0]["name"]["value"] == "Hall")["adapters"][0];
                JToken point = hallPoint();
                // The six paths are read in order and joined with spaces. Power is on, the mode is
                // heat, the heat setpoint is 23, the fan's current mode is "fixed" at speed 3, and
                // econo is on. So "Level 3" becomes fixed speed 3, and "Econo" becomes econoMode
                // on.
                Assert.Equal("on heat 23 fixed 3 on", string.Join(" ", new[] { "onOffMode.value", "operationMode.value", "temperatureControl.value.operationModes.heat.setpoints.roomTemperature.value",
                    "fanControl.value.operationModes.heat.fanSpeed.currentMode.value", "fanControl.value.operationModes.heat.fanSpeed.modes.fixed.value", "econoMode.value" }.Select(p => (string)point.SelectToken(p))));

                // with the credentials cleared the retired client reaches the cloud no more
                host.Set("2/Daikin/C1C_ClientID", "").Set("2/Daikin/C1C_ClientSecret", "").Save("2:_cloud");
                hall.SetMode("Cool");
                // The mode change must not reach the cloud within the shorter wait of 2. The
                // assert relies on until giving false once that wait runs out.
                Assert.False(until(() => (string)hallPoint().SelectToken("operationMode.value") == "cool", 2));
            }
        }

        [Fact]
        public void AnUnknownClientFlagsTheSecretAndAUsedCodeTheToken()
        {
            int port = UnitsStandIn.FreePort();
            using (marker())
            using (UnitsStandIn cloud = UnitsStandIn.Start("--cloud", port.ToString(), "--client", "id:secret", "--cloud-unit", "Hall"))
            {
                string code;
                using (TestHost host = new TestHost().Start())
                {
                    Assert.Equal(new[] { "2/Daikin/C1C_ClientSecret" }, cloudForm(host, port, "nobody").Save("2:_cloud").Keys);
                    cloudForm(host, port, "id").Save("2:_cloud");
                    // The code is kept so that the second host below can offer the same code
                    // again.
                    Assert.Null(host.Set(cToken, code = obtain(host)).Save("2:_cloud"));
                }
                using (TestHost host = new TestHost().Start())
                {
                    // A fresh host with a code that was already exchanged once is refused on the
                    // token key.
                    Assert.Equal(new[] { cToken }, cloudForm(host, port, "id").Set(cToken, code).Save("2:_cloud").Keys);
                }
            }
        }

        [Fact]
        public void ARefusedRefreshTokenAsksForANewSignIn()
        {
            int port = UnitsStandIn.FreePort();
            using (marker())
            using (UnitsStandIn cloud = UnitsStandIn.Start("--cloud", port.ToString(), "--client", "id:secret", "--cloud-unit", "Hall"))
            {
                // The host is built without Start so that stored values can be seeded first, as if
                // an earlier run had left a refresh token, a client ID and the cloud turned on.
                TestHost host = new TestHost();
                host.Args.Stored[cRefresh] = new DriverEntityValue("from-an-earlier-run");
                host.Args.Stored["SAVE_1C1C_ClientID"] = new DriverEntityValue("id");
                host.Args.Stored["SAVE_1C1C_Cloud"] = new DriverEntityValue("1");
                using (host.Start())
                {
                    Assert.Null(cloudForm(host, port, "id").Save("2:_cloud"));
                    // After the refusal the stored token is cleared to an empty string rather than
                    // left as it was.
                    Assert.True(until(() => host.Stored(cRefresh) == string.Empty));
                    Assert.Empty(host.Paired);
                    // Saving again now flags the token key, asking for a new code through the
                    // Obtain link.
                    Assert.Equal(new[] { cToken }, host.Save("2:_cloud").Keys);
                }
            }
        }

        [Fact]
        public void PastTheBudgetTheDriverReportsTheWait()
        {
            int port = UnitsStandIn.FreePort();
            TextWriter console = Console.Out;
            // Console lines are captured here to see the wait message. TextWriter.Synchronized
            // wraps the writer because the driver may write from other threads.
            StringWriter output = new StringWriter();
            using (marker())
            using (UnitsStandIn cloud = UnitsStandIn.Start("--cloud", port.ToString(), "--client", "id:secret", "--cloud-unit", "Hall", "--budget", "1"))
            using (TestHost host = new TestHost().Start())
            {
                Console.SetOut(TextWriter.Synchronized(output));
                try
                {
                    cloudForm(host, port, "id").Save("2:_cloud");
                    Assert.Null(host.Set(cToken, obtain(host)).Save("2:_cloud"));
                    Assert.True(until(() => host.Paired.Count == 1));
                    host.Paired[0].SetMode("Heat");
                    // With a budget of 1 a day, the mode change after pairing runs past the
                    // budget, and the driver prints that it is waiting.
                    Assert.True(until(() => output.ToString().Contains("Daikin One calls exceeded; waiting")));
                }
                finally
                {
                    // Restores the console even when an assert fails, so that later tests write to
                    // the real output.
                    Console.SetOut(console);
                }
            }
        }
    }
}
