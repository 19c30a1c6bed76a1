/*
 * Defines the JSON shapes of a device's API for Newtonsoft.Json. Each property is tied to its JSON
 * key by a JsonProperty attribute, so the C# names can differ from the keys. TwoNReply<T> is the
 * shared envelope: a success flag alongside a result of type T and an error. T is filled with a
 * payload type such as TwoNInfo, TwoNEvents, TwoNSubscription or TwoNSwitches. TwoNEvents nests a
 * list of TwoNEvent records, and TwoNSwitches nests a list of TwoNSwitchCaps.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Represents a common error condition.
    /// </summary>
    public class TwoNError
    {
        private int _Code;
        private string _Param;
        private string _Description;

        [JsonProperty("code")]
        public int code { get => _Code; set => _Code = value; }

        [JsonProperty("param")]
        public string param { get => _Param; set => _Param = value; }

        [JsonProperty("description")]
        public string description { get => _Description; set => _Description = value; }
    }

    /// <summary>
    /// Represents a single entry in the event log.
    /// </summary>
    public class TwoNEvent
    {
        /// <summary>
        /// Both id and utcTime are stored as long, so large values do not overflow an int.
        /// </summary>
        private long _ID;
        private long _UTCTime;
        private string _Event;
        private JObject _Params;

        [JsonProperty("id")]
        public long id { get => _ID; set => _ID = value; }

        [JsonProperty("utcTime")]
        public long utcTime { get => _UTCTime; set => _UTCTime = value; }

        /// <summary>
        /// The @ prefix lets the C# keyword event serve as the property name. The JsonProperty
        /// attribute still maps it to the key "event".
        /// </summary>
        [JsonProperty("event")]
        public string @event { get => _Event; set => _Event = value; }

        /// <summary>
        /// Kept as a raw JObject so each event's own parameters can be read without a fixed class.
        /// It stays null when the key is absent.
        /// </summary>
        [JsonProperty("params")]
        public JObject @params { get => _Params; set => _Params = value; }
    }

    /// <summary>
    /// Represents a list of incoming events from the device.
    /// </summary>
    public class TwoNEvents
    {
        /// <summary>
        /// Stays null, not empty, when the reply has no "events" key.
        /// </summary>
        private List<TwoNEvent> _Events;

        [JsonProperty("events")]
        public List<TwoNEvent> events { get => _Events; set => _Events = value; }
    }

    /// <summary>
    /// Represents the main identification data from the unit..
    /// </summary>
    public class TwoNInfo
    {
        private string _Variant;
        private string _SerialNumber;
        private string _MAC;
        private string _HWVersion;
        private string _SWVersion;
        private string _DeviceName;

        [JsonProperty("variant")]
        public string variant { get => _Variant; set => _Variant = value; }

        [JsonProperty("serialNumber")]
        public string serialNumber { get => _SerialNumber; set => _SerialNumber = value; }

        /// <summary>
        /// The backing field is named _MAC, but the JSON key is "macAddr".
        /// </summary>
        [JsonProperty("macAddr")]
        public string macAddr { get => _MAC; set => _MAC = value; }

        [JsonProperty("hwVersion")]
        public string hwVersion { get => _HWVersion; set => _HWVersion = value; }

        [JsonProperty("swVersion")]
        public string swVersion { get => _SWVersion; set => _SWVersion = value; }

        [JsonProperty("deviceName")]
        public string deviceName { get => _DeviceName; set => _DeviceName = value; }
    }

    /// <summary>
    /// Represents the common wrapper of our JSON response.
    /// </summary>
    public class TwoNReply<T>
    {
        private bool _Success;
        private T _Result;
        private TwoNError _Error;

        [JsonProperty("success")]
        public bool success { get => _Success; set => _Success = value; }

        /// <summary>
        /// Example: for TwoNReply&lt;TwoNInfo&gt;, the reply
        /// {"success":true,"result":{"deviceName":"Door"}} fills result.deviceName and leaves error
        /// null.
        /// </summary>
        [JsonProperty("result")]
        public T result { get => _Result; set => _Result = value; }

        [JsonProperty("error")]
        public TwoNError error { get => _Error; set => _Error = value; }
    }

    /// <summary>
    /// Represents an event subscription.
    /// </summary>
    public class TwoNSubscription
    {
        private long _ID;

        /// <summary>
        /// This id is a long, like the event id.
        /// </summary>
        [JsonProperty("id")]
        public long id { get => _ID; set => _ID = value; }
    }

    /// <summary>
    /// Represents a switch that exists on the device.
    /// </summary>
    public class TwoNSwitchCaps
    {
        private int _Switch;
        private bool _Enabled;
        private string _Mode;
        private int _switchOnDuration;
        private string _Type;

        /// <summary>
        /// The @ prefix allows the keyword switch as the property name. The property holds the
        /// switch's number.
        /// </summary>
        [JsonProperty("switch")]
        public int @switch { get => _Switch; set => _Switch = value; }

        [JsonProperty("enabled")]
        public bool enabled { get => _Enabled; set => _Enabled = value; }

        [JsonProperty("mode")]
        public string mode { get => _Mode; set => _Mode = value; }

        [JsonProperty("switchOnDuration")]
        public int switchOnDuration { get => _switchOnDuration; set => _switchOnDuration = value; }

        [JsonProperty("type")]
        public string type { get => _Type; set => _Type = value; }
    }

    /// <summary>
    /// Represents a list of all switches that exist on the device.
    /// </summary>
    public class TwoNSwitches
    {
        /// <summary>
        /// Stays null when the reply has no "switches" key.
        /// </summary>
        private List<TwoNSwitchCaps> _switches;

        [JsonProperty("switches")]
        public List<TwoNSwitchCaps> switches { get => _switches; set => _switches = value; }
    }
}
