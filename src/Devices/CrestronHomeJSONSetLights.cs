/*
 * Wraps a list of CrestronHomeJSONSetLight commands so that several lights can be sent in one
 * object.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SOLNOTEC.Devices {
    public class CrestronHomeJSONSetLights {
        /// <summary>
        /// This starts as an empty list, so callers can Add entries right away. The setter can
        /// still replace it, including with null.
        /// </summary>
        private List<CrestronHomeJSONSetLight> mLights = new List<CrestronHomeJSONSetLight>();

        public CrestronHomeJSONSetLights() {
            // default constructor
        }

        public List<CrestronHomeJSONSetLight> lights {
            get {
                return mLights;
            }
            set {
                mLights = value;
            }
        }

    }
}
