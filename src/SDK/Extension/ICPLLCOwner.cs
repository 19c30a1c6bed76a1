using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// The extension as its device helpers and UI parts see it.
    /// </summary>
    public interface ICPLLCOwner
    {
        CPLLCSDKDeviceSettings Settings { get; }
        bool isTesting { get; }
        bool isLicensed { get; }
        bool initializing { get; }
        bool isInitialized { get; set; }
        bool isEnabled { get; }
        IDictionary<string, SOLNOTECProperty> Properties { get; }
        IDictionary<string, SOLNOTECEvent> Events { get; }
        CPLLCSDKExtensionBase Base { get; }

        /// <summary>
        /// Starts the extension's attribute set; items added until endExtension belong to it.
        /// </summary>
        void beginExtension(bool connection, bool clear);
        /// <summary>
        /// Ends the attribute set and makes it the configuration applied through func.
        /// </summary>
        void endExtension(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);
    }

    /// <summary>
    /// A device helper that an extension links (e.g. a button list or a media player).
    /// </summary>
    public interface ICPLLCDevice
    {
    }

    /// <summary>
    /// A device helper that brings its own attributes, properties, actions and events.
    /// </summary>
    public interface ICPLLCDeviceExtension
    {
        /// <summary>
        /// The owner's licence state changed.
        /// </summary>
        void licenseStateChanged(bool state);
    }
}
