using Crestron.SimplSharp;
using System;
using System.Text.RegularExpressions;

namespace SOLNOTEC.License
{
    /// <summary>
    /// A class that is designed to determine the version of Home, safely and with class-scope variables.
    /// 
    /// The version is polled from the control system console and cached once found; failed polls are retried.
    /// </summary>
    public static class SOLNOTECHomeVersion
    {
        /// <summary>
        /// A variable containing the console messages; set this if you want debug messages.
        /// </summary>
        public static Action<string> onConsole;

        /// <summary>
        /// A variable containing the exceptions; set this to receive them.
        /// </summary>
        public static Action<string, Exception> onException;


        private static int vMajor;
        private static int vMinor;
        /// <summary>
        /// Empty means not yet found. Once set, it is never polled again.
        /// </summary>
        private static string _Version = string.Empty;
        private static readonly object Locker = new object();
        private static int _RetryCount;
        private static int _RetryTime;

        /// <summary>
        /// Use this to get a string containing the version of Crestron Home we're running on, ex: "1.37.399 SP3 Official" or "1.39.152 SP3 Official"
        /// </summary>
        /// <returns>A String containing the firmware version.</returns>
        public static string version()
        {
            onConsole?.Invoke("Retrieving version of home.");
            lock (Locker)
            {
                getVersion();
                // Returns an empty string if no poll has succeeded yet.
                return _Version;
            }
        }

        /// <summary>
        /// Use this to test and see if the system's firmware version is equal to or higher than major.minor
        /// </summary>
        /// <param name="major">Version number ex: 1.37.399, 1 is the major</param>
        /// <param name="minor">Version number ex: 1.37.399, 37 is the minor</param>
        /// <returns>A boolean indicating whether or not the system is above a certain version (as an integer, not a string comparison)</returns>
        public static bool atLeast(int major, int minor, bool unknown=false)
        {
            onConsole?.Invoke($"Testing for version at least {major}.{minor}");
            lock (Locker)
            {
                getVersion();
                // unknown is the answer while the version could not be read, including during
                // retry throttling.
                if (_Version == string.Empty) { return unknown; }
                // Compares as integers. For example, 1.37 against 1.4 gives 37 >= 4, so it is
                // true, where a string comparison would say false.
                return (vMajor > major || (vMajor == major && vMinor >= minor));
            }
        }
        private static void getVersion()
        {
            if (_Version != string.Empty) { return; }
            // After three attempts, a new poll runs only if 60000 ms have passed since the last
            // one. Unchecked int subtraction keeps this right across TickCount wraparound.
            if (_RetryCount >= 3 && Environment.TickCount - _RetryTime < 60000) { return; }
            _RetryCount += 1;
            _RetryTime = Environment.TickCount;
            onConsole?.Invoke($"Running Version poll attempt #{_RetryCount}...");
            try
            {
                string buffer = string.Empty;

                // status is only logged. Whether the version is taken depends solely on the regex
                // match.
                bool status = CrestronConsole.SendControlSystemCommand("version", ref buffer);

                Match match = versionStringMatch(buffer);
                onConsole?.Invoke($"Pull: {status}, Version Match: {match.Success}");

                // Didn't like the result of that call.
                if (!match.Success) { return; }

                // Do the extraction.
                vMajor = int.Parse(match.Groups[2].Value);
                vMinor = int.Parse(match.Groups[3].Value);
                // Assigned last, so vMajor and vMinor are already set when the version first reads
                // as known.
                _Version = match.Groups[1].Value;
            }
            catch (Exception ex) { onException?.Invoke("version polling", ex); }
        }
        private static Match versionStringMatch(string buffer)
        {
            onConsole?.Invoke($"Version Polling: Searching for version number... (buffer not shown)");

            // We use two "key words" if two command processing interfaces are used:
            // "version string:TSW-760 L1Comm(1018):$version string:2.12.547"
            // "properties:model:TSW-760,id:,version:1.37.399,prefix:,default:0, L1Comm(1018):$properties"
            Match match = Match.Empty;
            // Keys are tried in order, and the first key that matches wins.
            foreach (string key in new string[] { "version string", "version" })
            {
                // Example: "version:1.37.399," gives group 1 "1.37.399", group 2 "1" and group 3
                // "37". Group 1 stops at whitespace or a comma. A null buffer is searched as
                // empty.
                match = Regex.Match(buffer ?? string.Empty, Regex.Escape(key) + @"\s*:\s*((\d+)\.(\d+)[^\s,]*)");
                if (match.Success) { break; }
            }
            return match;
        }
    }
}
