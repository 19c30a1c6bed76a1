/*
 * Tests the media-player device wrapper the way a driver uses it. The wrapper runs on an extension
 * with no licence, and every check reads what was published to the owner's property change
 * tracker. start builds the owner and player and must run first in each test. configure pushes
 * configuration items and then makes the player re-read its attributes. Player records every
 * control command, so the tests can see which presses reached the device. xUnit builds a new
 * instance for each test, so device state never carries from one test to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Host;
using Xunit;
using static SOLNOTEC.SDK.Extension.CPLLCSDKExtensionBase;

namespace Tests
{
    /// <summary>
    /// CPLLCSDKDeviceMediaPlayer (job 8) driven as a driver drives it, on an extension whose licence
    /// the licence server refuses (or that finds no server): what it publishes goes to the host.
    /// </summary>
    public class MediaPlayerTests : IDisposable
    {
        /// <summary>
        /// Each control override appends a fixed name to Calls, so tests can check both which
        /// commands arrived and their order. positionNow stays at 0.
        /// </summary>
        class Player : SOLNOTECMediaPlayerDevice
        {
            public readonly List<string> Calls = new List<string>();
            public override long positionNow() => 0;
            public override void setPlay() => Calls.Add("play");
            public override void setPause() => Calls.Add("pause");
            public override void setStop() => Calls.Add("stop");
            public override void setPrevious() => Calls.Add("previous");
            public override void setNext() => Calls.Add("next");
        }

        /// <summary>
        /// Passes empty creation arguments and resources to the base extension. It exposes the
        /// protected ApplyConfigurationItems as Apply, so start can hand it to establishAttributes
        /// as a delegate.
        /// </summary>
        class Owner : CPLLCSDKExtension
        {
            public Owner(Player device, CPLLCSDKDeviceSettings settings)
                : base(new DriverControllerCreationArgs(), new DriverImplementationResources(), device, settings, "MediaPlayerTests") { }

            public ConfigurationItemErrors Apply(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
                => ApplyConfigurationItems(action, stepId, values);
        }

        /// <summary>
        /// Starts as an available, controllable episode that is playing. With season 2 and episode
        /// 5 the status becomes "Playing Show S2E5 Title". Tests change this shared instance
        /// directly to drive later updates.
        /// </summary>
        readonly Player device = new Player { Name = "Den TV", isAvailable = true, canControl = true, state = SOLNOTECMediaPlayerState.playing,
                                              kind = SOLNOTECMediaKind.episode, show = "Show", season = 2, episode = 5, title = "Title" };
        Owner owner;
        CPLLCSDKDeviceMediaPlayer player;

        /// <summary>
        /// The steps a driver takes: attributes, properties, actions, events, then Link.
        /// </summary>
        void start(bool enableDisable = false)
        {
            // The enable/disable attribute is off unless a test asks for it. The status test shows
            // that iconClose is published while playing and iconOpen otherwise.
            var settings = new CPLLCSDKDeviceSettings { uiTitle = "Den", iconOpen = "tv-open", iconClose = "tv-close", promptScreen = true, defHome = true, hasEnableDisable = enableDisable };
            owner = new Owner(device, settings);
            player = new CPLLCSDKDeviceMediaPlayer(owner, device);
            player.establishAttributes(owner.Apply);
            player.establishProperties();
            player.establishActions();
            player.establishEvents();
            player.Link();
        }

        void configure(params (string, object)[] items)
        {
            // Each tuple becomes a configuration key with its value wrapped in DriverEntityValue.
            // ToDictionary throws on a repeated key, so each key may appear only once per call.
            owner.ConfigurationController.ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, "extension",
                items.ToDictionary(i => i.Item1, i => (DriverEntityValue?)new DriverEntityValue(i.Item2)));
            // Without this re-read, the published page would not reflect the configuration just
            // applied.
            player.RetrieveAttributes();
        }

        /// <summary>
        /// Returns null for a key the tracker never recorded, so an assertion on a missing property
        /// fails instead of throwing.
        /// </summary>
        object value(string key) => owner.PropertyChangeTracker.Values.TryGetValue(key, out var v) ? v : null;

        /// <summary>
        /// The cast to string throws if anything other than a string is stored under the HTML key.
        /// </summary>
        string page => (string)value(ePropVisibleHtml);

        public void Dispose()
        {
            // Null-conditional because a test that fails before start leaves both fields unset.
            // The player goes before the owner it was built on.
            player?.Dispose();
            owner?.Dispose();
        }

        [Fact]
        public void PageStatusButtonsAndLicenceReachTheHost()
        {
            start();

            Assert.False(owner.isLicensed);
            Assert.StartsWith("<!DOCTYPE html>", page);
            Assert.Contains("<a class=\"nav-home\"", page);
            Assert.Contains("<main id=\"MediaPlayer\"", page);
            Assert.EndsWith("</html>", page);
            // Five buttons, three to a group, in the on-screen order.
            var groups = Regex.Matches(page, "<div class=\"button-group\">(.*?)</div>", RegexOptions.Singleline)
                              .Select(m => string.Join(",", Regex.Matches(m.Groups[1].Value, ">(\\w+)</button>").Select(b => b.Groups[1].Value)));
            // The non-greedy match ends each group at its first closing div. Button labels are the
            // word characters between ">" and "</button>".
            Assert.Equal(new[] { "Play,Pause,Stop", "Next,Back" }, groups);
            Assert.Contains("<h2>Controls</h2>", page);
            // The page carries twelve empty text-list slots, numbered after the property name.
            Assert.Equal(12, Regex.Matches(page, "<li data-property=\"TextListMediaPlayer\\d+\"></li>").Count);

            Assert.Equal("Playing Show S2E5 Title", value(ePropVisibleTablet));
            Assert.Equal("Playing Show S2E5 Title", value(ePropVisibleMobile));
            Assert.Equal("tv-close", value(ePropTitle));
            Assert.Equal("Den", value(ePropTitleDesc));
            Assert.Equal(true, value("Button40State"));

            // The host presses Play.
            Assert.True(owner.InvokeAction("Button40"));
            // Button40 reaches setPlay. Button41 to Button44 map in turn to pause, stop, previous
            // and next.
            Assert.Equal(new[] { "play" }, device.Calls);

            // Unlicensed, updates stop at their guard once configuration has ended: only availability
            // follows (licence and device).
            owner.onEnd();
            // Once onEnd clears initializing, the licence guard blocks updateUI and update. So the
            // paused state is never published, the status keeps its playing text, the first list
            // slot is empty, and availability reads false even though the device is available.
            Assert.False(owner.initializing);
            device.state = SOLNOTECMediaPlayerState.paused;
            player.updateUI();
            player.update();
            Assert.Equal("Playing Show S2E5 Title", value(ePropVisibleTablet));
            Assert.Equal(string.Empty, value("TextListMediaPlayer1"));
            Assert.Equal(false, value(ePropAvailable));

            // With a licence, availability is published as the licence state combined with the
            // device's: true and true gives true, and true with an unavailable device gives false.
            player.licenseStateChanged(true);
            Assert.Equal(true, value(ePropAvailable));
            device.isAvailable = false;
            player.licenseStateChanged(true);
            Assert.Equal(false, value(ePropAvailable));
        }

        [Fact]
        public void StatusTextFollowsKindAndState()
        {
            start();
            // Worked rows: a season other than 0 adds "S2E0" even with no show. Season 0 drops the
            // numbers. Music reads "title - show", and the dash goes when show is null. Movies
            // with an empty title and stopped players show the state alone. An unavailable device
            // reads "Offline", while its icon still follows the playing state.
            var cases = new (SOLNOTECMediaKind kind, SOLNOTECMediaPlayerState state, string show, int season, int episode, string title, bool available, string status, string icon)[]
            {
                (SOLNOTECMediaKind.episode, SOLNOTECMediaPlayerState.paused, null, 2, 0, "Pilot", true, "Paused S2E0 Pilot", "tv-open"),
                (SOLNOTECMediaKind.episode, SOLNOTECMediaPlayerState.playing, "Show", 0, 0, "Pilot", true, "Playing Show Pilot", "tv-close"),
                (SOLNOTECMediaKind.music, SOLNOTECMediaPlayerState.playing, "Artist", 0, 0, "Song", true, "Playing Song - Artist", "tv-close"),
                (SOLNOTECMediaKind.music, SOLNOTECMediaPlayerState.buffering, null, 0, 0, "Song", true, "Buffering Song", "tv-open"),
                (SOLNOTECMediaKind.movie, SOLNOTECMediaPlayerState.playing, null, 0, 0, "", true, "Playing", "tv-close"),
                (SOLNOTECMediaKind.movie, SOLNOTECMediaPlayerState.stopped, null, 0, 0, "Film", true, "Stopped", "tv-open"),
                (SOLNOTECMediaKind.other, SOLNOTECMediaPlayerState.playing, null, 0, 0, "Clip", false, "Offline", "tv-close"),
            };
            foreach (var c in cases)
            {
                (device.kind, device.state, device.show, device.season, device.episode, device.title, device.isAvailable) = (c.kind, c.state, c.show, c.season, c.episode, c.title, c.available);
                // Unlike updateUI, this publishes while still initializing, so the unlicensed
                // extension can be checked row by row.
                player.updateUIInitialize();
                Assert.Equal(c.status, value(ePropVisibleTablet));
                Assert.Equal(c.icon, value(ePropTitle));
                Assert.Equal(c.available, value("Button40State"));
            }
        }

        [Fact]
        public void PressesReachThePlayerOnlyWhileAvailable()
        {
            start();
            foreach (var id in new[] { "Button40", "Button41", "Button42", "Button43", "Button44" })
                owner.InvokeAction(id);
            Assert.Equal(new[] { "play", "pause", "stop", "previous", "next" }, device.Calls);

            device.Calls.Clear();
            // With the device unavailable, every press is dropped before any device method runs.
            device.isAvailable = false;
            foreach (var id in new[] { "Button40", "Button41", "Button42", "Button43", "Button44" })
                owner.InvokeAction(id);
            Assert.Empty(device.Calls);
        }

        [Fact]
        public void DisablingClosesThePageAndEnablingOpensIt()
        {
            start(enableDisable: true);
            // Setting the item to false disables the page. The main element stays, but the buttons
            // and text list are left out.
            configure(("ExtensionUIEnableDisableMediaPlayer", false));

            Assert.Contains("<main id=\"MediaPlayer\"", page);
            Assert.DoesNotContain("button-group", page);
            Assert.DoesNotContain("text-list", page);
            // The published script sends the browser back to the site origin, away from the
            // disabled page.
            Assert.Equal("window.location.href = window.location.origin;", value(ePropVisibleJsonControl));
            player.updateUIInitialize();
            Assert.Equal("Disabled", value(ePropVisibleTablet));

            // The host's action turns it on again.
            var raised = new List<string>();
            owner.EventRaised += raised.Add;
            // Toggling re-enables the page, restores the buttons, clears the redirect script and
            // raises one Enabled event.
            Assert.True(owner.InvokeAction("ExtensionUIEnableDisableMediaPlayerToggle"));
            Assert.Contains("button-group", page);
            Assert.Equal(string.Empty, value(ePropVisibleJsonControl));
            Assert.Equal(new[] { "ExtensionUIEnableDisableMediaPlayerEnabled" }, raised);
        }

        [Fact]
        public void PinPadLocksThePageUntilThePinIsTyped()
        {
            start();
            // A non-empty pin adds a keypad and a locked state, published as PinCode20 being true.
            configure((SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIPinCode.pinCode, "42"));

            Assert.Contains("<body class=\"pin\">", page);
            Assert.Contains("data-action=\"PinCode20Key4\"", page);
            Assert.Equal(true, value("PinCode20"));
            // Typing "41" leaves the page locked. Typing "42" matches and unlocks it, and the Lock
            // action locks it again.
            foreach (var k in "41") owner.InvokeAction("PinCode20Key" + k);
            Assert.Equal(true, value("PinCode20"));
            foreach (var k in "42") owner.InvokeAction("PinCode20Key" + k);
            Assert.Equal(false, value("PinCode20"));
            owner.InvokeAction("PinCode20Lock");
            Assert.Equal(true, value("PinCode20"));

            // An emptied pin drops the pad.
            configure((SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIPinCode.pinCode, ""));
            // An empty pin removes the keypad and every PinCode20 reference from the page.
            Assert.DoesNotContain("PinCode20", page);
        }
    }
}
