/*
 * Holds the result of a set command. It has a status string, an error message, a list of integers
 * taken from an errorDevices key, and a version string.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SOLNOTEC.Devices {
    public class CrestronHomeJSONSetState {
        private string mStatus;
        private string mErrorMessage;
        /// <summary>
        /// This stays null unless it is assigned; no empty list is created. Check for null before
        /// reading it.
        /// </summary>
        private List<int> mErrorDevices;
        private string mVersion;

        public CrestronHomeJSONSetState() {
            // default constructor
        }

        /// <summary>
        /// Status is kept as free text; no fixed set of values is enforced here.
        /// </summary>
        public string status {
            get {
                return mStatus;
            }
            set {
                mStatus = value;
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

        public List<int> errorDevices {
            get {
                return mErrorDevices;
            }
            set {
                mErrorDevices = value;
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
