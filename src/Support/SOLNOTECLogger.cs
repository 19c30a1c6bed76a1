using System;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Passes logged messages, time-stamped, to displayMessage while started.
    /// </summary>
    public class SOLNOTECLogger
    {
        public Action<string> displayMessage;

        private volatile bool started;

        public void Start()
        {
            started = true;
        }

        /// <summary>
        /// Messages logged after Stop are dropped.
        /// </summary>
        public void Stop()
        {
            started = false;
        }

        public void Log(string message)
        {
            if (!started)
                return;
            displayMessage?.Invoke($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}");
        }
    }
}
