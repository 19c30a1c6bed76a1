namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A button list of which one button at a time is selected: a press selects it. Current (the selected
    /// button's name, null when none) is published as item+"Current", the mode as item+"Mode"; coverType is
    /// the mode while idle.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        private readonly object selectLock = new object();
        private readonly string coverType;
        private int selected = -1;
        private string mode;

        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner ui, string coverType, int index, string item, int number) : base(ui, index, item, number)
        {
            this.coverType = coverType;
            mode = coverType;
        }

        public string Current
        {
            get { lock (selectLock) return selected < 0 ? null : Name(selected); }
        }

        public string Mode
        {
            get { lock (selectLock) return mode; }
        }

        /// <summary>
        /// An empty mode goes back to idle (coverType).
        /// </summary>
        public void setMode(string mode)
        {
            lock (selectLock) this.mode = string.IsNullOrEmpty(mode) ? coverType : mode;
            publish();
        }

        public override void establishProperties()
        {
            base.establishProperties();
            owner.Properties[Item + "Current"] = new SOLNOTECProperty<string>(owner, Item + "Current", null, null, null, null, false, true, false, null, null, null, null, null);
            owner.Properties[Item + "Mode"] = new SOLNOTECProperty<string>(owner, Item + "Mode", null, null, null, null, false, true, false, null, null, null, null, null);
            publish();
        }

        protected override void pressed(int button)
        {
            lock (selectLock) selected = button;
            publish();
            base.pressed(button);
        }

        public override void updateUI()
        {
            base.updateUI();
            publish();
        }

        private void publish()
        {
            SOLNOTECProperty p;
            if (owner.Properties.TryGetValue(Item + "Current", out p)) ((SOLNOTECProperty<string>)p).Value = Current ?? string.Empty;
            if (owner.Properties.TryGetValue(Item + "Mode", out p)) ((SOLNOTECProperty<string>)p).Value = Mode;
        }
    }
}
