/*
 * A plain data holder for one light: its numeric id, name, type and subtype strings, integer
 * level, connection status text and a numeric room id. Each is a lowercase public get/set
 * property, so Newtonsoft.Json can read or write it by key.
 */
using Newtonsoft.Json;

namespace SOLNOTEC.Devices {
    public class CrestronHomeJSONLight {
        private int mId;
        private string mName;
        private string mType;
        private string mSubType;
        /// <summary>
        /// Any integer is stored as given; no range is checked here.
        /// </summary>
        private int mLevel;
        private string mConnectionStatus;
        /// <summary>
        /// This is a plain integer with no link to any room object in this class.
        /// </summary>
        private int mRoomId;

        /// <summary>
        /// Nothing is initialised here. Integers start at 0 and strings at null until they are
        /// assigned or deserialized.
        /// </summary>
        public CrestronHomeJSONLight() {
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

        public string type {
            get {
                return mType;
            }
            set {
                mType = value;
            }
        }

        public string subType {
            get {
                return mSubType;
            }
            set {
                mSubType = value;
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

        public string connectionStatus {
            get {
                return mConnectionStatus;
            }
            set {
                mConnectionStatus = value;
            }
        }

        public int roomId {
            get {
                return mRoomId;
            }
            set {
                mRoomId = value;
            }
        }
    }
}
