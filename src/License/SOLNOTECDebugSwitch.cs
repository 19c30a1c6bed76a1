using SOLNOTEC.Support;
using Crestron.SimplSharp;
using System;
using System.Reflection;

namespace SOLNOTEC.License
{
    /// <summary>
    /// Logs messages to either console, or a file, through <see cref="SOLNOTECLogger"/> APIs.
    /// </summary>
    public class SOLNOTECDebugSwitch : IDisposable
    {
        /// <summary>
        /// Attach to receive the state change logic.
        /// </summary>
        public Action<bool> onChanged;

        /// <summary>
        /// Attach to receive exceptions here.
        /// </summary>
        public Action<string, Exception> onException;

        /// <summary>
        /// Attach to receive status messages that don't require a debug state change.
        /// </summary>
        public Action<string> onConsole;

        /// <summary>
        /// Optional function which forces the switch ON while the check is true (polled in 30 seconds).
        /// </summary>
        public Func<bool> alsoOn;

        private bool _isOn;
        private readonly Assembly driver;
        private readonly string driverModule;
        private readonly bool assemblyTrace;

        private SOLNOTECLogger _Logger = new SOLNOTECLogger();
        public SOLNOTECLogger Logger => _Logger;

        private SOLNOTECFileFlag triggerProgram;
        private SOLNOTECFileFlag triggerAssembly;

        private SOLNOTECPolling poller;
        private bool alsoOnState = false;
        public bool isOn => _isOn;

        private bool myDisposed;

        private string _driverVersion = "Unknown";
        public string driverVersion => _driverVersion;

        /// <summary>
        /// Creates the debug switch for a driver assembly.
        /// </summary>
        /// <param name="module">A unique name for the job, ex: RelayLogic</param>
        /// <param name="atStart">Whether or not debug is turned on as the driver starts</param>
        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
        {
            driver = assembly;
            driverModule = module;
            // Fixed for the object's lifetime. When true, checkFlags always keeps debug on, and
            // neither flag files nor alsoOn can turn it off.
            assemblyTrace = atStart;
            _isOn = atStart;
            // Starts the logger here so messages logged before Start are already captured.
            if (isOn) { startLogger(); }
        }

        public void Dispose()
        {
            onConsole?.Invoke("Turning off debug...");
            myDisposed = true;
            poller?.Dispose();
            triggerProgram?.Dispose();
            triggerAssembly?.Dispose();
            Logger?.Stop();
        }

        /// <summary>
        /// Starts the debug switch and log-watcher immediately.
        /// </summary>
        public void Start()
        {
            string driverName = driver.GetName().Name;
            _driverVersion = SOLNOTECLicenseFiles.driverVersion(driver);
            if (driverVersion == string.Empty) { _driverVersion = "Unknown"; }

            onConsole?.Invoke("Starting debug on Driver " + driverName);
            if (assemblyTrace == true) { CrestronConsole.PrintLine(driverModule + ": (v:" + driverVersion + ") Enabling debug flag via program file."); }

            // One flag is named after this driver and one is shared under "SOLNOTEC". Either being
            // set turns debug on.
            triggerProgram = new SOLNOTECFileFlag(@"SOLNOTEC\Debug\On", driverName);
            triggerAssembly = new SOLNOTECFileFlag(@"SOLNOTEC\Debug\On", "SOLNOTEC");
            foreach (SOLNOTECFileFlag flag in new SOLNOTECFileFlag[] { triggerProgram, triggerAssembly })
            {
                flag.onException = exception;
                flag.onChanged = checkFlags;
                flag.Start();
            }

            // Polling is not always useful, but at other times it is. Trigger it with a lambda.
            if (alsoOn == null) { return; }
            // Polling exists only if alsoOn was assigned before Start. Assigning it afterwards is
            // never polled.
            poller = new SOLNOTECPolling();
            poller.lowPriority = false;
            poller.onException = exception;
            poller.onTimedout = pollIt;
            poller.Start(30);
            // Polls once right away so a true alsoOn takes effect without waiting 30 seconds.
            pollIt();
        }

        /// <summary>
        /// Poll our lambda to see if we should be on.
        /// </summary>
        private void pollIt()
        {
            if (myDisposed) { return; }

            // Check our poll.
            bool pollSaysOn = false;
            // A throwing alsoOn counts as false, which can switch debug off if it was on because
            // of the poll.
            try { pollSaysOn = (alsoOn?.Invoke() ?? false); }
            catch (Exception ex) { onException?.Invoke("alsoOn Polling", ex); }

            // No change to poll.
            if (pollSaysOn == alsoOnState) { return; }
            // checkFlags runs only when the poll result changes, not on every tick.
            alsoOnState = pollSaysOn;
            checkFlags();
        }

        public void Log(string message)
        {
            Logger.Log(message);
        }

        private object flagLock = new object();
        private void checkFlags()
        {
            onConsole?.Invoke("Checking debug flags...");
            // After Dispose this does nothing, though the console message above still prints.
            if (myDisposed) { return; }
            bool shouldBeOn = false;

            lock (flagLock)
            {
                // Turn assemblies or programs on?
                if (assemblyTrace == true || alsoOnState == true) { shouldBeOn = true; }
                else if (triggerProgram?.isSet == true || triggerAssembly?.isSet == true) { shouldBeOn = true; }

                // Chances are this is going to run more than once.
                if (shouldBeOn == isOn) { return; }
                CrestronConsole.PrintLine(driverModule + ": (v:" + driverVersion + ") Debug " + (shouldBeOn ? "ON" : "OFF") + " per Flag.");
                _isOn = shouldBeOn;
                // Only the off-to-on transition starts the logger.
                if (shouldBeOn) { startLogger(); }
            }
            
            // Trigger the client change message.
            onChanged?.Invoke(shouldBeOn);
        }

        private void startLogger()
        {
            Logger.Start();
            // Display messages are printed to the console. A handler assigned elsewhere is kept.
            if (Logger.displayMessage == null) { Logger.displayMessage = printMessage; }
        }

        private void exception(string message, Exception ex)
        {
            onException?.Invoke(message, ex);
        }

        /// <summary>
        /// The flag's bool is ignored and both flags are re-read, so either flag can keep debug on.
        /// </summary>
        private void checkFlags(bool b)
        {
            checkFlags();
        }

        private void printMessage(string message)
        {
            CrestronConsole.PrintLine(driverModule + ": (v:" + driverVersion + ") " + message);
        }
    }
}
