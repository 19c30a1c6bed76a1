/*
 * Holds what every device client shares. The delegate fields are assigned by a host, which hears
 * through them about console text, exceptions, address and login failures, begin and end, and
 * relay devices being added or updated. The class also keeps link and online flags and identity
 * strings, which start empty rather than null.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Base of the device clients: their identity, link state and the callbacks they report
    /// through.
    /// </summary>
    public class SOLNOTECBaseActions : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onInvalidIP;
        public Action onInvalidLogin;
        public Action<string> onError;
        public Action onBegin;
        public Action onEnd;
        public Action<SOLNOTECRelayDevice> onAdd;
        public Action<SOLNOTECRelayDevice> onUpdate;

        public bool isLinked { get; set; }
        public bool isOnline { get; set; }

        public string Address { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string MAC { get; set; } = string.Empty;
        public string FirmwareVersion { get; set; } = string.Empty;

        /// <summary>
        /// Does nothing here; it is virtual so a derived client can release what it holds.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }
}
