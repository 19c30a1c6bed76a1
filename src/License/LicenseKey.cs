using System;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    /// <summary>
    /// The driver's licence as the licence server (setting SOLNOTEC_LICENSE_SERVER) states it. The
    /// server is asked for the product with the bundle and key, soon after creation and after each
    /// change of these, then every period. Licensed only while the server answers that it is; no
    /// server, no answer or a refusal leaves it unlicensed.
    /// </summary>
    public class LicenseKey
    {
        /// <summary>
        /// Fires when isLicensed flips.
        /// </summary>
        public Action onLicensed;

        public bool isLicensed => licensed;

        private const int cAnswerSeconds = 5;
        private readonly string driver;
        private readonly string version;
        private readonly long period;
        private readonly object checkLock = new object();
        private readonly Timer timer;
        private string id;
        private string bundle;
        private string key;
        private volatile bool licensed;
        private volatile bool disposed;

        /// <param name="seconds">Period of the check.</param>
        public LicenseKey(Assembly assembly, int seconds)
        {
            driver = assembly.GetName().Name;
            version = SOLNOTECLicenseFiles.driverVersion(assembly);
            period = Math.Max(1, seconds) * 1000L;
            timer = new Timer(check);
            ask();
        }

        public void setID(string id)
        {
            this.id = id;
            ask();
        }

        public void setBundle(string bundle)
        {
            this.bundle = bundle;
            ask();
        }

        /// <summary>
        /// Asks again when the key changed.
        /// </summary>
        public void applyKey(bool received, bool changed, string key)
        {
            if (!changed && key == this.key)
                return;
            this.key = key;
            ask();
        }

        /// <summary>
        /// Checks on a timer thread, so no caller waits for the server. The short delay lets
        /// setID and setBundle, made right after creation, go out in one request.
        /// </summary>
        private void ask()
        {
            if (!disposed)
                timer.Change(100, period);
        }

        private void check(object state)
        {
            lock (checkLock)
            {
                if (disposed)
                    return;
                bool now = askServer();
                if (disposed || now == licensed)
                    return;
                licensed = now;
            }
            onLicensed?.Invoke();
        }

        private bool askServer()
        {
            string server = Environment.GetEnvironmentVariable("SOLNOTEC_LICENSE_SERVER");
            if (string.IsNullOrWhiteSpace(server))
                return false;
            try
            {
                using (var http = new SOLNOTECHttp(false, true))
                {
                    if (!http.Link(server, cAnswerSeconds, "application/json"))
                        return false;
                    string body = JsonConvert.SerializeObject(new { product = id, bundle, key, driver, version });
                    string answer = http.sendString(null, "/license/check", body, null, "application/json");
                    if (!http.Succeeded || string.IsNullOrWhiteSpace(answer))
                        return false;
                    return (JToken.Parse(answer) as JObject)?.Value<bool?>("licensed") == true;
                }
            }
            catch
            {
                // An unreadable answer is a refusal.
                return false;
            }
        }

        public void Dispose()
        {
            disposed = true;
            timer.Dispose();
        }
    }
}
