using System;

namespace SOLNOTEC.SDK.TwoN.Intercom
{
    public partial class Extension
    {
        // Attribute keys of the camera step and of the saved camera id.
        private const string camEnable = "camEnable";
        private const string homeUsername = "homeUsername";
        private const string homePassword = "homePassword";
        private const string token = "token";

        /// <summary>
        /// Links the intercom. Links run one at a time under settingsLock, and a result is dropped when a
        /// newer connection tuple was applied meanwhile or the extension is shutting down. A failed link is
        /// handed to the reconnect poller, which runs it again with back-off.
        /// </summary>
        private void linkDevice(string host, int port, string user, string pass, string connection)
        {
            onConsole?.Invoke(string.Format("{0}.linkDevice {1}:{2} {3}", "TwoNIntercom", host, port, user));

            try
            {
                lock (settingsLock)
                {
                    var linked = device.Link(host, port, user, pass);

                    lock (connectionLock)
                        if (connection != lastConnection || shuttingDown)
                        {
                            onConsole?.Invoke("DCoM.linkDevice result dropped");
                            return;
                        }

                    if (linked) linkDone();
                    else linkAgain(() => linkDevice(host, port, user, pass, connection));
                }
            } catch(Exception ex) { onException("DCoM.linkDevice", ex); }
        }

        /// <summary>
        /// button is zero-based. The camera is shown by triggering the intercom's switch of that number; a
        /// refused trigger is written to the error log.
        /// </summary>
        private void showCamera(int button, int camera)
        {
            onConsole?.Invoke(string.Format("{0}.showCamera {1} {2}", "TwoNIntercom", button, camera));

            try
            {
                if (shuttingDown) return;
                if (!device.triggerSwitch(camera))
                    onErrorLog(string.Format("Button {0}: switch {1} could not be triggered", button + 1, camera));
            } catch(Exception ex) { onException("DCoM.showCamera", ex); }
        }
    }
}
