using System;
using System.Linq;

using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A device whose interface is a list of buttons. Each button n (1-based) has a configuration item item+n
    /// holding its values, comma separated in Parameters order; the first value names the button.
    /// </summary>
    public class CPLLCSDKDeviceButtonList : ICPLLCDevice, ICPLLCDeviceExtension, IDisposable
    {
        private readonly ICPLLCOwner owner;
        private readonly SOLNOTECListButtonsDevice device;
        private readonly string item;
        private readonly int number;
        protected CPLLCSDKExtensionUIButtonList _list;

        private Action<string> _onConsole;
        /// <summary>
        /// Logging is passed through only while the owner is testing.
        /// </summary>
        public Action<string> onConsole { get { return (owner?.isTesting ?? true) ? _onConsole : null; } set { _onConsole = value; } }
        public Action<string, Exception> onException;
        /// <summary>
        /// Gets the zero-based button.
        /// </summary>
        public Action<int> onButtonPressed;
        public Action addAttributes;
        public string[] Parameters { get; set; } = new string[0];
        public string Example { get; set; } = string.Empty;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            this.owner = owner;
            this.device = device;
            this.item = item;
            this.number = number;
            _list = newList(item, number);
            owner.Base?.addDeviceExtension(this);
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(Ui(), 100, item, number);
        }

        protected SOLNOTECListButtonsDevice Device() => device;

        protected ICPLLCOwner Ui() => owner;

        protected CPLLCSDKDeviceSettings Config() => owner.Settings;

        /// <summary>
        /// Wires the list's presses, console and exceptions to this device.
        /// </summary>
        public void Link()
        {
            _list.onConsole = m => onConsole?.Invoke(m);
            _list.onException = onException;
            _list.onButtonPressed = button => onButtonPressed?.Invoke(button);
        }

        /// <summary>
        /// Everything between beginExtension and endExtension, including the caller's addAttributes, becomes
        /// part of one attribute set applied through func.
        /// </summary>
        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            try
            {
                owner.beginExtension(true, false);
                for (var n = 1; n <= number; n++)
                    owner.Base.nd.addString(item + n, string.Format("Button {0} ({1})", n, string.Join(", ", Parameters)), Example, string.Empty, false, false);
                addAttributes?.Invoke();
                owner.endExtension(func);
            }
            catch (Exception _) { onException?.Invoke("Establishing " + device?.Name + " Attributes", _); }
        }

        /// <summary>
        /// The trimmed values of a zero-based button.
        /// </summary>
        public string[] getValues(int button)
        {
            var text = owner.Base.nd.getString(item + (button + 1)) ?? string.Empty;
            return text.Split(',').Select(v => v.Trim()).ToArray();
        }

        /// <summary>
        /// Reads the button names from the items.
        /// </summary>
        public void RetrieveAttributes()
        {
            for (var b = 0; b < number; b++) _list.setName(b, getValues(b)[0]);
        }

        public void establishProperties()
        {
            owner.Base.establishPropertiesMain();
            _list.establishProperties();
        }

        public void establishActions() => _list.establishActions();

        /// <summary>
        /// One driver event per name in Settings.deviceEvents.
        /// </summary>
        public void establishEvents()
        {
            foreach (var name in Config().deviceEvents)
            {
                SOLNOTECEvent.Remove(owner, name);
                owner.Events[name] = new SOLNOTECEvent(owner, name, name, true) { onConsole = m => onConsole?.Invoke(m), onException = onException };
            }
        }

        /// <summary>
        /// Raises the driver event of that name; unknown names are ignored.
        /// </summary>
        public void deviceEvent(string name)
        {
            SOLNOTECEvent e;
            if (name != null && owner.Events.TryGetValue(name, out e)) e.Trigger();
        }

        public void handleInitialization() => updateUI();

        /// <summary>
        /// Publishes the title and the list once; updateUI runs this first if it has not run.
        /// </summary>
        public void updateUIInitialize()
        {
            owner.isInitialized = true;
            SOLNOTECProperty p;
            if (owner.Properties.TryGetValue(CPLLCSDKExtensionBase.ePropTitle, out p)) ((SOLNOTECProperty<string>)p).Value = device?.Name;
            if (owner.Properties.TryGetValue(CPLLCSDKExtensionBase.ePropTitleDesc, out p)) ((SOLNOTECProperty<string>)p).Value = Config().uiTitle;
            _list.updateUI();
        }

        public void updateUI()
        {
            if (!owner.isInitialized) updateUIInitialize();
            else _list.updateUI();
        }

        public void licenseStateChanged(bool state)
        {
            onConsole?.Invoke(string.Format("{0} - License changed - Licensed: {1}", device?.Name, state));
            updateUI();
        }

        public void Dispose()
        {
            _list?.Dispose();
        }
    }
}
