using System;
using System.Collections.Generic;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Microsoft.AspNetCore.Builder;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.TwoN.Intercom;
using StandIns;
using Xunit;

namespace Tests
{
    /// <summary>
    /// SOLNOTECTwoN, and the extension's intercom connection (jobs 2 and 3), against the intercom
    /// stand-in (Digest login, switches, event queue).
    /// </summary>
    public class IntercomTests : IDisposable
    {
        private const int Port = 18443;
        private WebApplication app = IntercomStandIn.Start(Port, "admin", "2n");
        private readonly SOLNOTECTwoN twoN = new SOLNOTECTwoN();
        private readonly List<string> events = new List<string>(), errors = new List<string>();
        private int invalidLogins;

        public IntercomTests()
        {
            // Events arrive from the client's own polling, so appends take the list's lock.
            twoN.onEvent = e => { lock (events) events.Add(e); };
            twoN.onError = errors.Add;
            twoN.onInvalidLogin = () => invalidLogins++;
        }

        public void Dispose()
        {
            twoN.Dispose();
            StandIn.Stop(app);
        }

        [Fact]
        public void Link_ReadsInfoAndSwitches_AndRefusesWrongPassword()
        {
            Assert.True(twoN.Link("127.0.0.1", Port, "admin", "2n"));
            Assert.Equal(("2N IP Stand-in", "54-0000-0001", "2.40.0.0.0", "Front Door"), (twoN.Model, twoN.SerialNumber, twoN.FirmwareVersion, twoN.Name));
            Assert.Equal(new[] { 1, 2, 3, 4 }, twoN.Switches.ConvertAll(s => s.@switch));
            Assert.True(twoN.isOnline);

            // Linking again with a wrong password fails even on a linked client, counts one
            // invalid login and leaves it unlinked.
            Assert.False(twoN.Link("127.0.0.1", Port, "admin", "wrong"));
            Assert.Equal(1, invalidLogins);
            Assert.False(twoN.isLinked);
        }

        [Fact]
        public void CheckLogin_TellsAcceptedRefusedAndUnreachable()
        {
            Assert.True(twoN.checkLogin("127.0.0.1", Port, "admin", "2n"));
            Assert.False(twoN.checkLogin("127.0.0.1", Port, "admin", "wrong"));
            // Nothing listens on Port + 9, so the result is null rather than false.
            Assert.Null(twoN.checkLogin("127.0.0.1", Port + 9, "admin", "2n"));
        }

        [Fact]
        public void TriggerSwitch_ReachesIntercom_UnknownSwitchIsAnError()
        {
            Assert.True(twoN.Link("127.0.0.1", Port, "admin", "2n"));
            Assert.True(twoN.triggerSwitch(1));
            Assert.Equal(1, StandIn.Triggers(Port, 1));

            // An unknown switch gives false and exactly one error, carrying the intercom's
            // code=12.
            Assert.False(twoN.triggerSwitch(9));
            Assert.Contains("code=12", Assert.Single(errors));
        }

        [Fact]
        public void Events_EachMappedKindIsRaised_RepeatedRingAndUnmappedDropped()
        {
            Assert.True(twoN.Link("127.0.0.1", Port, "admin", "2n"));
            // Nine events give seven: the second ring is dropped, and of KeyPressed and
            // LiveSessionChange one yields evMotion while the other maps to nothing.
            var queue = new[]
            {
                ("CallProgress", "{\"progressInfo\":\"Ringing\"}"),
                ("CallProgress", "{\"progressInfo\":\"Ringing\"}"),
                ("KeyPressed", "{\"key\":\"1\"}"),
                ("LiveSessionChange", "{\"state\":\"active\"}"),
                ("AccessGranted", "{}"),
                ("AccessDeniedAuthFailCodeEntered", "{}"),
                ("DoorStateChange", "{\"state\":\"opened\"}"),
                ("DoorStateChange", "{\"state\":\"closed\"}"),
                ("ControllerReset", "{\"state\":\"active\"}"),
            };
            foreach (var (name, parameters) in queue)
                Assert.True(StandIn.QueueEvent(Port, name, parameters));
            var expected = new List<string> { SOLNOTECTwoN.evDoorbell, SOLNOTECTwoN.evMotion, SOLNOTECTwoN.evGranted,
                SOLNOTECTwoN.evDenied, SOLNOTECTwoN.evDoorOpened, SOLNOTECTwoN.evDoorClosed, SOLNOTECTwoN.evTampering };
            Assert.True(StandIn.WaitFor(() => events.Count >= 7, 10));
            Assert.Equal(expected, events);

            // Past the 5 s debounce window the ring on input1 and the denied card count again.
            Thread.Sleep(SOLNOTECTwoN.cCheckSeconds * 1000 + 200);
            // A ring on input1 counts as a doorbell, and a denied card as a denied access.
            Assert.True(StandIn.QueueEvent(Port, "EnableChange", "{\"inputType\":\"input1\",\"state\":\"enabled\",\"focusCountInput1\":3}"));
            Assert.True(StandIn.QueueEvent(Port, "AccessDeniedCard", "{\"valid\":false}"));
            expected.AddRange(new[] { SOLNOTECTwoN.evDoorbell, SOLNOTECTwoN.evDenied });
            Assert.True(StandIn.WaitFor(() => events.Count >= 9, 10));
            Assert.Equal(expected, events);
        }

