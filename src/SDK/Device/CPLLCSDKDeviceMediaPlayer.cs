/*
 * Drives a media player device as a driver entity. It builds child extensions for enable/disable,
 * screen, pin code, five transport buttons and a status text list, wires their callbacks in Link,
 * and registers their attributes, properties, actions and events with the owner. Device state
 * flows through update, which writes availability, the text list lines, button enablement and tile
 * visibility inside batched property changes, then fires change events and play-type events. Link
 * runs updateUIInitialize and then updateUI. updateUI runs initialization again only while
 * owner.isInitialized is false. lastTitle is shared under a lock between RetrieveAttributes and
 * the trigger logic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using static SOLNOTEC.SDK.Extension.CPLLCSDKExtensionBase;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceMediaPlayer : ICPLLCDevice, ICPLLCDeviceExtension, IDisposable
    {
        /// <summary>
        /// The first six ids are paired into three change events (started/stopped, paused/resumed,
        /// offline/online); the last four are single play-type events. establishEvents removes and
        /// recreates all ten.
        /// </summary>
        public const string ceStarted = "cePlaybackStarted";
        public const string ceStopped = "cePlaybackStopped";
        public const string cePaused = "cePlaybackPaused";
        public const string ceResumed = "cePlaybackResumed";
        public const string ceOffline = "ceOffline";
        public const string ceOnline = "ceOnline";
        public const string ceMovie = "ceMovieStarted";
        public const string ceEpisode = "ceEpisodeStarted";
        public const string ceMusic = "ceMusicStarted";
        public const string ceVideo = "ceVideoStarted";

        Action<string> _onConsole;
        /// <summary>
        /// Returns the handler only while the owner is testing, or when there is no owner (the ??
        /// true). Link hands _onConsole to the child extensions directly, so they get the raw
        /// handler whatever the testing state.
        /// </summary>
        public Action<string> onConsole { get { return (owner?.isTesting ?? true) ? _onConsole : null; } set { _onConsole = value; } }
        /// <summary>
        /// Children take this delegate with += (textList by assignment) when Link runs, so they
        /// keep the value it had at that moment; set it before calling Link.
        /// </summary>
        public Action<string, Exception> onException;
        /// <summary>
        /// Invoked inside establishAttributes, after the built-in extensions and before
        /// endExtension, so a caller can add its own attributes to the same extension block.
        /// </summary>
        public Action addAttributes;

        SOLNOTECMediaPlayerDevice device;
        ICPLLCOwner owner;
        CPLLCSDKDeviceSettings settings;
        CPLLCSDKExtensionUIScreen ui;
        CPLLCSDKExtensionUIEnableDisable enableDisable;
        CPLLCSDKExtensionUIPinCode pinCode;
        CPLLCSDKExtensionUITextList textList;
        CPLLCSDKExtensionUIButton playButton;
        CPLLCSDKExtensionUIButton pauseButton;
        CPLLCSDKExtensionUIButton stopButton;
        CPLLCSDKExtensionUIButton previousButton;
        CPLLCSDKExtensionUIButton nextButton;
        SOLNOTECChangeEvent playbackEvent;
        SOLNOTECChangeEvent stateEvent;
        SOLNOTECChangeEvent mediaEvent;
        /// <summary>
        /// Last title composed by _updateTriggersDriverValues; null means there is no baseline yet,
        /// so the first title seen after a reset never fires a play-type event.
        /// </summary>
        string lastTitle;
        readonly object _lastTitleLock = new object();

        /// <summary>
        /// Failures are reported through owner.Base.onException instead of being thrown, so a
        /// partial failure can leave later fields null. enableDisable stays null whenever
        /// settings.hasEnableDisable is false, which is why it is always reached through ?.
        /// </summary>
        public CPLLCSDKDeviceMediaPlayer(ICPLLCOwner owner, SOLNOTECMediaPlayerDevice device)
        {
            try
            {
                this.device = device;
                this.owner = owner;
                settings = owner.Settings;

                // Enable/Disable
                if (this.settings.hasEnableDisable) enableDisable = new CPLLCSDKExtensionUIEnableDisable(this.owner, "ExtensionUIEnableDisableMediaPlayer", 0);

                // Screen
                ui = new CPLLCSDKExtensionUIScreen(this.owner, this.device, this.settings, 10);
                // Pin Code
                pinCode = new CPLLCSDKExtensionUIPinCode(this.owner, this.device, this.settings, 20);
                // Buttons
                playButton = GetButton(40, "Play", "play");
                pauseButton = GetButton(41, "Pause", "pause");
                stopButton = GetButton(42, "Stop", "stop");
                nextButton = GetButton(44, "Next", "next");
                // Previous gets index 43 and next 44 even though they are created in the opposite
                // order.
                previousButton = GetButton(43, "Back", "previous");
                // Text List
                textList = new CPLLCSDKExtensionUITextList(this.owner, "TextListMediaPlayer", 100, 12, false, false);
            }
            catch (Exception ex) { owner?.Base?.onException("Constructing " + this.device?.Name + "...", ex); }
        }

        /// <summary>
        /// No device is passed to the button. Its Value keeps the text and icon that
        /// _pageContentsOpen and _updateExtensionButtons read back later.
        /// </summary>
        CPLLCSDKExtensionUIButton GetButton(int index, string text, string icon) => new CPLLCSDKExtensionUIButton(owner, null, index, new CPLLCSDKUIXButton() { text = text, uiText = text, icon = icon, active = true, hasAction = true, noAttributes = true, });

        /// <summary>
        /// Yields play, pause, stop, next, previous in that order. This order sets the page layout,
        /// because _pageContentsOpen cuts it into rows of three.
        /// </summary>
        IEnumerable<CPLLCSDKExtensionUIButton> _extensionButtons
        {
            get
            {
                yield return playButton;
                yield return pauseButton;
                yield return stopButton;
                yield return nextButton;
                yield return previousButton;
            }
        }

        /// <summary>
        /// Each extension is disposed through ?. so an instance whose constructor failed partway
        /// still disposes cleanly; handlers attached in Link are not detached here.
        /// </summary>
        public void Dispose()
        {
            enableDisable?.Dispose();
            ui?.Dispose();
            pinCode?.Dispose();
            textList?.Dispose();
            playButton?.Dispose();
            pauseButton?.Dispose();
            stopButton?.Dispose();
            previousButton?.Dispose();
            nextButton?.Dispose();
        }

        /// <summary>
        /// Handlers are attached with +=, so every call to Link adds another subscription. The two
        /// update calls at the end need the properties from establishProperties to already exist.
        /// </summary>
        public void Link()
        {
            try
            {
                onConsole?.Invoke(string.Format("{0} - Linking {1} - Is Testing: {2}.", consoleDriverBegin, device.Name, settings.isTesting));

                // Enable/Disable
                if (enableDisable != null)
                {
                    // With no enable/disable extension, the page is opened straight away as
                    // enabled by the else branch below.
                    enableDisable.onConsole = _onConsole;
                    enableDisable.onException += onException;
                    enableDisable.onValueChanged += enableDisableChanged;
                }
                else enableDisableUI(true);

                // Screen
                ui.onConsole = _onConsole;
                ui.onException += onException;

                // Text List
                textList.onConsole = _onConsole;
                textList.onException = onException;
                textList.Link(settings.isTesting);

                // Pin Code
                pinCode.onConsole = _onConsole;
                pinCode.onException += onException;
                pinCode.Link(settings.isTesting);
                // Both pin handlers copy hasPinCode into settings.hasPin, which the header built
                // in _pageContentsOpen reads.
                pinCode.onPinLocked += pinLocked;
                pinCode.onPinUnLocked += pinUnLocked;

                // Media Buttons
                _link(playButton, ButtonPlay);
                _link(pauseButton, ButtonPause);
                _link(stopButton, ButtonStop);
                _link(previousButton, ButtonPrevious);
                _link(nextButton, ButtonNext);

                // Update
                updateUIInitialize();
                // updateUIInitialize sets owner.isInitialized, so this updateUI call skips its own
                // initialization step.
                updateUI();
            }
            catch (Exception ex) { onException?.Invoke("Linking " + device.Name + "...", ex); }
        }

        void _link(CPLLCSDKExtensionUIButton button, Action action)
        {
            button.onConsole = _onConsole;
            button.onException += onException;
            // A press runs the device action only while the device is available; otherwise it only
            // logs the press.
            button.onButtonPressed = () =>
            {
                if (device.isAvailable)
                    action?.Invoke();
                else
                    onConsole?.Invoke(consoleDriverBegin + button.Name + ": pressed (device is not currently available).");
            };
        }

        /// <summary>
        /// The Available property is true only when both the license and the device are up:
        /// licensed but offline gives false.
        /// </summary>
        public void licenseStateChanged(bool state)
        {
            onConsole?.Invoke(string.Format("{0} - License changed {1} - Licensed: {2}", consoleDriverBegin, device.Name, state));
            ((SOLNOTECProperty<bool>)owner.Properties[ePropAvailable]).Value = state && device.isAvailable;
        }

        /// <summary>
        /// beginExtension and endExtension bracket the attribute block, and func goes to
        /// endExtension. Children add attributes in the order screen, pin code, enable/disable,
        /// then the caller's addAttributes.
        /// </summary>
        public void establishAttributes(Crestron.DeviceDrivers.SDK.EntityModel.DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            try
            {
                onConsole?.Invoke(string.Format("{0} - Establish Attributes {1} - Is Testing: {2}.", consoleDriverBegin, device.Name, owner.isTesting));
                owner.beginExtension(true, false);
                ui.establishAttributes();
                pinCode.establishAttributes();
                enableDisable?.establishAttributes();
                addAttributes?.Invoke();
                owner.endExtension(func);
            }
            catch (Exception ex) { onException?.Invoke("Establishing " + device.Name + "Attributes", ex); }
        }

        /// <summary>
        /// hasPin is refreshed before enableDisableUI rebuilds the page, so the header shows the
        /// current pin state. enableDisable?.State != false is true when there is no extension. The
        /// change events and lastTitle are cleared, so the following update sets a new baseline
        /// without firing play-type events.
        /// </summary>
        public void RetrieveAttributes()
        {
            onConsole?.Invoke(consoleDriverBegin + device.Name + " - Retrieve Attributes.");
            pinCode?.retrieveAttributes();
            settings.hasPin = pinCode?.hasPinCode == true;
            ui?.retrieveAttributes();
            enableDisable?.retrieveAttributes();
            enableDisableUI(enableDisable?.State != false);
            foreach (var e in new[] { playbackEvent, stateEvent, mediaEvent })
                e?.Reset();
            lock (_lastTitleLock)
                lastTitle = null;
            update();
        }

        /// <summary>
        /// Creates the Available property with Value true. The direct casts in licenseStateChanged
        /// and update depend on this entry existing; only updateUI checks for it first.
        /// </summary>
        public void establishProperties()
        {
            try
            {
                onConsole?.Invoke(consoleDriverBegin + device.Name + " - Establish Properties.");
                owner.Base.establishPropertiesUI();
                owner.Base.establishPropertiesMain();
                owner.Properties[ePropAvailable] = new SOLNOTECProperty<bool>(owner, ePropAvailable, null, null, null, null, false, true, false, null, null, null, null, null) { Value = true };
                enableDisable?.establishProperties();
                pinCode?.establishProperties();
                foreach (var b in new[] { playButton, pauseButton, stopButton, previousButton, nextButton })
                    b.establishProperties();
                textList.establishProperties();
            }
            catch (Exception ex) { onException?.Invoke("Establishing " + device.Name + " Properties", ex); }
        }

        public void establishActions()
        {
            // The has* capability flags are only logged here; every button registers its actions
            // whatever they say.
            onConsole?.Invoke(string.Format("{0} - Establish Actions {1} - Play: {2} - Pause: {3} - Stop: {4} - Next: {5} - Previoys: {6}", consoleDriverBegin, device.Name, device.hasPlay, device.hasPause, device.hasStop, device.hasNext, device.hasPrevious));
            enableDisable?.establishActions();
            pinCode?.establishActions();
            foreach (var b in _extensionButtons) b.establishActions();
        }

        /// <summary>
        /// All ten ids are removed and the three change-event fields cleared first. When
        /// settings.hasEvents is false, no events remain and the ?. calls in the trigger logic do
        /// nothing.
        /// </summary>
        public void establishEvents()
        {
            try
            {
                onConsole?.Invoke(consoleDriverBegin + device.Name + " - Establish Events.");
                enableDisable?.establishEvents();
                pinCode?.establishEvents();
                foreach (var n in new[] { ceStarted, ceStopped, cePaused, ceResumed, ceOffline, ceOnline, ceMovie, ceEpisode, ceMusic, ceVideo })
                    SOLNOTECEvent.Remove(owner, n);
                playbackEvent = null;
                stateEvent = null;
                mediaEvent = null;
                if (!settings.hasEvents) return;
                foreach (var b in _extensionButtons) b.establishEvents();
                playbackEvent = _changeEvent(ceStarted, evNamButton, ceStopped, evValButton);
                stateEvent = _changeEvent(cePaused, evNamNotify, ceResumed, evValNotify);
                mediaEvent = _changeEvent(ceOffline, evNamTitleChanged, ceOnline, evValTitleChanged);
                // Each pair is an event id and its name. The id is also the key in owner.Events
                // that _updateTriggersDriverValues looks up.
                var playEvents = new[] { new[]{ ceMovie, evNamPlayMovie },
                                            new[]{ ceEpisode, evNamPlayEpisode },
                                            new[]{ ceMusic, evNamPlayMusic },
                                            new[]{ ceVideo, evNamPlayVideo } };
                foreach (var pe in playEvents)
                {
                    var e = new SOLNOTECEvent(owner, pe[0], pe[1], true) { onConsole = _onConsole, onException = onException };
                    owner.Events[pe[0]] = e;
                }
            }
            catch (Exception ex) { onException?.Invoke("Establishing " + device.Name + " Events", ex); }
        }

        SOLNOTECChangeEvent _changeEvent(string id, string name, string id2, string name2) => new SOLNOTECChangeEvent(owner, id, name, id2, name2) { onConsole = _onConsole, onException = onException };

        /// <summary>
        /// update returns early while the owner is still initializing, so this call has an effect
        /// only once that flag is cleared.
        /// </summary>
        public void handleInitialization()
        {
            onConsole?.Invoke(consoleDriverBegin + device.Name + " - Handle Initialization.");
            update();
        }

        /// <summary>
        /// When disabled, the page is swapped for an empty shell, and the JSON control is set to a
        /// script that sends the browser back to the site origin. Both writes share one batch, and
        /// the tile status then reads "Disabled".
        /// </summary>
        public void enableDisableUI(bool state)
        {
            onConsole?.Invoke(string.Format("{0} - Enable Disable UI {1} - State: {2}", consoleDriverBegin, device.Name, state));
            var ui = state ? _pageContentsOpen() : _pageContentsClose();
            var js = state ? string.Empty : "window.location.href = window.location.origin;";
            using (owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                ((SOLNOTECProperty<string>)owner.Properties[ePropVisibleHtml]).Value = ui;
                ((SOLNOTECProperty<string>)owner.Properties[ePropVisibleJsonControl]).Value = js;
            }
            _updateVisibility(state);
        }

        string _pageContentsOpen()
        {
            onConsole?.Invoke(string.Format("{0} - UI Open {1} - Home: {2} - Room: {3} - Tile Only: {4} - Pin: {5}", consoleDriverBegin, device.Name, settings.hasHome, settings.hasRoom, settings.hasTileOnly, settings.hasPin));
            var buttons = string.Empty;
            var ordered = _extensionButtons.ToList();
            // With five buttons, i = 0 takes play, pause, stop and i = 3 takes next and previous,
            // giving two button groups.
            for (int i = 0; i < ordered.Count; i += 3)
                buttons += CPLLCSDKUIX.uiButtonGroupBegin(15) + string.Concat(ordered.Skip(i).Take(3).Select(b => CPLLCSDKUIX.uiButtonLarge(b.Value.text, b.Value.icon, true, false))) + CPLLCSDKUIX.uiButtonGroupEnd(15);
            if (buttons.Length > 0)
                buttons = CPLLCSDKUIX.uiControlGroupBegin("Controls", 12) + buttons + CPLLCSDKUIX.uiControlGroupEnd(12);
            // A null pinCode.createUI result becomes an empty string in the concatenation, so the
            // page still builds without a pin section.
            return CPLLCSDKUIX.uiHeader(settings.hasHome, settings.hasRoom, false, settings.hasTileOnly, settings.hasPin) +
                    CPLLCSDKUIX.uiPageBegin("MediaPlayer", true) +
                       pinCode?.createUI(15) +
                       buttons +
                       textList.createUI(12) +
                    CPLLCSDKUIX.uiPageEnd() +
                    CPLLCSDKUIX.uiFooter(string.Empty);
        }

        string _pageContentsClose()
        {
            onConsole?.Invoke(consoleDriverBegin + device.Name + " - UI Close.");
            return CPLLCSDKUIX.uiHeader(settings.hasHome, settings.hasRoom) +
                    CPLLCSDKUIX.uiPageBegin("MediaPlayer", true) +
                    CPLLCSDKUIX.uiPageEnd() +
                    CPLLCSDKUIX.uiFooter(string.Empty);
        }

        /// <summary>
        /// While playing, the title uses iconClose when it is set and falls back to iconOpen
        /// otherwise. Tablet and mobile get the same status text.
        /// </summary>
        void _updateVisibility(bool enabled) // Is class enabled
        {
            var status = enabled ? _statusText() : "Disabled";
            var title = device.isPlaying && !string.IsNullOrEmpty(settings.iconClose) ? settings.iconClose : settings.iconOpen;
            onConsole?.Invoke(consoleDriverBegin + device.Name + " Visible: " + status + " Title: " + title);
            using (owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                ((SOLNOTECProperty<string>)owner.Properties[ePropTitle]).Value = title;
                ((SOLNOTECProperty<string>)owner.Properties[ePropTitleDesc]).Value = settings.uiTitle;
                ((SOLNOTECProperty<string>)owner.Properties[ePropVisibleTablet]).Value = status;
                ((SOLNOTECProperty<string>)owner.Properties[ePropVisibleMobile]).Value = status;
            }
        }

        bool _isUnavailable() => !device.isAvailable;

        bool _isStopped() => device.state == SOLNOTECMediaPlayerState.stopped;

        /// <summary>
        /// A paused episode gives "Paused Show S1E2 Pilot". A stopped player gives "Stopped" even
        /// if old media fields remain, and an unavailable one gives "Offline".
        /// </summary>
        string _statusText()
        {
            if (_isUnavailable()) return "Offline";
            var media = _mediaText();
            if (!_isStopped() && media.Length != 0) return stringForState() + " " + media;
            return stringForState();
        }

        string _mediaText()
        {
            switch (device.kind)
            {
            case SOLNOTECMediaKind.episode:
                // Season 0 and episode 0 leave out the marker; season 2, episode 5 gives " S2E5".
                // Trim drops the leading space when show is null: null + " S2E5" + " " + "Pilot"
                // becomes "S2E5 Pilot".
                var se = device.season > 0 || device.episode > 0 ? string.Format(" S{0}E{1}", device.season, device.episode) : string.Empty;
                return (device.show + se + " " + device.title).Trim();

            case SOLNOTECMediaKind.music:
                if (!string.IsNullOrEmpty(device.show)) return device.title + " - " + device.show;
                return device.title ?? string.Empty;

            default:
                return device.title ?? string.Empty;
            }
        }

        /// <summary>
        /// Lines go in a fixed order: state, media details (only when available and not stopped),
        /// the controls flag, manufacturer and model, then last seen. textList.setLines receives
        /// the whole list each time.
        /// </summary>
        void _updateLineItems()
        {
            var lines = new List<string>();

            // State
            lines.Add("State: " + (_isUnavailable() ? "Offline" : stringForState()));

            // Media
            if (!_isUnavailable() && !_isStopped())
            {
                switch (device.kind)
                {
                case SOLNOTECMediaKind.episode:
                    if (!string.IsNullOrEmpty(device.show)) lines.Add("Show: " + device.show);
                    if (device.season > 0 || device.episode > 0) lines.Add(string.Format("Season: {0}, Episode: {1}", device.season, device.episode));
                    if (!string.IsNullOrEmpty(device.title)) lines.Add("Title: " + device.title);
                    break;

                case SOLNOTECMediaKind.music:
                    if (!string.IsNullOrEmpty(device.title)) lines.Add("Song: " + device.title);
                    if (!string.IsNullOrEmpty(device.show)) lines.Add("Artist: " + device.show);
                    if (!string.IsNullOrEmpty(device.album)) lines.Add("Album: " + device.album);
                    break;

                default:
                    if (!string.IsNullOrEmpty(device.title)) lines.Add((device.kind == SOLNOTECMediaKind.movie ? "Movie" : "Title") + ": " + device.title);
                    break;
                }
                // Year, user and time apply to every media kind, after the kind-specific lines.
                if (device.year > 0) lines.Add(string.Format("Year: {0}", device.year));
                if (!string.IsNullOrEmpty(device.user)) lines.Add("User: " + device.user);
                if (device.duration > 0) lines.Add("Time: " + _durationToString(device.positionNow()) + " / " + _durationToString(device.duration));
            }

            // Can Control
            if (!device.canControl)
                lines.Add("Controls: No");

            // Device
            var model = (device.Manufacturer + " " + device.Model).Trim();
            // When manufacturer and model are both empty, the trimmed string is empty and no line
            // is added.
            if (model.Length > 0) lines.Add(model);

            // Last seen
            if (device.lastSeen != DateTime.MinValue) lines.Add("Last: " + _dateToString(device.lastSeen));

            // Output
            textList.setLines(lines);
        }

        /// <summary>
        /// A time stamp from today shows as a short time; any other day shows as a short date, both
        /// in the current culture.
        /// </summary>
        static string _dateToString(DateTime d)
        {
            if (d.Date == DateTime.Today) return string.Format("{0:t}", d);
            return string.Format("{0:d}", d);
        }

        /// <summary>
        /// Any state other than playing, paused or buffering reads "Stopped", which _statusText and
        /// the line items both use.
        /// </summary>
        string stringForState()
        {
            switch (device.state)
            {
            case SOLNOTECMediaPlayerState.playing: return "Playing";
            case SOLNOTECMediaPlayerState.paused: return "Paused";
            case SOLNOTECMediaPlayerState.buffering: return "Buffering";
            default: return "Stopped";
            }
        }

        /// <summary>
        /// Negative input is clamped to zero. 3,725,000 ms gives "01:02:05" and 65,000 ms gives
        /// "01:05"; hours are not wrapped at 24, so 25 hours gives "25:00:00".
        /// </summary>
        static string _durationToString(long d)
        {
            var t = TimeSpan.FromMilliseconds(Math.Max(0, d));
            if (t.TotalHours >= 1) return String.Format("{0:00}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds);
            return String.Format("{0:00}:{1:00}", t.Minutes, t.Seconds);
        }

        /// <summary>
        /// Skipped on error, while initializing, or when unlicensed. Because of that, writing
        /// device.isAvailable alone here matches licenseStateChanged's license-and-device value.
        /// Visibility and triggers run after the batch closes.
        /// </summary>
        public void update()
        {
            onConsole?.Invoke(string.Format("{0} - Update {1} - Device: {2}", consoleDriverBegin, device.Name, device.ToString()));
            if (owner.Base._hasError || owner.initializing || owner.isLicensed == false) return;
            try
            {
                using (owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
                {
                    ((SOLNOTECProperty<bool>)owner.Properties[ePropAvailable]).Value = device.isAvailable;

                    // Line items
                    _updateLineItems();

                    // Player buttons
                    _updateExtensionButtons();
                }

                // Visibility enabled/disabled
                _updateVisibility(enableDisable?.State != false);

                // Triggers
                _updateTriggersDriverValues();
            }
            catch (Exception ex) { onException?.Invoke("Updating " + device.Name + "...", ex); }
        }

        /// <summary>
        /// Buttons always stay visible; they are enabled only when the device is available and
        /// reports canControl.
        /// </summary>
        void _updateExtensionButtons()
        {
            var enabled = !_isUnavailable() && device.canControl;
            foreach (var b in _extensionButtons)
                b.updateUI(b.Value.text, b.Value.icon, true, enabled);
        }

        /// <summary>
        /// A stopped player has title "", and a playing one has "kind - show - title". lastTitle is
        /// updated even when the entity is disabled and the method returns early. For example,
        /// going from stopped ("") to a movie "movie -  - X" fires the movie event once. The same
        /// text on the next update fires nothing.
        /// </summary>
        void _updateTriggersDriverValues()
        {
            string title, previousTitle;
            previousTitle = null;
            title = null;

            // A playing item of kind other, or one with no title, leaves title null and lastTitle
            // untouched, so no play-type event can fire for it.
            var hasMedia = _isStopped() || (device.kind != SOLNOTECMediaKind.other && !string.IsNullOrEmpty(device.title));
            if (!_isUnavailable() && hasMedia)
            {
                title = _isStopped() ? string.Empty : string.Format("{0} - {1} - {2}", device.kind.ToString(), device.show, device.title);
                lock (_lastTitleLock)
                {
                    previousTitle = lastTitle;
                    lastTitle = title;
                }
            }

            if (enableDisable?.State == false) return; // Entities can be enabled/disabled
            mediaEvent?.Update(_isUnavailable());
            if (_isUnavailable()) return;

            // The playback event receives true while the player is not stopped; the paused/resumed
            // event is reset while stopped.
            playbackEvent?.Update(!_isStopped());

            if (_isStopped())
                stateEvent?.Reset();
            else
                stateEvent?.Update(device.state == SOLNOTECMediaPlayerState.paused);

            // trigger event based on title/media type

            if (title == null || previousTitle == null || title.Length == 0 || title == previousTitle) return;
            // Kinds other than movie, episode and music map to the video event; kind other never
            // reaches this line because hasMedia excluded it.
            var playType = device.kind == SOLNOTECMediaKind.movie ? ceMovie : device.kind == SOLNOTECMediaKind.episode ? ceEpisode : device.kind == SOLNOTECMediaKind.music ? ceMusic : ceVideo;
            // The key check covers the case where hasEvents was false and no play-type events were
            // registered.
            if (owner.Events.ContainsKey(playType)) owner.Events[playType].Trigger();
        }

        /// <summary>
        /// Initializes each child UI and sets button states inside one batch, then sets
        /// owner.isInitialized, which makes updateUI skip this step later.
        /// </summary>
        public void updateUIInitialize()
        {
            onConsole?.Invoke(consoleDriverBegin + device.Name + " - Update UI Initial " + settings.uiTitle);
            using (owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                ((SOLNOTECProperty<string>)owner.Properties[ePropTitleDesc]).Value = settings.uiTitle;
                enableDisable?.initializeUI();
                pinCode?.initializeUI();
                foreach (var b in new[] { playButton, pauseButton, stopButton, previousButton, nextButton })
                    b.initializeUI();
                textList.initializeUI();
                _updateExtensionButtons();
            }
            _updateVisibility(enableDisable?.State != false);
            owner.isInitialized = true;
        }

        /// <summary>
        /// The Available property is written before the guard, so license changes reach it even
        /// while errors or initialization block the rest. It is written only when the value
        /// differs, and only if establishProperties has created it.
        /// </summary>
        public void updateUI()
        {
            var available = owner.isLicensed && device.isAvailable;
            if (owner.Properties.ContainsKey(ePropAvailable) && ((SOLNOTECProperty<bool>)owner.Properties[ePropAvailable]).Value != available)
                ((SOLNOTECProperty<bool>)owner.Properties[ePropAvailable]).Value = available;
            try
            {
                onConsole?.Invoke(string.Format("{0} - {1} - UI Updating - Error: {2} - Init: {3} - Licensed: {4} Enabled: {5}", consoleDriverBegin, device.Name, owner.Base._hasError, owner.initializing, owner.isLicensed, owner.isEnabled));
                if (owner.Base._hasError || owner.initializing || owner.isLicensed == false) return;

                // Initialize
                if (owner.isInitialized == false)
                    updateUIInitialize();

                // Pin Code
                using (owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
                {
                    pinCode?.updateUI(true, true);
                }

                // Update
                update();
            }
            catch (Exception ex) { onException?.Invoke("Updating " + device.Name + " UI...", ex); }
        }

        void enableDisableChanged(bool state)
        {
            onConsole?.Invoke(string.Format("{0} - Entity Enable Disable Changed {1} - State: {2}", consoleDriverBegin, device.Name, state));
            enableDisableUI(state);
        }

        /// <summary>
        /// Locking and unlocking both copy hasPinCode into settings.hasPin.
        /// </summary>
        void pinLocked()
        {
            onConsole?.Invoke(consoleDriverBegin + device.Name + " - Pin Locked.");
            settings.hasPin = pinCode.hasPinCode;
        }

        void pinUnLocked()
        {
            onConsole?.Invoke(consoleDriverBegin + device.Name + " - Pin Unlocked.");
            settings.hasPin = pinCode.hasPinCode;
        }

        /// <summary>
        /// These run only through the _link wrapper, which first checks that the device is
        /// available.
        /// </summary>
        void ButtonPlay() => device.setPlay();

        void ButtonPause() => device.setPause();

        void ButtonStop() => device.setStop();

        void ButtonPrevious() => device.setPrevious();

        void ButtonNext() => device.setNext();

    }
}
