/*
 * Does the host's part for the Daikin driver and no more: builds the host objects (from the
 * stand-in SDK), constructs the driver, then takes commands from standard input, one a line:
 *   form | set KEY VALUE | save STEP | remove | devices | mode|setpoint|fan|swing|smart DEVICE VALUE
 *   | wait SECONDS | quit
 * The developer-only cloud server field shows when the file debug/debug exists in the working folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Configuration;
using SOLNOTEC.SDK.Platform;

class Program
{
    /// <summary>
    /// Reads one command per line until "quit" or the end of standard input, and then disposes the
    /// driver either way.
    /// </summary>
    static void Main(string[] args)
    {
        var resources = new DriverImplementationResources();
        // Runs each time the driver finishes a discovery pass, and reports how many devices the
        // host has paired so far.
        resources.DiscoveryEnded = () => Console.WriteLine("(discovery pass ended, " + resources.PairedDevices.Count + " paired)");
        var driver = new SOLNOTEC.SDK.Daikin.Platform.Platform(new DriverControllerCreationArgs(), resources);
        DataDrivenConfigurationController controller = driver.ConfigurationController;
        // The definition's own list of fields, not a copy, so a "set" changes the form that "form"
        // prints and that "save" sends.
        List<ConfigurationItem> fields = controller.Args.Definition.Items;
        // Holds the outcome of the last save or remove, so "form" can show it again; null means
        // none.
        ConfigurationItemErrors errors = null;

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Splits at the first space only, so the rest keeps its inner spaces: "set 1/Name
            // Living room" gives "set" and "1/Name Living room".
            string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) { continue; }
            string rest = words.Length > 1 ? words[1].Trim() : string.Empty;
            string command = words[0].ToLowerInvariant();
            if (command == "quit") { break; }
            try
            {
                switch (command)
                {
                    case "form":
                        foreach (string step in controller.Args.Definition.Steps)
                        {
                            Console.WriteLine("step " + step);
                            foreach (ConfigurationItem field in fields.Where(f => f.StepId == step && f.Visible))
                            {
                                // A secret field with a non-empty string value prints as "****";
                                // an empty one prints as it is.
                                string shown = field.Secret && !string.IsNullOrEmpty(field.Value as string) ? "****" : Convert.ToString(field.Value, CultureInfo.InvariantCulture);
                                Console.WriteLine($"  {field.Key} ({field.Kind}) {field.Label} [{field.Hint}] = {shown}");
                            }
                        }
                        Console.WriteLine("errors: " + (errors == null ? "none" : string.Join("; ", errors.Select(e => e.Key + ": " + e.Value))));
                        break;
                    case "set":
                        // Splits the key from the value at the first space, so a value may hold
                        // spaces. An empty rest gives an empty key, which matches no field.
                        string[] pair = rest.Split(' ', 2);
                        ConfigurationItem item = fields.FirstOrDefault(f => f.Key == pair[0]);
                        if (item == null) { Console.WriteLine("no field " + pair[0]); break; }
                        string text = pair.Length > 1 ? pair[1] : string.Empty;
                        // The field's Kind picks the parse. Bad boolean or number text throws a
                        // FormatException, which the catch below prints.
                        item.Value = item.Kind == "Boolean" ? bool.Parse(text) : item.Kind == "Number" ? long.Parse(text, CultureInfo.InvariantCulture) : (object)text;
                        break;
                    case "save":
                    case "remove":
                        // the host applies a step with every value the form holds
                        var values = fields.ToDictionary(f => f.Key, f => (DriverEntityValue?)new DriverEntityValue(f.Value));
                        // A step matches by its full id or by the part before its colon, so "save
                        // 1" picks "1:_main". For remove, and for a step that matches nothing,
                        // stepId is null.
                        string stepId = command == "remove" ? null : controller.Args.Definition.Steps.FirstOrDefault(s => s == rest || s.Split(':')[0] == rest);
                        errors = controller.ApplyConfigurationItems(command == "remove" ? DataDrivenConfigurationController.ApplyConfigurationAction.Remove : DataDrivenConfigurationController.ApplyConfigurationAction.Save, stepId, values);
                        Console.WriteLine(errors == null ? "ok" : "errors: " + string.Join("; ", errors.Select(e => e.Key + ": " + e.Value)));
                        break;
                    case "devices":
                        foreach (var paired in resources.PairedDevices)
                        {
                            Console.WriteLine(resources.Categories[paired.Key] + " " + paired.Value);
                        }
                        break;
                    case "mode":
                    case "setpoint":
                    case "fan":
                    case "swing":
                    case "smart":
                        // DEVICE is an id or a name, which may hold spaces; VALUE is what follows it
                        CPLLCSDKPairedHVAC hvac = resources.PairedDevices.Values.OfType<CPLLCSDKPairedHVAC>().FirstOrDefault(d => rest.StartsWith(d.Id + " ") || rest.StartsWith(d.Name + " "));
                        if (hvac == null) { Console.WriteLine("no such device"); break; }
                        // Strips the id when the rest starts with it, and the name otherwise,
                        // leaving the value, which here is "Cool".
                        string value = rest.Substring((rest.StartsWith(hvac.Id + " ") ? hvac.Id : hvac.Name).Length).Trim();
                        if (command == "mode") { hvac.SetMode(value); }
                        if (command == "setpoint") { hvac.SetSetpoint(double.Parse(value, CultureInfo.InvariantCulture)); }
                        if (command == "fan") { hvac.SetFan(value); }
                        if (command == "swing") { hvac.SetSwing(value); }
                        if (command == "smart") { hvac.SetSmart(value); }
                        break;
                    case "wait":
                        // Pauses input only, so the driver's own threads go on polling and
                        // reporting meanwhile. "wait 2.5" sleeps 2.5 seconds.
                        Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest, CultureInfo.InvariantCulture)));
                        break;
                    default:
                        Console.WriteLine("commands: form, set KEY VALUE, save STEP, remove, devices, mode|setpoint|fan|swing|smart DEVICE VALUE, wait SECONDS, quit");
                        break;
                }
            }
            catch (FormatException exception)
            {
                // A bad boolean, number, setpoint or wait value lands here; the message prints and
                // the loop reads the next line.
                Console.WriteLine(exception.Message);
            }
        }
        driver.Dispose();
    }
}
