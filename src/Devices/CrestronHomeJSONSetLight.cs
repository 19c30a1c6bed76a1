/*
 * Holds a single light command: the target id, a level and a time value. These are serialized by
 * their lowercase property names.
 */
using Newtonsoft.Json;

namespace SOLNOTEC.Devices {
    public class CrestronHomeJSONSetLight {
        private int mId;
        /// <summary>
        /// Any integer is accepted; no range is enforced.
        /// </summary>
        private int mLevel;
        /// <summary>
        /// The unit of this value is not defined here; it is passed through as given.
        /// </summary>
        private int mTime;

        public CrestronHomeJSONSetLight() {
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

        public int level {
            get {
                return mLevel;
            }
            set {
                mLevel = value;
            }
        }

        public int time {
            get {
                return mTime;
            }
            set {
                mTime = value;
            }
        }

        
    }
}
