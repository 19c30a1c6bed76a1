/*
 * Wraps a list of CrestronHomeJSONLight entries together with a version string, as one reply
 * object with lowercase public properties.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SOLNOTEC.Devices {
    public class CrestronHomeJSONLights {
        /// <summary>
        /// This is null until it is set; unlike CrestronHomeJSONSetLights, no empty list is
        /// created.
        /// </summary>
        private List<CrestronHomeJSONLight> mLights;
        private string mVersion;

        public CrestronHomeJSONLights() {
            // default constructor
        }

        public List<CrestronHomeJSONLight> lights {
            get {
                return mLights;
            }
            set {
                mLights = value;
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
