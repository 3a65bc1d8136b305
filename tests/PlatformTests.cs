/*
 * Tests of the driver base through Platform as the host joins it: the form and the values handed
 * back at the next start, saves, the debug flag file, Dispose, and the rules of the cloud link.
 * They share files in the working folder (flag and development marker): "files" collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel.Configuration;
using Newtonsoft.Json.Linq;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Daikin.Platform;
using SOLNOTEC.SDK.Platform;
using Xunit;
using static SOLNOTEC.Tests.TestHost;
using UnitsStandIn = Daikin.StandIn.StandIn;

namespace SOLNOTEC.Tests
{
    [Collection("files")]
    public class PlatformTests
    {
        /// <summary>
        /// Keys take the form step number, then "/", then the item name.
        /// </summary>
        private const string cPolling = "1/PollingSeconds";

        [Fact]
        public void FormListsBothStepsAndShowsValuesHandedBackAtTheNextStart()
        {
            using (TestHost first = new TestHost().Start())
            {
                // The form has two steps. Step 1 holds only the server and polling fields besides
                // its links and choices.
                Assert.Equal(new[] { "1:_main", "2:_cloud" }, first.Form.Args.Definition.Steps);
                Assert.Equal(new[] { cServer, cPolling }, first.Items.Where(i => i.StepId == "1:_main" && i.Kind != "Link" && i.Kind != "Choice").Select(i => i.Key));
                // The cloud step lists its items in this order, with the action that opens the
                // window between the secret and the token.
                Assert.Equal(new[] { "2/Daikin/C1C_ClientID", "2/Daikin/C1C_ClientSecret", "2/Action/OpenWindow", "2/Daikin/C1C_Token", "2/Daikin/C1C_Cloud", "2/Daikin/C1C_CloudMinutes" },
                    first.Items.Where(i => i.StepId == "2:_cloud").Select(i => i.Key));
                // Polling defaults to 60 seconds.
                Assert.Equal(60L, first.Items.Single(i => i.Key == cPolling).Value);
                first.Set(cServer, "10.1.2.3").Set(cPolling, 120L);

                // The second host gets the first host's values in Args.Values before Start, the
                // way the host hands them back at the next start.
                TestHost second = new TestHost();
                foreach (ConfigurationItem item in first.Items) { second.Args.Values[item.Key] = new DriverEntityValue(item.Value); }
                using (second.Start())
                {
                    Assert.Equal("10.1.2.3", second.Items.Single(i => i.Key == cServer).Value);
                    Assert.Equal(120L, second.Items.Single(i => i.Key == cPolling).Value);
                    // Cloud minutes was never set on the first host, so its value 15 comes back
                    // unchanged.
                    Assert.Equal(15L, second.Items.Single(i => i.Key == "2/Daikin/C1C_CloudMinutes").Value);
                }
            }
        }

        [Fact]
        public void SaveChecksTheAddressesAndLinksNothingWithoutAddressOrCloud()
        {
            using (TestHost host = new TestHost().Start())
            {
                // Saving with no address and the cloud off gives no errors. The two saves together
                // run a single link pass, which pairs nothing and stores nothing.
                Assert.Null(host.Save("1:_main"));
                Assert.Null(host.Save("2:_cloud"));
                Assert.Equal(1, host.Passes);
                Assert.Empty(host.Resources.PairedDevices);
                Assert.Empty(host.Form.Stored);

                // One bad entry in the list is enough to put an error on the server field, and on
                // no other field.
                ConfigurationItemErrors errors = host.Set(cServer, "10.1.2.3, not/an/address").Save("2:_cloud");
                Assert.Equal(new[] { cServer }, errors.Keys);
            }
        }

        [Fact]
        public void ASecondSaveWithTheSameValuesDoesNotRelink()
        {
            using (TestHost host = new TestHost().Start())
            {
                // a save returns once the link it started has run
                host.Save("2:_cloud");
                host.Save("2:_cloud");
                // Saving the same values again starts no new link pass; changing polling to 120
                // starts one.
                Assert.Equal(1, host.Passes);
                host.Set(cPolling, 120L).Save("2:_cloud");
                Assert.Equal(2, host.Passes);
            }
        }

        [Fact]
        public void DebugFlagFileTurnsTheDriversConsoleOutputOnAndOff()
        {
            // The flag file sits in cFFlagRoot and is named after the driver assembly.
            string flag = Path.Combine(SOLNOTECLicensePaths.cFFlagRoot, typeof(Platform).Assembly.GetName().Name);
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // The console is redirected to a synchronized writer so the driver's output can be
            // captured; the original writer is put back in finally.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                using (TestHost host = new TestHost().Start())
                {
                    // a step-1 save traces one line while debug output is on
                    Func<bool> traced = () =>
                    {
                        // The buffer is cleared on each call, so only this one save's output is
                        // checked.
                        output.GetStringBuilder().Clear();
                        host.Save("1:_main");
                        return output.ToString().Contains("Daikin Platform: SOLNOTEC.SDK.Daikin.Platform.Platform.ApplyConfigurationItems Save 1:_main");
                    };
                    Assert.False(traced());
                    Directory.CreateDirectory(SOLNOTECLicensePaths.cFFlagRoot);
                    File.WriteAllText(flag, string.Empty);
                    // The driver notices the flag file after a delay, so the trace is retried
                    // until it shows.
                    Assert.True(until(traced));
                    File.Delete(flag);
                    Assert.True(until(() => !traced()));
                }
            }
            finally
            {
                Console.SetOut(console);
                // Deleting the flag in finally means a failed assertion does not leave debug
                // output on for later tests.
                File.Delete(flag);
            }
        }

        [Fact]
        public void AfterDisposeNoWriteReachesAUnit()
        {
            int port = UnitsStandIn.FreePort();
            using (UnitsStandIn units = UnitsStandIn.Start("--classic", port.ToString()))
            {
                // Not in a using block, because Dispose is called partway through so that writes
                // made afterward can be checked.
                TestHost host = new TestHost().Start();
                host.Set(cServer, "127.0.0.1:" + port).Save("2:_cloud");
                CPLLCSDKPairedHVAC hvac = host.Paired.Single();
                hvac.SetMode("Heat");
                // Waits until both the unit reports power on and the host shows Heat, so the setup
                // write has fully landed before Dispose.
                Assert.True(until(() => units.Classic(port)["pow"] == "1" && hvac.Mode == "Heat"));
                host.Dispose();
                // A copy of the unit's fields, compared after the writes that follow Dispose.
                var before = units.Classic(port);
                hvac.SetMode("Off");
                hvac.SetSetpoint(hvac.Setpoint + 1);
                // a write before Dispose reaches the unit in well under this
                Thread.Sleep(1000);
                Assert.Equal(before, units.Classic(port));
            }
        }

        [Fact]
        public void ACloudUnitWithTheMacOfALocalUnitIsNotPaired()
        {
            int port = UnitsStandIn.FreePort(), cloud = UnitsStandIn.FreePort();
            string api = "http://127.0.0.1:" + cloud + "/v1/";
            using (marker())
            using (UnitsStandIn units = UnitsStandIn.Start("--classic", port.ToString(), "--cloud", cloud.ToString(), "--client", "id:secret", "--cloud-unit", "Same", "--cloud-unit", "Other"))
            using (HttpClient http = new HttpClient())
            {
                Func<string> code = () => TestHost.codeAt(api + "authorize?response_type=code&client_id=id");
                var grant = new Dictionary<string, string> { ["grant_type"] = "authorization_code", ["code"] = code(), ["client_id"] = "id", ["client_secret"] = "secret" };
                string access = (string)JObject.Parse(http.PostAsync(api + "token", new FormUrlEncodedContent(grant)).Result.Content.ReadAsStringAsync().Result)["access_token"];
                // the cloud's first unit takes the local unit's MAC
                HttpRequestMessage patch = new HttpRequestMessage(HttpMethod.Patch, api + "gateway-devices/" + units.CloudDevices()[0]["id"] + "/management-points/gateway/characteristics/macAddress");
                patch.Headers.Add("Authorization", "Bearer " + access);
                // The MAC comes from the port number: for port 50001 (0xC351) it is
                // "02:00:00:01:C3:51", which must match the local classic unit's MAC for "Same" to
                // be dropped.
                patch.Content = new StringContent(new JObject { ["value"] = string.Format("02:00:00:01:{0:X2}:{1:X2}", port >> 8, port & 0xFF) }.ToString());
                Assert.True(http.SendAsync(patch).Result.IsSuccessStatusCode);

                using (TestHost host = new TestHost().Start())
                {
                    host.Set(cServer, "127.0.0.1:" + port).Set("2/Daikin/C1C_ServerIdpUrl", "http://127.0.0.1:" + cloud).Set("2/Daikin/C1C_ClientID", "id").Set("2/Daikin/C1C_ClientSecret", "secret");
                    Assert.Null(host.Set("2/Daikin/C1C_Token", code()).Set("2/Daikin/C1C_Cloud", true).Save("2:_cloud"));
                    // The local classic unit and "Other" are paired; the cloud unit "Same", whose
                    // MAC matches the local unit's, is not.
                    Assert.Equal(new[] { "Classic " + port, "Other" }, host.Paired.Select(d => d.Name));
                }
            }
        }

        [Theory]
        [InlineData("0", true)]
        [InlineData("1", false)]
        public void TurningTheCloudOnAfterItWasOffResetsTheRefreshToken(string cloudBefore, bool reset)
        {
            // the server field points at a port nothing answers on
            using (marker())
            {
                // The host is built without Start so its stored values can be seeded first.
                TestHost host = new TestHost();
                host.Args.Stored["SAVE_1C1C_RefreshToken"] = new DriverEntityValue("old");
                host.Args.Stored["SAVE_1C1C_ClientID"] = new DriverEntityValue("id");
                host.Args.Stored["SAVE_1C1C_Cloud"] = new DriverEntityValue(cloudBefore);
                using (host.Start())
                {
                    // Turns the cloud on with the same client ID that is already stored.
                    host.Set("2/Daikin/C1C_ServerIdpUrl", "http://127.0.0.1:" + UnitsStandIn.FreePort()).Set("2/Daikin/C1C_ClientID", "id").Set("2/Daikin/C1C_ClientSecret", "secret").Set("2/Daikin/C1C_Cloud", true);
                    host.Save("2:_cloud");
                }
                // Dispose wrote what was queued
                Assert.Equal(reset, host.Stored("SAVE_1C1C_RefreshToken") == string.Empty);
            }
        }
    }
}
