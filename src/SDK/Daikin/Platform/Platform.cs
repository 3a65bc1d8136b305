/*
 * Connects locally addressed air conditioning units and an optional cloud client (SOLNOTECOnecta)
 * to the driver framework, and turns each unit they report into a paired HVAC device. The
 * constructor builds the two-step configuration form, wires the local client's callbacks, then
 * starts a queue that persists refresh tokens off the calling thread. Saving the form runs
 * ApplyConfigurationItems, which checks addresses and creates or reuses the cloud client in
 * createOnecta. It relinks in the background only when the combined key of addresses, polling and
 * cloud login changes. lockObject guards the shared cloud client, the stopping flag and the begin
 * and cloudLogins counters, and Dispose sets stopping before teardown so later calls stop early.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.DeviceDrivers.SDK.EntityModel.Configuration;
using SOLNOTEC.Devices;
using SOLNOTEC.Support;
using static SOLNOTEC.SDK.Platform.CPLLCSDK;
using SOLNOTEC.License;
using static SOLNOTEC.Devices.DaikinError;

namespace SOLNOTEC.SDK.Daikin.Platform
{
    public class Platform : SOLNOTEC.SDK.Platform.CPLLCSDKPlatform
    {
        /// <summary>
        /// Redirect URI handed to the cloud client; the link button also uses it when no client ID
        /// is entered.
        /// </summary>
        public const string cRedirect = "https://solnotec.net/daikin/";
        /// <summary>
        /// Static descriptor passed to the base constructor; its URL is also added to the form in
        /// configurationController.
        /// </summary>
        private static SOLNOTEC.BaseClass.SOLNOTECBaseDevice platform = new SOLNOTEC.BaseClass.SOLNOTECBaseDevice() { Name = "Daikin Platform", URL = "https://www.daikinonecloud.com/" };
        private readonly SOLNOTEC.Devices.SOLNOTECDaikin daikin = new SOLNOTEC.Devices.SOLNOTECDaikin();
        /// <summary>
        /// Guards onecta, stopping, begin and cloudLogins; resetOnecta and newOnecta expect their
        /// callers to already hold it.
        /// </summary>
        private readonly object lockObject = new object();
        /// <summary>
        /// Current cloud client, or null when the cloud settings are incomplete, rejected or
        /// disposed; it is replaced under lockObject.
        /// </summary>
        private SOLNOTEC.Devices.SOLNOTECOnecta onecta;
        private SOLNOTEC.Support.PCQueue<string> saveQ;
        /// <summary>
        /// Latest refresh token held in memory; null until saveCloudToken first runs, after which
        /// loadSavedTokenCloud returns it ahead of the persisted copy, so a write still waiting in
        /// saveQ is already visible.
        /// </summary>
        private volatile string latestRefreshToken;
        private volatile bool stopping;
        /// <summary>
        /// Number of discovery passes under way, raised by onBegin and lowered by onEnd of either
        /// client.
        /// </summary>
        private int begin;
        /// <summary>
        /// Grows with each new cloud client and each successful sign-in; it ends the key that
        /// createOnecta returns, so any change forces a relink.
        /// </summary>
        private int cloudLogins;

        public Platform(Crestron.DeviceDrivers.EntityModel.DriverControllerCreationArgs args, Crestron.DeviceDrivers.SDK.DriverImplementationResources resources)
            : base(args, resources, platform, typeof(SOLNOTEC.SDK.Daikin.Platform.Platform).FullName, "Daikin Platform")
        {
            try
            {
                // The form must exist before anything reads cachedIO; saveQ is created last, so
                // until then saveCloudToken writes straight to storage.
                configurationController();
                setupDaikin();
                saveQ = new SOLNOTEC.Support.PCQueue<string>(typeof(SOLNOTEC.SDK.Daikin.Platform.Platform).FullName, ThreadPriority.Normal, 100);
                saveQ.onException = (message, exception) => onException(message, exception);
                // Each dequeued token is persisted on the queue's thread, which keeps storage
                // writes out of the cloud client's callback.
                saveQ.onDequeued = (value) => storeRefreshToken(value); // Dequeuer
            }
            catch (Exception exception)
            {
                // A failure here is reported and swallowed, so the instance can exist with saveQ
                // still null.
                onException("Daikin Platform.ctor", exception);
            }
        }

        public override void Dispose()
        {
            onConsole?.Invoke("Platform.Dispose");
            SOLNOTEC.Devices.SOLNOTECOnecta onecta;
            // Setting stopping and detaching onecta in the same lock makes a later createOnecta
            // return empty instead of building a new client; the disposals then run outside the
            // lock.
            lock (lockObject)
            {
                stopping = true;
                onecta = this.onecta;
                this.onecta = null;
            }
            daikin.Dispose();
            onecta?.Dispose();
            saveQ?.Stop(true);
            base.Dispose();
        }

        protected override void handleDebug()
        {
            onConsole?.Invoke("Platform.handleDebug");
            base.handleDebug();
            // Both clients get the console again so a debug change reaches them.
            daikin.setConsole(onConsole);
            onecta?.setConsole(onConsole);
        }

        private void configurationController()
        {
            onConsole?.Invoke("Platform.configurationController");
            setIO(new CPLLCIO(cachedItems(), cacheRestore()));
            if (debugDisableIO())
            {
                cachedIO().onConsole = toConsole;
            }
            cachedIO().onException = (message, exception) => onException(message, exception);
            // Step "1:_main" holds the local unit settings and "2:_cloud" the cloud credentials;
            // ApplyConfigurationItems keys off these step ids.
            cachedIO().addStep("1:_main");
            cachedIO().addLM(platform.URL);
            cachedIO().addString("1/Daikin/C1C_Server", "Daikin Unit(s)", "IP Address", string.Empty, false);
            // Errors raised through invalidIPAddress are shown against the address field.
            cachedIO().errorsOn(nameof(invalidIPAddress), "1/Daikin/C1C_Server");
            cachedIO().addPollingSeconds(60, 30, 3600, "Unit Polling Seconds", null);
            cachedIO().addTempScale();
            cachedIO().addStep("2:_cloud");
            cachedIO().addString("2/Daikin/C1C_ClientID", "API Client ID", "Identifier", string.Empty, false);
            cachedIO().addString("2/Daikin/C1C_ClientSecret", "API Client Secret", "Secret", string.Empty, false, true);
            cachedIO().addURL("2/Action/OpenWindow", "Obtain Daikin Cloud Tokens", "Obtain", cRedirect, "Open Link To Obtain Daikin Cloud Tokens", true);
            cachedIO().addString("2/Daikin/C1C_Token", "User Token", "Token", string.Empty, false);
            cachedIO().addBoolean("2/Daikin/C1C_Cloud", "Cloud", "Enabled", false, false, false);
            cachedIO().addNumber("2/Daikin/C1C_CloudMinutes", "Minutes Cloud Polling", "Minutes", 15, 10, 240, true, false);
            // The server URL override exists only in development builds; createOnecta checks for
            // it the same way before reading it.
            if (SOLNOTECLicenseFiles.isDevelopment())
            {
                cachedIO().addString("2/Daikin/C1C_ServerIdpUrl", "Daikin Server URL", "https://idp.onecta.daikineurope.com/v1", string.Empty, false);
            }

            // Non visible persistent values

            cachedIO().errorsOn(missingURL, "2/Daikin/C1C_Token");
            // Saved items are not shown on the form; they persist the refresh token, the last
            // client ID, the last user token and the last cloud flag, and are read back through
            // loadSavedTokenCloud.
            cachedIO().addSaved("SAVE_1C1C_RefreshToken", string.Empty);
            cachedIO().addSaved("SAVE_1C1C_ClientID", string.Empty);
            cachedIO().addSaved("SAVE_1C1C_Token", string.Empty);
            cachedIO().addSaved("SAVE_1C1C_Cloud", string.Empty);
            CPLLCIO.fillIn(cachedIO().Args.Definition.Items);
            // ApplyConfigurationItems becomes the apply callback, and the controller is handed
            // back to cachedIO so storeSaved can write through it.
            ConfigurationController = new Crestron.DeviceDrivers.SDK.EntityModel.DelegateDataDrivenConfigurationController(cachedIO().Args, ApplyConfigurationItems, null, null);
            cachedIO().ConfigurationController = ConfigurationController;
        }

        private void setupDaikin()
        {
            onConsole?.Invoke("Platform.setupDaikin");
            // The local client's events go to the same handlers as the cloud client's in
            // newOnecta, so unit pairing and begin/end counting are shared.
            daikin.onException = (message, exception) => onException(message, exception);
            daikin.onError = (log) => onError(log);
            daikin.onInvalidIP = () => invalidIPAddress();
            daikin.onAdd = newUnit;
            daikin.onUpdate = onUpdate;
            daikin.onBegin = incrementBegin;
            daikin.onEnd = () => decrementBegin();
            daikin.setConsole(onConsole);
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{typeof(SOLNOTEC.SDK.Daikin.Platform.Platform).FullName}.ApplyConfigurationItems {action} {stepId}");
            try
            {
                // The main step is accepted without further work, so linking happens on Remove or
                // when the cloud step is saved.
                if (stepId == "1:_main")
                {
                    return null;
                }
                base.ApplyConfigurationItems(action, stepId, values);
                if (action == DataDrivenConfigurationController.ApplyConfigurationAction.Remove || ((action == DataDrivenConfigurationController.ApplyConfigurationAction.Save) && (stepId == "1:_main" || stepId == "2:_cloud")))
                {
                    // Linking is set up only when no links are cached.
                    if (cachedLinks().Count == 0)
                    {
                        // For example, "a, b" splits into two addresses; if checkLogins reports a
                        // different number of entries, the whole entry is flagged as invalid.
                        var units = (cachedIO().getString("1/Daikin/C1C_Server") ?? string.Empty).Trim();
                        var logins = daikin.checkLogins(units);
                        if (splitIPs(units).Count != logins.Count)
                        {
                            invalidIPAddress();
                            return handleApplyConfigurationItemsReturn();
                        }
                        // Only hosts with a non-empty login value are probed; the first one that
                        // refuses stops the save with an error on the address field.
                        foreach (var host in logins.Where(login => !string.IsNullOrEmpty(login.Value)))
                        {
                            var login = daikin.checkLogin(host.Key, host.Value);
                            if (login == false)
                            {
                                invalidOption("1/Daikin/C1C_Server", $"IP address {host.Key} refused to allow SDK usage, disable Cloud integration or press the ON button on the unit");
                                return handleApplyConfigurationItemsReturn();
                            }
                        }
                        // createOnecta returns an empty string when the cloud is off or has
                        // failed, otherwise a key; the button link is refreshed afterwards so it
                        // can use the new client's identity URL.
                        var cloud = createOnecta();
                        cloudLinkOpenLink();
                        var polling = cachedIO().getPollingSeconds(null);
                        var minutes = (int)cachedIO().getLong("2/Daikin/C1C_CloudMinutes");
                        // Example key: addresses "a b", 60 seconds, cloud key "id::2" and 15
                        // minutes give "a b 60 id::2 15"; a save that produces the same key as
                        // linkedKey skips relinking.
                        var link = $"{units} {polling} {cloud} {minutes}";
                        if (link != linkedKey)
                        {
                            linkInBackground(link, () => linkInBackground(units, polling, cloud, minutes));
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                onException("Daikin Platform.ApplyConfigurationItems Exception", exception);
            }
            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        /// Accepts commas, semicolons and whitespace as separators and drops empty pieces; null or
        /// blank text gives an empty list.
        /// </summary>
        private static List<string> splitIPs(string text)
        {
            return (text ?? string.Empty).Split(new char[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        private string createOnecta()
        {
            onConsole?.Invoke("Platform.createOnecta");
            var clientId = (cachedIO().getString("2/Daikin/C1C_ClientID") ?? string.Empty).Trim();
            var clientSecret = (cachedIO().getString("2/Daikin/C1C_ClientSecret") ?? string.Empty).Trim();
            // A custom server URL is read only in development builds; a value without the "/v1"
            // ending gets it appended, and an empty value means the defaults set in newOnecta.
            var idpUrl = SOLNOTECLicenseFiles.isDevelopment() && cachedItems().ContainsKey("2/Daikin/C1C_ServerIdpUrl") ? (cachedIO().getString("2/Daikin/C1C_ServerIdpUrl") ?? string.Empty).Trim() : string.Empty;
            if (idpUrl != string.Empty && !idpUrl.EndsWith("/v1"))
            {
                idpUrl += "/v1";
            }

            // When both credentials are missing, the cloud is simply turned off; when only one is
            // missing, the empty field is also flagged.
            if (clientId == string.Empty || clientSecret == string.Empty)
            {
                clearOnecta();
                if (clientId != string.Empty || clientSecret != string.Empty)
                {
                    invalidOption(clientId == string.Empty ? "2/Daikin/C1C_ClientID" : "2/Daikin/C1C_ClientSecret", "Need all");
                }
                return string.Empty;
            }

            SOLNOTEC.Devices.SOLNOTECOnecta onecta;
            lock (lockObject)
            {
                // After Dispose no client is built.
                if (stopping)
                {
                    return string.Empty;
                }
                // A changed client ID drops the old client and its refresh token, then records the
                // new ID.
                if (loadSavedTokenCloud("SAVE_1C1C_ClientID") != clientId)
                {
                    resetOnecta();
                    storeSavedTokenCloud("SAVE_1C1C_ClientID", clientId);
                }
                // Turning the cloud flag on after it was off also starts over without a refresh
                // token.
                if (cloudLink())
                {
                    resetOnecta();
                }
                var current = this.onecta;
                if (current != null)
                {
                    // The running client is kept only if its ID, secret and API URL all still
                    // match; the URL is compared using the same default rule that newOnecta
                    // applies.
                    if (current.clientId != clientId || current.clientSecret != clientSecret || current.apiUrl != (idpUrl == string.Empty ? "https://api.onecta.daikineurope.com/v1" : idpUrl))
                    {
                        this.onecta = null;
                        decrementCloudLogins(current);
                    }
                }
                // Reuses the current client if it survived the checks above, otherwise builds one.
                onecta = newOnecta(clientId, clientSecret, idpUrl);
            }

            // checkLogin runs outside the lock; a rejection drops the client and flags the secret.
            var validLogin = onecta.checkLogin(clientId, clientSecret);
            if (validLogin == false)
            {
                clearOnecta();
                invalidOption("2/Daikin/C1C_ClientSecret", "Unable to use cloud tokens, check values and recreate");
                return string.Empty;
            }

            var userToken = (cachedIO().getString("2/Daikin/C1C_Token") ?? string.Empty).Trim();
            // A user token is used only once: it is recorded before signIn so that saving again
            // does not resend it. False means rejected, null means already used and clears the
            // record, and success bumps cloudLogins so the returned key changes.
            if (userToken != string.Empty && userToken != loadSavedTokenCloud("SAVE_1C1C_Token"))
            {
                storeSavedTokenCloud("SAVE_1C1C_Token", userToken);
                var signin = onecta.signIn(userToken);
                if (signin == false)
                {
                    invalidOption("2/Daikin/C1C_Token", "Failed to use, reobtain");
                    return string.Empty;
                }
                if (!signin.HasValue)
                {
                    storeSavedTokenCloud("SAVE_1C1C_Token", string.Empty);
                    invalidOption("2/Daikin/C1C_Token", "Already used, reobtain");
                    return string.Empty;
                }
                lock (lockObject)
                {
                    cloudLogins++;
                }
            }

            // Without a refresh token, either stored or just obtained, the cloud cannot be used.
            if (loadSavedTokenCloud() == string.Empty)
            {
                invalidOption("2/Daikin/C1C_Token", "Can't obtain valid cloud token, need a new token");
                return string.Empty;
            }

            lock (lockObject)
            {
                // For client ID "id", no custom URL and two logins, the key is "id::2".
                return $"{clientId}:{idpUrl}:{cloudLogins}";
            }
        }

        /// <summary>
        /// Caller holds lockObject. An existing client is returned unchanged; a new one gets the
        /// default identity and API URLs, or the custom URL for both, plus the stored refresh
        /// token.
        /// </summary>
        private SOLNOTEC.Devices.SOLNOTECOnecta newOnecta(string clientId, string clientSecret, string idpUrl)
        {
            onConsole?.Invoke("Platform.newOnecta");
            if (this.onecta != null)
            {
                return this.onecta;
            }
            var onecta = new SOLNOTEC.Devices.SOLNOTECOnecta();
            onecta.idpUrl = idpUrl == string.Empty ? "https://idp.onecta.daikineurope.com/v1" : idpUrl;
            onecta.apiUrl = idpUrl == string.Empty ? "https://api.onecta.daikineurope.com/v1" : idpUrl;
            onecta.clientId = clientId;
            onecta.clientSecret = clientSecret;
            onecta.redirectUri = cRedirect;
            onecta.refreshToken = loadSavedTokenCloud();
            onecta.onException = (message, exception) => onException(message, exception);
            onecta.onError = (log) => onError(log);
            // The lambda captures this instance, so an invalid-token report clears this client's
            // token even after a newer client has replaced it.
            onecta.onInvalidToken = () => clearInvalidCloudToken(onecta);
            onecta.onRefreshToken = (token) => saveCloudToken(token);
            onecta.onAdd = newUnit;
            onecta.onUpdate = onUpdate;
            onecta.onBegin = incrementBegin;
            onecta.onEnd = () => decrementBegin();
            onecta.setConsole(onConsole);
            this.onecta = onecta;
            // Each new client changes the key that createOnecta returns.
            cloudLogins++;
            return onecta;
        }

        /// <summary>
        /// Caller holds lockObject. The refresh token is cleared before the client is detached.
        /// </summary>
        private void resetOnecta()
        {
            onConsole?.Invoke("Platform.resetOnecta");
            saveCloudToken(string.Empty);
            SOLNOTEC.Devices.SOLNOTECOnecta onecta = this.onecta;
            this.onecta = null;
            decrementCloudLogins(onecta);
        }

        private void clearOnecta()
        {
            onConsole?.Invoke("Platform.clearOnecta");
            SOLNOTEC.Devices.SOLNOTECOnecta onecta = null;
            lock (lockObject)
            {
                onecta = this.onecta;
                this.onecta = null;
            }
            // The decrement runs after the lock is released.
            decrementCloudLogins(onecta);
        }
        private void decrementCloudLogins(SOLNOTEC.Devices.SOLNOTECOnecta onecta)
        {
            onConsole?.Invoke($"{typeof(SOLNOTEC.SDK.Daikin.Platform.Platform).FullName}.decrementCloudLogins {onecta != null}");
            if (onecta == null)
            {
                return;
            }
            // Detaching the token callbacks stops a retired client from saving or clearing tokens;
            // its disposal, which stops its polling and connections, and decrementBegin then run
            // on a pool thread instead of the caller's thread.
            onecta.onRefreshToken = null;
            onecta.onInvalidToken = null;
            ThreadPool.QueueUserWorkItem((_) =>
            {
                onecta.Dispose();
                decrementBegin();
            });
        }
        /// <summary>
        /// Performs the linking for the key built in ApplyConfigurationItems: local units first,
        /// then the cloud client, but only if a cloud key was returned, a client exists and
        /// stopping is not set. Cloud minutes are converted to seconds, so 15 becomes 900.
        /// </summary>
        private void linkInBackground(string units, int polling, string cloud, int minutes)
        {
            onConsole?.Invoke($"{typeof(SOLNOTEC.SDK.Daikin.Platform.Platform).FullName}.linkInBackground {units} {polling} {cloud != string.Empty} {minutes}");
            try
            {
                daikin.pollingSeconds = polling;
                daikin.Link(units);
                // Reads onecta once so the checks and calls below all use the same instance.
                var onecta = this.onecta;
                if (cloud != string.Empty && onecta != null && !stopping)
                {
                    onecta.pollingSeconds = minutes * 60;
                    onecta.Link();
                }
            }
            catch (Exception exception)
            {
                onException("Platform.linkInBackground", exception);
            }
        }
        private void incrementBegin()
        {
            lock (lockObject)
            {
                begin++;
            }
        }

        /// <summary>
        /// Keeps begin from going below zero, and calls onEnd on every call, even when begin was
        /// already zero.
        /// </summary>
        private void decrementBegin()
        {
            onConsole?.Invoke("Platform.decrementBegin");
            lock (lockObject)
            {
                if (begin > 0)
                {
                    begin--;
                }
                onEnd();
            }
        }
        /// <summary>
        /// Records the current cloud checkbox as "1" or "0" and returns true only when the box is
        /// on but the cloud was not enabled before. Enabled means the saved flag is "1", or that no
        /// flag was saved yet and a refresh token exists. Example: saved "0" with the box on gives
        /// true and stores "1"; the next save finds "1" and gives false.
        /// </summary>
        private bool cloudLink()
        {
            onConsole?.Invoke("Platform.cloudLink");
            var cloudChecked = cachedItems().ContainsKey("2/Daikin/C1C_Cloud") && cachedIO().getBool("2/Daikin/C1C_Cloud");
            var savedCloud = loadSavedTokenCloud("SAVE_1C1C_Cloud");
            var cloud = cloudChecked ? "1" : "0";
            var enabled = savedCloud == "1" || (savedCloud == string.Empty && loadSavedTokenCloud() != string.Empty);
            if (cloud != savedCloud)
            {
                storeSavedTokenCloud("SAVE_1C1C_Cloud", cloud);
            }
            return cloudChecked && !enabled;
        }
        private void cloudLinkOpenLink()
        {
            onConsole?.Invoke("Platform.cloudLinkOpenLink");
            try
            {
                var clientId = (cachedIO().getString("2/Daikin/C1C_ClientID") ?? string.Empty).Trim();
                var idpUrl = onecta != null ? onecta.idpUrl : "https://idp.onecta.daikineurope.com/v1";
                // With no client ID the button opens the redirect page; otherwise it opens an
                // authorize URL built from the client ID, the redirect, the "Write" scope, and the
                // current client's identity URL or the default one.
                cachedIO().setLive("2/Action/OpenWindow", clientId == string.Empty ? cRedirect : SOLNOTEC.Devices.SOLNOTECOnecta.authorizeUrl(clientId, cRedirect, "Write", idpUrl));
            }
            catch (Exception exception)
            {
                onException("Platform.cloudLinkOpenLink", exception);
            }

        }
        /// <summary>
        /// Called by the client's invalid-token callback; clears both the client's token and the
        /// stored one.
        /// </summary>
        private void clearInvalidCloudToken(SOLNOTEC.Devices.SOLNOTECOnecta cloud)
        {
            onConsole?.Invoke("Platform.clearInvalidCloudToken");
            cloud.refreshToken = string.Empty;
            saveCloudToken(string.Empty);
        }

        /// <summary>
        /// Keeps the token in latestRefreshToken first, then queues the write; when there is no queue or
        /// TryEnqueue refuses, it writes synchronously. Null is stored as empty.
        /// </summary>
        private void saveCloudToken(string token)
        {
            onConsole?.Invoke("Platform.saveCloudToken");
            this.latestRefreshToken = token ?? string.Empty;
            if (saveQ == null || !saveQ.TryEnqueue(latestRefreshToken))
            {
                storeSavedTokenCloud("SAVE_1C1C_RefreshToken", latestRefreshToken);
            }
        }

        /// <summary>
        /// Prefers the in-memory token, so an empty latestRefreshToken (a cleared token) hides any persisted
        /// value.
        /// </summary>
        private string loadSavedTokenCloud()
        {
            return latestRefreshToken ?? loadSavedTokenCloud("SAVE_1C1C_RefreshToken");
        }
        /// <summary>
        /// Missing or null saved values read as empty.
        /// </summary>
        private string loadSavedTokenCloud(string name)
        {
            return cachedIO().getSaved<string>(name, string.Empty) ?? string.Empty;
        }

        /// <summary>
        /// Null becomes empty, and failures are reported rather than thrown.
        /// </summary>
        private void storeSavedTokenCloud(string name, string value)
        {
            onConsole?.Invoke("Platform.storeSavedTokenCloud " + name);
            try
            {
                cachedIO().storeSaved(name, value ?? string.Empty, ConfigurationController);
            }
            catch (Exception exception)
            {
                onException("Platform.storeSavedTokenCloud " + name, exception);
            }
        }

        private void newUnit(SOLNOTEC.BaseClass.SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"Platform.newUnit {device.ID} {device.Name}");
            try
            {
                lock (lockObject)
                {
                    // Only DaikinUnit devices are paired, and only under the lock. A cloud unit
                    // whose MAC matches a local unit's MAC, ignoring case, is skipped so the same
                    // unit is not paired twice; empty MACs never match.
                    if (device is SOLNOTEC.Devices.DaikinUnit unit)
                    {
                        if (unit is SOLNOTEC.Devices.DaikinOnectaUnit onectaUnit && onectaUnit.MAC != string.Empty && daikin.units.Any(du => du.MAC != string.Empty && du.MAC.ToUpper() == onectaUnit.MAC.ToUpper()))
                        {
                            onConsole?.Invoke($"Platform.newUnit MAC {unit.Name} ignored because already linked via IP Address");
                            return;
                        }
                        // A true result from filterPairedDevice also skips the unit.
                        if (filterPairedDevice(device))
                        {
                            return;
                        }

                        var hvac = new SOLNOTEC.SDK.Platform.CPLLCSDKPairedHVAC(this, unit, debugDisableIO());
                        establishPairedDevice(hvac, device, hvac.UxCategory);
                        // onEnd is signalled here only when no discovery pass is under way;
                        // otherwise decrementBegin signals it when the pass ends.
                        if (begin == 0)
                        {
                            onEnd();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                onException("Daikin Platform.newUnit Exception", exception);
            }
        }

        /// <summary>
        /// Dequeue handler; it runs on the queue's thread.
        /// </summary>
        private void storeRefreshToken(string token)
        {
            storeSavedTokenCloud("SAVE_1C1C_RefreshToken", token);
        }
    }
}
