using System;
using System.IO;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A flag that is set while the file &lt;root&gt;/&lt;folder&gt;/&lt;name&gt; exists. The root is the
    /// SOLNOTEC_ROOT setting, or the current directory; backslashes in folder are mapped to '/'.
    /// After Start the file is checked every second and onChanged fires on each change.
    /// </summary>
    public class SOLNOTECFileFlag
    {
        public Action<string, Exception> onException;
        public Action<bool> onChanged;

        private readonly string path;
        private readonly object locker = new object();
        private Timer timer;
        private volatile bool set;
        private volatile bool disposed;

        public bool isSet => set;

        public SOLNOTECFileFlag(string folder, string name)
        {
            string root = Environment.GetEnvironmentVariable("SOLNOTEC_ROOT");
            if (string.IsNullOrEmpty(root))
                root = Directory.GetCurrentDirectory();
            path = Path.Combine(root, folder.Replace('\\', '/'), name);
        }

        /// <summary>
        /// Checks right away, so a flag already set is reported here, then every second.
        /// </summary>
        public void Start()
        {
            check(null);
            timer = new Timer(check, null, 1000, 1000);
        }

        private void check(object state)
        {
            if (disposed)
                return;
            try
            {
                // Checks do not overlap, so each change is reported once.
                lock (locker)
                {
                    bool now = File.Exists(path);
                    if (now == set)
                        return;
                    set = now;
                    onChanged?.Invoke(now);
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECFileFlag " + path, ex);
            }
        }

        public void Dispose()
        {
            disposed = true;
            timer?.Dispose();
        }
    }
}
