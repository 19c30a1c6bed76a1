/*
 * Holds one room's numeric id and its name as lowercase public properties for JSON mapping.
 */
using Newtonsoft.Json;

namespace SOLNOTEC.Devices {
    public class CrestronHomeJSONRoom {
        private int mId;
        private string mName;

        public CrestronHomeJSONRoom() {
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

        public string name {
            get {
                return mName;
            }
            set {
                mName = value;
            }
        }

        
    }
}
