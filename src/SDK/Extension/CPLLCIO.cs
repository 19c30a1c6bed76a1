using System;
using System.Collections.Generic;
using System.Text;

using Crestron.DeviceDrivers.SDK.EntityModel;

using static SOLNOTEC.SDK.Extension.CPLLCSDKExtensionBase;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// Helpers for the configuration: debug at start, item texts and the errors a failed connection puts on items.
    /// </summary>
    public static class CPLLCIO
    {
        /// <summary>
        /// The error value of items that a failed connection or login marks.
        /// </summary>
        public const string configurationError = "Configuration";

        /// <summary>
        /// Debug is on as the driver starts only when the SOLNOTEC_DEBUG environment variable is "1".
        /// </summary>
        public static bool isTesting()
        {
            return Environment.GetEnvironmentVariable("SOLNOTEC_DEBUG") == "1";
        }

        /// <summary>
        /// Gives items without a label one made from their id ("httpPort" → "Http Port"), and items without a
        /// description their label.
        /// </summary>
        public static void fillIn(IEnumerable<ConfigurationItem> items)
        {
            foreach (var item in items)
            {
                if (string.IsNullOrEmpty(item.Label)) item.Label = words(item.Id ?? string.Empty);
                if (string.IsNullOrEmpty(item.Description)) item.Description = item.Label;
            }
        }

        private static string words(string id)
        {
            var sb = new StringBuilder();
            for (var i = 0; i < id.Length; i++)
            {
                if (i > 0 && char.IsUpper(id[i]) && !char.IsUpper(id[i - 1])) sb.Append(' ');
                sb.Append(i == 0 ? char.ToUpperInvariant(id[i]) : id[i]);
            }
            return sb.ToString();
        }

        public static void invalidIPAddress(Dictionary<string, string> eDict, CPLLCSDKNamedData nd) => mark(eDict, address);

        public static void invalidUsernamePassword(Dictionary<string, string> eDict, CPLLCSDKNamedData nd) => mark(eDict, username, password);

        public static void invalidToken(Dictionary<string, string> eDict, CPLLCSDKNamedData nd) => mark(eDict, password);

        public static void invalidURL(Dictionary<string, string> eDict, CPLLCSDKNamedData nd) => mark(eDict, address);

        private static void mark(Dictionary<string, string> eDict, params string[] keys)
        {
            foreach (var key in keys) eDict[key] = configurationError;
        }
    }
}
