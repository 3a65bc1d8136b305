/*
 * The rules cloud units rest on, through SOLNOTECOnecta against the cloud's stand-in: token
 * lifetime and rotation, the climate-control decode, the rate-limit reading, and units missing
 * from a poll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.Devices;
using Xunit;
using UnitsStandIn = Daikin.StandIn.StandIn;

namespace SOLNOTEC.Tests
{
    public class CloudRuleTests
    {
        private static string signInCode(string url, string client)
        {
            return TestHost.codeAt(url + "/v1/authorize?response_type=code&client_id=" + client);
        }

        private static SOLNOTECOnecta client(string url, string refreshToken, List<string> said)
        {
            return new SOLNOTECOnecta
            {
                idpUrl = url + "/v1", apiUrl = url + "/v1", clientId = "id", clientSecret = "secret", redirectUri = "r",
                refreshToken = refreshToken, onError = said.Add, onConsole = line => { lock (said) { said.Add(line); } },
            };
        }

        [Fact]
        public void TokensLiveTheirTimeRotateAndDecodeTheUnits()
        {
            int port = UnitsStandIn.FreePort();
            string url = "http://127.0.0.1:" + port;
            using (UnitsStandIn cloud = UnitsStandIn.Start("--cloud", port.ToString(), "--client", "id:secret", "--cloud-unit", "Hall"))
            {
                var said = new List<string>();
                var rotated = new List<string>();
                SOLNOTECOnecta first = client(url, string.Empty, said);
                first.onRefreshToken = rotated.Add;
                // Exchanging a valid code makes signIn return true.
                Assert.True(first.signIn(signInCode(url, "id")));
                first.Link();
                first.Link();
                // Two Link calls in a row hand on exactly one refresh token, so the second call
                // reuses the first token rather than renewing it again.
                Assert.Single(rotated);

                // a client that has only the refresh token renews it, and the service rotates it
                SOLNOTECOnecta second = client(url, rotated[0], said);
                second.onRefreshToken = rotated.Add;
                // Starting from the refresh token alone, Link renews it, and the rotated token
                // arrives as a second, different entry.
                second.Link();
                Assert.Equal(2, rotated.Count);
                Assert.NotEqual(rotated[0], rotated[1]);
                DaikinOnectaUnit unit = second.units.Single();
                Assert.Equal(new[] { "Off", "Auto", "Cool", "Heat", "Fan", "Dry" }, unit.modes.Keys);
                Assert.Equal((18.0, 30.0, 0.5, 25.0), (unit.auto.min, unit.auto.max, unit.auto.step, unit.auto.value));
                Assert.Equal(new[] { "Auto", "Quiet", "Level 1", "Level 2", "Level 3", "Level 4", "Level 5" }, unit.fanModes.Keys);
                Assert.Equal(new[] { "Off", "Vertical", "Horizontal", "Both" }, unit.swingModes.Keys);
                Assert.Equal(new[] { "Normal", "Powerful", "Econo" }, unit.smartModes.Keys);
                // The current state reads as Hall, off, AC mode Cool, fan Auto, swing off, 23.5
                // indoors and 11 outdoors.
                Assert.Equal(("Hall", "Off", "Cool", "Auto", "Off", 23.5, 11.0), (unit.Name, unit.currentMode, unit.acMode, unit.currentFanMode, unit.currentSwing, unit.currentTemp, unit.outdoorTemp));

                // the first refresh token died with the rotation
                bool invalid = false;
                SOLNOTECOnecta third = client(url, rotated[0], said);
                // The callback records the refusal instead of a sign-in being asked for.
                third.onInvalidToken = () => invalid = true;
                third.Link();
                Assert.True(invalid);
                // A client whose token was refused ends Link with no units.
                Assert.Empty(third.units);
                foreach (SOLNOTECOnecta one in new[] { first, second, third }) { one.Dispose(); }
            }
        }

        [Fact]
        public void RateLimitIsReadAndHolds()
        {
            int port = UnitsStandIn.FreePort();
            string url = "http://127.0.0.1:" + port;
            using (UnitsStandIn cloud = UnitsStandIn.Start("--cloud", port.ToString(), "--client", "id:secret", "--cloud-unit", "Hall", "--budget", "2"))
            {
                var said = new List<string>();
                SOLNOTECOnecta onecta = client(url, string.Empty, said);
                Assert.True(onecta.signIn(signInCode(url, "id")));
                onecta.Link();
                // After sign-in and Link, the remaining count read from the budget of 2 is 1.
                Assert.Equal(1, onecta.remainingToday);
                string id = onecta.units.Single().deviceId;
                // A patch while calls remain succeeds and uses the last call of the day.
                Assert.True(onecta.patch(id, "climateControl", "operationMode", "heat", null));
                Assert.Equal(0, onecta.remainingToday);
                // Past the budget the patch fails and the client reports the exceeded wait.
                Assert.False(onecta.patch(id, "climateControl", "operationMode", "cool", null));
                Assert.Contains(said, line => line.StartsWith("Daikin One calls exceeded; waiting"));
                // Another patch while the limit holds also fails, with a separate "holding"
                // message.
                Assert.False(onecta.patch(id, "climateControl", "operationMode", "cool", null));
                Assert.Contains(said, line => line.StartsWith("Onecta rate limit holding"));
                // The cloud still shows heat, so neither of the refused cool patches was applied.
                Assert.Equal("heat", (string)cloud.CloudDevices()[0]["adapters"][0]["operationMode"]["value"]);
                onecta.Dispose();
            }
        }

        [Fact]
        public void UnitsMissingFromAPollAreUnavailable()
        {
            int port = UnitsStandIn.FreePort();
            string url = "http://127.0.0.1:" + port;
            var said = new List<string>();
            SOLNOTECOnecta onecta = client(url, string.Empty, said);
            using (UnitsStandIn cloud = UnitsStandIn.Start("--cloud", port.ToString(), "--client", "id:secret", "--cloud-unit", "Hall", "--cloud-unit", "Den"))
            {
                Assert.True(onecta.signIn(signInCode(url, "id")));
                onecta.Link();
                Assert.Equal(2, onecta.units.Count);
            }
            // the account now has one unit
            using (UnitsStandIn cloud = UnitsStandIn.Start("--cloud", port.ToString(), "--client", "id:secret", "--cloud-unit", "Hall"))
            {
                Assert.True(onecta.signIn(signInCode(url, "id")));
                onecta.Link();
                // Den stays in the list in its old place and is marked unavailable rather than
                // dropped.
                Assert.Equal(new[] { true, false }, onecta.units.Select(u => u.isAvailable));
            }
            onecta.Dispose();
        }
    }
}
