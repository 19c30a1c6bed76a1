/*
 * A plain data holder for an error reply: a source number, a message text and a version string.
 * Each is a lowercase public get/set property, so Newtonsoft.Json can fill it by name.
 */
using Newtonsoft.Json;

namespace SOLNOTEC.Devices {
    public class CrestronHomeJSONError {
        private int mErrorSource;
        private string mErrorMessage;
        private string mVersion;

        /// <summary>
        /// The public parameterless constructor lets a serializer create instances. Until something
        /// is assigned, errorSource is 0 and both strings are null.
        /// </summary>
        public CrestronHomeJSONError() {
            // default constructor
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
