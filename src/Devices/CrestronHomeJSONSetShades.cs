/*
 * Wraps a list of CrestronHomeJSONSetShade commands for sending as a single object.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SOLNOTEC.Devices {
    public class CrestronHomeJSONSetShades {
        /// <summary>
        /// This starts as an empty list, ready for Add. Assigning through the setter replaces the
        /// list.
        /// </summary>
        private List<CrestronHomeJSONSetShade> mShades = new List<CrestronHomeJSONSetShade>();

        public CrestronHomeJSONSetShades() {
            // default constructor
        }

        public List<CrestronHomeJSONSetShade> shades {
            get {
                return mShades;
            }
            set {
                mShades = value;
            }
        }

    }
}
