using System.Collections.Generic;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// What an extension offers and its defaults: connection, licence, UI and events.
    /// </summary>
    public class CPLLCSDKDeviceSettings
    {
        public bool isExtension { get; set; }
        public bool isDevice { get; set; }
        public bool useSaveState { get; set; }
        public bool isTesting { get; set; }

        // Licence: product id and bundle asked for at the licence server.
        public string licenseKey { get; set; } = string.Empty;
        public string licenseBundle { get; set; } = string.Empty;

        // Connection step: address and port when isTcp, username and password when hasLogin.
        public bool isTcp { get; set; }
        public string defHost { get; set; } = string.Empty;
        public int defPort { get; set; }
        public bool hasLogin { get; set; }
        public string defUsername { get; set; } = string.Empty;
        public string defPassword { get; set; } = string.Empty;

        // UI.
        public string coverType { get; set; } = string.Empty;
        public string uiTitle { get; set; } = string.Empty;
        public string iconOpen { get; set; } = string.Empty;
        public string iconClose { get; set; } = string.Empty;
        public bool promptScreen { get; set; }
        public bool promptClick { get; set; }
        public bool promptFields { get; set; }
        public bool promptPin { get; set; }
        public bool promptAuto { get; set; }
        public bool promptFeedback { get; set; }
        public bool promptTileOnly { get; set; }
        public bool promptPolling { get; set; }
        public bool promptIcons { get; set; }
        public bool defClick { get; set; }
        public bool defFeedback { get; set; }
        public bool defHome { get; set; }
        public bool defRoom { get; set; }
        public bool defTileOnly { get; set; }

        /// <summary>
        /// The names of the events the device raises; each becomes a driver event.
        /// </summary>
        public List<string> deviceEvents { get; set; } = new List<string>();

        /// <summary>
        /// The extension has a screen (page properties).
        /// </summary>
        public bool hasUi { get; set; } = true;
        public bool hasEnableDisable { get; set; }
        public bool hasPin { get; set; }
        public bool hasEvents { get; set; } = true;
        public bool hasHome => defHome;
        public bool hasRoom => defRoom;
        public bool hasTileOnly => defTileOnly;
    }
}
