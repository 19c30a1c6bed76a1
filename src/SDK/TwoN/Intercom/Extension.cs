/*
 * Host extension for a 2N intercom that switches screens and cameras through a button list and can
 * register the intercom's stream as a Crestron Home manual camera. The base constructor receives a
 * static device description and settings, and the constructor then wires callbacks for
 * SOLNOTECTwoN, SOLNOTECCrestronHomeSetup and a worker queue and links the button list. Each
 * error-free ApplyConfigurationItems rebuilds the buttons, checks the device login and starts a
 * link on a pool thread when the connection settings change, then checks the Crestron Home login
 * and queues a camera update. Camera add, remove and credential updates run one at a time on the
 * queue in tokenUpdate, which keeps the camera ID in saved state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Host;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.TwoN.Intercom
{
    public partial class Extension : CPLLCSDKExtension
    {
        /// <summary>
        /// Crestron Home client used to check the login, look up the intercom's managed ID and add,
        /// update or remove the manual camera.
        /// </summary>
        private readonly SOLNOTECCrestronHomeSetup  homeSetup     = new SOLNOTECCrestronHomeSetup();

        private          CPLLCSDKDeviceButtonList buttons;

        private          SOLNOTECTwoN               device;

        /// <summary>
        /// Single worker for camera updates; each item is an Action that onDequeued simply invokes.
        /// </summary>
        private readonly PCQueue<Action>         queue         = new PCQueue<Action>("2N Worker", ThreadPriority.Normal, 100);
        
        /// <summary>
        /// Last host|port|user|pass handed to linkDevice, compared under connectionLock to skip
        /// repeat links.
        /// </summary>
        private          string                  lastConnection;
        /// <summary>
        /// Stream, snapshot, user and password last pushed to Crestron Home; held in memory only,
        /// so after a restart an existing camera gets one setManualCamera call.
        /// </summary>
        private          string                  lastCredentials;
        private readonly object                  settingsLock  = new object();
        /// <summary>
        /// Count of queued enable updates not yet finished; lets updateCamera still queue a disable
        /// while an enable is pending, so it runs after it and can remove the camera that update
        /// adds.
        /// </summary>
        private          int                     pendingCameraUpdates;
        private readonly object                  connectionLock = new object();
        /// <summary>
        /// Separate from the base class's private flag; set in Dispose to stop queued and pooled
        /// work.
        /// </summary>
        private volatile bool                    shuttingDown;
        /// <summary>
        /// Static factories supply the device and settings because instance members cannot be used
        /// in the base call.
        /// </summary>
        public Extension(DriverControllerCreationArgs args,
                         DriverImplementationResources resources
        ) : base(args, resources,device_(), settings_(), "TwoNIntercom") {
            try
            {
                onConsole?.Invoke(string.Format("Extension {0}, isTesting {1}", "TwoNIntercom", isTesting));
                device                         = new SOLNOTECTwoN();

                // onInvalidIP binds to this class's private invalidIPAddress, which only writes to
                // the console.
                device.onException             = onException;
                device.onInvalidIP             = invalidIPAddress;
                device.onInvalidLogin          = deviceInvalidLogin;
                device.onNoPermission          = noPermission;
                device.onError                 = errorLog;
                device.onEvent                 = deviceEvent;

                homeSetup.onException          = onException;
                homeSetup.onError              = invalidToken;

                queue.onException              = onException;
                queue.onDequeued               = target => target();

                // Pushes the debug state that the base constructor already settled to device,
                // homeSetup and queue.
                debuggingChanged(isTesting);

                // Each button entry takes Device, Screens and Camera values; presses go to move,
                // and create adds this extension's attributes.
                buttons = new CPLLCSDKDeviceButtonList(this, Device as SOLNOTECListButtonsDevice, "SwitchScreens", 10) {
                                  onConsole                = toConsole,
                                  onException              = onException,

                                  Parameters               = new string[] { "Device",  "Screens",  "Camera" },
                                  Example                  = "[Main Entry, Completed\\rMain Entry|Failure,Kitchen Front Door]",

                                  onButtonPressed          = move,
                                  addAttributes            = create,
                };
                // Attributes are established with this class's ApplyConfigurationItems before
                // properties, then the list is linked.
                buttons.establishAttributes(ApplyConfigurationItems);
                buttons.establishProperties();
                buttons.Link();
            }
            catch(Exception ex) {  onException("Extension-construct", ex); }
        }
        public override void Dispose()
        {
            onConsole?.Invoke("TwoNIntercom.Dispose");
            // Set first so that pending checkConnection, tokenUpdate and intercomManagedId calls bail
            // out.
            shuttingDown = true;
            // The queue is stopped and disposed before homeSetup and device, which the queued work
            // uses.
            queue.Stop(false);
            queue.Dispose();
            homeSetup.Dispose();
            device?.Dispose();
            buttons?.Dispose();

            base.Dispose();
        }

        /// <summary>
        /// Routes device, homeSetup and queue console output to toConsole only while debugging is
        /// on.
        /// </summary>
        public override void debuggingChanged(bool on)
        {
            onConsole?.Invoke(string.Format("{0}.debuggingChanged {1}", "TwoNIntercom", on));

            device?.setConsole(on ? toConsole : null);
            homeSetup.onConsole  = on? toConsole : null;
            queue.onConsole      = on? toConsole : null;
        }

        /// <summary>
        /// Adds the camera enable flag, the two Crestron Home credential strings and the saved slot
        /// that holds the created camera ID.
        /// </summary>
        private void create()
        {
            onConsole?.Invoke("DCoM.Create");
            nd.addBoolean(camEnable, "Camera", "Enable", false, false, false);

            nd.addString (homeUsername, "Address", "The IP Address (no protocol) or name of the camera", string.Empty, false, false);
            nd.addString (homePassword, "Password", "The password for use with an ISAPI camera", string.Empty, false, true);

            nd.addSaved<String>(token, string.Empty);
        }
        private static SOLNOTECListButtonsDevice device_()
        {
            return new SOLNOTECListButtonsDevice {
                Name                     = "TwoNIntercom",
                URL                      = "SOLNOTEC Public|SOLNOTEC Two N Intercom"
            };
        }

        /// <summary>
        /// Fixed settings for the base: an extension rather than a device, over TCP with default
        /// port 443 and a login, license key name 2n_intercom and events from SOLNOTECTwoN.Events.
        /// </summary>
        private static CPLLCSDKDeviceSettings settings_()
        {
            return new CPLLCSDKDeviceSettings {
                isExtension              = true,

                licenseKey               = "2n_intercom",

                isDevice                 = false,
                useSaveState             = false,
                isTcp                    = true,

                defHost                  = string.Empty,
                defPort                  = 443,

                hasLogin                 = true,
                defUsername              = string.Empty,
                defPassword              = string.Empty,

                coverType                = "Idle",
                uiTitle                  = "Completed",
                iconClose                = "SOLNOTEC-2n",

                promptScreen             = true,
                promptClick              = false,
                promptFields             = false,
                promptPin                = true,
                promptAuto               = false,
                promptFeedback           = false,
                promptTileOnly           = false,
                promptPolling            = false,
                promptIcons              = true,

                deviceEvents             = new List<string>(SOLNOTECTwoN.Events),

                defClick                 = false,
                defFeedback              = false,
                defHome                  = false,
                defRoom                  = true,
                defTileOnly              = false
            };
        }
        /// <summary>
        /// Starts linkDevice on a pool thread only when the host is set, shutdown has not begun and
        /// the combined settings differ from the last link. Example: host " door ", port 443, user
        /// "admin " and password "p" become "door|443|admin|p"; the same values again return
        /// without linking.
        /// </summary>
        private void checkConnection()
        {
            onConsole?.Invoke("DCoM.checkConnection");

            try
            {
                var host       = nd.getString(address)?.Trim() ?? string.Empty;
                var user       = nd.getString(username)?.Trim() ?? string.Empty;
                // The password is used as given, while host and user are trimmed.
                var pass       = nd.getString(password) ?? string.Empty;
                var port       = (int)nd.getLong(httpPort);
                var connection = string.Format("{0}|{1}|{2}|{3}", host, port, user, pass);

                if (host == string.Empty || shuttingDown) return;

                // The compare and update run under connectionLock so two concurrent calls with the
                // same values start at most one link.
                lock (connectionLock)
                {
                    if (connection == lastConnection) return;
                    lastConnection = connection;
                }

                ThreadPool.QueueUserWorkItem(_ => linkDevice(host, port, user, pass, connection));
            } catch(Exception ex) { onException("DCoM.checkConnection", ex); }
        }
        /// <summary>
        /// button is zero-based: an empty or missing third value shows camera button + 1, e.g.
        /// button 2 shows camera 3; a value of "7" shows camera 7; a non-number logs an error
        /// naming button 3 and shows nothing.
        /// </summary>
        private void move(int button)
        {
            onConsole?.Invoke(string.Format("{0}.move {1}", "TwoNIntercom", button));

            var values = buttons.getValues(button);
            var camera = values.Length < 3 ? string.Empty : (values[2] ?? string.Empty).Trim();

            int target;
            if (camera == string.Empty)
                target = button + 1;
            else if (!int.TryParse(camera, out target))
            {
                onErrorLog(string.Format("Button {0}: camera '{1}' is not a number", button + 1, camera));
                return;
            }

            // showCamera runs on a pool thread so the press handler returns at once.
            ThreadPool.QueueUserWorkItem(_ => showCamera(button, target));
        }
        private void noPermission(string str)
        {
            onConsole?.Invoke("DCoM.noPermission " + str);
            onErrorLog("No permission: " + str);
        }
        private void deviceEvent(string str)
        {
            onConsole?.Invoke("DCoM.deviceEvent " + str);
            buttons?.deviceEvent(str);
        }
        protected override ConfigurationItemErrors ApplyConfigurationItems(
              DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            try
            {
                onConsole?.Invoke(string.Format("{0}.ApplyConfigurationItems Action: {1}, Step: {2}", "TwoNIntercom", action, stepId));

                if (stepId == @namespace) return null;

                base.ApplyConfigurationItems(action, stepId, values);

                // The rest runs only when the base recorded no errors.
                if (eDict.Count == 0)
                {
                    // The buttons rebuild attributes, actions, events and initialization before
                    // the definition-changed event is raised.
                    buttons.RetrieveAttributes();
                    buttons.establishActions();
                    buttons.establishEvents();
                    buttons.handleInitialization();
                    RaiseDefinitionChangedEvent();

                    // && binds tighter than ||, so this means Apply, or Next on connectionStep.
                    var applied = action == DataDrivenConfigurationController.ApplyConfigurationAction.Apply ||
                                  action == DataDrivenConfigurationController.ApplyConfigurationAction.Next && stepId == connectionStep;

                    // A rejected login records an error and skips connecting.
                    if (applied && !loginRejected()) checkConnection();

                    var homeState = homeLogin();
                    // homeLogin -1 (refused) skips the camera; 0 still updates it when applied or
                    // camEnable was received; 1 always does.
                    if (homeState >= 0 && (homeState == 1 || applied || nd.wasReceived(camEnable))) updateCamera();

                    onEnd();
                    onConsole?.Invoke("DCoM.ApplyConfigurationItems End");
                }
            } catch(Exception ex) { onException("DCoM.ApplyConfigurationItems", ex); }

            return handleApplyConfigurationItemsReturn();
        }
        /// <summary>
        /// Only an explicit false from device.checkLogin counts as rejection and adds the
        /// username/password error.
        /// </summary>
        private bool loginRejected()
        {
            onConsole?.Invoke("DCoM.checkLogin");

            var accepted = device.checkLogin(nd.getString(address), (int)nd.getLong(httpPort), nd.getString(username), nd.getString(password));
            var rejected = accepted == false;
            if (rejected) invalidUsernamePassword();

            return rejected;
        }
        /// <summary>
        /// Returns 0 when there is no Crestron Home login or neither credential attribute changed,
        /// -1 when the login is refused, else 1, even when it could not be checked.
        /// </summary>
        private int homeLogin()
        {
            onConsole?.Invoke("DCoM.homeLogin");

            // Link runs on every call, before the changed check, so homeSetup.hasLogin reflects
            // the current values for updateCamera.
            homeSetup.Link(string.Empty, nd.getString(homeUsername), nd.getString(homePassword));
            if (!homeSetup.hasLogin || !new string[] { homeUsername, homePassword }.Any(used)) return 0;

            var accepted = homeSetup.checkLogin(10);
            if (accepted == false)
            {
                string existing;
                // The failure is appended to any existing homePassword error with "; " instead of
                // replacing it.
                eDict[homePassword] = eDict.TryGetValue(homePassword, out existing) ? existing + "; Crestron Home login failed" : "Crestron Home login failed";
                return -1;
            }
            if (!accepted.HasValue) onErrorLog("Crestron Home login could not be checked");

            return 1;
        }
        /// <summary>
        /// Does nothing when disabled with no saved camera and no enable pending; otherwise
        /// requires a Crestron Home login.
        /// </summary>
        private void updateCamera()
        {
            onConsole?.Invoke("DCoM.updateCamera");

            var enable   = nd.getBool(camEnable);
            var cameraID = nd.getSaved<String>(token, string.Empty) ?? string.Empty;

            if (!enable && cameraID == string.Empty && pendingCameraUpdates == 0) return;

            if (!homeSetup.hasLogin)
            {
                onErrorLog("Crestron Home login is required for the camera");
                return;
            }

            // Raised before enqueueing and lowered in tokenUpdate's finally, or right away if
            // enqueueing fails. counted tells tokenUpdate that it owes the decrement.
            if (enable) Interlocked.Increment(ref pendingCameraUpdates);

            // When TryEnqueue fails the increment is undone, so the count only covers work
            // actually queued.
            if (!queue.TryEnqueue(() => tokenUpdate(enable)))
            {
                if (enable) Interlocked.Decrement(ref pendingCameraUpdates);
                onErrorLog("Camera update could not be queued");
            }
        }
        /// <summary>
        /// Runs on the queue worker and rereads every setting at that time, so the outcome follows
        /// the current settings rather than those when queued; counted only decides the decrement.
        /// </summary>
        private void tokenUpdate(bool counted)
        {
            onConsole?.Invoke(string.Format("{0}.TokenUpdate {1}", "TwoNIntercom", counted));

            try
            {
                if (shuttingDown) return;

                var enable        =                       nd.getBool  (camEnable);
                var host          =                       nd.getString(address)?.Trim() ?? string.Empty;
                var port          = (int)                 nd.getLong  (httpPort);
                var user          =                       nd.getString(username)?.Trim() ?? string.Empty;
                var pass          =                       nd.getString(password) ?? string.Empty;
                
                var streamUri     = SOLNOTECTwoN.streamUri(host);
                var snapshotUri   = SOLNOTECTwoN.snapshotUri(host, port);

                // Joins the stream URI, snapshot URI, user and password with |; a change in any of
                // them triggers setManualCamera for an existing camera.
                var credentials   = streamUri+"|"+
                                    snapshotUri+"|"+
                                    user+"|"+
                                    pass;

                var cameraID      = nd.getSaved<String>(token, string.Empty) ?? string.Empty;

                // Three cases: enabled with no saved camera adds one, disabled with a saved camera
                // removes it, enabled with a saved camera and changed credentials updates it;
                // anything else does nothing.
                if (enable && cameraID == string.Empty) {                                      // new manual camera
                    if (host==string.Empty) return;
                                    
                    // May block this worker for about 20 s while retrying, holding up later camera
                    // updates.
                    var intercomId        = intercomManagedId(host, port);
                    if (intercomId == null){
                        onErrorLog("Device 'Named XXX' not found");
                        return;
                    }

                    var newCameraID       = homeSetup.addManualCamera(
                                                 intercomId,
                                                 keyFor(host),
                                                 streamUri,
                                                 snapshotUri,
                                                 user,
                                                 pass);
                    // A null ID saves nothing, so the next update tries adding again.
                    if (newCameraID == null)   return;

                    nd.storeSaved<String>(token, newCameraID);

                    lastCredentials = credentials;
                    onConsole?.Invoke("DriverSaveState cameraID " + newCameraID);
                } else if (!enable && cameraID != string.Empty)                                 // user undid setup
                    {
                    // The saved ID is kept when removal fails, so a later update retries it.
                    if (!homeSetup.removeDevice(cameraID))
                        return;

                    nd.storeSaved<String>(token, string.Empty);
                    lastCredentials              = null;
                    onConsole?.Invoke("DriverRemoveState cameraID " + cameraID);
                } else if (enable && cameraID != string.Empty && credentials != lastCredentials &&
                        host != string.Empty)
                    {
                    // lastCredentials moves only on success, so a failed update is retried on the
                    // next call; the console line is written either way.
                    if (homeSetup.setManualCamera(cameraID, streamUri, snapshotUri, user, pass)) 
                            lastCredentials   = credentials;

                    onConsole?.Invoke("Credentials changed for " + cameraID);
                }
            } catch(Exception ex) { onException("DCoM.TokenUpdate", ex); } 
              finally { if (counted) Interlocked.Decrement(ref pendingCameraUpdates); }
        }

        /// <summary>
        /// Tries up to 3 times with a 10000 ms sleep between attempts, blocking the calling worker
        /// for up to about 20 s. Stops early on shutdown.
        /// </summary>
        private string intercomManagedId(string host, int port)
        {
            onConsole?.Invoke(string.Format("{0}.intercomManagedId {1} {2}", "TwoNIntercom", host, port));

            // Constraints match the device's address and httpPort attributes against host and the
            // port as decimal text.
            var constraints = new Dictionary<string, string> {{ address, host }, { httpPort, string.Format("{0}", port) }};
            
            for (var attempt = 0; attempt < 3 && !shuttingDown; attempt++)
            {
                if (attempt > 0) Thread.Sleep(10000);
                var managedid = homeSetup.managedIdOf("2n-intercom", "2n_intercom", constraints);
                if (managedid != null) return managedid;
            }
            return null;
        }
        /// <summary>
        /// Per-host camera key, e.g. host door gives CUSTOM:SOLNOTEC:2N-INTERCOM:CAM:door::.
        /// </summary>
        private static string keyFor(string name)
        {
            return "CUSTOM:SOLNOTEC:2N-INTERCOM:CAM:"+name+"::";
        }
        /// <summary>
        /// onInitialize and onUpdate forward to the button list's UI refresh.
        /// </summary>
        public override void onInitialize()
        {
            onConsole?.Invoke("DCoM.initialize");
            
            buttons.updateUIInitialize();
        }
        public override void onUpdate()
        {
            onConsole?.Invoke("DCoM.update");
            
            buttons.updateUI();
        }

        /// <summary>
        /// Hides the base helper of the same name and records no configuration error.
        /// </summary>
        private void invalidIPAddress()
        {
            onConsole?.Invoke("DCoM.invalidIPAddress");
        }
        private void deviceInvalidLogin()
        {
            onErrorLog("Invalid Username or Password");
        }
        private void errorLog(string str)
        {
            // A null message is logged as empty.
            onErrorLog(str??string.Empty);
        }
        private void invalidToken(string str)
        {
            onErrorLog("Invalid cplcs token "+str);
        }
        /// <summary>
        /// True only when the attribute was received and marked changed.
        /// </summary>
        private bool used(string item)
        {
            return Attributes.ContainsKey(item) && Attributes[item].Changed;
        }
    }
}
