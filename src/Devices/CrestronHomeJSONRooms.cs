/*
 * Wraps a list of CrestronHomeJSONRoom entries and a version string.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SOLNOTEC.Devices {
    public class CrestronHomeJSONRooms {
        /// <summary>
        /// This stays null until it is assigned; callers must check for null before iterating.
        /// </summary>
        private List<CrestronHomeJSONRoom> mRooms;
        private string mVersion;

        public CrestronHomeJSONRooms() {
            // default constructor
        }

        public List<CrestronHomeJSONRoom> rooms {
            get {
                return mRooms;
            }
            set {
                mRooms = value;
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
