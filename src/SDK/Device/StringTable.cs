namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Texts by id. No table is shipped, so a text is its id's digits.
    /// </summary>
    public static class StringTable
    {
        public static string Lookup(int id)
        {
            return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
