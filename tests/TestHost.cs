/*
 * The host's side in tests: what it hands the driver, the form it shows and applies, the passes
 * it is told of; and the development marker. Tests that use the working folder's files run alone
 * in the "files" collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Configuration;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Daikin.Platform;
using SOLNOTEC.SDK.Platform;
using Xunit;

namespace SOLNOTEC.Tests
{
    internal class TestHost : IDisposable
    {
        public const string cServer = "1/Daikin/C1C_Server";
        public readonly DriverControllerCreationArgs Args = new DriverControllerCreationArgs();
        public readonly DriverImplementationResources Resources = new DriverImplementationResources();
        public Platform Driver;
        private Observed observed;
        public int Passes;

        public TestHost Start()
        {
            Resources.DiscoveryEnded = () => Interlocked.Increment(ref Passes);
            Driver = observed = new Observed(Args, Resources);
            return this;
        }

        // Platform, as the host sees it, and whether a link it started still runs
        private class Observed : Platform
        {
            public Observed(DriverControllerCreationArgs args, DriverImplementationResources resources) : base(args, resources) { }
            public bool linking { get { return cachedLinks().Count > 0; } }
        }

        public DataDrivenConfigurationController Form { get { return Driver.ConfigurationController; } }
        public List<ConfigurationItem> Items { get { return Form.Args.Definition.Items; } }
        public List<CPLLCSDKPairedHVAC> Paired { get { return Resources.PairedDevices.Values.Cast<CPLLCSDKPairedHVAC>().OrderBy(d => d.Name).ToList(); } }

        public TestHost Set(string key, object value)
        {
            Items.Single(i => i.Key == key).Value = value;
            return this;
        }

        // the host applies a step with every value the form holds; a user saves again only after
        // the link that the save started has run
        public ConfigurationItemErrors Save(string step)
        {
            ConfigurationItemErrors errors = Form.ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction.Save, step,
                Items.ToDictionary(i => i.Key, i => (DriverEntityValue?)new DriverEntityValue(i.Value)));
            until(() => !observed.linking);
            return errors;
        }

        public string Stored(string name)
        {
            return Form.Stored.TryGetValue(name, out DriverEntityValue? value) ? value?.ToString() : null;
        }

        public void Dispose()
        {
            Driver.Dispose();
        }

        public static bool until(Func<bool> condition, int seconds = 10)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) { return false; }
                Thread.Sleep(50);
            }
            return true;
        }

        // the one-time code the cloud stand-in's sign-in page at the link shows
        public static string codeAt(string link)
        {
            using (var http = new System.Net.Http.HttpClient())
            {
                return System.Text.RegularExpressions.Regex.Match(http.GetStringAsync(link).Result, "<code id=\"code\">(.*?)</code>").Groups[1].Value;
            }
        }

        // the development marker, which shows the cloud server field; dispose removes it
        public static IDisposable marker()
        {
            Directory.CreateDirectory(SOLNOTECLicensePaths.cDebugFolder);
            string marker = Path.Combine(SOLNOTECLicensePaths.cDebugFolder, SOLNOTECLicensePaths.cDebugFolder);
            File.WriteAllText(marker, string.Empty);
            return new Removal(marker);
        }

        private class Removal : IDisposable
        {
            private readonly string path;
            public Removal(string path) { this.path = path; }
            public void Dispose() { File.Delete(path); }
        }
    }
}
