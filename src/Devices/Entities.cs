/*
 * Models a Crestron Home system's lights, rooms and shades as relay devices, plus plain data
 * holders for a list of shades. Each light, room and shade keeps the SOLNOTECCrestronHome passed
 * to its constructor and sends every on, off, level or position command through that object's
 * setLights or setShades method. Those methods take a collection, so a single device wraps itself
 * in a one-element array. Rooms group lights and shades, and setAvailable derives the room's own
 * isOn and isAvailable from them. IDs, levels and positions have internal setters, so only code in
 * this assembly can fill in that state.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Holds one shade record. It has no JsonProperty attributes, so a serializer matches keys
    /// against these lowercase property names exactly as written.
    /// </summary>
    public class CrestronHomeJSONShade
    {
        private int _id;
        public int id { get => _id; set => _id = value; }
        private string _name;
        public string name { get => _name; set => _name = value; }
        private string _subType;
        public string subType { get => _subType; set => _subType = value; }
        private int _position;
        public int position { get => _position; set => _position = value; }
        private string _connectionStatus;
        public string connectionStatus { get => _connectionStatus; set => _connectionStatus = value; }
        private int _roomId;
        public int roomId { get => _roomId; set => _roomId = value; }
    }

    /// <summary>
    /// Wraps a list of shade records with a version string. shades stays null until something
    /// assigns it.
    /// </summary>
    public class CrestronHomeJSONShades
    {
        private List<CrestronHomeJSONShade> _shades;
        public List<CrestronHomeJSONShade> shades { get => _shades; set => _shades = value; }

        private string _version;
        public string version { get => _version; set => _version = value; }
    }

    public class CrestronHomeLight : BaseClass.SOLNOTECRelayDevice
    {
        /// <summary>
        /// Full brightness on the 0-65535 scale. setOff sends 0 for the other end of the scale.
        /// </summary>
        public const int cFull = 65535;

        private readonly SOLNOTECCrestronHome home;

        public CrestronHomeLight(SOLNOTECCrestronHome home)
        {
            this.home = home;
        }

        private int _LightID;
        public int LightID { get => _LightID; internal set => _LightID = value; }

        private int _RoomID;
        public int RoomID { get => _RoomID; internal set => _RoomID = value; }

        private int _Level;
        public int Level { get => _Level; internal set => _Level = value; }

        private bool _isDimmer;
        public bool isDimmer { get => _isDimmer; internal set => _isDimmer = value; }

        /// <summary>
        /// Sends cFull for this light alone. Every setLights call in this file passes the same
        /// trailing 0 unchanged.
        /// </summary>
        public override void setOn()
        {
            onConsole?.Invoke("Turning \"" + Name + "\" ON.");
            home.setLights(new CrestronHomeLight[] { this }, cFull, 0);
        }

        public override void setOff()
        {
            onConsole?.Invoke("Turning \"" + Name + "\" OFF.");
            home.setLights(new CrestronHomeLight[] { this }, 0, 0);
        }

        /// <summary>
        /// Used internally by our light rooms to change levels of all lights.
        /// </summary>
        /// <param name="level">0-65535</param>
        public void setLevel(int level)
        {
            // This only sends the request. Level is not assigned here, so it still reports its
            // prior value right after this call.
            onConsole?.Invoke($"Setting \"{Name}\" to level {level}.");
            home.setLights(new CrestronHomeLight[] { this }, level, 0);
        }

        /// <summary>
        /// For example, this gives "ID #5 Kitchen: 65535 (Dimmer)" for a dimmer at full level.
        /// </summary>
        public override string ToString() => $"ID #{LightID} {Name}: {Level} ({(isDimmer ? "Dimmer" : "Relay")})";
    }
    /// <summary>
    /// Groups lights and shades under one room ID. isShadeRoom decides whether setOn, setOff and
    /// setAvailable work on the Shades list or the Lights list; the other list is ignored by them.
    /// </summary>
    public class CrestronHomeRoom : BaseClass.SOLNOTECRelayDevice
    {
        private readonly SOLNOTECCrestronHome home;

        public CrestronHomeRoom(SOLNOTECCrestronHome home)
        {
            this.home = home;
        }

        private int _RoomID;
        public int RoomID { get => _RoomID; internal set => _RoomID = value; }

        /// <summary>
        /// Defaults to true, so a room is shown unless code in this assembly clears the flag.
        /// </summary>
        private bool _Display = true;
        public bool Display { get => _Display; internal set => _Display = value; }

        private bool _isShadeRoom;
        public bool isShadeRoom { get => _isShadeRoom; internal set => _isShadeRoom = value; }

        /// <summary>
        /// The lists are exposed directly and never replaced, so callers add and remove devices on
        /// these same instances.
        /// </summary>
        private readonly List<CrestronHomeLight> _Lights = new List<CrestronHomeLight>();
        public List<CrestronHomeLight> Lights => _Lights;

        private readonly List<CrestronHomeShade> _Shades = new List<CrestronHomeShade>();
        public List<CrestronHomeShade> Shades => _Shades;

        public bool hasLights => Lights.Count > 0;
        public bool hasShades => Shades.Count > 0;

        /// <summary>
        /// Both anyOn and anyOpen are false for an empty list.
        /// </summary>
        public bool anyOn => Lights.Any(l => l.isOn);
        public bool anyOpen => Shades.Any(s => s.isOn);

        /// <summary>
        /// Builds a new copy ordered by Name on every read. Changing that copy does not change
        /// Lights or Shades.
        /// </summary>
        public List<CrestronHomeLight> SortedLights => Lights.OrderBy(l => l.Name).ToList();
        public List<CrestronHomeShade> SortedShades => Shades.OrderBy(s => s.Name).ToList();

        public override void setOn()
        {
            onConsole?.Invoke($"Turning on all {Name} (shades: {isShadeRoom})...");
            // A shade room opens its shades and returns without touching its lights.
            if (isShadeRoom) { openShades(); return; }

            // The whole Lights list goes out in one call, and an empty list is still passed.
            home.setLights(Lights, CrestronHomeLight.cFull, 0);
        }

        public override void setOff()
        {
            onConsole?.Invoke($"Turning off all {Name} (shades: {isShadeRoom})...");
            if (isShadeRoom) { closeShades(); return; }

            home.setLights(Lights, 0, 0);
        }

        public void openShades()
        {
            onConsole?.Invoke($"Opening all {Name} shades...");
            home.setShades(Shades, CrestronHomeShade.cOpen);
        }

        public void closeShades()
        {
            onConsole?.Invoke($"Closing all {Name} shades...");
            home.setShades(Shades, 0);
        }

        /// <summary>
        /// Based on the content of the room, set the isAvailable state.
        /// </summary>
        internal void setAvailable()
        {
            // The room's type picks the list used for both isOn and isAvailable.
            if (isShadeRoom)
            {
                isOn = anyOpen;
                isAvailable = (home.isOnline && (Shades.Count == 0 || Shades.Any(s => s.isAvailable)));
            }
            else
            {
                isOn = anyOn;
                // Example: the home is online and the room has three lights, one of them
                // available, so isAvailable is true. An empty room on an online home is also
                // available. If home.isOnline is false, the room is unavailable whatever its
                // devices report.
                isAvailable = (home.isOnline && (Lights.Count == 0 || Lights.Any(l => l.isAvailable)));
            }
        }

        public override string ToString() => $"ID #{RoomID} {Name}: Display {Display}, Lights: {Lights.Count}, Shades: {Shades.Count}";
    }

    public class CrestronHomeShade : BaseClass.SOLNOTECRelayDevice
    {
        /// <summary>
        /// Fully open on the 0-65535 scale. setOff and closeShades send 0 for closed.
        /// </summary>
        public const int cOpen = 65535;

        private readonly SOLNOTECCrestronHome home;

        public CrestronHomeShade(SOLNOTECCrestronHome home)
        {
            this.home = home;
        }

        private int _ShadeID;
        public int ShadeID { get => _ShadeID; internal set => _ShadeID = value; }

        private int _RoomID;
        public int RoomID { get => _RoomID; internal set => _RoomID = value; }

        private int _Position;
        public int Position { get => _Position; internal set => _Position = value; }

        private bool _isDrape;
        public bool isDrape { get => _isDrape; internal set => _isDrape = value; }

        public override void setOn()
        {
            onConsole?.Invoke("Opening \"" + Name + "\"...");
            home.setShades(new CrestronHomeShade[] { this }, cOpen);
        }

        public override void setOff()
        {
            onConsole?.Invoke("Closing \"" + Name + "\"...");
            home.setShades(new CrestronHomeShade[] { this }, 0);
        }

        /// <summary>
        /// Used internally by our shade rooms to change positions of all shades.
        /// </summary>
        /// <param name="position">0-65535</param>
        public void setPosition(int position)
        {
            onConsole?.Invoke($"Setting \"{Name}\" to position {position}.");
            // Only the request is sent. Position is not assigned here, so it keeps its prior value
            // right after this call.
            home.setShades(new CrestronHomeShade[] { this }, position);
        }

        /// <summary>
        /// For example, this gives "ID #3 Bedroom: 0 (Drape)" for a closed drape.
        /// </summary>
        public override string ToString() => $"ID #{ShadeID} {Name}: {Position} ({(isDrape ? "Drape" : "Shade")})";
    }
}
