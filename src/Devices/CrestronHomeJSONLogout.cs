/*
 * Holds a boolean status and a version string for a logout reply.
 */
using Newtonsoft.Json;

namespace SOLNOTEC.Devices {
    public class CrestronHomeJSONLogout {
        /// <summary>
        /// This is false unless it is explicitly set to true.
        /// </summary>
        private bool mStatus;
        private string mVersion;

        public CrestronHomeJSONLogout() {
            // default constructor
        }

        public bool status {
            get {
                return mStatus;
            }
            set {
                mStatus = value;
            }
        }

        public string version {
            get {
                return mVersion;
            }
            set {
                mVersion = value;
            }
        }
    }
}
