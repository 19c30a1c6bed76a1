/*
 * Links to an HTTP(S) device API that wraps replies as success/result/error, reads its system info
 * and switch capabilities, and drives its switches. A background thread turns the device's event
 * stream into seven named events. Link builds the main client mLink, guarded by mLinkLock, and
 * fetches info and switch state. If onEvent is set, it then starts a thread that subscribes and
 * long-polls with its own client, kept in an EventsData instance under mEventsLock. Each reply
 * passes through CheckFetchError, which maps failures onto the base class callbacks.
 */
using System;
using System.Net;
using System.Threading;
using System.Collections.Generic;
using Crestron.SimplSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Support;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices {
    public class SOLNOTECTwoN: SOLNOTECBaseActions {
        /// <summary>
        /// This is used in three places: as the debounce window in DebouncedEvent, as the TimeOut
        /// of the unsubscribe client, and as part of the events client's TimeOut.
        /// </summary>
        public const int cCheckSeconds = 5;
        /// <summary>
        /// This is sent as the timeout query value of each event poll. The events client gets a
        /// TimeOut of 20 + 5 + 10 = 35, which is longer than the poll it waits on.
        /// </summary>
        public const int cPullSeconds = 20;
        /// <summary>
        /// Backoff step after a failed poll. The wait is min(60, 5 × retries) seconds: 1 retry
        /// waits 5 s, 2 retries wait 10 s, and 12 or more are capped at 60 s.
        /// </summary>
        public const int cRepeatSeconds = 5;

        #region Events

        /// <summary>
        /// These strings are the only values passed to onEvent.
        /// </summary>
        public const string evDoorbell = "Doorbell Ring";
        public const string evMotion = "Motion";
        public const string evGranted = "Access Granted";
        public const string evDenied = "Access Denied";
        public const string evDoorOpened = "Door Opened";
        public const string evDoorClosed = "Door Closed";
        public const string evTampering = "Tampering";

        /// <summary>
        /// Lists all seven event names that ProcessEvent can emit.
        /// </summary>
        public static readonly string[] Events = new string[] {
            evDoorbell, evMotion, evGranted, evDenied, evDoorOpened, evDoorClosed, evTampering,
        };

        #endregion

        #region Attributes

        /// <summary>
        /// mLinkLock guards mLink. mEventsControlLock makes whole Link calls run one at a time.
        /// mEventsLock guards mEventsData and the events client inside it.
        /// </summary>
        private readonly object mLinkLock = new object();
        private readonly object mEventsControlLock = new object();
        private readonly object mEventsLock = new object();
        /// <summary>
        /// This is volatile because the events thread reads it, through SetOnline and
        /// DebouncedEvent, while another thread disposes.
        /// </summary>
        private volatile bool mDisposed;

        #endregion

        #region Properties

        /// <summary>
        /// FetchState replaces this list. It falls back to an empty list when the reply has no
        /// switches, so it is not set to null there.
        /// </summary>
        public List<TwoNSwitchCaps> Switches { get; private set; } = new List<TwoNSwitchCaps>();

        public string Name { get; private set; } = string.Empty;
        
        #endregion
        
        #region Delegates
        
        /// <summary>
        /// Receives the full error description when a reply carries error code 4 or 10.
        /// </summary>
        public Action<string>? onNoPermission;

        /// <summary>
        /// This must be assigned before Link. StartEvents returns without starting the thread when
        /// it is null.
        /// </summary>
        public Action<string>? onEvent;
        /// <summary>
        /// The base URL from url() and the credentials stored by Link. StartEvents copies them into
        /// each EventsData.
        /// </summary>
        private string mURL = string.Empty;
        private string mUsername = string.Empty;
        private string mPassword = string.Empty;
        /// <summary>
        /// The main client for info, state and switch requests. It is null before a successful Link
        /// and after Dispose.
        /// </summary>
        private SOLNOTECHttp? mLink;

        #endregion

        #region Constructor / Destructor

        /// <summary>
        /// mDisposed is set first so that the events thread stops raising onUpdate and onEvent. The
        /// event thread is then signalled and its client disposed, and the main client is released
        /// under its lock. The event thread is not joined.
        /// </summary>
        public override void Dispose() {
            onConsole?.Invoke($"{nameof(SOLNOTECTwoN)}.{nameof(Dispose)}()");

            mDisposed = true;

            StopEvents();

            lock (mLinkLock) {
                mLink?.Dispose();
                mLink = null;
            }

            base.Dispose();
        }
        
        #endregion

        #region URI

        public static string url(string host, int port) {
            string h = host?.Trim() ?? string.Empty;
            if (port == 80)
                return @"http://" + h;
            if (port <= 0 || port == 443)
                return @"https://" + h;
            return string.Format(@"https://{0}:{1}", h, port);
        }

        /// <summary>
        /// This is always https and never includes a port, unlike url().
        /// </summary>
        public static string streamUri(string host) {
            return @"https://" + host?.Trim() + @"/webrtc/webrtc.html";
        }


        /// <summary>
        /// Appends the snapshot path, with empty width and height values, to the URL built by
        /// url().
        /// </summary>
        public static string snapshotUri(string host, int port) {
            return url(host, port) + "/api/camera/snapshot?width=&height=";
        }

        #endregion
        
        #region Link

        /// <summary>
        /// Returns true only after the client links, the system info is read, and events are
        /// started. All of this runs under mEventsControlLock, so two Link calls cannot interleave.
        /// </summary>
        public bool Link(string host, int port, string username, string password) {
            onConsole?.Invoke($"{nameof(SOLNOTECTwoN)}.{nameof(Link)}({host},{port},{username})");

            lock (mEventsControlLock) {
                if (mDisposed)
                    return false;

                host = host?.Trim() ?? string.Empty;

                // Any previous event thread is stopped before the credentials and URL change, so
                // it cannot keep polling with old settings.
                StopEvents();

                isLinked = false;
                isOnline = false;
                mUsername = username?.Trim() ?? string.Empty;
                // The password is kept as given, while the username is trimmed.
                mPassword = password ?? string.Empty;
                mURL = SOLNOTECTwoN.url(host, port);
                // mURL and the credentials are stored even when the host is empty; the method then
                // returns false.
                if (host == string.Empty) {
                    onInvalidIP?.Invoke();
                    return false;
                }

                try {
                    onBegin?.Invoke();

                    lock (mLinkLock) {
                        // Any earlier main client is disposed before it is replaced.
                        mLink?.Dispose();

                        // A timeout of 0 leaves the client's TimeOut at its default.
                        mLink = CreateClient(0, mUsername, mPassword);
                        if (!mLink.Link(mURL, 0, "")) {
                            mLink.Dispose();
                            mLink = null;
                        }
                    }

                    // A failed client Link has already set mLink to null inside the lock, and this
                    // check reports it.
                    if (mLink == null) {
                        onInvalidIP?.Invoke();
                        return false;
                    }

                    // If FetchInfo fails, CheckFetchError has already raised the matching
                    // callback. isLinked then stays false.
                    if (!FetchInfo())
                        return false;

                    // Failures here are reported but do not stop the link; Switches just keeps its
                    // previous value.
                    FetchState();

                    Address = host;

                    isLinked = true;
                    isOnline = true;

                    // The event thread is started only after isLinked and isOnline are set, so its
                    // first SetOnline(true) finds no change to report.
                    StartEvents();
                    
                    onEnd?.Invoke();

                    return true;
                } catch (Exception ex) {
                    // Exceptions are reported with the label "checkLogin", and the method returns
                    // false. onEnd is reached only on success.
                    onException?.Invoke("checkLogin", ex);
                }

                return false;
            }
        }

        #endregion

        #region checkLogin

        /// <summary>
        /// Tests credentials without touching mLink or the event thread. It returns true when
        /// accepted. It returns false on HTTP 401 or error code 8 or 9. It returns null for an
        /// empty host, a failed link, no answer, an empty body, or any other error.
        /// </summary>
        public bool? checkLogin(string host, int port, string username, string password) {
            onConsole?.Invoke($"{nameof(SOLNOTECTwoN)}.{nameof(checkLogin)}({host},{port},{username})");
            
            host = host?.Trim() ?? string.Empty;
            if (host == string.Empty)
                return null;

            try {
                // This throwaway client is disposed by the using block on every path.
                using (SOLNOTECHttp client = CreateClient(0, username?.Trim() ?? string.Empty, password ?? string.Empty)) {
                    if (!client.Link(SOLNOTECTwoN.url(host, port), 5, ""))
                        return null;

                    TwoNReply<TwoNSwitches>? response = client.getJSON<TwoNReply<TwoNSwitches>>(@"/api/switch/caps", 1);
                    if (!client.Answered)
                        return null;
                
                    if (client.Status == 401)
                        return false;
                
                    if (response == null)
                        return null;

                    if (response.success)
                        return true;

                    // For example, code 8 gives false, code 7 gives null, and a reply with no
                    // error object also gives null.
                    return response.error?.code switch {
                        8 or 9 => false,
                        _ => null,
                    };
                }
            } catch (Exception ex) {
                onException?.Invoke("getInfo", ex);
            }

            return null;
        }

        #endregion

        #region Console

        /// <summary>
        /// Installs the new console delegate on this object and on both live clients. Clients
        /// created later pick it up through CreateClient.
        /// </summary>
        public void setConsole(Action<string>? console) {
            if (console != null)
                console($"### SOLNOTECTwoN.setConsole()");

            onConsole = console;

            lock (mLinkLock) {
                if (mLink != null)
                    mLink.onConsole = console;
            }

            lock (mEventsLock) {
                if (mEventsData?.mLink != null)
                    mEventsData.mLink.onConsole = console;
            }
        }

        #endregion

        #region Internal

        /// <summary>
        /// Returns a new client that the caller owns and must dispose. Digest authentication is
        /// added only when the username is not empty.
        /// </summary>
        private SOLNOTECHttp CreateClient(int timeout, string username, string password) {
            onConsole?.Invoke($"{nameof(SOLNOTECTwoN)}.{nameof(CreateClient)}(timeout={timeout})");

            SOLNOTECHttp http = new SOLNOTECHttp(false, true);
            http.onConsole = onConsole;
            http.onException = onException;

            if (timeout > 0)
                http.TimeOut = timeout;

            if (username != string.Empty)
                http.AddDigestAuthentication(username, password);

            return http;
        }

        /// <summary>
        /// A snapshot of a client's Answered, Status and NoAnswerReason. It is taken inside the
        /// same lock as the request, so a later request on the shared client cannot overwrite those
        /// values before they are checked.
        /// </summary>
        private sealed class Reply {
            public bool answered;
            public int status;
            public string noAnswerReason = string.Empty;
        }
        
        private Reply CreateReply(SOLNOTECHttp http) {
            onConsole?.Invoke($"{nameof(SOLNOTECTwoN)}.{nameof(CreateReply)}()");

            return new Reply {
                answered = http.Answered,
                status = http.Status,
                noAnswerReason = http.NoAnswerReason,
            };
        }

        /// <summary>
        /// Reads /api/system/info into Model, SerialNumber, MAC, FirmwareVersion and Name. Missing
        /// fields become empty strings. It is called from Link only after mLink has been confirmed
        /// non-null.
        /// </summary>
        private bool FetchInfo() {
            onConsole?.Invoke($"{nameof(SOLNOTECTwoN)}.{nameof(FetchInfo)}()");

            try {
                TwoNReply<TwoNInfo>? response;
                Reply reply;
                lock (mLinkLock) {
                    response = mLink.getJSON<TwoNReply<TwoNInfo>>(@"/api/system/info", 1);
                    reply = CreateReply(mLink);
                }

                if (!CheckFetchError<TwoNInfo>(@"/api/system/info", reply, response))
                    return false;
                // CheckFetchError returning true means response is non-null and success is set.
                TwoNInfo? result = response.result;

                Model = result?.variant ?? string.Empty;
                SerialNumber = result?.serialNumber ?? string.Empty;
                MAC = result?.macAddr ?? string.Empty;
                FirmwareVersion = result?.swVersion ?? string.Empty;
                Name = result?.deviceName ?? string.Empty;
                onConsole?.Invoke($"Model={Model}, SerialNumber={SerialNumber}, FirmWareVersion={FirmwareVersion}, Name={Name}");

                return true;
            } catch (Exception ex) {
                onException?.Invoke($"{nameof(SOLNOTECTwoN)}.{nameof(FetchInfo)}()", ex);
            }

            return false;
        }

        /// <summary>
        /// Reads /api/switch/caps into Switches and logs each switch. On any failure, Switches
        /// keeps its old value.
        /// </summary>
        private void FetchState() {
            onConsole?.Invoke($"{nameof(SOLNOTECTwoN)}.{nameof(FetchState)}()");

            try {
                TwoNReply<TwoNSwitches>? response;
                Reply reply;
                lock (mLinkLock) {
                    response = mLink.getJSON<TwoNReply<TwoNSwitches>>(@"/api/switch/caps", 1);
                    reply = CreateReply(mLink);
                }

                if (!CheckFetchError<TwoNSwitches>(@"/api/switch/caps", reply, response))
                    return;

                Switches = response.result?.switches ?? new List<TwoNSwitchCaps>();
                foreach (TwoNSwitchCaps theSwitch in Switches)
                    onConsole?.Invoke($"Switch={theSwitch.@switch},Enabled={theSwitch.enabled},Mode={theSwitch.mode},Duration={theSwitch.switchOnDuration},Type={theSwitch.type}");
            } catch (Exception ex) {
                onException?.Invoke($"{nameof(SOLNOTECTwoN)}.{nameof(FetchState)}()", ex);
            }
        }

        #endregion
        
        #region Switch

        /// <summary>
        /// A shortcut for control with the action "trigger".
        /// </summary>
        public bool triggerSwitch(int number) {
            onConsole?.Invoke($"{nameof(SOLNOTECTwoN)}.{nameof(triggerSwitch)}(number={number})");

            return control(number, "trigger");
        }
        
        /// <summary>
        /// Sends /api/switch/ctrl for the given switch and action. It returns false when the number
        /// is below 1, the action is empty, no link exists, the request fails, or an exception
        /// occurs.
        /// </summary>
        public bool control(int number, string action) {
            onConsole?.Invoke($"{nameof(SOLNOTECTwoN)}.{nameof(control)}(number={number},action={action})");
            if (number < 1 || string.IsNullOrEmpty(action))
                return false;
            
            try {
                TwoNReply<object>? response;
                Reply reply;
                lock (mLinkLock) {
                    if (mLink == null)
                        return false;

                    // The action is URL-escaped before being placed in the query.
                    response = mLink.getJSON<TwoNReply<object>>(string.Format(@"{0}?switch={1}&action={2}", @"/api/switch/ctrl", number, Uri.EscapeDataString(action)), 1);
                    reply = CreateReply(mLink);
                }

                // The "where" text is only a label for messages. For example, number 2 with action
                // "trigger" reads "/api/switch/ctrl/sw2-trigger".
                return CheckFetchError<object>(string.Format(@"/api/switch/ctrl/sw{0}-{1}", number, action), reply, response);
            } catch (Exception ex) {
                onException?.Invoke("control", ex);
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Per-thread event state. StartEvents makes a new instance each time, so a stopping thread
        /// keeps its own mStop and client even after mEventsData is replaced or cleared.
        /// </summary>
        private sealed class EventsData {
            public string url = string.Empty;
            public string username = string.Empty;
            public string password = string.Empty;

            public ManualResetEvent mStop = new ManualResetEvent(false);
            public SOLNOTECHttp? mLink;
            /// <summary>
            /// This starts at -1, so the first EnableChange count always differs from it.
            /// </summary>
            public long mFocusCount = -1;
            /// <summary>
            /// Holds the UTC time of the last delivered doorbell or denied event, used for
            /// debouncing.
            /// </summary>
            public readonly Dictionary<string, DateTime> mLastFired = new Dictionary<string, DateTime>();
        }
        
        private EventsData? mEventsData;
        
        #region Event Handling

        private void StartEvents() {
            onConsole?.Invoke($"{nameof(SOLNOTECTwoN)}.{nameof(StartEvents)}()");
            // No thread is started without a handler or after disposal.
            if (onEvent == null || mDisposed)
                return;

            EventsData ed = new EventsData {
                url = mURL,
                username = mUsername,
                password = mPassword,
            };
            
            lock (mEventsLock) {
                mEventsData = ed;
            }
            
            // The thread is a background thread, so it does not keep the process alive.
            Thread thread = new Thread(() => RunEvents(ed)) {
                IsBackground = true,
                Name = $"{nameof(SOLNOTECTwoN)}-events",
            };
            
            thread.Start();
        }

        /// <summary>
        /// Signals the current event thread, disposes its client and forgets it. The thread notices
        /// mStop at its next check and then unsubscribes on its way out.
        /// </summary>
        private void StopEvents() {
            onConsole?.Invoke($"{nameof(SOLNOTECTwoN)}.{nameof(StopEvents)}()");

            lock (mEventsLock) {
                if (mEventsData == null)
                    return;

                mEventsData.mStop.Set();
                mEventsData.mLink?.Dispose();
                mEventsData.mLink = null;
                
                mEventsData = null;
            }
        }
        
        /// <summary>
        /// The event loop. It lazily creates a client, subscribes, and long-polls for events. After
        /// a successful poll it loops at once. After the first answered error it drops the
        /// subscription and resubscribes at once. After repeated errors, no answer, or no
        /// subscription, it backs off using cRepeatSeconds.
        /// </summary>
        private void RunEvents(EventsData ed) {
            onConsole?.Invoke($"{nameof(SOLNOTECTwoN)}.{nameof(RunEvents)}()");

            long subscriptionID = 0;
            bool failed = false;
            int retries = 0;

            while (!ed.mStop.WaitOne(0)) {
                try {
                    SOLNOTECHttp http;
                    lock (mEventsLock) {
                        if (ed.mStop.WaitOne(0))
                            break;
                        
                        if (ed.mLink == null) {
                            // The client is created once per thread and reused for every poll.
                            ed.mLink = CreateClient(cPullSeconds + cCheckSeconds + 10, ed.username, ed.password);
                            // If this first link fails, the thread ends for good; only a new Link
                            // starts another thread.
                            if (!ed.mLink.Link(ed.url, 0, ""))
                                break;
                        }
                        http = ed.mLink;
                    }
                    
                    // A subscription id of 0 means there is no subscription yet, or it was dropped
                    // after a failure.
                    if (subscriptionID == 0)
                        subscriptionID = FetchSubscriptionID(ed, http);

                    // Stop is checked between network calls, since each call can block for a long
                    // time.
                    if (ed.mStop.WaitOne(0))
                        break;

                    bool ok = false;
                    if (subscriptionID != 0) {
                        TwoNReply<TwoNEvents>? events = http.getJSON<TwoNReply<TwoNEvents>>($"/api/switch/event?timeout={cPullSeconds}&list-events=true&subscriptionID={subscriptionID}", 1);
                        Reply reply = CreateReply(http);

                        if (ed.mStop.WaitOne(0))
                            break;
                        
                        // Any answer, even an error, counts as online.
                        if (reply.answered)
                            SetOnline(true);

                        if (reply.answered && events != null && events.success) {
                            ok = true;
                            failed = false;
                            foreach (TwoNEvent theEvent in events.result?.events ?? new List<TwoNEvent>()) {
                                if (ed.mStop.WaitOne(0))
                                    break;

                                ProcessEvent(ed, theEvent);
                            }
                        } 
                        else if (reply.answered && events != null && !failed) {
                            onConsole?.Invoke($"Events failed, code={events.error?.code}, description={events.error?.description}");
                            subscriptionID = 0;
                            ok = true;
                            failed = true;
                        }
                        else {
                            // This handles a second failure in a row, no answer, or an empty body.
                            // failed is reset, and the loop falls through to the backoff wait.
                            if (reply.answered)
                                CheckFetchError<TwoNEvents>(@"/api/switch/event", reply, events);
                            failed = false;
                        }
                    }

                    if (ok) {
                        // After a failed-then-resubscribe pass, retries is not reset, so the
                        // earlier backoff count carries over.
                        if (!failed)
                            retries = 0;
                        continue;
                    }

                    // Offline is reported only when the device did not answer at all.
                    if (!http.Answered)
                        SetOnline(false);

                    retries++;
                    subscriptionID = 0;
                    // The wait doubles as the stop check. WaitOne returns true as soon as
                    // StopEvents signals.
                    if (ed.mStop.WaitOne(Math.Min(60, cRepeatSeconds * retries) * 1000))
                        break;
                } catch (Exception ex) {
                    // A stop during a request can surface as an exception; that case exits without
                    // reporting it.
                    if (ed.mStop.WaitOne(0))
                        break;

                    onException?.Invoke($"{nameof(SOLNOTECTwoN)}.{nameof(RunEvents)}()", ex);
                    // Other errors are reported, and the loop waits 10 seconds before retrying.
                    if (ed.mStop.WaitOne(10 * 1000))
                        break;
                }
            }

            // Unsubscribes on exit. This uses a fresh short-timeout client, because ed.mLink may
            // already be disposed.
            if (subscriptionID != 0)
                RemoveSubscriptionID(ed, subscriptionID);
            onConsole?.Invoke($"{nameof(SOLNOTECTwoN)}.{nameof(RunEvents)} ended");
        }
        
        /// <summary>
        /// Returns a new subscription id. It returns 0 when stopping, on no answer, on any error,
        /// or when the result has no id; the caller treats 0 as not subscribed.
        /// </summary>
        private long FetchSubscriptionID (EventsData ed, SOLNOTECHttp http) {
            onConsole?.Invoke($"{nameof(SOLNOTECTwoN)}.{nameof(FetchSubscriptionID)}()");
            
            TwoNReply<TwoNSubscription>? response = http.getJSON<TwoNReply<TwoNSubscription>>("/api/switch/event/subscribe?ignoreState=false", 1);
            Reply reply = CreateReply(http);

            if (ed.mStop.WaitOne(0))
                return 0;

            if (!reply.answered)
                return 0;
            
            SetOnline(true);

            if (!CheckFetchError<TwoNSubscription>(@"/api/switch/event/subscribe", reply, response))
                return 0;

            return response.result?.id ?? 0;
        }

        /// <summary>
        /// Sends the unsubscribe request and ignores the reply. Errors are only reported.
        /// </summary>
        private void RemoveSubscriptionID(EventsData ed, long id) {
            onConsole?.Invoke($"{nameof(SOLNOTECTwoN)}.{nameof(RemoveSubscriptionID)}(id={id})");

            try {
                using (SOLNOTECHttp client = CreateClient(cCheckSeconds, ed.username, ed.password)) {
                    if (client.Link(ed.url, 0, "")) {
                        client.getNoResponse($"/api/switch/event/unsubscribe?id={id}", 1);
                    }
                }
            } catch (Exception ex) {
                onException?.Invoke("RemoveSubscriptionID", ex);
            }
        }

        /// <summary>
        /// onUpdate fires only when the value actually changes, and never after disposal. This is
        /// called from the event thread.
        /// </summary>
        private void SetOnline(bool value) {
            onConsole?.Invoke($"{nameof(SOLNOTECTwoN)}.{nameof(SetOnline)}(value={value}) -> isOnline={isOnline}");

            if (isOnline == value || mDisposed)
                return;

            isOnline = value;
            onUpdate?.Invoke(null);
        }

        /// <summary>
        /// Maps one device event onto the names in Events. Event types that are not listed, and
        /// listed ones whose parameters do not match, produce nothing.
        /// </summary>
        private void ProcessEvent(EventsData ed, TwoNEvent theEvent) {
            onConsole?.Invoke($"{nameof(SOLNOTECTwoN)}.{nameof(ProcessEvent)} id={theEvent?.id}, event={theEvent?.@event}, parms={theEvent?.@params}");

            try {
                JObject? json = theEvent?.@params;
                string state = GetParam(json, @"state");
                switch (theEvent?.@event) {
                default:
                    return;
                    
                case "CallProgress":
                    // For example, a progressInfo of "Ringing..." fires the doorbell event; any
                    // other text is ignored.
                    if (!GetParam(json, @"progressInfo").StartsWith(@"Ringing"))
                        return;
                    DebouncedEvent(ed, evDoorbell);
                    break;

                case "EnableChange":
                    // Only input1 with state "enabled" or "disabled" counts.
                    if (GetParam(json, @"inputType") != "input1" || (state != "enabled" && state != "disabled"))
                        return;
                    long inFocus;
                    // An unreadable count becomes -2, which is never deduplicated.
                    if (!long.TryParse(GetParam(json, @"focusCountInput1"), out inFocus))
                        inFocus = -2;
                    // A repeated focus count is skipped. For example, counts 3 then 3 fire once,
                    // while 3 then 4 fire twice.
                    if (inFocus == ed.mFocusCount && inFocus != -2)
                        return;
                    ed.mFocusCount = inFocus;
                    DebouncedEvent(ed, evDoorbell);
                    break;

                case "LiveSessionChange":
                    if (state != "active")
                        return;
                    DebouncedEvent(ed, evMotion);
                    break;

                case "AccessGranted":
                    DebouncedEvent(ed, evGranted);
                    break;

                case "AccessDeniedAuthFailCodeEntered":
                    DebouncedEvent(ed, evDenied);
                    break;

                case "AccessDeniedInvalidUser":
                case "AccessDeniedExpiredUser":
                case "AccessDeniedCard":
                case "AccessDeniedFinger":
                    // GetParam turns a boolean false into "off", so these denials fire only when
                    // valid is false or the text reads "off" in any case.
                    if (GetParam(json, @"valid").ToLowerInvariant() != @"off")
                        return;
                    DebouncedEvent(ed, evDenied);
                    break;

                case "DoorStateChange":
                    // "opened" and "closed" each fire their own event; any other state fires
                    // nothing.
                    if (state == "opened")
                        DebouncedEvent(ed, evDoorOpened);
                    if (state != "closed")
                        return;
                    DebouncedEvent(ed, evDoorClosed);
                    break;

                case "ControllerReset":
                    if (state == "active")
                        DebouncedEvent(ed, evTampering);
                    break;
                }
            } catch (Exception ex) {
                onException?.Invoke(nameof(ProcessEvent), ex);
            }
        }

        /// <summary>
        /// Reads a scalar parameter as text. A missing or null key, or an object or array value,
        /// gives "". A boolean gives "on" or "off", so {"valid": false} gives "off". Anything else
        /// uses ToString.
        /// </summary>
        private string GetParam(JObject? json, string name) {
            onConsole?.Invoke(@"    GetParam: " + name);

            JValue? value = json?[name] as JValue;
            if (value?.Value == null)
                return string.Empty;
            if (value.Value is bool)
                return (bool)value.Value ? @"on" : @"off";
            return value.Value.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Only doorbell and denied are debounced, per name. A repeat within cCheckSeconds is
        /// dropped and does not refresh the timestamp. For example, rings at 0 s, 3 s and 6 s fire
        /// at 0 s and 6 s. The timestamps belong to EventsData, so a new Link starts fresh.
        /// </summary>
        private void DebouncedEvent(EventsData ed, string name) {
            onConsole?.Invoke(@"    DebouncedEvent: " + name);
            if (mDisposed)
                return;

            if (name == evDoorbell || name == evDenied) {
                DateTime now = DateTime.UtcNow;
                if (ed.mLastFired.TryGetValue(name, out DateTime last)) {
                    if ((now - last).TotalSeconds < cCheckSeconds)
                        return;
                }

                ed.mLastFired[name] = now;
            }
            
            onEvent?.Invoke(name);
        }

        #endregion
        

        /// <summary>
        /// Returns true only when the device answered, the status is not 401, the body parsed, and
        /// success is set. Each failure is checked in that order and raises one callback before
        /// false is returned.
        /// </summary>
        private bool CheckFetchError<T>(string where, Reply reply, TwoNReply<T>? response) {
            onConsole?.Invoke($"{nameof(SOLNOTECTwoN)}.{nameof(CheckFetchError)}({where})");

            if (!reply.answered) {
                onConsole?.Invoke($"{nameof(SOLNOTECTwoN)}.{nameof(CheckFetchError)}({where}): no reply --> {reply.noAnswerReason}");
                onInvalidIP?.Invoke();
                return false;
            }
            
            if (reply.status == 401) {
                onInvalidLogin?.Invoke();
                return false;
            }

            if (response == null) {
                // Known codes print with their enum name, for example "status=500
                // InternalServerError". A 404 is treated as a wrong address instead.
                HttpStatusCode status = (HttpStatusCode)reply.status;
                if (status == HttpStatusCode.NotFound)
                    onInvalidIP?.Invoke();
                else
                    onError?.Invoke($"{nameof(SOLNOTECTwoN)}.{nameof(CheckFetchError)}({where}): status={(int)status} {status}");
                return false;
            }

            if (response.success)
                return true;
            
            int code = response.error?.code ?? 0;
            string description = $"{nameof(SOLNOTECTwoN)}.{nameof(CheckFetchError)}({where}): code={code}, description={response.error?.description}, param={response.error?.param}";
            // Codes 8 and 9 count as bad credentials, matching checkLogin's false case.
            if (code == 8 || code == 9)
                onInvalidLogin?.Invoke();
            else if (code == 4 || code == 10)
                onNoPermission?.Invoke(description);
            else if (code == 7)
                onError?.Invoke(description + ", likely wrong model number?");
            else
                onError?.Invoke(description);

            return false;
        }
    }
}
