using System;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// One button of an extension page: the host's press of its action runs onButtonPressed, and
    /// its state (shown and pressable) is published as a property.
    /// </summary>
    public class CPLLCSDKExtensionUIButton : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onButtonPressed;

        ICPLLCOwner owner;
        SOLNOTECProperty<bool> state;
        SOLNOTECEvent pressed;

        /// <summary>
        /// A null name gives "Button" and the index, e.g. "Button40". The name is the id of the
        /// button's action; its property is the name + "State" and its event the name + "Pressed".
        /// </summary>
        public CPLLCSDKExtensionUIButton(ICPLLCOwner owner, string name, int index, CPLLCSDKUIXButton value)
        {
            this.owner = owner;
            Name = name ?? "Button" + index;
            Value = value ?? new CPLLCSDKUIXButton();
        }

        public string Name { get; }
        public CPLLCSDKUIXButton Value { get; }
        string StateKey => Name + "State";

        public void establishProperties()
        {
            state = new SOLNOTECProperty<bool>(owner, StateKey, Value.uiText, null, null, null, false, true, false, null, null, null, null, null);
            owner.Properties[StateKey] = state;
        }

        /// <summary>
        /// A button without an action is shown only.
        /// </summary>
        public void establishActions()
        {
            if (Value.hasAction) owner.Base.DefineAction(Name, press);
        }

        public void establishEvents()
        {
            pressed = new SOLNOTECEvent(owner, Name + "Pressed", Value.text + " pressed", false);
            owner.Events[pressed.ID] = pressed;
        }

        /// <summary>
        /// Publishes the button's state as it is configured: pressable when active.
        /// </summary>
        public void initializeUI()
        {
            if (state != null) state.Value = Value.active;
        }

        /// <summary>
        /// Takes the text and icon for the next page and publishes whether the button can be
        /// pressed: only a visible, enabled and active one can.
        /// </summary>
        public void updateUI(string text, string icon, bool visible, bool enabled)
        {
            Value.text = text;
            Value.icon = icon;
            if (state != null) state.Value = visible && enabled && Value.active;
        }

        void press()
        {
            try
            {
                onConsole?.Invoke(Name + ": pressed.");
                pressed?.Trigger();
                onButtonPressed?.Invoke();
            }
            catch (Exception _) { onException?.Invoke(Name + " pressed", _); }
        }

        public void Dispose()
        {
            onButtonPressed = null;
            owner?.Properties?.Remove(StateKey);
            if (pressed != null) SOLNOTECEvent.Remove(owner, pressed.ID);
        }
    }
}
