/*
 * Holds an auth key together with an error source and message, so one object can carry either a
 * successful login or a failure. A version string is also included.
 */
using Newtonsoft.Json;

namespace SOLNOTEC.Devices {
    public class CrestronHomeJSONLogin {
        /// <summary>
        /// This is null when it is never assigned, for example when the source JSON has no such
        /// key.
        /// </summary>
        private string mAuthkey;
        private string mVersion;
        /// <summary>
        /// This defaults to 0 when no error field is present.
        /// </summary>
        private int mErrorSource;
        private string mErrorMessage;

        public CrestronHomeJSONLogin() {
            // default constructor
        }

        public string authkey {
            get {
                return mAuthkey;
            }
            set {
                mAuthkey = value;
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

        public int errorSource {
            get {
                return mErrorSource;
            }
            set {
                mErrorSource = value;
            }
        }

        public string errorMessage {
            get {
                return mErrorMessage;
            }
            set {
                mErrorMessage = value;
            }
        }
    }
}
