/*
 * Holds one shade command: a target id and an integer position.
 */
using Newtonsoft.Json;

namespace SOLNOTEC.Devices {
    public class CrestronHomeJSONSetShade {
        private int mId;
        /// <summary>
        /// The position is stored without any range check.
        /// </summary>
        private int mPosition;

        public CrestronHomeJSONSetShade() {
            // default constructor
        }

        public int id {
            get {
                return mId;
            }
            set {
                mId = value;
            }
        }

        public int position {
            get {
                return mPosition;
            }
            set {
                mPosition = value;
            }
        }

        
    }
}
