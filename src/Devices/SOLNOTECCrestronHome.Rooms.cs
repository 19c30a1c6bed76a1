using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    public partial class SOLNOTECCrestronHome
    {
        /// <summary>
        /// Adds the rooms not yet in Rooms. Rooms already known are kept as they are.
        /// </summary>
        private bool getRooms(int linkID)
        {
            onConsole?.Invoke(nameof(getRooms));

            var jsonRooms = getJSON(web => web.getJSON<CrestronHomeJSONRooms>("/rooms", (int)ePreference.Full), "/rooms", linkID);

            if (jsonRooms?.rooms == null)
                return false;

            lock (_mutex)
            {
                if (linkID != _linkID)
                    return false;

                foreach (var jsonRoom in jsonRooms.rooms.Where(isAllRoom))
                {
                    Rooms.Add(new CrestronHomeRoom(this)
                    {
                        RoomID = jsonRoom.id,
                        ID = $"CHR-{jsonRoom.id}",
                        Name = jsonRoom.name ?? $"{jsonRoom.id}",
                        Address = _host,
                        Manufacturer = "Crestron",
                        Model = "Room",
                        onConsole = onConsole,
                        onException = onException
                    });
                }
            }

            return true;
        }

        /// <summary>
        /// Loads the lights into their rooms. While polling (initial false), onUpdate fires outside
        /// _mutex for each displayed room that changed.
        /// </summary>
        private bool getLights(bool initial, int linkID)
        {
            onConsole?.Invoke($"{nameof(getLights)} {nameof(initial)} = {initial}");

            return getDevices<CrestronHomeJSONLights>("/lights", json => json.lights != null, moveLights, initial, linkID);
        }

        /// <summary>
        /// Same as getLights for shades.
        /// </summary>
        private bool getShades(bool initial, int linkID)
        {
            onConsole?.Invoke($"{nameof(getShades)} {nameof(initial)} = {initial}");

            return getDevices<CrestronHomeJSONShades>("/shades", json => json.shades != null, moveShades, initial, linkID);
        }

        /// <summary>
        /// Reads a device list and moves its devices into their rooms with move. False when the reply
        /// has no list or the link changed meanwhile.
        /// </summary>
        private bool getDevices<T>(string call, Func<T, bool> hasList, Func<T, List<CrestronHomeRoom>> move, bool initial, int linkID) where T : class
        {
            var json = getJSON(web => web.getJSON<T>(call, (int)ePreference.Full), call, linkID);

            if (json == null || !hasList(json))
                return false;

            List<CrestronHomeRoom> rooms;

            lock (_mutex)
            {
                if (linkID != _linkID)
                    return false;

                rooms = move(json).Union(setShadeRooms()).ToList();
            }

            if (!initial)
                foreach (var room in rooms)
                    onUpdate?.Invoke(room);

            return true;
        }

        /// <summary>
        /// A room with shades and no lights switches its shades. Returns the displayed rooms whose
        /// kind flipped, with their availability refreshed.
        /// </summary>
        private List<CrestronHomeRoom> setShadeRooms()
        {
            var setModif = new List<CrestronHomeRoom>();

            foreach (var room in Rooms)
            {
                bool isShadeRoom = room.hasShades && !room.hasLights;

                if (room.isShadeRoom == isShadeRoom)
                    continue;

                room.isShadeRoom = isShadeRoom;
                room.setAvailable();

                if (room.Display)
                    setModif.Add(room);
            }

            return setModif;
        }

        /// <summary>
        /// Sets every light to level (0-65535) over time in one request. A failed set is reported
        /// through onError; the new levels arrive with the next poll.
        /// </summary>
        internal void setLights(IEnumerable<CrestronHomeLight> lights, int level, int time)
        {
            onConsole?.Invoke($"{nameof(setLights)} {nameof(level)} = {level}, {nameof(time)} = {time}");

            try
            {
                var jsonSet = new CrestronHomeJSONSetLights();
                jsonSet.lights.AddRange(lights.Select(light => new CrestronHomeJSONSetLight { id = light.LightID, level = level, time = time }));

                setState("/lights/SetState", jsonSet, string.Join(",", lights.Select(light => light.Name)));
            }
            catch (Exception ex)
            {
                onException?.Invoke($"{nameof(setLights)} Exception", ex);
            }
        }

        /// <summary>
        /// Moves every shade to position (0-65535) in one request, reported as setLights.
        /// </summary>
        internal void setShades(IEnumerable<CrestronHomeShade> shades, int position)
        {
            onConsole?.Invoke($"{nameof(setShades)} {nameof(position)} = {position}");

            try
            {
                var jsonSet = new CrestronHomeJSONSetShades();
                jsonSet.shades.AddRange(shades.Select(shade => new CrestronHomeJSONSetShade { id = shade.ShadeID, position = position }));

                setState("/shades/SetState", jsonSet, string.Join(",", shades.Select(shade => shade.Name)));
            }
            catch (Exception ex)
            {
                onException?.Invoke($"{nameof(setShades)} Exception", ex);
            }
        }

        /// <summary>
        /// Posts a set-state body to call and reports its status through setNLights.
        /// </summary>
        private void setState(string call, object jsonSet, string names)
        {
            var body = JsonConvert.SerializeObject(jsonSet);

            var jsonState = getJSON(web =>
            {
                web.sendString(null, call, body, null, "application/json");
                return web.getContentJSON<CrestronHomeJSONSetState>();
            }, call, _linkID);

            setNLights(jsonState, names);
        }
    }
}
