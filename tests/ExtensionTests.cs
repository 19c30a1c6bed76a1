using System;
using System.Collections.Generic;
using System.Linq;

using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Microsoft.AspNetCore.Builder;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Host;
using SOLNOTEC.SDK.TwoN.Intercom;
using StandIns;
using Xunit;

using ApplyAction = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace Tests
{
    /// <summary>
    /// The extension as the host drives it (jobs 1, 9 and 10), behind the refusing licence server.
    /// </summary>
    public class ExtensionTests : IDisposable
    {
        private const string License = "http://127.0.0.1:18180";
        private const int IntercomPort = 18445;
        private readonly WebApplication licenseServer = LicenseServer.Start(License);
        /// <summary>
        /// Both lists are filled from callbacks and read by polling tests, so every access takes
        /// the list's lock.
        /// </summary>
        private readonly List<string> asked = new List<string>(), errors = new List<string>();
        /// <summary>
        /// Everything started here is disposed in Dispose before the servers are stopped.
        /// </summary>
        private readonly List<IDisposable> made = new List<IDisposable>();
        private WebApplication intercom;

        public ExtensionTests()
        {
            // The variable is set before any extension is made; it is process-wide, so every
            // extension in the process sees it.
            Environment.SetEnvironmentVariable("SOLNOTEC_LICENSE_SERVER", License);
            // onAsked is static; Dispose sets it back to null so a later test's server does not
            // write into this instance's list.
            LicenseServer.onAsked = (product, bundle, key) => { lock (asked) asked.Add(product + "|" + key); };
        }

        public void Dispose()
        {
            made.ForEach(d => d.Dispose());
            LicenseServer.onAsked = null;
            StandIn.Stop(licenseServer);
            StandIn.Stop(intercom);
        }

        private Extension start()
        {
            var ext = new Extension(new DriverControllerCreationArgs(), new DriverImplementationResources());
            ext.ErrorLogged += m => { lock (errors) errors.Add(m); };
            made.Add(ext);
            return ext;
        }

        /// <summary>
        /// Shared with CameraTests. Each (id, value) tuple becomes a DriverEntityValue keyed by id;
        /// ToDictionary throws if an id is given twice. A null result means the step was accepted.
        /// </summary>
        internal static ConfigurationItemErrors apply(DataDrivenConfigurationController controller, string step, params (string, object)[] items)
        {
            return controller.ApplyConfigurationItems(ApplyAction.Apply, step, items.ToDictionary(i => i.Item1, i => (DriverEntityValue?)new DriverEntityValue(i.Item2)));
        }

        private bool logged(string text)
        {
            // A message counts when it contains the text anywhere.
            lock (errors) return errors.Any(e => e.Contains(text));
        }

        [Fact]
        public void Start_PublishesStepsAndSwitchScreens_LicenceStaysRefused()
        {
            var ext = start();
            var definition = ext.ConfigurationController.Definition;

            // The steps come in this order, with these connection items in this order.
            Assert.Equal(new[] { "connection", "namespace", "extension" }, definition.Steps);
            Assert.Equal(new[] { "address", "httpPort", "username", "password", "licensekey" },
                         definition.Items.Where(i => i.StepId == "connection").Select(i => i.Id));
            var buttons = definition.Items.Where(i => i.Id.StartsWith("SwitchScreens")).ToList();
            // There are ten buttons, SwitchScreens1 to SwitchScreens10, and each label gives the
            // value's layout.
            Assert.Equal(10, buttons.Count);
            Assert.All(buttons, b => Assert.Contains("Device, Screens, Camera", b.Label));

            // A step applied: the buttons get their values, names and actions; the unlicensed round reports expiry.
            Assert.Null(apply(ext.ConfigurationController, "extension", ("SwitchScreens1", "Main Entry, Completed, 1"), ("SwitchScreens2", "Kitchen")));
            // Actions exist only once a round has ended, one per button, whether or not it has a
            // value.
            Assert.Equal(Enumerable.Range(1, 10).Select(n => "SwitchScreens" + n).OrderBy(a => a), ext.ActionNames.OrderBy(a => a));
            // The property takes the first comma-separated field: "Main Entry, Completed, 1" gives
            // "Main Entry", and a button with no value gives "".
            Assert.Equal("Main Entry", ext.PropertyChangeTracker.Values["SwitchScreens1"]);
            Assert.Equal("Kitchen", ext.PropertyChangeTracker.Values["SwitchScreens2"]);
            Assert.Equal("", ext.PropertyChangeTracker.Values["SwitchScreens3"]);
            Assert.Equal(SOLNOTEC.Devices.SOLNOTECTwoN.Events.OrderBy(e => e), ext.DriverEvents.Keys.OrderBy(e => e));
            Assert.False(ext.isLicensed);
            Assert.True(logged("license has expired"));

            // The licence key applied reaches the licence server with the product; it is refused all the same.
            Assert.Null(apply(ext.ConfigurationController, "connection", ("licensekey", "KEY-1")));
            // The server receives the product name "2n_intercom" with the key; the wait allows for
            // the request being sent after the apply returns.
            Assert.True(StandIn.WaitFor(() => { lock (asked) return asked.Contains("2n_intercom|KEY-1"); }, 10));
            Assert.False(ext.isLicensed);
        }

        [Fact]
        public void Apply_RefusesBadPort_ARoundWithErrorsDoesNotEnd()
        {
            var ext = start();

            // 70000 is above the highest TCP port, 65535, so only httpPort is marked; the address
            // in the same round is not.
            var result = apply(ext.ConfigurationController, "connection", ("httpPort", 70000L), ("address", "10.0.0.9"));
            Assert.Equal(new[] { "httpPort" }, result.Errors.Keys);
            // A round with errors does not end: no expiry report, no actions defined.
            Assert.False(logged("license has expired"));
            Assert.Empty(ext.ActionNames);

            // A string given for the port is refused as "Not a number".
            Assert.Equal("Not a number", apply(ext.ConfigurationController, "connection", ("httpPort", "x")).Errors["httpPort"]);
        }

        [Fact]
        public void Buttons_EmptyAddressLinksNothing_CameraValuePicksTheSwitch_NonNumberIsLogged()
        {
            intercom = IntercomStandIn.Start(IntercomPort, "admin", "2n");
            var ext = start();
            var c = ext.ConfigurationController;

            // An empty address is accepted, but no intercom gets linked.
            Assert.Null(apply(c, "connection", ("address", ""), ("httpPort", (long)IntercomPort), ("username", "admin"), ("password", "2n")));
            // "Door" names no camera, so camera 1 is used; "two" is not a number; "2" picks switch
            // 2.
            Assert.Null(apply(c, "extension", ("SwitchScreens1", "Door"), ("SwitchScreens2", "Gate, Main, two"), ("SwitchScreens3", "Gate, Main, 2")));

            // Nothing is linked, so the press (camera 1 from the empty value) is refused.
            Assert.True(ext.InvokeAction("SwitchScreens1"));
            Assert.True(StandIn.WaitFor(() => logged("switch 1 could not be triggered"), 10));
            Assert.Equal(0, StandIn.Triggers(IntercomPort, 1));

            Assert.True(ext.InvokeAction("SwitchScreens2"));
            // The message is checked without waiting, so it is logged before InvokeAction returns.
            Assert.True(logged("camera 'two' is not a number"));

            // With the address the intercom is linked and the press reaches switch 1.
            Assert.Null(apply(c, "connection", ("address", "127.0.0.1")));
            // The link happens after the apply returns, so the press is repeated inside the wait
            // until a trigger is counted.
            Assert.True(StandIn.WaitFor(() => { ext.InvokeAction("SwitchScreens1"); return StandIn.Triggers(IntercomPort, 1) > 0; }, 15));
            // Button 3's Camera value picks switch 2.
            Assert.True(ext.InvokeAction("SwitchScreens3"));
            Assert.True(StandIn.WaitFor(() => StandIn.Triggers(IntercomPort, 2) == 1, 10));
        }

        /// <summary>
        /// Owner makes the protected ApplyConfigurationItems public as Apply, so the test can pass
        /// it to establishAttributes and apply steps itself.
        /// </summary>
        private class Owner : CPLLCSDKExtension
        {
            public Owner(SOLNOTECListButtonsDevice device, CPLLCSDKDeviceSettings settings)
                : base(new DriverControllerCreationArgs(), new DriverImplementationResources(), device, settings, "ExtensionTests") { }

            public ConfigurationItemErrors Apply(ApplyAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
                => ApplyConfigurationItems(action, stepId, values);
        }

        [Fact]
        public void ListInterlock_PressSelectsOne_CurrentAndModeReachTheHost()
        {
            var device = new SOLNOTECListButtonsDevice { Name = "Scenes" };
            // coverType "Idle" is the mode the list shows when no other mode is set (the SceneMode
            // asserts below).
            var owner = new Owner(device, new CPLLCSDKDeviceSettings { coverType = "Idle" });
            // The prefix "Scene" with 3 buttons gives actions Scene1 to Scene3 and the
            // SceneCurrent and SceneMode properties.
            var list = new CPLLCSDKDeviceListInterlock(owner, device, "Scene", 3);
            made.Add(list);
            made.Add(owner);
            var pressed = new List<int>();
            list.onButtonPressed = pressed.Add;
            // The list gets Owner.Apply before its properties are set up and it is linked;
            // attributes are read back only after the extension step is applied, then actions are
            // made and initialisation runs.
            list.establishAttributes(owner.Apply);
            list.establishProperties();
            list.Link();

            Assert.Null(apply(owner.ConfigurationController, "extension", ("Scene1", "Movie"), ("Scene2", "Dinner")));
            list.RetrieveAttributes();
            list.establishActions();
            list.handleInitialization();
            var values = owner.PropertyChangeTracker;

            // Before any press Current is empty.
            Assert.Equal("", list.Current);
            Assert.Equal("Idle", values.Values["SceneMode"]);

            Assert.True(owner.InvokeAction("Scene2"));
            Assert.True(owner.InvokeAction("Scene1"));
            // The handler gets zero-based indices: Scene2 gives 1, Scene1 gives 0.
            Assert.Equal(new[] { 1, 0 }, pressed);
            Assert.Equal("Movie", list.Current);
            // Current takes the label of the last button pressed and is published as SceneCurrent.
            Assert.Equal("Movie", values.Values["SceneCurrent"]);

            list.setMode("Playing");
            Assert.Equal("Playing", values.Values["SceneMode"]);
            list.setMode("");
            // An empty mode falls back to the coverType given to the settings.
            Assert.Equal("Idle", values.Values["SceneMode"]);
        }
    }
}
