using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// The screen's own configuration: the title the page and the tile show.
    /// </summary>
    public class CPLLCSDKExtensionUIScreen : IDisposable
    {
        public const string screenTitle = "screenTitle";

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        ICPLLCOwner owner;
        SOLNOTECBaseDevice device;
        CPLLCSDKDeviceSettings settings;

        public CPLLCSDKExtensionUIScreen(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int index)
        {
            this.owner = owner;
            this.device = device;
            this.settings = settings;
        }

        /// <summary>
        /// The title item starts as the configured title, or the device's name when there is none.
        /// </summary>
        public void establishAttributes()
        {
            var title = string.IsNullOrEmpty(settings.uiTitle) ? device?.Name : settings.uiTitle;
            owner.Base.nd.addString(screenTitle, "Title", "The title shown on the page", title ?? string.Empty, false, false);
        }

        /// <summary>
        /// An empty title keeps the one there is.
        /// </summary>
        public void retrieveAttributes()
        {
            try
            {
                var title = owner.Base.nd.getString(screenTitle);
                if (!string.IsNullOrEmpty(title)) settings.uiTitle = title;
                onConsole?.Invoke("Screen - Retrieve Attributes - Title: " + settings.uiTitle);
            }
            catch (Exception _) { onException?.Invoke("Screen attributes", _); }
        }

        public void Dispose()
        {
            onConsole = null;
            onException = null;
        }
    }
}
