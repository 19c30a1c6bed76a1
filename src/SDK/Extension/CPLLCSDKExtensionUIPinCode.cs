using System;
using System.Text;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A pin pad in front of an extension's controls. With a pin configured the pad starts locked;
    /// typing the pin through the key actions unlocks it and the lock action locks it again.
    /// </summary>
    public class CPLLCSDKExtensionUIPinCode : IDisposable
    {
        public const string pinCode = "pinCode";

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onPinLocked;
        public Action onPinUnLocked;

        ICPLLCOwner owner;
        SOLNOTECBaseDevice device;
        CPLLCSDKDeviceSettings settings;
        SOLNOTECProperty<bool> property;
        SOLNOTECEvent unlocked;
        readonly object _pinLock = new object();
        string pin = string.Empty;
        string entry = string.Empty;
        bool locked;
        bool enabled = true;
        bool isTesting;

        /// <summary>
        /// The index names the pad: "PinCode" + index is its property (locked) and the prefix of its
        /// actions (Key0 to Key9 and Lock).
        /// </summary>
        public CPLLCSDKExtensionUIPinCode(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int index)
        {
            this.owner = owner;
            this.device = device;
            this.settings = settings;
            Name = "PinCode" + index;
        }

        string Name { get; }

        public bool hasPinCode { get { lock (_pinLock) return pin.Length > 0; } }

        bool isLocked { get { lock (_pinLock) return locked; } }

        public void Link(bool isTesting)
        {
            this.isTesting = isTesting;
            _console("Linked.");
        }

        public void establishAttributes()
        {
            owner.Base.nd.addString(pinCode, "Pin Code", "Digits that unlock the controls; empty for none", string.Empty, false, true);
        }

        /// <summary>
        /// A new pin locks the pad; an emptied one leaves it open.
        /// </summary>
        public void retrieveAttributes()
        {
            var p = owner.Base.nd.getString(pinCode) ?? string.Empty;
            lock (_pinLock)
            {
                if (p == pin) return;
                pin = p;
                entry = string.Empty;
                locked = pin.Length > 0;
            }
            _console("Pin changed - Locked: " + isLocked);
            _publish();
        }

        public void establishProperties()
        {
            property = new SOLNOTECProperty<bool>(owner, Name, "Locked", null, null, null, false, true, false, null, null, null, null, null);
            owner.Properties[Name] = property;
        }

        public void establishActions()
        {
            for (var d = 0; d < 10; d++)
            {
                var digit = (char)('0' + d);
                owner.Base.DefineAction(Name + "Key" + digit, () => key(digit));
            }
            owner.Base.DefineAction(Name + "Lock", lockPad);
        }

        public void establishEvents()
        {
            unlocked = new SOLNOTECEvent(owner, Name + "Unlocked", "Pin unlocked", false);
            owner.Events[unlocked.ID] = unlocked;
        }

        public void initializeUI() => _publish();

        /// <summary>
        /// The pad shows locked only while it is visible and a pin is set; keys count only while
        /// enabled.
        /// </summary>
        public void updateUI(bool visible, bool enabled)
        {
            this.enabled = enabled;
            if (property != null) property.Value = visible && isLocked;
        }

        /// <summary>
        /// The pad's keys and lock button, empty when there is no pin.
        /// </summary>
        public string createUI(int indent)
        {
            if (!hasPinCode) return string.Empty;
            var pad = new StringBuilder("\n" + new string(' ', indent) + "<div class=\"pin-pad\" id=\"" + Name + "\">");
            foreach (var k in "1234567890")
                pad.Append("\n" + new string(' ', indent + 2) + "<button data-action=\"" + Name + "Key" + k + "\">" + k + "</button>");
            pad.Append("\n" + new string(' ', indent + 2) + "<button data-action=\"" + Name + "Lock\">Lock</button>");
            return pad.Append("\n" + new string(' ', indent) + "</div>").ToString();
        }

        /// <summary>
        /// Digits gather until they are as long as the pin: the pin unlocks, anything else is
        /// dropped.
        /// </summary>
        void key(char digit)
        {
            bool opened;
            lock (_pinLock)
            {
                if (!locked || !enabled) return;
                entry += digit;
                if (entry.Length < pin.Length) return;
                opened = entry == pin;
                entry = string.Empty;
                if (opened) locked = false;
            }
            _console(opened ? "Unlocked." : "Wrong pin.");
            if (!opened) return;
            _publish();
            unlocked?.Trigger();
            onPinUnLocked?.Invoke();
        }

        void lockPad()
        {
            lock (_pinLock)
            {
                if (locked || pin.Length == 0) return;
                locked = true;
                entry = string.Empty;
            }
            _console("Locked.");
            _publish();
            onPinLocked?.Invoke();
        }

        void _publish()
        {
            if (property != null) property.Value = isLocked;
        }

        void _console(string text)
        {
            if (isTesting) onConsole?.Invoke(Name + " " + device?.Name + " (" + settings?.uiTitle + "): " + text);
        }

        public void Dispose()
        {
            onPinLocked = null;
            onPinUnLocked = null;
            owner?.Properties?.Remove(Name);
            if (unlocked != null) SOLNOTECEvent.Remove(owner, unlocked.ID);
        }
    }
}
