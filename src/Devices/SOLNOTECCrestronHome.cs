/*
 * Connects to a home controller's REST API, logs in with a token to get an auth key, and loads
 * rooms, lights and shades into a shared room list that it then polls for changes. The public Link
 * method first calls UnLink, then logs in over HTTPS or HTTP, fetches rooms, lights and shades,
 * and filters rooms. It then raises onAdd for each shown room and onEnd, and starts a poller whose
 * callback pollingUpdate fetches again; when a poll fails, offlineUpdate marks every device
 * unavailable. _linkID is a generation counter that UnLink raises. Each fetch carries the ID it
 * started with and gives up once the ID has moved on, so work from an older link never changes
 * state. _mutex guards the HTTP client and the room list, and events are raised outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    public partial class SOLNOTECCrestronHome : SOLNOTECBaseActions
    {
        /// <summary>
        /// Room ID that filterRooms always hides, whatever filter is passed.
        /// </summary>
        public const int cWholeHouse = 1001;
        public const int cCheckSeconds = 5;

        /// <summary>
        /// Trimmed host, used to build the base URL and copied into the Address of every light and
        /// shade created here.
        /// </summary>
        private string _host;
        /// <summary>
        /// Trimmed token, sent in the AuthToken header on every login attempt.
        /// </summary>
        private string _token;
        /// <summary>
        /// Auth key returned by a successful login and sent in the AuthKey header. It is null while
        /// not logged in, and UnLink sends the logout call only when it is set.
        /// </summary>
        private string _key;
        /// <summary>
        /// Whether Link and each poll fetch lights; _shades does the same for shades.
        /// </summary>
        private bool _lights;
        private bool _shades;

        /// <summary>
        /// HTTP client for the current link. Link() recreates it for each scheme it tries, UnLink
        /// disposes it, and every call on it is made while holding _mutex.
        /// </summary>
        private SOLNOTECHttp _web;
        private SOLNOTECPolling _poller;

        /// <summary>
        /// Volatile because Dispose may set it while Link is running on another thread; Link checks
        /// it at the start and again before marking itself linked.
        /// </summary>
        private volatile bool _disposed;
        /// <summary>
        /// Link generation. Example: Link captures 3, a concurrent UnLink raises it to 4, getJSON
        /// then returns null and the check before isLinked makes Link return false.
        /// </summary>
        private volatile int _linkID;

        private readonly object _mutex = new object();
        /// <summary>
        /// Shared room list. The public properties and finders below read it without taking _mutex.
        /// </summary>
        private readonly List<CrestronHomeRoom> _rooms = new List<CrestronHomeRoom>();

        private string _baseURL = string.Empty;

        // Constructor

        public SOLNOTECCrestronHome()
        {
        }

        // Properties

        public List<CrestronHomeRoom> Rooms { get { return _rooms; } }

        /// <summary>
        /// Scheme, host and "/cws/api" from the last scheme Link() tried; getJSON call paths are
        /// relative to it.
        /// </summary>
        public string BaseURL { get { return _baseURL; } }

        private void setBaseURL(string url) { _baseURL = url; }

        // public methods

        public override void Dispose()
        {
            onConsole?.Invoke(nameof(Dispose));

            // Set before UnLink so that a Link running at the same moment fails its later
            // _disposed checks instead of marking itself linked.
            _disposed = true;

            UnLink();

            base.Dispose();
        }

        public void UnLink()
        {
            onConsole?.Invoke($"{nameof(UnLink)}, this.isLinked = {isLinked}");

            try
            {
                // The poller is stopped before the lock is taken, so no further timed
                // pollingUpdate is started for this link.
                _poller?.Dispose();
                _poller = null;

                lock (_mutex)
                {
                    // Raising the generation inside the lock invalidates every captured link ID,
                    // so in-flight getJSON calls and a running Link stop at their next check.
                    _linkID++;

                    // Logout is sent only when a key exists, meaning the last login succeeded; its
                    // result is ignored.
                    if (_web != null && !string.IsNullOrEmpty(_key))
                        _web.getJSON<CrestronHomeJSONLogout>("/connections/authentications", (int)ePreference.Full);

                    _web?.Dispose();
                    _web = null;

                    _key = null;

                    isLinked = false;
                }
            }
            catch (Exception ex) 
            {
                onException?.Invoke($"{nameof(UnLink)} Exception", ex);
            }
        }

        /// <summary>
        /// Returns true only when login and every enabled fetch succeed and the link was not
        /// superseded or disposed meanwhile. filter is a comma-separated list of room names to
        /// hide, and pollingSeconds is raised to at least ePolling.Seconds30 by startPoller.
        /// </summary>
        public bool Link(string host, string token, string filter = "", int pollingSeconds = (int)ePolling.Seconds30, bool lights = true, bool shades = false)
        {
            onConsole?.Invoke($"{nameof(Link)} '{nameof(host)}' {host}, {nameof(filter)} {filter}, {nameof(pollingSeconds)} {pollingSeconds}, {nameof(lights)} {lights}, {nameof(shades)} {shades}");

            try
            {
                if (_disposed)
                    return false;

                // Logs out and invalidates any earlier session, so the link ID captured just below
                // is the new generation.
                UnLink();

                int linkID;

                lock (_mutex)
                {
                    Rooms.Clear();
                    linkID = _linkID;
                }

                // A blank host falls back to a fixed default name instead of failing.
                _host = !string.IsNullOrWhiteSpace(host) ? host.Trim() : "TWON-######";
                _token = token?.Trim() ?? string.Empty;
                _lights = lights;
                _shades = shades;

                // An empty token is reported as an invalid login without any network traffic.
                if (_token == string.Empty)
                {
                    onInvalidLogin?.Invoke();
                    return false;
                }

                // From here on, a failure returns false without raising onEnd.
                onBegin?.Invoke();

                // Order matters. Login installs the key header that the fetches need, and rooms
                // must be loaded before lights or shades, because moveLights and moveShades skip
                // any item whose room is not yet known.
                if (!Link())
                    return false;
                else if (!getRooms(linkID))
                    return false;
                else if (_lights && !getLights(true, linkID))
                    return false;
                else if (_shades && !getShades(true, linkID))
                    return false;

                // Filtering runs after all fetches and sets Display on every room, which decides
                // what onAdd and later onUpdate report.
                filterRooms(filter);

                List<CrestronHomeRoom> rooms;

                lock (_mutex)
                {
                    // Checked under the lock so that an UnLink or Dispose during the fetches keeps
                    // this link from being marked live.
                    if (_disposed || linkID != _linkID)
                        return false;

                    isLinked = true;

                    // A sorted copy is taken inside the lock so that onAdd handlers run unlocked
                    // and may call back into this object.
                    rooms = Rooms.Where(room => room.Display).OrderBy(room => room.Name).ToList();
                }

                foreach (var room in rooms)
                    onAdd?.Invoke(room);

                onEnd?.Invoke();

                // Checked again because the onAdd and onEnd handlers ran unlocked and could have
                // unlinked or disposed.
                lock (_mutex)
                {
                    if (_disposed || linkID != _linkID)
                        return false;

                    // The check and the start share one locked block, so an UnLink that has
                    // already raised the generation is never followed by a new poller from this
                    // call.
                    startPoller(pollingSeconds);
                }

                return true;
            }
            catch (Exception ex)
            {
                onException?.Invoke($"{nameof(Link)} Exception", ex);
                return false;
            }
        }

        /// <summary>
        /// Passes the console callback on to the HTTP client, the poller and every existing room,
        /// light and shade; objects created later copy onConsole when they are built.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            console?.Invoke(nameof(setConsole));

            onConsole = console;

            if (_web != null)
                _web.onConsole = console;

            if (_poller != null)
                _poller.onConsole = console;

            foreach (var room in Rooms)
            {
                room.onConsole = console;

                foreach (var light in room.Lights)
                    light.onConsole = console;

                foreach (var shade in room.Shades)
                    shade.onConsole = console;
            }
        }

        /// <summary>
        /// Three-way result: true when the token yields an auth key, false for an empty or rejected
        /// token, and null when neither scheme gave a clear answer or an exception occurred. It
        /// uses its own short-lived client and never touches _web, _key or the room list.
        /// </summary>
        public bool? checkLogin(string host, string token, int seconds = 5)
        {
            onConsole?.Invoke("checkLogin next host = " + host);

            host = !string.IsNullOrWhiteSpace(host) ? host.Trim() : "TWON-######";
            token = token?.Trim() ?? string.Empty;
            if (token == string.Empty)
                return false;

            try
            {
                // First try HTTPS then try HTTP.

                foreach (var provider in new string[] { "https://", "http://" })
                {
                    // A fresh client for each scheme; the using block disposes it even on the
                    // early returns.
                    using (var web = new SOLNOTECHttp(false, true))
                    {
                        web.onConsole = onConsole;
                        web.onException = onException;
                        web.RemoveCRLF = true;

                        // If the client cannot be set up for this scheme, the next scheme is
                        // tried.
                        if (!web.Link($"{provider}{host}/cws/api", seconds, "application/json"))
                            continue;

                        web.AddDefaultHeader("Crestron-RestAPI-AuthToken", token);

                        var jsonLogin = web.getJSON<CrestronHomeJSONLogin>("/cwsfirmware:firmwareversion", (int)ePreference.Full);

                        HttpStatusCode sc = (HttpStatusCode)web.Status;

                        onConsole?.Invoke($"{nameof(checkLogin)} Using {provider}, {(web.Answered ? $"Status = {(int)sc}" : $"No answer = {web.NoAnswerReason}")}, {nameof(jsonLogin.errorSource)} = {jsonLogin?.errorSource}, {nameof(jsonLogin.errorMessage)} = {jsonLogin?.errorMessage}");

                        if (sc == HttpStatusCode.OK)
                        {
                            if (!string.IsNullOrEmpty(jsonLogin?.authkey))
                            {
                                // The test session is logged out at once with the new key, so a
                                // check leaves no open session behind.
                                web.ClearDefaultHeaders();
                                web.AddDefaultHeader("Crestron-RestAPI-AuthKey", jsonLogin.authkey);

                                web.getJSON<CrestronHomeJSONLogout>("/connections/authentications", (int)ePreference.Full);

                                return true;
                            }

                            // techincally we shouldn't end in a 200 OK with token failure.
                        }

                        // A 200 without a key, or any login-error status, counts as a rejection
                        // and stops without trying HTTP. Other statuses, including 0 for no
                        // answer, move on to the next scheme and finally lead to null.
                        if (sc == HttpStatusCode.OK || isLoginError(sc))
                        {
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke($"{nameof(checkLogin)} exception", ex);
            }

            return null;
        }

        /// <summary>
        /// Tries HTTPS and then HTTP with a new client each time, and stops at the first OK or
        /// login error. Because isLoginError is tested first, a 500 raises onInvalidLogin, while
        /// 429 and statuses from 501 up are only remembered for the final error message.
        /// </summary>
        private bool Link()
        {
            onConsole?.Invoke("Link next _hoost = " + _host);

            HttpStatusCode sc;
            // Last 429 or 5xx status seen; if it stays 0, no server gave a usable answer and
            // onInvalidIP is raised.
            HttpStatusCode failed = (HttpStatusCode)0;

            foreach (var provider in new string[] { "https://", "http://" })
            {
                lock (_mutex)
                {
                    _web?.Dispose();
                    _web = new SOLNOTECHttp(false, true);
                    _web.onConsole = onConsole;
                    _web.onException = onException;
                    _web.RemoveCRLF = true;

                    setBaseURL($"{provider}{_host}/cws/api");

                    // If the client cannot be set up, continue moves to the next scheme and
                    // releases the lock on the way out.
                    if (!_web.Link(BaseURL, (int)ePolling.Seconds10, "application/json"))
                        continue;
                }

                // Called outside this lock because postLogin takes _mutex itself.
                sc = postLogin();

                if (sc == HttpStatusCode.OK)
                {
                    return true;
                }
                else if (isLoginError(sc))
                {
                    onInvalidLogin?.Invoke();
                    return false;
                }
                else if (sc == (HttpStatusCode)429 || ((int)sc >= 500))
                {
                    failed = sc;
                }
            }

            if ((int)failed != 0)
                onError?.Invoke($"{nameof(Link)} Invalid status = {(int)failed}");
            else
                onInvalidIP?.Invoke();

            return false;
        }
        /// <summary>
        /// Returns the HTTP status of the login call. OK is returned only when a non-empty authkey
        /// came back, and that key then becomes the sole default header. A 200 without a key is
        /// turned into Unauthorized so that callers treat it as a login error, and 0 means there
        /// was no client or an exception occurred.
        /// </summary>
        private HttpStatusCode postLogin()
        {
            onConsole?.Invoke("postLogin next = " + BaseURL);

            try
            {
                lock (_mutex)
                {
                    if (_web == null)
                        return (HttpStatusCode)0;

                    // Cleared first so that a failed login leaves no stale key behind for UnLink
                    // to log out.
                    _key = null;

                    // Replaces any key header from an earlier login with the token header.
                    _web.ClearDefaultHeaders();
                    _web.AddDefaultHeader("Crestron-RestAPI-AuthToken", _token);

                    var jsonLogin = _web.getJSON<CrestronHomeJSONLogin>("/cwsfirmware:firmwareversion", (int)ePreference.Full);

                    HttpStatusCode sc = (HttpStatusCode)_web.Status;

                    onConsole?.Invoke($"postLogin {(_web.Answered ? $"Status = {(int)sc}" : $"No answer = {_web.NoAnswerReason}")}, {nameof(jsonLogin.version)} = {jsonLogin?.version}, {nameof(jsonLogin.errorSource)} = {jsonLogin?.errorSource}, {nameof(jsonLogin.errorMessage)} = {jsonLogin?.errorMessage}");

                    if (sc != HttpStatusCode.OK)
                        return sc;

                    if (string.IsNullOrEmpty(jsonLogin?.authkey))
                        return HttpStatusCode.Unauthorized;

                    _key = jsonLogin.authkey;

                    _web.ClearDefaultHeaders();
                    _web.AddDefaultHeader("Crestron-RestAPI-AuthKey", _key);

                    return HttpStatusCode.OK;
                }
            }
            catch(Exception ex)
            {
                onException?.Invoke("postLogin exception", ex);
            }

            return (HttpStatusCode)0;
        }

        /// <summary>
        /// Runs doCall against the current client under the lock, with at most two attempts. A
        /// first 401 or 511 triggers one re-login and a retry. Example: the attempt gets 401,
        /// postLogin returns OK, the break leaves the switch and the second attempt gets 200, so
        /// its result is returned. A second 401 skips login and raises onInvalidLogin, and the
        /// method returns null.
        /// </summary>
        private T getJSON<T>(Func<SOLNOTECHttp, T> doCall, string call, int linkID) where T : class
        {
            onConsole?.Invoke("getJSON next " + call);

            for (int retry = 0; retry < 2; retry++)
            {
                HttpStatusCode sc;
                T res;
                string noAnswer;

                lock (_mutex)
                {
                    // Returns null once the link has been torn down or replaced by a newer Link.
                    if (_web == null || linkID != _linkID)
                        return null;

                    res = doCall(_web);

                    // Status and NoAnswerReason are read in the same lock as the call, so they
                    // describe this call and not a concurrent one.
                    sc = (HttpStatusCode)_web.Status;
                    noAnswer = _web.NoAnswerReason;
                }

                string msg = (int)sc == 0 ? noAnswer : $"Status = {(int)sc}";

                onConsole?.Invoke("getJSON next " + call + " " + msg);

                switch (sc)
                {
                    case HttpStatusCode.OK:
                        // Any 200 marks the device online again, which lets offlineUpdate fire on
                        // the next outage.
                        isOnline = true;
                        return res;

                    case HttpStatusCode.Unauthorized:

                    case (HttpStatusCode)511: // Network Authentication Required

                        if (linkID != _linkID)
                            return null;

                        var sNext = retry > 0 ? sc : postLogin();

                        if (sNext != HttpStatusCode.OK)
                        {
                            if (isLoginError(sNext))
                                onInvalidLogin?.Invoke();
                            else
                                onError?.Invoke($"{call} unable to login {((int)sNext == 0 ? _web?.NoAnswerReason : $"Status = {(int)sNext}")}");

                            return null;
                        }

                        // Leaves only the switch, so the loop makes its second attempt with the
                        // new key.
                        break;

                    default:

                        // sc == 0 is failure to even get an answer (no status code).

                        var sMsg = (int)sc == 0 ? noAnswer : $"Status = {(int)sc}, {getJSONError()}";
                        onError?.Invoke($"{call} error {sMsg}");

                        return null;
                }
            }

            return null;
        }
        /// <summary>
        /// Statuses that Link, checkLogin and getJSON treat as the credentials being rejected: 400,
        /// 401, 403, 500 and 511.
        /// </summary>
        private static bool isLoginError(HttpStatusCode sc)
        {
            return sc == HttpStatusCode.BadRequest || sc == HttpStatusCode.Unauthorized || sc == HttpStatusCode.Forbidden || sc == HttpStatusCode.InternalServerError || sc == (HttpStatusCode)511;
        }
        /// <summary>
        /// Parses the last response body as an error object and formats it as "source, message"; it
        /// returns an empty string when there is no client, no body or a parse failure.
        /// </summary>
        private string getJSONError()
        {
            try
            {
                CrestronHomeJSONError json;

                lock (_mutex)
                {
                    json = _web?.getContentJSON<CrestronHomeJSONError>();
                }

                return json == null ? string.Empty : $"{(int)json.errorSource}, {json.errorMessage}";
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Recomputes Display for every room, so each call replaces any earlier filter. Example: "
        /// Garage, ,Pool " becomes ["Garage","Pool"], and rooms matching either name through isName
        /// are hidden, along with the whole-house room and any room named "TwoNX Intercom" in any
        /// case.
        /// </summary>
        private void filterRooms(string showRooms)
        {
            onConsole?.Invoke("filterRooms next " + showRooms);

            var slist = (showRooms ?? string.Empty).Split(',').Select(s => s.Trim()).Where(s => s != string.Empty).ToList();

            foreach (var room in Rooms)
                room.Display = room.RoomID != cWholeHouse && !string.Equals(room.Name, "TwoNX Intercom", StringComparison.OrdinalIgnoreCase) && !slist.Any(s => room.isName(s));
        }

        /// <summary>
        /// First room with that ID, or null; moveLights and moveShades use the null to skip items
        /// from unknown rooms.
        /// </summary>
        public CrestronHomeRoom getRoom(int id)
        {
            return Rooms.Find(room => { return room.RoomID == id; });
        }

        /// <summary>
        /// Builds a new sorted list on every read, so callers get a snapshot rather than the live
        /// list.
        /// </summary>
        public List<CrestronHomeRoom> RoomsWithLights
        {
            get { return Rooms.Where(room => room.Lights.Count > 0).OrderBy(room => room.Name).ToList(); }
        }

        public List<CrestronHomeRoom> RoomsWithShades
        {
            get { return Rooms.Where(room => room.Shades.Count > 0).OrderBy(room => room.Name).ToList(); }
        }

        public List<CrestronHomeRoom> RoomsShown
        {
            get { return Rooms.Where(room => room.Display).OrderBy(room => room.Name).ToList(); }
        }

        /// <summary>
        /// Searches all rooms in list order and returns the first light with that ID, or null.
        /// </summary>
        public CrestronHomeLight getLight(int id)
        {
            return Rooms.SelectMany(room => room.Lights).FirstOrDefault(light => light.LightID == id);
        }

        public CrestronHomeShade getShade(int id)
        {
            return Rooms.SelectMany(room => room.Shades).FirstOrDefault(shade => shade.ShadeID == id);
        }

        /// <summary>
        /// Merges a fetched light list into Rooms. Lights whose room is unknown and SlimSwitch
        /// lights are skipped, lights that changed room are moved, unseen lights are created, and
        /// level and availability are updated. It returns the shown rooms whose lights or
        /// availability changed; lights missing from the JSON are left as they were.
        /// </summary>
        private List<CrestronHomeRoom> moveLights(CrestronHomeJSONLights jsonLights)
        {
            onConsole?.Invoke("moveLights next");

            var setModif = new HashSet<CrestronHomeRoom>();                         // List of modified rooms

            // Room availability before any update, compared after setAvailable below.
            var wasAvailable = Rooms.ToDictionary(room => room, room => room.isAvailable);

            foreach (var jsonLight in jsonLights.lights)                            // for each jsonLight
            {
                var roomNext = getRoom(jsonLight.roomId);                           // in the JSON find the room this light is in

                if (roomNext == null || string.Equals(jsonLight.subType, "SlimSwitch", StringComparison.OrdinalIgnoreCase))
                    continue;

                var lightNext = roomNext.Lights.Find(light => { return light.LightID == jsonLight.id; });       // Find the light in the room

                // Move lights to different rooms

                if (lightNext == null)                                              // if it's null find the light
                    lightNext = moveLight(jsonLight.id, roomNext, setModif);

                // Add missing lights

                if (lightNext == null)                                              // if it's still null add the light
                {
                    // New light created here; it is tunable only when the subtype is "Tunable",
                    // ignoring case.
                    lightNext = new CrestronHomeLight(this)
                    {
                        LightID = jsonLight.id,
                        RoomID = jsonLight.roomId,
                        ID = $"CHL-{jsonLight.id}",
                        Name = jsonLight.name ?? $"{jsonLight.id}",
                        Address = _host,
                        Manufacturer = "Crestron",
                        Model = "NLMA2",
                        isTunable = string.Equals(jsonLight.subType, "Tunable", StringComparison.OrdinalIgnoreCase),
                        onConsole = onConsole,
                        onException = onException
                    };

                    roomNext.Lights.Add(lightNext);
                }

                // Update current lights

                bool isAvailable = string.Equals(jsonLight.connectionStatus, "CONNECTED", StringComparison.OrdinalIgnoreCase);

                // A room counts as changed when a light's level or availability differs, or when
                // the light has not been initialized yet, so the first fetch reports every room
                // that has lights.
                if (lightNext.Level != jsonLight.level || lightNext.isAvailable != isAvailable || !lightNext.isInitialized)
                    setModif.Add(roomNext);

                lightNext.Level = jsonLight.level;
                // On or off is derived from the level: 0 is off and any other level is on.
                lightNext.isOn = jsonLight.level != 0;
                lightNext.isAvailable = isAvailable;
                lightNext.isInitialized = true;
            }

            // Room availability is recomputed from its contents after all lights are merged;
            // comparing it with the earlier snapshot also catches rooms whose availability flipped
            // without a level change.
            foreach (var roomNext in Rooms)
            {
                roomNext.setAvailable();

                if (wasAvailable[roomNext] != roomNext.isAvailable)
                    setModif.Add(roomNext);
            }

            // Return changed rooms

            return setModif.Where(room => room.Display).ToList();
        }

        /// <summary>
        /// Finds the light in any other room, moves it to roomNext, updates its RoomID and marks
        /// both rooms changed. It returns null when no other room holds it, and the caller then
        /// creates the light.
        /// </summary>
        private CrestronHomeLight moveLight(int id, CrestronHomeRoom roomNext, HashSet<CrestronHomeRoom> setModif)
        {
            onConsole?.Invoke($"{nameof(moveLight)} {id} {roomNext.Name}");

            var roomPrev = Rooms.Find(room => { return room != roomNext ? room.Lights.Exists(light => { return light.LightID == id; }) : false; });

            if (roomPrev == null)
                return null;

            var lightNext = roomPrev.Lights.Find(light => { return light.LightID == id; });

            roomPrev.Lights.Remove(lightNext);
            roomNext.Lights.Add(lightNext);

            lightNext.RoomID = roomNext.RoomID;

            setModif.Add(roomPrev);
            setModif.Add(roomNext);

            return lightNext;
        }

        /// <summary>
        /// Works like moveLights for shades, with no subtype skipped. Position drives isOn, and a
        /// shade is tunable when its subtype contains "Tilt".
        /// </summary>
        private List<CrestronHomeRoom> moveShades(CrestronHomeJSONShades jsonShades)
        {
            onConsole?.Invoke("moveShades next");

            var setModif = new HashSet<CrestronHomeRoom>();                         // List of modified rooms

            var wasAvailable = Rooms.ToDictionary(room => room, room => room.isAvailable);

            foreach (var jsonShade in jsonShades.shades)                            // for each jsonShade
            {
                var roomNext = getRoom(jsonShade.roomId);                           // in the JSON find the room this shade is in

                if (roomNext == null)
                    continue;

                var shadeNext = roomNext.Shades.Find(shade => { return shade.ShadeID == jsonShade.id; });   // Find the shade in the room

                // Move shades to different rooms

                if (shadeNext == null)                                              // if it's null find the shade
                    shadeNext = moveShade(jsonShade.id, roomNext, setModif);

                // Add missing shades

                if (shadeNext == null)                                              // if it's still null add the shade
                {
                    // New shade created here; its subtype is null-guarded before the "Tilt"
                    // search.
                    shadeNext = new CrestronHomeShade(this)
                    {
                        ShadeID = jsonShade.id,
                        RoomID = jsonShade.roomId,
                        ID = $"CHS-{jsonShade.id}",
                        Name = jsonShade.name ?? $"{jsonShade.id}",
                        Address = _host,
                        Manufacturer = "Crestron",
                        Model = "MAKOED9",
                        isTunable = (jsonShade.subType ?? string.Empty).IndexOf("Tilt", StringComparison.OrdinalIgnoreCase) >= 0,
                        onConsole = onConsole,
                        onException = onException
                    };

                    roomNext.Shades.Add(shadeNext);
                }

                // Update current shades

                bool isAvailable = string.Equals(jsonShade.connectionStatus, "CONNECTED", StringComparison.OrdinalIgnoreCase);

                // A room counts as changed when a shade's position or availability differs, or
                // when the shade is seen for the first time.
                if (shadeNext.Position != jsonShade.position || shadeNext.isAvailable != isAvailable || !shadeNext.isInitialized)
                    setModif.Add(roomNext);

                shadeNext.Position = jsonShade.position;
                shadeNext.isOn = jsonShade.position != 0;
                shadeNext.isAvailable = isAvailable;
                shadeNext.isInitialized = true;
            }

            foreach (var roomNext in Rooms)
            {
                roomNext.setAvailable();

                if (wasAvailable[roomNext] != roomNext.isAvailable)
                    setModif.Add(roomNext);
            }

            // Return changed rooms

            return setModif.Where(room => room.Display).ToList();
        }

        /// <summary>
        /// Moves a shade found in another room to roomNext and marks both rooms changed; it returns
        /// null when no other room has it.
        /// </summary>
        private CrestronHomeShade moveShade(int id, CrestronHomeRoom roomNext, HashSet<CrestronHomeRoom> setModif)
        {
            onConsole?.Invoke($"moveShade {id} {roomNext.Name}");

            var roomPrev = Rooms.Find(room => { return room != roomNext ? room.Shades.Exists(shade => { return shade.ShadeID == id; }) : false; });

            if (roomPrev == null)
                return null;

            var shadeNext = roomPrev.Shades.Find(shade => { return shade.ShadeID == id; });

            roomPrev.Shades.Remove(shadeNext);
            roomNext.Shades.Add(shadeNext);

            shadeNext.RoomID = roomNext.RoomID;

            setModif.Add(roomPrev);
            setModif.Add(roomNext);

            return shadeNext;
        }

        /// <summary>
        /// Replaces any running poller with one that calls pollingUpdate and backs off up to 60
        /// after failures; the interval is never below ePolling.Seconds30.
        /// </summary>
        private void startPoller(int seconds)
        {
            onConsole?.Invoke($"{nameof(startPoller)} {nameof(pollingUpdate)} = {seconds} seconds");

            _poller?.Dispose();

            _poller = new SOLNOTECPolling()
            {
                onConsole = onConsole,
                onException = onException,
                onTimedout = pollingUpdate,
                backoffMaximum = 60
            };

            _poller.Start(Math.Max((int)ePolling.Seconds30, seconds));
        }

        /// <summary>
        /// Timer callback. It captures the link ID, then fetches lights and shades; &amp;= does not
        /// short-circuit, so shades are still fetched after a failed light fetch. The outcome is
        /// reported to the poller for backoff, and a failure also triggers offlineUpdate.
        /// </summary>
        public void pollingUpdate()
        {
            onConsole?.Invoke($"{nameof(pollingUpdate)} {nameof(isLinked)} = {isLinked}");

            if (!isLinked)
                return;

            int linkID = _linkID;
            bool rc = true;

            if (_lights)
                rc &= getLights(false, linkID);

            if (_shades)
                rc &= getShades(false, linkID);

            // A result that belongs to a link that was replaced or dropped during the fetches is
            // discarded.
            if (linkID != _linkID || !isLinked)
                return;

            if (rc)
            {
                _poller?.Succeeded();
                return;
            }

            _poller?.Failed();

            offlineUpdate(linkID);
        }

        /// <summary>
        /// Runs once per outage: isOnline is cleared here and set again only when getJSON gets a
        /// 200. It marks every light and shade unavailable and raises onUpdate, outside the lock,
        /// for each shown room whose availability changed.
        /// </summary>
        private void offlineUpdate(int linkID)
        {
            onConsole?.Invoke($"{nameof(offlineUpdate)} {nameof(isOnline)} = {isOnline}");

            if (!isOnline)
                return; // The first time we go offline we fire this.

            try
            {
                List<CrestronHomeRoom> setModif;

                lock (_mutex)
                {
                    // An UnLink or new Link since the poll started makes this update stale.
                    if (linkID != _linkID)
                        return;

                    isOnline = false;

                    // Find rooms with lights/shades that have changed to unavailability

                    var wasAvailable = Rooms.ToDictionary(room => room, room => room.isAvailable);

                    foreach (var room in Rooms)  // for each room
                    {
                        foreach (var light in room.Lights)
                            light.isAvailable = false;

                        foreach (var shade in room.Shades)
                            shade.isAvailable = false;

                        room.setAvailable();
                    }

                    // Return changed rooms

                    setModif = Rooms.Where(room => room.Display && wasAvailable[room] != room.isAvailable).ToList();
                }

                // Emit our change light as lights go to grey status.

                foreach (var room in setModif)
                    onUpdate?.Invoke(room);
            }
            catch (Exception ex)
            {
                onException?.Invoke($"{ nameof(offlineUpdate) } Exception", ex);
            }
        }

        /// <summary>
        /// The set-state reply carries success or failure in its body; a null reply is ignored and
        /// any status other than "success" raises onError.
        /// </summary>
        private void setNLights(CrestronHomeJSONSetState jsonState, string id)
        {
            onConsole?.Invoke("setNLights " + id + " " + jsonState?.status + " " + jsonState?.errorMessage);

            // RESTful Crestron Home web services pass status in-band

            if (jsonState == null)
                return;

            // A success status stays silent; any other status is reported.
            if (string.Equals(jsonState.status, "success", StringComparison.OrdinalIgnoreCase))
                return;

            // IDs of the devices that failed are joined with commas for the error text; with no
            // list, an empty string is used.
            var sIds = jsonState.errorDevices == null ? string.Empty : string.Join(",", jsonState.errorDevices);

            onError?.Invoke($"{id} failed {jsonState.status}, {jsonState.errorMessage}, Contact Error = {sIds}");
        }

        /// <summary>
        /// True when no room in the list has the JSON room's ID; null entries count as
        /// non-matching.
        /// </summary>
        private bool isAllRoom(CrestronHomeJSONRoom jsonRoom)
        {
            return Rooms.All(room => { return room != null ? room.RoomID != jsonRoom.id : true; });
        }
    }
}
