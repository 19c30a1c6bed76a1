namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// The device an extension is built around.
    /// </summary>
    public class SOLNOTECBaseDevice
    {
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>
    /// A device whose interface is a list of buttons.
    /// </summary>
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public string URL { get; set; } = string.Empty;
    }
}