        [Fact]
        public void Online_FollowsTheIntercomGoingAndComingBack()
        {
            var updates = 0;
            // Two updates are expected: one when the intercom goes and one when it comes back.
            twoN.onUpdate = d => updates++;
            Assert.True(twoN.Link("127.0.0.1", Port, "admin", "2n"));

            StandIn.Stop(app);
            app = null;
            Assert.True(StandIn.WaitFor(() => !twoN.isOnline, 10));

            app = IntercomStandIn.Start(Port, "admin", "2n");
            // The wait allows three reconnect intervals for the client to find the intercom again.
            Assert.True(StandIn.WaitFor(() => twoN.isOnline, 3 * SOLNOTECTwoN.cRepeatSeconds));
            Assert.Equal(2, updates);
        }

        private static ConfigurationItemErrors applyConnection(Extension ext, string pass) => ext.ConfigurationController.ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction.Apply, "connection", new Dictionary<string, DriverEntityValue?>
            {
                ["address"] = new DriverEntityValue("127.0.0.1"), ["httpPort"] = new DriverEntityValue((long)Port),
                ["username"] = new DriverEntityValue("admin"), ["password"] = new DriverEntityValue(pass),
            });

        [Fact]
        public void Extension_RefusedLoginMarksTheStep_LinkedIntercomRaisesEvents_DisposeUnsubscribes()
        {
            var ext = new Extension(new DriverControllerCreationArgs(), new DriverImplementationResources());
            var raised = new List<string>();
            ext.EventRaised += id => { lock (raised) raised.Add(id); };
            try
            {
                // A refused login is reported on the password item.
                Assert.Contains("password", applyConnection(ext, "wrong").Errors.Keys);
                Assert.Null(applyConnection(ext, "2n"));
                Assert.True(StandIn.QueueEvent(Port, "CallProgress", "{\"progressInfo\":\"Ringing\"}"));
                Assert.True(StandIn.WaitFor(() => { lock (raised) return raised.Contains(SOLNOTECTwoN.evDoorbell); }, 10));
            }
            finally
            {
                ext.Dispose();
            }
            // With the extension disposed, QueueEvent comes to report false; the check is polled
            // because unsubscribing may take a moment.
            Assert.True(StandIn.WaitFor(() => !StandIn.QueueEvent(Port, "AccessGranted", "{}", 0), 10));
        }

        [Fact]
        public void Extension_LinkWhileTheIntercomIsDown_IsRetriedUntilItAnswers()
        {
            StandIn.Stop(app);
            app = null;
            var ext = new Extension(new DriverControllerCreationArgs(), new DriverImplementationResources());
            try
            {
                // Nothing answers, so the login cannot be checked and the link fails.
                Assert.Null(applyConnection(ext, "2n"));
                Thread.Sleep(3000);
                app = IntercomStandIn.Start(Port, "admin", "2n");
                // Within the 5 given to QueueEvent nothing takes the event, since the link has not
                // been tried again yet.
                Assert.False(StandIn.QueueEvent(Port, "AccessGranted", "{}", 5));
                // The reconnect poller runs the link again after its first interval of 60 s.
                Assert.True(StandIn.QueueEvent(Port, "AccessGranted", "{}", 90));
            }
            finally
            {
                ext.Dispose();
            }
        }
    }
}
