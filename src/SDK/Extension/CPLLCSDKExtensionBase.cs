using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// The driver entity an extension is built on: its configuration items and values (nd), the errors of a
    /// configuration round (eDict), its published properties and events, logging and licence reporting.
    /// </summary>
    public abstract class CPLLCSDKExtensionBase : DriverEntity, ICPLLCOwner, IDisposable
    {
        // Configuration steps and items.
        public const string @namespace = "namespace";
        public const string connectionStep = "connection";
        public const string extensionStep = "extension";
        public const string address = "address";
        public const string username = "username";
        public const string password = "password";
        public const string httpPort = "httpPort";
        public const string licensekey = "licensekey";

        // Console prefix, property keys and event names.
        public const string consoleDriverBegin = "SOLNOTEC ";
        public const string ePropAvailable = "Available";
        public const string ePropTitle = "Title";
        public const string ePropTitleDesc = "TitleDesc";
        public const string ePropVisibleHtml = "VisibleHtml";
        public const string ePropVisibleJsonControl = "VisibleJsonControl";
        public const string ePropVisibleTablet = "VisibleTablet";
        public const string ePropVisibleMobile = "VisibleMobile";
        public const string evNamButton = "Playback Started";
        public const string evValButton = "Playback Stopped";
        public const string evNamNotify = "Playback Paused";
        public const string evValNotify = "Playback Resumed";
        public const string evNamTitleChanged = "Offline";
        public const string evValTitleChanged = "Online";
        public const string evNamPlayMovie = "Movie Started";
        public const string evNamPlayEpisode = "Episode Started";
        public const string evNamPlayMusic = "Music Started";
        public const string evNamPlayVideo = "Video Started";

        private static readonly string[] propertiesUI = { ePropVisibleHtml, ePropVisibleJsonControl, ePropVisibleTablet, ePropVisibleMobile };
        private static readonly string[] propertiesMain = { ePropTitle, ePropTitleDesc };

        private readonly List<ICPLLCDeviceExtension> deviceExtensions = new List<ICPLLCDeviceExtension>();
        private bool noUI;

        public Action<string> onConsole;

        public readonly CPLLCSDKNamedData nd = new CPLLCSDKNamedData();
        protected readonly Dictionary<string, string> eDict = new Dictionary<string, string>();
        protected string _module;
        protected string _licenseKey;

        /// <summary>
        /// text is printed when debug is on at start.
        /// </summary>
        protected CPLLCSDKExtensionBase(DriverControllerCreationArgs args, DriverImplementationResources resources, string text)
        {
            Resources = resources;
            if (CPLLCIO.isTesting()) toConsole(text);
        }

        public DriverEntity Entity { get; protected set; }
        public CPLLCSDKExtensionBase Base { get; protected set; }
        public SOLNOTECBaseDevice Device { get; set; }
        public CPLLCSDKDeviceSettings Settings { get; set; }
        public DriverImplementationResources Resources { get; }
        public bool isTesting { get; set; }
        public bool isLicensed { get; protected set; }
        /// <summary>
        /// True until the first configuration round ends.
        /// </summary>
        public bool initializing { get; private set; } = true;
        public bool isInitialized { get; set; }
        public bool isEnabled { get; protected set; } = true;
        /// <summary>
        /// The last configuration round ended with errors.
        /// </summary>
        public bool _hasError { get; private set; }
        public IDictionary<string, SOLNOTECProperty> Properties { get; } = new ConcurrentDictionary<string, SOLNOTECProperty>();
        public IDictionary<string, SOLNOTECEvent> Events { get; } = new ConcurrentDictionary<string, SOLNOTECEvent>();
        public IDictionary<string, CPLLCSDKAttribute> Attributes => nd.Attributes;

        /// <summary>
        /// Starts the attribute set. clear drops all earlier items and values. With connection the connection
        /// step (from Settings, with the licence key) and the namespace step come first. Items added until
        /// endExtension go to the extension step.
        /// </summary>
        public void beginExtension(bool connection, bool clear)
        {
            onConsole?.Invoke(string.Format("beginExtension connection {0}, clear {1}", connection, clear));
            if (clear) nd.clear();
            if (connection)
            {
                nd.Step = connectionStep;
                if (Settings?.isTcp == true)
                {
                    nd.addString(address, "Address", "The IP address or name of the device", Settings.defHost, false, false);
                    nd.addLong(httpPort, "Port", "The HTTP(S) port of the device", Settings.defPort, 1, 65535);
                }
                if (Settings?.hasLogin == true)
                {
                    nd.addString(username, "Username", "The username of the device", Settings.defUsername, false, false);
                    nd.addString(password, "Password", "The password of the device", Settings.defPassword, false, true);
                }
                nd.addString(licensekey, "License Key", "The license key of this extension", string.Empty, false, false);
                nd.Step = @namespace;
                nd.addString(@namespace, "Namespace", (Device as SOLNOTECListButtonsDevice)?.URL ?? Device?.Name, _module, true, false);
            }
            nd.Step = extensionStep;
        }

        /// <summary>
        /// Ends the attribute set and makes it the configuration applied through func.
        /// </summary>
        public void endExtension(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            onConsole?.Invoke("endExtension");
            establishConfiguration(func);
        }

        protected abstract void establishConfiguration(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);

        /// <summary>
        /// Stores the values of a step: each is converted to its item's type and marked Received, and Changed
        /// when it differs. Values an item refuses (e.g. a port outside 1-65535) become errors.
        /// </summary>
        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            eDict.Clear();
            nd.resetFlags();
            foreach (var v in values ?? new Dictionary<string, DriverEntityValue?>())
            {
                var error = nd.apply(v.Key, v.Value?.Value);
                if (error != null) eDict[v.Key] = error;
            }
            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        /// The errors of this round, or null when there are none.
        /// </summary>
        public ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            _hasError = eDict.Count > 0;
            return _hasError ? new ConfigurationItemErrors(eDict) : null;
        }

        /// <summary>
        /// The end of a configuration round.
        /// </summary>
        public void onEnd()
        {
            onEnd(false);
        }

        /// <summary>
        /// Ends initializing; reset also deletes the saved values.
        /// </summary>
        public virtual void onEnd(bool reset)
        {
            if (reset) nd.clearSaved();
            initializing = false;
        }

        public virtual void onInitialize()
        {
        }

        public virtual void onUpdate()
        {
        }

        /// <summary>
        /// Creates the page properties (html, script, tablet and mobile text) unless they were removed.
        /// </summary>
        public void establishPropertiesUI()
        {
            if (!noUI) foreach (var key in propertiesUI) Properties[key] = newString(key);
        }

        /// <summary>
        /// Creates the title properties.
        /// </summary>
        public void establishPropertiesMain()
        {
            foreach (var key in propertiesMain) Properties[key] = newString(key);
        }

        private SOLNOTECProperty<string> newString(string key) => new SOLNOTECProperty<string>(this, key, null, null, null, null, false, true, false, null, null, null, null, null) { Value = string.Empty };

        /// <summary>
        /// For an extension without UI: drops the page properties and keeps them from being made.
        /// </summary>
        protected void removePropertiesUI()
        {
            noUI = true;
            foreach (var key in propertiesUI) Properties.Remove(key);
        }

        /// <summary>
        /// A device extension added here is told of every licence change.
        /// </summary>
        public void addDeviceExtension(ICPLLCDeviceExtension extension)
        {
            lock (deviceExtensions) deviceExtensions.Add(extension);
        }

        protected void licenseStateChanged(bool state)
        {
            ICPLLCDeviceExtension[] all;
            lock (deviceExtensions) all = deviceExtensions.ToArray();
            foreach (var e in all) e.licenseStateChanged(state);
        }

        protected void onLicenseExpired()
        {
            onErrorLog(string.Format("{0}{1}: the license has expired or is not valid", consoleDriverBegin, _module));
        }

        protected void onIsLicensed()
        {
            toConsole(string.Format("{0}{1}: the license is valid", consoleDriverBegin, _module));
        }

        /// <summary>
        /// Writes to the console and the host's error log.
        /// </summary>
        public void onException(string where, Exception ex)
        {
            onConsole?.Invoke(string.Format("Exception in {0}: {1}", where, ex));
            onErrorLog(string.Format("{0}: {1}", where, ex?.Message));
        }

        public void onErrorLog(string message)
        {
            onConsole?.Invoke("Error log: " + message);
            LogError(message);
        }

        public void toConsole(string message)
        {
            CrestronConsole.PrintLine(message);
        }

        /// <summary>
        /// Removes the extension's events from the entity.
        /// </summary>
        public virtual void Dispose()
        {
            foreach (var id in Events.Keys.ToList()) SOLNOTECEvent.Remove(this, id);
        }
    }
}
