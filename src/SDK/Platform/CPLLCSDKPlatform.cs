/*
 * The driver base the host constructs: it keeps the form (CPLLCIO) and its values, collects the
 * errors an apply raises, runs links on worker threads, hands paired devices to the host and
 * refreshes them, and prints through the host's console. A debug switch named after the driver's
 * assembly turns the driver's console output on and off while it runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Configuration;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using static SOLNOTEC.SDK.Platform.CPLLCSDK;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPlatform : IDisposable
    {
        // null while the driver's debug output is off
        public Action<string> onConsole;

        // how long Dispose waits for a link that is still running
        private const int cLinkWaitMilliseconds = 30000;

        private readonly DriverImplementationResources resources;
        private readonly string name;
        private readonly IDictionary<string, DriverEntityValue?> items;
        private readonly IDictionary<string, DriverEntityValue?> restore;
        private readonly SOLNOTECDebugSwitch debugSwitch;
        private CPLLCIO io;

        // guards errors, links and threads
        private readonly object stateLock = new object();
        private ConfigurationItemErrors errors;
        private readonly List<string> links = new List<string>();
        private readonly List<Thread> threads = new List<Thread>();
        private bool disposed;

        public CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice platform, string typeName, string name)
        {
            this.resources = resources;
            this.name = name;
            items = new ConcurrentDictionary<string, DriverEntityValue?>(args.Values);
            restore = args.Stored;
            // the driver's assembly, which this base is built into, names the flag file
            debugSwitch = new SOLNOTECDebugSwitch(typeof(CPLLCSDKPlatform).Assembly, name, false);
            debugSwitch.onException = (message, exception) => onException(message, exception);
            debugSwitch.onChanged = (on) => handleDebug();
            debugSwitch.Start();
            handleDebug();
            onConsole?.Invoke($"CPLLCSDKPlatform {typeName} {platform.Name}");
        }

        public DataDrivenConfigurationController ConfigurationController { get; protected set; }

        // the key of the last link that ran
        protected string linkedKey { get; private set; }

        protected internal void toConsole(string message)
        {
            CrestronConsole.PrintLine(name + ": " + message);
        }

        protected void onException(string message, Exception exception)
        {
            CrestronConsole.PrintLine(name + ": EXCEPTION " + message + ": " + exception.GetType().Name + ": " + exception.Message);
        }

        // a message for the user, printed whether debug output is on or not
        protected void onError(string message)
        {
            CrestronConsole.PrintLine(name + ": ERROR " + message);
        }

        // a discovery pass ended
        protected void onEnd()
        {
            onConsole?.Invoke("CPLLCSDKPlatform.onEnd");
            resources.DiscoveryEnded?.Invoke();
        }

        protected void onUpdate(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("CPLLCSDKPlatform.onUpdate " + device.ID);
            if (resources.PairedDevices.TryGetValue(device.ID, out object paired) && paired is CPLLCSDKPairedHVAC hvac)
            {
                hvac.refresh();
            }
        }

        protected void setIO(CPLLCIO io)
        {
            this.io = io;
        }

        protected CPLLCIO cachedIO()
        {
            return io;
        }

        protected IDictionary<string, DriverEntityValue?> cachedItems()
        {
            return items;
        }

        protected IDictionary<string, DriverEntityValue?> cacheRestore()
        {
            return restore;
        }

        // whether the driver's debug output is on
        protected bool debugDisableIO()
        {
            return debugSwitch.isOn;
        }

        protected void invalidIPAddress()
        {
            invalidOption(io.errorItem(nameof(invalidIPAddress)), "Invalid IP address");
        }

        protected void invalidOption(string key, string message)
        {
            onConsole?.Invoke($"CPLLCSDKPlatform.invalidOption {key} {message}");
            lock (stateLock)
            {
                if (errors == null) { errors = new ConfigurationItemErrors(); }
                errors[key] = message;
            }
        }

        // the errors raised since the apply began, null when there are none
        protected ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            lock (stateLock)
            {
                if (errors == null || errors.Count == 0) { return null; }
                ConfigurationItemErrors copy = new ConfigurationItemErrors();
                foreach (var error in errors) { copy[error.Key] = error.Value; }
                return copy;
            }
        }

        // runs the action on a worker thread; key is in cachedLinks() while it runs, then in linkedKey
        protected void linkInBackground(string key, Action action)
        {
            onConsole?.Invoke("CPLLCSDKPlatform.linkInBackground " + key);
            Thread thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception exception)
                {
                    onException("CPLLCSDKPlatform.linkInBackground", exception);
                }
                lock (stateLock)
                {
                    links.Remove(key);
                    linkedKey = key;
                }
            });
            thread.IsBackground = true;
            thread.Name = name + " link";
            lock (stateLock)
            {
                if (disposed) { return; }
                links.Add(key);
                threads.RemoveAll(t => !t.IsAlive);
                threads.Add(thread);
                thread.Start();
            }
        }

        // the keys of the links running now
        protected ICollection<string> cachedLinks()
        {
            lock (stateLock)
            {
                return links.ToList();
            }
        }

        // true when a device with the same ID is already paired
        protected bool filterPairedDevice(SOLNOTECBaseDevice device)
        {
            return resources.PairedDevices.ContainsKey(device.ID);
        }

        protected void establishPairedDevice(CPLLCSDKPairedHVAC paired, SOLNOTECBaseDevice device, string category)
        {
            onConsole?.Invoke($"CPLLCSDKPlatform.establishPairedDevice {device.ID} {device.Name} {category}");
            resources.Categories[device.ID] = category;
            resources.PairedDevices[device.ID] = paired;
        }

        // starts a new set of errors; Save takes the values, Remove puts the fields back to their defaults
        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"CPLLCSDKPlatform.ApplyConfigurationItems {action} {stepId}");
            lock (stateLock)
            {
                errors = null;
            }
            List<ConfigurationItem> fields = io.Args.Definition.Items;
            if (action == DataDrivenConfigurationController.ApplyConfigurationAction.Remove)
            {
                items.Clear();
                foreach (ConfigurationItem field in fields) { field.Value = field.Default; }
            }
            else
            {
                foreach (var value in values ?? new Dictionary<string, DriverEntityValue?>())
                {
                    items[value.Key] = value.Value;
                    ConfigurationItem field = fields.FirstOrDefault(f => f.Key == value.Key);
                    if (field != null) { field.Value = value.Value?.Value; }
                }
            }
            return handleApplyConfigurationItemsReturn();
        }

        // the driver's console output follows the debug switch
        protected virtual void handleDebug()
        {
            onConsole = debugSwitch.isOn ? toConsole : null;
            if (io != null) { io.onConsole = onConsole; }
            onConsole?.Invoke("CPLLCSDKPlatform.handleDebug on");
        }

        // stops the debug switch and waits for the links still running
        public virtual void Dispose()
        {
            onConsole?.Invoke("CPLLCSDKPlatform.Dispose");
            List<Thread> running;
            lock (stateLock)
            {
                disposed = true;
                running = threads.ToList();
                threads.Clear();
            }
            debugSwitch.Dispose();
            foreach (Thread thread in running.Where(t => t != Thread.CurrentThread))
            {
                if (!thread.Join(cLinkWaitMilliseconds))
                {
                    onError("a link did not end within " + (cLinkWaitMilliseconds / 1000) + " seconds");
                }
            }
        }
    }
}
