using System;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// Turns an extension on or off: a boolean configuration item, its published state, an action
    /// that flips it and a pair of enabled/disabled events.
    /// </summary>
    public class CPLLCSDKExtensionUIEnableDisable : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<bool> onValueChanged;

        ICPLLCOwner owner;
        string name;
        int index;
        SOLNOTECProperty<bool> property;
        SOLNOTECChangeEvent changed;

        /// <summary>
        /// The name is the id of the configuration item, of the property and of the flip action
        /// (the name + "Toggle").
        /// </summary>
        public CPLLCSDKExtensionUIEnableDisable(ICPLLCOwner owner, string name, int index)
        {
            this.owner = owner;
            this.name = name;
            this.index = index;
        }

        /// <summary>
        /// Enabled until the configuration says otherwise.
        /// </summary>
        public bool State { get; private set; } = true;

        string ToggleAction => name + "Toggle";

        public void establishAttributes()
        {
            owner.Base.nd.addBoolean(name, "Enabled", "Turn the extension off to hide its page", true, false, false);
        }

        /// <summary>
        /// Reads the configured state; the caller applies it.
        /// </summary>
        public void retrieveAttributes()
        {
            State = owner.Base.nd.getBool(name);
            onConsole?.Invoke(name + " - Retrieve Attributes - State: " + State);
            if (property != null) property.Value = State;
            changed?.Update(!State);
        }

        public void establishProperties()
        {
            property = new SOLNOTECProperty<bool>(owner, name, "Enabled", null, null, null, false, true, false, null, null, null, null, null);
            owner.Properties[name] = property;
        }

        public void establishActions()
        {
            owner.Base.DefineAction(ToggleAction, () => setState(!State));
        }

        /// <summary>
        /// The change event's first name is raised on disabling, its second on enabling again.
        /// </summary>
        public void establishEvents()
        {
            changed = new SOLNOTECChangeEvent(owner, name + "Disabled", "Disabled", name + "Enabled", "Enabled");
            changed.Update(!State);
        }

        public void initializeUI()
        {
            if (property != null) property.Value = State;
        }

        void setState(bool state)
        {
            try
            {
                onConsole?.Invoke(string.Format("{0} ({1}) - Changed: {2}", name, index, state));
                State = state;
                if (property != null) property.Value = state;
                changed?.Update(!state);
                onValueChanged?.Invoke(state);
            }
            catch (Exception _) { onException?.Invoke(name + " changed", _); }
        }

        public void Dispose()
        {
            onValueChanged = null;
            owner?.Properties?.Remove(name);
            SOLNOTECEvent.Remove(owner, name + "Enabled");
            SOLNOTECEvent.Remove(owner, name + "Disabled");
        }
    }
}
