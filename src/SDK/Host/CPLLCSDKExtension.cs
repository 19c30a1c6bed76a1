/*
 * Base host for a device extension that sets up debug logging, licensing and configuration
 * handling, and runs a sequence-numbered rebind loop. The constructor registers the instance as
 * the polling ambient, reads the debug switch, then sets up licensing and then debugging.
 * linkAgain starts or reuses a SOLNOTECPolling whose timeout hands the caller's link action to a
 * pool thread through setReboundThread. Each setShutdownOn call, from linkDone or Dispose, bumps
 * rebindSequenceNumber and discards the poller, so any rebind queued or running from before is
 * ignored. While a rebind poller exists, errors valued "Configuration" are dropped from the result
 * after an Apply.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.Host
{
    public class CPLLCSDKExtension:CPLLCSDKExtensionBase
    {
        /// <summary>
        /// Null when this assembly is the license manager, since establishLicense returns before
        /// creating a key; callers use ?. or check isLicenseManager first.
        /// </summary>
        private LicenseKey license;
        private SOLNOTECDebugSwitch debuggingSwitch;
        /// <summary>
        /// True when the executing assembly is named CPLLCSDK; such an instance counts as licensed
        /// without any key.
        /// </summary>
        private bool isManager;
        /// <summary>
        /// Set from nativePools, which returns false for every args, so useNativePools is always
        /// false.
        /// </summary>
        private bool nativePoolsChecked;
        /// <summary>
        /// Created by the first linkAgain after a reset, then detached and disposed by
        /// setShutdownOn; non-null means a rebind is in progress.
        /// </summary>
        private SOLNOTECPolling poller;
        /// <summary>
        /// Guards poller, rebindSequenceNumber, reboundThread, reboundThreadSequenceNumber and writes
        /// to shuttingDown.
        /// </summary>
        private readonly object reboundLock = new object();
        /// <summary>
        /// Generation counter for rebinds: each setShutdownOn increments it, and work captured
        /// under an older value is dropped.
        /// </summary>
        private int rebindSequenceNumber;
        /// <summary>
        /// The pool thread currently running a link action inside setReboundThread, or null; lets
        /// linkAgain recognise calls made from that action.
        /// </summary>
        private Thread reboundThread;
        /// <summary>
        /// Sequence number the rebound thread started under; setShutdownOn called on that same
        /// thread moves it forward, so that thread's next linkAgain is still accepted.
        /// </summary>
        private int reboundThreadSequenceNumber;
        /// <summary>
        /// Only Dispose sets this true, through setShutdownOn(true); linkDone passes false and
        /// leaves it unchanged, so once set it stays set.
        /// </summary>
        private volatile bool shuttingDown;
        /// <summary>
        /// Recomputed on each ApplyConfigurationItems call: true for an Apply that arrives while
        /// configureVisited is still true.
        /// </summary>
        private bool applyVisited = false;
        private bool configureVisited = true;

        protected CPLLCSDKExtension(DriverControllerCreationArgs args,
                          DriverImplementationResources resources,
                          SOLNOTECBaseDevice device,
                          CPLLCSDKDeviceSettings settings,
                          string module) : base(args,resources, "Extension-begun"){
                                  // Set before the try so the polling ambient is registered even
                                  // if the rest of construction throws; Dispose releases it.
                                  SOLNOTECPolling.ambient = this;
            try
            {
                Entity           = this;
                Base             = this;
                this.Device      = device;
                Settings         = settings;
                _module          = module;

                nativePoolsChecked = nativePools(args);

                debuggingSwitch = new SOLNOTECDebugSwitch(System.Reflection.Assembly.GetExecutingAssembly(),module, CPLLCIO.isTesting());
                // From here on, console messages go to the debug switch log through writeLog.
                onConsole = writeLog;

                isTesting = debuggingSwitch.isOn;

                Settings.isTesting = isTesting;
                if (!Settings.hasUi) removePropertiesUI();
                onConsole?.Invoke(string.Format("IsTesting {0}", isTesting));
                // Licensing is set up before establishDebugging; an exception in any of these
                // steps is passed to onException and leaves the object partly set up.
                establishLicense();
                establishDebugging();
            } catch(Exception ex) { onException("Extension-construct", ex); }
        }
        internal LicenseKey get_license()
        {
            return license;
        }
        internal void set_license(LicenseKey value)
        {
            license = value;
        }
        public bool isLicenseManager                           { get { return isManager; } }
        private void set_isManager(bool value)
        {
            isManager = value;
        }
        public bool useNativePools                             { get { return nativePoolsChecked; } }

        /// <summary>
        /// Disposes the license and debug switch, then setShutdownOn(true) marks shutdown,
        /// invalidates pending rebinds and disposes the poller, before the ambient registration is
        /// released and the base disposes.
        /// </summary>
        public override void Dispose()                           {
            onConsole?.Invoke("CPLLCSDKExtension.Dispose");
            get_license()?.Dispose();
            debuggingSwitch?.Dispose();
            setShutdownOn(true);
            SOLNOTECPolling.release(this);
            base.Dispose();
        }

        /// <summary>
        /// Schedules link to be retried by the poller. The first call after a reset creates and
        /// starts the poller; every call installs the newest link as the timeout action and calls
        /// Failed.
        /// </summary>
        protected void linkAgain(Action link)
        {
            onConsole?.Invoke("CPLLCSDKExtension.linkAgain");
               
            lock (reboundLock)
            {
                if (shuttingDown) return;

                // A link action on the rebound thread that calls back in after another thread's
                // setShutdownOn superseded its generation is dropped here, so a stale rebind
                // cannot start a new poller.
                if (reboundThread == Thread.CurrentThread && reboundThreadSequenceNumber != rebindSequenceNumber)
                {
                    onConsole?.Invoke("CPLLCSDKExtension.linkAgain IGNORE RE-BIND FROM RE-BIND");
                    return;
                }

                // Captured so the timeout handler can tell whether a reset happened since this
                // call.
                int mySequenceNumber = rebindSequenceNumber;

                bool first = poller == null;

                if (first)
                {
                    poller = new SOLNOTECPolling();
                    poller.scope = this;
                    poller.onException = onException;
                    poller.backoffMaximum = 900;
                }
                
                // Reassigned on every call, so only the latest link action runs on timeout. The
                // handler queues work to the thread pool and rechecks the sequence number there,
                // and setReboundThread checks it once more under the lock.
                poller.onTimedout = () =>
                {
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        if (mySequenceNumber != rebindSequenceNumber)
                        {
                            onConsole?.Invoke(string.Format("Ignoring re-bind on timed-out. Sequence Number {0}", rebindSequenceNumber));
                            return;
                        }
                        setReboundThread(link, mySequenceNumber);
                    });
                };

                // Only a newly created poller is started; a reused one keeps running and just gets
                // the new handler and another Failed.
                if (first) poller.Start(60);

                poller.Failed();
            }
        }
        /// <summary>
        /// Runs postBind as the current rebound thread. Example: expectedSequenceNumber 3 while
        /// rebindSequenceNumber is 4 means a reset happened after scheduling, so it returns without
        /// running postBind.
        /// </summary>
        private void setReboundThread(Action postBind, int expectedSequenceNumber)
        {
            onConsole?.Invoke(string.Format("setReboundThread {0,2}", expectedSequenceNumber));

            var didLock = false;
            try
            {
                Monitor.Enter(reboundLock, ref didLock);

                if (shuttingDown || expectedSequenceNumber != rebindSequenceNumber) return;

                reboundThread               = Thread.CurrentThread;
                reboundThreadSequenceNumber = expectedSequenceNumber;
            } finally
            {
                if (didLock) Monitor.Exit(reboundLock);
            }
            // postBind runs outside the lock so other threads can reset or reschedule while it
            // works; it may itself call linkAgain or linkDone.
            try
            {
                postBind?.Invoke();
            }
            finally
            {
                // Clears reboundThread even when postBind throws, so later linkAgain calls on this
                // pool thread are not treated as coming from a rebind.
                didLock = false;
                try
                {
                    Monitor.Enter(reboundLock, ref didLock);
                    reboundThread = null;
                } finally
                {
                    if (didLock) Monitor.Exit(reboundLock);
                }
            }
        }

        /// <summary>
        /// Called after a successful link: bumps the sequence number and discards the poller
        /// without marking shutdown.
        /// </summary>
        protected void linkDone()
        {
            onConsole?.Invoke("linkDone");
            setShutdownOn(false);
        }

        /// <summary>
        /// The poller is swapped out under the lock and disposed after the lock is released, so its
        /// disposal never runs while reboundLock is held.
        /// </summary>
        private void setShutdownOn(bool value)
        {
            onConsole?.Invoke(string.Format("setShutdownOn {0}", value)); 

            SOLNOTECPolling detached;
            lock (reboundLock)
            {
                if (value) shuttingDown = true;
                // Invalidates every timeout handler and pending setReboundThread captured under
                // the old value.
                rebindSequenceNumber++;

                // When the rebound thread's own link action calls this, its sequence number
                // follows along, so a later linkAgain from it is not ignored.
                if (reboundThread == Thread.CurrentThread)
                {
                    reboundThreadSequenceNumber = rebindSequenceNumber;
                }
                
                detached = poller;
                poller = null;
            }

            detached?.Dispose();
        }

        /// <summary>
        /// Wires the callbacks and then starts the switch; relies on debuggingSwitch and isTesting
        /// set in the constructor.
        /// </summary>
        protected void establishDebugging()
        {
            onConsole?.Invoke("establishDebugging");

            debuggingSwitch.onException  = onException;
            debuggingSwitch.onConsole    = isTesting? toConsole : null;
            debuggingSwitch.onChanged    = debuggingStateChanged;
            debuggingSwitch.alsoOn       = alsoOnIf;

            debuggingSwitch.Start();
        }
        /// <summary>
        /// The argument is overwritten with debuggingSwitch.isOn, so the switch's current state is
        /// what gets applied to isTesting, Settings, console routing and nd.
        /// </summary>
        private void debuggingStateChanged(bool value)
        {
            value             = debuggingSwitch.isOn;
            isTesting         = value;
            Settings.isTesting= value;
            debuggingSwitch.onConsole    = value? toConsole : null;

            onConsole?.Invoke(string.Format("debuggingStateChanged {0} (onConsole {1})", value, nd != null));
            if (nd != null) nd.onConsole = value? toConsole : null;

            debuggingChanged(value);
        }
        /// <summary>
        /// Overridable hook called last in debuggingStateChanged with the new state; empty here.
        /// </summary>
        public virtual void debuggingChanged(bool on)
        {}

        /// <summary>
        /// For the manager assembly no key object is created and onLicensed is never hooked.
        /// </summary>
        protected void establishLicense()
        {
            var aname     = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;

               set_isManager(aname == "CPLLCSDK");
            onConsole?.Invoke(string.Format("establishLicense {0} (manager {1})", aname, isLicenseManager));
            if (isLicenseManager)
            {
                isLicensed    = true;
                return;
            }
            
            // Creates the key with 2*60*60 = 7200 as its second argument, then sets ID and bundle
            // from Settings before reading isLicensed.
            set_license(new LicenseKey(System.Reflection.Assembly.GetExecutingAssembly(), 2*60*60));
            get_license().setID(Settings.licenseKey);
            get_license().setBundle(Settings.licenseBundle);
            isLicensed    = get_license().isLicensed;

                    // Hooked after the initial read, so later changes go through licenseUpdated.
                    get_license().onLicensed = licenseUpdated;
        }
        /// <summary>
        /// The base end runs first; an unlicensed instance then gets onLicenseExpired on every end
        /// call.
        /// </summary>
        public override void onEnd(bool reset)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKExtension.onEnd delete {0}, license {1}", reset, isLicensed));
            base.onEnd(reset);

            if (!isLicensed) {
                onLicenseExpired();
            }
        }
        protected override ConfigurationItemErrors ApplyConfigurationItems(
              DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke(string.Format("ApplyConfigurationItems Action: {0}, Step: {1}", action, stepId));

            // Reads configureVisited before it is updated below. Example: a first Apply on step X
            // yields applyVisited true and then clears configureVisited, so a later Apply yields
            // false.
            applyVisited  = configureVisited && action == DataDrivenConfigurationController.ApplyConfigurationAction.Apply;
            
            if (action != DataDrivenConfigurationController.ApplyConfigurationAction.Configure &&
                    stepId != @namespace) configureVisited = false;

            // The @namespace step skips the base entirely and reports no errors.
            if (stepId == @namespace) return null;

            base.ApplyConfigurationItems(action, stepId, values);

            // The license key is applied only when the base recorded no errors and a key object
            // exists, i.e. for non-managers.
            if (eDict.Count == 0 && !isLicenseManager)
            {
                var receivedChangedLicenseKey  = Attributes.ContainsKey("licensekey"); 
                // applyKey gets whether the attribute arrived, whether it changed, and the stored
                // key, which is refreshed from nd only on a change.
                var changedLicenseKey          = receivedChangedLicenseKey && Attributes["licensekey"].Changed;

                if (changedLicenseKey)  _licenseKey   = nd.getString("licensekey");

                get_license().applyKey(receivedChangedLicenseKey, changedLicenseKey, _licenseKey);
            }

            onConsole?.Invoke("ApplyConfigurationItems End");

            return handleApplyConfigurationItemsReturn();
        }
        // Establishes the configuration steps.
        protected override void establishConfiguration(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            onConsole?.Invoke("establishConfiguration");

            // Definition items are filled in before the controller is built from nd.Args; the same
            // controller is shared with nd.
            CPLLCIO.fillIn(nd.Args.Definition.Items);
            ConfigurationController = new DelegateDataDrivenConfigurationController(nd.Args, func);
            nd.ConfigurationController = ConfigurationController;
        }
        public static bool nativePools(DriverControllerCreationArgs args)
        {
            return false;
        }
        /// <summary>
        /// While a poller exists after an Apply, errors valued "Configuration" are removed from
        /// eDict before the base builds the result.
        /// </summary>
        public ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            onConsole?.Invoke(string.Format("handleApplyConfigurationItemsReturn {0}", applyVisited));
            if (applyVisited)
            {
                bool polling;
                lock (reboundLock)
                {
                    polling = poller != null;
                }
                if (polling)
                {
                    // Keys are gathered first because removing from eDict while enumerating it
                    // would throw.
                    var rebindErrors = new List<string>();
                    foreach (var eItem in eDict)
                    {
                        if (eItem.Value == "Configuration")
                        {
                            rebindErrors.Add(eItem.Key);
                        }
                    }
                    foreach (var removeKey in rebindErrors)
                        eDict.Remove(removeKey);

                    if (rebindErrors.Count > 0)
                        onConsole?.Invoke("Rebind while configured - Errors Ignored");
                }
            }

            return base.handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        /// These helpers record the matching error into eDict through CPLLCIO, using nd.
        /// </summary>
        protected void invalidIPAddress()
        {
            onConsole?.Invoke("invalidIPAddress");
            CPLLCIO.invalidIPAddress(eDict, nd);
        }
        protected void invalidUsernamePassword()
        {
            onConsole?.Invoke("invalidUsernamePassword");
            CPLLCIO.invalidUsernamePassword(eDict, nd);
        }
        protected void invalidToken()
        {
            onConsole?.Invoke("invalidToken");
            CPLLCIO.invalidToken(eDict, nd);
        }
        protected void invalidURL()
        {
            onConsole?.Invoke("invalidURL");
            CPLLCIO.invalidURL(eDict, nd);
        }

        private void writeLog(string str)
        {
            debuggingSwitch.Log(str);
        }
        /// <summary>
        /// Debug output also turns on when the init logger has debug enabled; a null Resources or
        /// logger counts as off.
        /// </summary>
        private bool alsoOnIf()
        {
            return Resources?.InitLogger?.DebugEnabled == true;
        }
        /// <summary>
        /// Acts only when the key's state differs from isLicensed, calling onIsLicensed or
        /// onLicenseExpired and then licenseStateChanged.
        /// </summary>
        private void licenseUpdated()
        {
            onConsole?.Invoke(string.Format("licenseUpdated isLicensed {0}, current {1}", get_license().isLicensed, isLicensed));

            if (isLicensed == get_license().isLicensed) return;

            isLicensed = get_license().isLicensed;
            
            if (isLicensed)
                 onIsLicensed();
            else onLicenseExpired();

            licenseStateChanged(isLicensed);
        }
    }
}
