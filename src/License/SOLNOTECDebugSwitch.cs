/*
 * Decides whether a driver's debug output is on and starts its logger when it turns on. The answer
 * is the OR of four sources: the constructor's start flag, a flag file named after the driver
 * assembly, a shared debug flag file, and an optional alsoOn callback that a timer polls. Callers
 * set the callbacks, including alsoOn, before Start(), which builds the watches. Every change
 * funnels into onChange(), which reports to onChanged only when the result flips. Dispose() stops
 * the watches and the logger and blocks any later report.
 */
using System;
using System.Reflection;
using Crestron.SimplSharp;

using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    public class SOLNOTECDebugSwitch : IDisposable
    {
        public Action<bool> onChanged;
        public Action<string, Exception> onException;
        // messages about what the switch itself is doing
        public Action<string> onConsole;

        // an extra source that can turn the switch on, polled while it is set
        public Func<bool> alsoOn;

        private SOLNOTECLogger myLogger = new SOLNOTECLogger();
        private bool isOnStatus;

        private Assembly driverAssembly;
        private string moduleTag;
        /// <summary>
        /// Shown in console lines until Start() reads the real version.
        /// </summary>
        private string driverReleaseVersion = "????";

        private bool startedSwitch;

        private SOLNOTECFileFlag localFFlag;
        private SOLNOTECFileFlag sharedFFlag;
        private SOLNOTECPolling retryPolling;

        private bool lastAlsoOn;
        private bool disposed;
        private readonly object checkLock = new object();

        // start the switch, the tag is used in what the user sees when the switch is toggled so do use a name that makes sense
        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
        {
            driverAssembly = assembly;
            moduleTag = module;
            // A switch started on stays on: onChange() ORs this flag in, so no flag-file change
            // can turn it off.
            startedSwitch = atStart;
            isOn = atStart;

            // if the switch is already activated, the information should be going to the console, so start the logger
            if (isOn) { startLogger(); }
        }

        public SOLNOTECLogger Logger
        {
            get { return myLogger; }
            private set { myLogger = value; }
        }

        public bool isOn
        {
            get { return isOnStatus; }
            private set { isOnStatus = value; }
        }

        public string driverVersion
        {
            get { return driverReleaseVersion; }
            private set { driverReleaseVersion = value; }
        }

        // nothing is left running or looking at us once this is reached
        public void Dispose()
        {
            if (onConsole != null) { onConsole("SOLNOTEC_DevSw:Dispose()"); }
            // Set under checkLock before the parts are disposed, so a poll or flag event already
            // under way returns early in recheck() or onChange(), and an evaluation in progress
            // ends before the logger is stopped.
            lock (checkLock) { disposed = true; }

            if (retryPolling != null) { retryPolling.Dispose(); }
            if (localFFlag != null) { localFFlag.Dispose(); }
            if (sharedFFlag != null) { sharedFFlag.Dispose(); }
            // The logger is stopped only here; turning the switch off leaves it running.
            if (Logger != null) { Logger.Stop(); }
        }

        // watches the driver's own flag and the shared debug flag, and polls alsoOn when it is set
        public void Start()
        {
            string driverOwner = driverAssembly.GetName().Name;
            driverVersion = SOLNOTECLicenseFiles.driverVersion(driverAssembly);
            // Keeps "????" when the manifest has no build tag.
            if (driverVersion == string.Empty) { driverVersion = "????"; }

            if (onConsole != null) { onConsole("SOLNOTEC_DevSw:Start() driver[" + driverOwner); }

            if (startedSwitch) { CrestronConsole.PrintLine(moduleTag + ":" + driverVersion + " is in DEBUG mode"); }

            // The local flag is named after the assembly so each driver can be switched on its
            // own, while the shared flag switches every driver that watches it.
            localFFlag = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cFFlagRoot, driverOwner);
            sharedFFlag = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cFFlagRoot, SOLNOTECLicensePaths.cDebugFolder);

            foreach (SOLNOTECFileFlag fileFlag in new SOLNOTECFileFlag[] { localFFlag, sharedFFlag })
            {
                fileFlag.onException = OnFlagException;
                fileFlag.onChanged = OnChange;
                fileFlag.Start();
            }

            // No timer is made without alsoOn, so alsoOn must be set before Start() to be polled
            // at all.
            if (alsoOn == null) { return; }
            retryPolling = new SOLNOTECPolling();
            retryPolling.lowPriority = false;
            retryPolling.onException = OnPollingException;
            retryPolling.onTimedout = recheck;
            retryPolling.Start(30);
            // Checked once straight away rather than waiting for the first poll.
            recheck();
        }

        private void recheck()
        {
            if (disposed) { return; }
            bool alsoOnNow = false;
            // A throwing alsoOn counts as off for this round.
            try { alsoOnNow = alsoOn != null && alsoOn(); } catch (Exception e) { if (onException != null) { onException("SOLNOTEC_DevSw:recheck", e); } }
            // Only a change in alsoOn's result goes on to onChange(); a steady result ends here.
            if (alsoOnNow == lastAlsoOn) { return; }
            lastAlsoOn = alsoOnNow;
            onChange();
        }

        // writes to the logger
        public void Log(string message)
        {
            Logger.Log(message);
        }

        // one evaluation at a time even when two of the watches tripped together, and nothing goes out once Dispose() has been reached
        private void onChange()
        {
            if (onConsole != null) { onConsole("SOLNOTEC_DevSw:" + "onChange()"); }
            if (disposed) { return; }

            bool evaluation;
            lock (checkLock)
            {
                // Reading lastAlsoOn and both flags under the lock gives one consistent answer when
                // two watches fire together.
                evaluation = startedSwitch || lastAlsoOn || (localFFlag != null && localFFlag.isSet) || (sharedFFlag != null && sharedFFlag.isSet);
                if (disposed || evaluation == isOn) { return; }

                CrestronConsole.PrintLine(moduleTag + ":" + driverVersion + " DEBUG:" + (evaluation ? " on" : " off"));
                isOn = evaluation;
                if (evaluation) { startLogger(); }
            }

            // Raised outside the lock, so a handler that calls back into the switch cannot
            // deadlock on checkLock.
            Action<bool> changed = onChanged;
            if (changed != null) { changed(evaluation); }
        }

        // starts the logger and sends its output to the console if nothing else takes it
        private void startLogger()
        {
            Logger.Start();
            // A display handler the caller already set is kept; printing to the console is only
            // the default.
            if (Logger.displayMessage == null) { Logger.displayMessage = OnConsole; }
        }

        // forwarders for the file flags and the polling

        private void OnFlagException(string context, Exception e)
        {
            if (onException != null) { onException(context, e); }
        }

        private void OnChange(bool isUp)
        {
            onChange();
        }

        private void OnPollingException(string context, Exception e)
        {
            if (onException != null) { onException(context, e); }
        }

        private void OnConsole(string message)
        {
            CrestronConsole.PrintLine(moduleTag + ":" + message);
        }
    }
}
