namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// What a UI button shows and does: its text, the text on the page, its icon, and whether it is
    /// active, has an action and brings configuration attributes of its own.
    /// </summary>
    public class CPLLCSDKUIXButton
    {
        public string text { get; set; } = string.Empty;
        public string uiText { get; set; } = string.Empty;
        public string icon { get; set; } = string.Empty;
        public bool active { get; set; }
        public bool hasAction { get; set; }
        public bool noAttributes { get; set; }
    }
}
