using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A switchable device (light, shade or a room of them).
    /// </summary>
    public abstract class SOLNOTECRelayDevice
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public string ID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;

        public bool isOn { get; set; }
        public bool isAvailable { get; set; }
        public bool isTunable { get; set; }
        public bool isInitialized { get; set; }

        public abstract void setOn();
        public abstract void setOff();

        /// <summary>
        /// True when name is this device's name, ignoring case and surrounding blanks.
        /// </summary>
        public bool isName(string name)
        {
            return string.Equals(Name?.Trim(), name?.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
