/*
 * Drives a CH's device configuration: adding and removing devices, reading a device's room,
 * finding a device by manufacturer, model and interface values, and creating or editing manual
 * camera sources. Every public operation goes through callApi, which holds one lock, logs in, runs
 * the request and always logs out, so each call is a complete session of its own. Login first gets
 * token and apiToken over a WebSocket on port 49000, then opens an HTTP link to the REST port.
 * send attaches both tokens as headers and keeps apiToken current from response headers. Link must
 * give a non-empty user before any operation, and after Dispose calls return null or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
	/// <summary>
	/// Management of CH devices:
	/// * add/remove device
	/// * find the room of a device
	/// * manage camera sources
	/// </summary>
	public class SOLNOTECCrestronHomeSetup : IDisposable
	{
		/// <summary>
		/// Driver type sent when a manual camera device is created.
		/// </summary>
		public const string cManualCameraDriver = "other.crestron.manualcamera.tcpclient";

		/// <summary>
		/// Optional callbacks; every invocation uses ?. so any of them may be left null. onConsole
		/// gets trace lines and is also handed to the WebSocket and HTTP objects at login.
		/// </summary>
		public Action<string> onConsole;
		public Action<string, Exception> onException;
		public Action<string> onError;
		/// <summary>
		/// Raised when the WebSocket login answer has a status other than true, before onError
		/// reports the rejection.
		/// </summary>
		public Action onInvalidLogin;

		/// <summary>
		/// Host (in UpperCase)
		/// </summary>
		private string dHost = "CHOSCRESTRON";

		/// <summary>
		/// Login user
		/// </summary>
		private string dUser = string.Empty;

		/// <summary>
		/// Login password
		/// </summary>
		private string dPassword = string.Empty;

		/// <summary>
		/// HTTP server
		/// </summary>
		private SOLNOTECHttp server;
		/// <summary>
		/// WebSocket used for the login
		/// </summary>
		private CPLLCWS ws;
		/// <summary>
		/// Login token
		/// </summary>
		private string token;
		/// <summary>
		/// REST API token
		/// </summary>
		private string apiToken;
		//
		// When true don't communicate with the CH any more
		//
		private volatile bool stopped = false;
		/// <summary>
		/// Lock around HTTP access to multi-thread end-points
		/// </summary>
		private readonly object lockObject = new object();
		/// <summary>
		/// Time-out in seconds
		/// </summary>
		private int dTimeOut = 60;
		/// <summary>
		/// Access to the time-out
		/// </summary>
		public int TimeOut { get { return dTimeOut; } set { dTimeOut = value; } }
		/// <summary>
		/// Set the login details: CH name/IP address, user login and password
		/// </summary>
		/// <param name="host">Host name (in CAPS) or IP address</param>
		/// <param name="user">Login user</param>
		/// <param name="password">Login password</param>
		public void Link(string host, string user, string password)
		{
			onConsole?.Invoke("=== SOLNOTECCrestronHomeSetup.Login(" + host + ", " + user);
			// A null or blank host falls back to the default host; otherwise surrounding spaces
			// are removed.
			dHost = string.IsNullOrWhiteSpace(host) ? "CHOSCRESTRON" : host.Trim();
			dUser = user?.Trim() ?? string.Empty;
			// The password is kept exactly as given, spaces included, with null stored as empty.
			dPassword = password ?? string.Empty;
		}
		/// <summary>
		/// Only the user decides whether a login is configured; an empty password still counts.
		/// </summary>
		public bool hasLogin { get { return dUser != string.Empty; } }
		/// <summary>
		/// Stop all further communication with the CH.
		/// </summary>
		public void Dispose()
		{
			onConsole?.Invoke("--- CCPLLCCrestronHomeSetup.Dispose()");
			// Only sets the flag and sends no logout. callApi, checkLogin, send and the wait loop
			// in copyProperties all read it, so later calls return null or false, while a request
			// already under way finishes its current step.
			stopped = true;
		}
		/// <summary>
		/// Check that the login is valid. 
		/// </summary>
		/// <param name="seconds">Login time-out. The total time-out for the method is the sum of this and the regular time-out</param>
		/// <returns><b>null</b>: not accessible<br/>
		/// <b>true</b>: welcome<br/>
		/// <b>false</b>: invalid login</returns>
		public bool? checkLogin(int seconds = 10)
		{
			onConsole?.Invoke("=== "+ nameof(SOLNOTECCrestronHomeSetup) + "." + nameof(checkLogin) + "(" + seconds+ ")");
			// With no user, or after Dispose, this answers false without contacting the CH.
			if (!hasLogin || stopped)
				return false;
			lock (lockObject)
				try
				{
					// Holds the same lock as callApi, so a check never overlaps an operation;
					// login waits up to seconds for the WebSocket, and its HTTP probe uses
					// TimeOut.
					return login(seconds);
				}
				catch (Exception ex)
				{
					onException?.Invoke("CCPLLCCrestronHomeSetup.checkLogin()", ex);
					return null;
				}
				finally
				{
					// Runs whatever login returned, so a successful check leaves no session open.
					logout();
				}
		}

		/// <summary>
		/// Add a manual camera with the given stream and snapshot URLs
		/// </summary>
		public string addManualCamera(string managedId, string name, string stream, string snapshot, string username = null, string password = null)
		{
			// A non-empty password is logged as three asterisks; a null or empty one prints as it
			// is.
			onConsole?.Invoke("=== SOLNOTECCrestronHomeSetup.addManualCamera(" + managedId + ", " + name + ", " + stream + ", " + snapshot + ", " + username + ", " + (string.IsNullOrEmpty(password) ? password : "***"));
			name = trim(name);
			// Field values are built before logging in; with a user name the camera gets rtsp and
			// credentials, otherwise h264 (see fieldValues).
			var values = fieldValues(stream, snapshot, username, password);
			return callApi("SOLNOTECCrestronHomeSetup.addManualCamera", () =>
			{
				// These arguments match the three-argument send, so the request goes to end point
				// /chapi-5/ with command /config/editor/none/addDevice and the object below as
				// params.
				var res = send("-5", "/config/editor/none/addDevice", new JObject
				{
					["type"] = cManualCameraDriver, 
					["name"] = name,
					["details"] = new JObject
					{
						["name"] = name,
						["type"] = "manualDevice",
					}
				});
				// text returns null both for a missing managedId and for a null reply, so either
				// ends the call with null.
				var id = text(res?["managedId"]);
				if (string.IsNullOrEmpty(id))
					return null;
				// The new id is returned only if the camera fields were also accepted.
				return deviceFields(id, values) ? id : null;
			});
		}
		/// <summary>
		/// You can change the fields of only Manual camera (<see cref="cManualCameraDriver"/>) and Crestron TS-1542 touch panel (driver).
		/// </summary>
		public bool setManualCamera(string id, string stream, string snapshot, string username = null, string password = null)
		{
			onConsole?.Invoke("=== SOLNOTECCrestronHomeSetup.setManual(" + id + ", " + stream + ", " + snapshot + ", " + username + ", " + (string.IsNullOrEmpty(password) ? password : "***"));
			var values = fieldValues(stream, snapshot, username, password);
			// callApi yields the id on success and null otherwise, which becomes true or false
			// here.
			return callApi("SOLNOTECCrestronHomeSetup.setManual",
				() => deviceFields(id, values) ? id : null) != null;
		}
		/// <summary>
		/// Add the given device
		/// </summary>
		/// <param name="driverId">Driver ID should be equal to DeviceInfo.ModelInfo.Model. For Crestron virtual panels (TS-1542 is located in deviceinfo.manufacturermodel.xml) the driver is &lt;device XID&gt;.</param>
		/// <param name="name">Device name on CH</param>
		/// <param name="room">Room name</param>
		/// <param name="values">Fields to set. Optional except for: localhost and local device port for virtual devices. Others options depends of the template of the driver.</param>
		/// <returns>Managed ID of the new device or null</returns>
		public string addDeviceToRoom(string driverId, string name, string room, Dictionary<string, string> values)
		{
			onConsole?.Invoke("=== SOLNOTECCrestronHomeSetup.addDevice(" + driverId + ", " + name + ", " + room);
			name = trim(name);
			// The name is cut to 32 characters before the driver check and creation in addDevice.
			return callApi("SOLNOTECCrestronHomeSetup.addDevice", () => addDevice(driverId, name, room, values));
		}

		/// <summary>
		/// Remove the device with the given managed ID
		/// </summary>
		public bool removeDevice(string id)
		{
			onConsole?.Invoke("=== SOLNOTECCrestronHomeSetup.removeDevice(" + id);
			// An empty reply body becomes a JSON null value whose text is empty, not a C# null, so
			// it still counts as removed; only a failed or error reply gives false.
			return callApi("SOLNOTECCrestronHomeSetup.removeDevice",
				() => send("-5", "/config/editor/none/removeDevice", new JObject
				{
					["id"] = id,
				})?.ToString())
				!= null;
		}

		/// <summary>
		/// Check if the given device exists
		/// </summary>
		/// <param name="id">Device managed ID</param>
		public bool? deviceExists(string id)
		{
			onConsole?.Invoke("=== SOLNOTECCrestronHomeSetup.deviceExists(" + id);
			var sts = callApi("SOLNOTECCrestronHomeSetup.deviceExists",
				() => send("-5", "/config/editor/none/exists", new JObject
				{
					["device"] = id,
				})?.ToString());
			// Null means the call failed. Otherwise the comparison ignores case, so "true" and
			// "True" both give true, and anything else, an empty reply included, gives false.
			return sts != null ? string.Equals(sts, "true", StringComparison.OrdinalIgnoreCase) : new bool?();
		}
		/// <summary>
		/// Return the room name of the given device
		/// </summary>
		public string roomOfManagedDevice(string managedId)
		{
			onConsole?.Invoke("=== SOLNOTECCrestronHomeSetup.roomSearch(" + managedId);
			// Reads the full device list and returns the roomName of the matching entry, or null
			// when there is none or it is empty.
			return callApi("SOLNOTECCrestronHomeSetup.roomSearch", 
						() => roomOfManagedId(managedId));
		}

		/// <summary>
		/// Search the manage ID of a device with:<br/>
		/// - given manufacturer/model (in DeviceInfo), AND<br/>
		/// - given items (optional)<br/>
		/// </summary>
		/// <param name="manufacturer">Device Manufacturer</param>
		/// <param name="model">Device Model</param>
		/// <param name="items">Interface constraints (e.g. IP address). Optional</param>
		/// <returns>Managed device ID or null</returns>
		public string managedIdOf(string manufacturer, string model, Dictionary<string, string> items)
		{
			// A null constraint set is treated as empty, so every device of that manufacturer and
			// model matches.
			items = items ?? new Dictionary<string, string>();
			onConsole?.Invoke("=== SOLNOTECCrestronHomeSetup.deviceSearch(" + manufacturer + ", " + model + ", " + string.Join(",", items.Select(p => $"{p.Key}={p.Value}")));
			return callApi("SOLNOTECCrestronHomeSetup.deviceSearch",
				() => 
				{
					var devices = new List<string>();
					// A failed list read yields no candidates, so the result is null.
					foreach (var device in (getDevices()?.OfType<JObject>() ?? Enumerable.Empty<JObject>()))
					{
						// Manufacturer and model must equal the arguments exactly, case included.
						if (text(device["manufacturer"]) != manufacturer)
							continue;
						if (text(device["model"]) != model)
							continue;
						var managedId = text(device["managedId"]);
						// One extra request per candidate; getDevice reports no errors, so a
						// device whose details cannot be read is skipped.
						var interfaces = (getDevice(managedId)?["interfaces"]?["items"] as JArray);
						if (interfaces == null)
							continue;
						// Each constraint needs an interface item whose managedId equals the key
						// and whose details.value equals the value; for example {"ipAddress":"x"}
						// matches only a device having an item ipAddress with value x.
						if (items.All(matcher => interfaces.OfType<JObject>().Any(item => text(item["managedId"]) == matcher.Key && text((item["details"] as JObject)?["value"]) == matcher.Value)))
							devices.Add(managedId);
					}
					if (devices.Count > 1)
						onError?.Invoke($"{nameof(managedIdOf)}() - {devices.Count} devices found for {manufacturer}: {model} constraints");
					// Two or more matches are reported through onError and, like no match, give
					// null.
					return devices.Count == 1 ? devices[0] : null;
				});
		}
		#region Private and Internal
		/// <summary>
		/// Call an API end point with:<br/>
		/// * logging of parameters<br/>
		/// * ensuring that login() is called (taking a while if needed), and logout() is called when complete<br/>
		/// * error handling gracefully in case of failure<br/>
		/// </summary>
		/// <param name="caller">Name of the caller for messages</param>
		/// <param name="call">API call to run</param>
		/// <returns>null on error</returns>
		private string callApi(string caller, Func<string> call)
		{
			onConsole?.Invoke($"=== {nameof(SOLNOTECCrestronHomeSetup)}.{nameof(callApi)}(" + caller);
			// Checked before the lock, so after Dispose calls return at once.
			if (stopped)
				return null;
			if (!hasLogin)
			{
				onError?.Invoke(caller + ":No login");
				return null;
			}
			// One lock serialises every session, because login and logout replace the shared ws,
			// server, token and apiToken fields.
			lock (lockObject)
				try
				{
					// Null (unreachable) and false (rejected) both end the call with null.
					if (login(20) != true)
						return null;
					// Exceptions from the request, such as JSON parse errors, go to onException
					// and become null.
					return call();
				}
				catch (Exception ex)
				{
					onException?.Invoke("SOLNOTECCrestronHomeSetup." + caller, ex);
					return null;
				}
				finally
				{
					// Runs on every path, a failed login included, so no session stays open.
					logout();
				}
		}
		/// <summary>
		/// Returns null when the CH cannot be reached or its REST link fails, false when the
		/// credentials are rejected, and true once a probe request succeeds. Must run under
		/// lockObject, since it replaces ws, server and both tokens.
		/// </summary>
		private bool? login(int seconds = 20)
		{
			onConsole?.Invoke($"=== {nameof(SOLNOTECCrestronHomeSetup)}.{nameof(login)}({dHost}, {dUser}, {seconds})");
			// Logout is a good idea
			logout();
			// Get a token from the WebSocket API. This allows access to the REST API.
			string answer = null;
			// Set by the WebSocket error callback; shown only when the wait was woken rather than
			// timed out.
			string error = null;
			// Woken by the first message or by an error, whichever comes first.
			var mre = new ManualResetEventSlim(false);
			ws = new CPLLCWS();
			ws.onConsole = onConsole;
			ws.onException = onException;
			ws.UseOwnClient = true;
			// The credentials go out as soon as the socket opens; pid and maincmd are sent as JSON
			// nulls.
			ws.onOpened = () => ws?.Send(JsonConvert.SerializeObject(new
			{
				login = dUser,
				password = dPassword,
				pid = (string)null,
				maincmd = (string)null,
			}));
			ws.onMessageReceived = reply =>
			{
				// Only the first reply is kept; later messages are ignored.
				if (answer == null)
				{
					answer = reply;
					mre.Set();
				}
			};
			ws.onError = message =>
			{
				error = message;
				mre.Set();
			};
			ws.Link("wss://" + dHost + ":49000");
			ws.Open();
			// Waits at most seconds; received is false on time-out.
			var received = mre.Wait(TimeSpan.FromSeconds(seconds));
			// An error wake-up also leaves answer null, so both cases land here, with the error
			// text or the time-out in the message.
			if (answer == null)
			{
				onError?.Invoke($"Cannot connect to CH WebSocket API {(received ? error : $"after {seconds}s")} to " + dHost + ":49000");
				return null;
			}
			// The reply must be a JSON object; a parse failure throws to the caller's catch.
			var json = JObject.Parse(answer);
			// invalid login
			if (json.Value<bool?>("status") != true)
			{
				onConsole?.Invoke("Invalid login response was:<" + answer);
				onInvalidLogin?.Invoke();
				onError?.Invoke("Invalid user and/or password!\r\nUse the CH Admin to debug.");
				return false;
			}
			// Both tokens are sent as headers on every REST request; apiToken may later be
			// replaced by send.
			token = json.Value<string>("token");
			apiToken = json.Value<string>("apiToken");
			// When the reply has no apiPort, port 443 is used.
			var port = json.Value<int?>("apiPort") ?? 443;
			// Now the CH REST API requires a server object
			server = new SOLNOTECHttp(false, true);
			server.onConsole = onConsole;
			server.onException = onException;
			server.RemoveCRLF = true;
			// TimeOut is passed to the HTTP link; a false result means the certificate callback
			// could not be set, and the session is abandoned.
			var certificateOK = server.Link($"https://{dHost}:{port}", TimeOut, "application/json");
			if (!certificateOK)
			{
				onError?.Invoke($"Cannot set server certificate callback for {dHost}:{port}");
				return null;
			}
			// A first read of the configuration confirms that the tokens are accepted; send
			// reports its errors.
			if ((send("-5", "/config/editor/get", null, true) == null))
				return null;
			return true;// success
		}

		/// <summary>
		/// Send the logout JSON message and dispose of the server
		/// </summary>
		private void logout()
		{
			onConsole?.Invoke("=== PLLCCrestronHomeSetup.logout()");
			try
			{
				// Logout is sent only when a REST session exists; stopped does not block it, since
				// send lets /logout through.
				if (server != null && apiToken != null)
					send("-5", "/logout", null, false);
			}
			catch
			{ }
			finally
			{
				// Whatever the logout result, the server is disposed and both tokens cleared, so
				// the next login starts empty.
				server?.Dispose();
				server = null;
				apiToken = null;
				token = null;
			}
			try
			{
				// Disposal errors are swallowed; ws is set to null in every case.
				ws?.Dispose();
			}
			catch
			{ }
			finally
			{ 
				ws = null;
			}
		}

		/// <summary>
		/// Sends a JSON messages to a CH API end-point.
		/// N.B. When the CH REST interface returns an empty answer a null JSON value is returned.
		/// </summary>
		/// <param name="headerVer">Header for error messages</param>
		/// <param name="endPoint">Server end point, i.e. CH API end point.</param>
		/// <param name="json">Parameters</param>
		/// <param name="receiveError">Report errors received, and process a received error dictionary.</param>
		/// <returns>null: error<br/>
		/// null JSON value: an empty answer received</returns>
		/// <remarks>
		/// Response:
		/// <code>
		/// {
		/// params - Parameters returned by the function call
		/// error - Error returned by the function call (null equals no error)
		/// }
		/// </code>
		/// </remarks>
		private JToken send(string headerVer, string endPoint, JObject json, bool receiveError)
		{
			onConsole?.Invoke("=== SOLNOTECCrestronHomeSetup.send(" + headerVer + ", " + endPoint + ", " + json?.ToString(Formatting.None));
			// After Dispose only the logout request still goes out.
			if (stopped && endPoint != "/logout")
				return null;
			var headers = new Dictionary<string, string>
			{
				["token"] = token,
				["apiToken"] = apiToken,
			};
			var answer = server.sendString(headerVer, endPoint, json?.ToString(Formatting.None), headers, "application/json");
			// The header is read before success is checked, so a token returned with a failed
			// reply is kept as well.
			if (server.Response != null && server.Response.Headers.TryGetValues("apiToken", out var values))
			{
				// A new authorisation token may be returned in the response header. That must be used for the next send...
				var newToken = values.FirstOrDefault();
				if (!string.IsNullOrEmpty(newToken))
					apiToken = newToken;
			}
			// Without receiveError failures are silent; getDevice and logout rely on that.
			if (!server.Succeeded)
			{
				if (receiveError)
					onError?.Invoke(endPoint + " failed with:" + (server.Answered ? $"Status={server.Status}:{answer}" : server.NoAnswerReason));
				return null;
			}
			// An empty but successful body returns a JSON null value, which callers see as
			// non-null.
			if (string.IsNullOrWhiteSpace(answer))
				// No data received, but success
				return new JValue(default(string));
			var parsed = JToken.Parse(answer);
			var response = parsed as JObject;
			// An error member that is present and not JSON null fails the call; "error": null
			// counts as success.
			if (response?["error"] != null && response["error"].Type != JTokenType.Null)
			{
				if (receiveError)
					onError?.Invoke($"{endPoint} failed with error {response["error"]["code"]}:{response["error"]["message"]}");
				return null;
			}
			// Arrays, scalars and objects without params are returned whole; for example
			// {"params":{"managedId":"7"},"error":null} yields {"managedId":"7"}.
			if (response == null || response["params"] == null)
				return parsed;
			return response["params"];
		}

		/// <summary>
		/// Wraps a command for the /chapi end points: path "-5" and command "/x" post
		/// {"command":"/x","params":{...}} to /chapi-5/ with header version "-6" and error
		/// reporting on. A null parameters object is sent as {}.
		/// </summary>
		private JToken send(string path, string command, JObject parameters)
		{
			onConsole?.Invoke($"=== {nameof(SOLNOTECCrestronHomeSetup)}.{nameof(send)}(1):" + path + ", " + command);
			return send("-6", "/chapi" + path + "/", new JObject { ["command"] = command, ["params"] = parameters ?? new JObject() }, true);
		}

		/// <summary>
		/// Text of a JSON token, null for a missing or null token
		/// </summary>
		private static string text(JToken b)
		{
			// Missing and JSON-null tokens both give null; any other token gives its ToString, so
			// a string value gives its text without quotes.
			return b?.Type == JTokenType.Null || b == null ? default(string) : b.ToString();
		}
		/// <summary>
		/// True when the device has no own ID or its ID is the managed ID
		/// </summary>
		private static bool idIsManagedId(JObject json)
		{
			var id = text(json["id"]);
			return string.IsNullOrEmpty(id) || id == text(json["managedId"]);
		}
		/// <summary>
		/// Allow names up to 32 characters
		/// </summary>
		static private string trim(string name)
		{
			var r = (name ?? string.Empty).Trim();
			if (r.Length <= 32)
				return r;
			// Longer names are cut to 32 characters and then trailing spaces are removed, so a
			// 40-character name whose 32nd character is a space ends up with 31.
			return r.Substring(0, 32).TrimEnd();
		}
		/// <summary>
		/// Builds the manual camera field set, with null URLs sent as empty strings. User "admin"
		/// gives protocol rtsp plus userName and password; no user gives h264 and no credential
		/// fields, even if a password was passed.
		/// </summary>
		static private Dictionary<string, string> fieldValues(string streamURL, string snapshotURL, string userName, string password)
		{
			var usePassword = !string.IsNullOrEmpty(userName);
			var cameraParameters = new Dictionary<string, string>
			{
				["snapshotUrl"] = snapshotURL ?? string.Empty,
				["streamUrl"] = streamURL ?? string.Empty,
				["protocol"] = usePassword ? "rtsp" : "h264",
			};
			if (usePassword)
			{
				cameraParameters["userName"] = userName;
				cameraParameters["password"] = password ?? string.Empty;
			}
			return cameraParameters;
		}
		/// <summary>
		/// Returns all devices as an array<br/>
		/// Note: the devices may also be delivered as an object keyed by managed ID.
		/// </summary>
		private JArray getDevices()
		{
			onConsole?.Invoke("=== SOLNOTECCrestronHomeSetup.getDevices()");
			var res = send("-5", "/config/editor/get", null, true);
			// The configuration may arrive as an array or as an object keyed by managed ID;
			// anything else gives null.
			var devices = res as JArray;
			if (devices != null)
				return devices;
			var byId = res as JObject;
			if (byId == null)
				return null;
			var list = new JArray();
			foreach (var property in byId.Properties())
			{
				var deviceObj = property.Value as JObject;
				if (deviceObj != null)
				{
					// The key is written into the device object itself, so callers can always read
					// managedId; values that are not objects are dropped.
					if (deviceObj["managedId"] == null || deviceObj["managedId"].Type == JTokenType.Null)
						// Inject key as ID
						deviceObj["managedId"] = property.Name;
					list.Add(deviceObj);
				}
			}
			return list;
		}
		/// <summary>
		/// Get JSON for given managed device
		/// </summary>
		/// <param name="managedId">Managed ID of the device</param>
		private JObject getDevice(string managedId)
		{
			onConsole?.Invoke("=== SOLNOTECCrestronHomeSetup.getDevice(" + managedId);
			// The managed ID is appended to the path; errors are not reported and replies that are
			// not objects give null.
			return send("-5", "/config/editor/device/id/" + managedId, null, false) as JObject;
		}
		/// <summary>
		/// Return true when a device with the given managed ID exists, null when the devices cannot be read.
		/// </summary>
		private bool? managedIdExists(string managedId)
		{
			onConsole?.Invoke("=== SOLNOTECCrestronHomeSetup.deviceExists(" + managedId);
			var list = getDevices();
			if (list == null)
				return null;
			// Matches on the exact managedId text.
			return list.OfType<JObject>().Any(item => text(item["managedId"]) == managedId);
		}
		/// <summary>
		/// Room name of the device with the given ID, or null
		/// </summary>
		private string roomOfManagedId(string managedId)
		{
			onConsole?.Invoke("=== SOLNOTECCrestronHomeSetup.roomOfManagedId(" + managedId);
			var list = getDevices();
			// A failed list read gives null instead of throwing.
			var device = list?.OfType<JObject>().FirstOrDefault(item => text(item["managedId"]) == managedId);
			var room = text(device?["roomName"]);
			if (!string.IsNullOrEmpty(room))
				return room;
			return null;
		}
		private string addDevice(string driverId, string deviceName, string room, Dictionary<string, string> values)
		{
			onConsole?.Invoke("=== SOLNOTECCrestronHomeSetup.addDevice(" + driverId + ", " + deviceName + ", " + room);
			// The driver type is checked first through the three-argument send, i.e. /chapi-6/
			// with command /config/editor/none/exists; its text answer decides the next step.
			var inUse = text(send("-6", "/config/editor/none/exists", new JObject { ["type"] = driverId }));
			var isVirtual = inUse == "virtual";
			// Only "ok" and "virtual" allow adding; any other answer, null included, is reported
			// with that text.
			if (inUse != "ok" && !isVirtual)
			{
				onError?.Invoke("Cannot add " + deviceName + ":" + inUse);
				return null;
			}
			var driverRes = send("-6", "/config/editor/none/addDevice", new JObject
			{
				["type"] = driverId,
				["name"] = deviceName,
				["room"] = room,
				["virtual"] = isVirtual,
			}) as JObject;
			// Creation counts only when the reply object has status "ok".
			if (text(driverRes?["status"]) != "ok")
			{
				onError?.Invoke("Cannot add " + deviceName + " failed:" + driverRes?.ToString(Formatting.None));
				return null;
			}
			var managedId = text(driverRes["managedId"]);
			// A failure to set properties is only reported; the managed ID is still returned
			// because the device now exists.
			if (!copyProperties(managedId, values))
				onError?.Invoke("Cannot add " + deviceName + " - properties of " + managedId + " not set");
			return managedId;
		}
		private bool copyProperties(string managedId, Dictionary<string, string> values)
		{
			onConsole?.Invoke("=== SOLNOTECCrestronHomeSetup.copyProperties(" + managedId);
			JObject device = null;
			// Polls up to 15 times, one second apart, until the new device can be read or Dispose
			// is called; the three-argument send targets /chapi plus the managed ID.
			for (var delay = 0; delay < 15 && device == null && !stopped; delay++)
			{
				device = send(managedId, "/config/editor/device/id/", new JObject { ["activeOnly"] = false }) as JObject;
				if (device == null)
					Thread.Sleep(1000);
			}
			// Up to 12 rounds, each sending a full parameter set built from the device JSON that
			// the previous round returned.
			for (var i = 0; i < 12; i++)
			{
				// If the device was never read, round 0 returns false; a device without managedId,
				// or any later round ending here, returns true.
				if (device == null || string.IsNullOrEmpty(text(device["managedId"])))
					// OK
					return i > 0 || device != null;
				var parameters = new JObject();
				foreach (var item in (device["items"] as JArray ?? new JArray()).OfType<JObject>())
				{
					var id = text(item["managedId"]);
					var details = item["details"] as JObject;
					if (id == null)
						continue;
					// Caller values win; otherwise the current value, then the default value when
					// the current one is empty.
					if (!values.TryGetValue(id, out string value))
					{
						value = text(details?["value"]);
						if (string.IsNullOrEmpty(value))
							value = text(details?["defaultValue"]);
						// An item with no value gets an empty string only when visibility is
						// present and empty; a missing visibility leaves it out.
						if (value == null && text(item["visibility"]) == "")
							value = string.Empty;
					}
					// Items still without a value are not sent.
					if (value != null)
						parameters[id] = value;
				}
				var next = send(managedId, "/config/editor/device", new JObject
				{
					["managedId"] = text(device["managedId"]),
					["parameters"] = parameters,
					["activeOnly"] = false
				});
				// A failed update ends with false, and so does one whose reply lists
				// changeFilters, which are reported first.
				if (next == null)
					return false;
				var errorsList = ((next as JObject)?["changeFilters"] as JArray);
				if (errorsList != null && errorsList.Count > 0)
				{
					onError?.Invoke("New device " + managedId + " failed with:" + errorsList.ToString(Formatting.None));
					return false;
				}
				// The next round works on the reply; a reply that is not an object makes device
				// null and ends the loop with true.
				device = next as JObject;
			}
			// Reached after all 12 rounds.
			return true;
		}

		/// <summary>
		/// Sends only the given fields, without reading the device first, to /chapi plus the
		/// managed ID; any non-null reply, even an empty one, counts as success.
		/// </summary>
		private bool deviceFields(string managedId, Dictionary<string, string> fieldValues)
		{
			onConsole?.Invoke("=== SOLNOTECCrestronHomeSetup.deviceFields(" + managedId);
			var json = new JObject();
			foreach (var pair in fieldValues)
				json[pair.Key] = pair.Value;
			return send(managedId, "/config/editor/device", new JObject
			{
				["parameters"] = json,
				["responseError"] = "true",
			}) != null;
		}
		#endregion
	}

}
