using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Builder;
using SOLNOTEC.Devices;
using StandIns;
using Xunit;

namespace Tests
{
    /// <summary>
    /// SOLNOTECCrestronHomeSetup (job 6) against the Crestron Home stand-in with its seed, reached as
    /// 127.0.0.1 (login on wss port 49000, REST on the port the login names).
    /// </summary>
    public class CrestronHomeSetupTests : IDisposable
    {
        private const string Manufacturer = "2n-intercom", Model = "2n_intercom";
        private readonly WebApplication app = CrestronHomeStandIn.Start(49000, 18447, "admin", "home", "cws-token", null);
        private readonly SOLNOTECCrestronHomeSetup setup = new SOLNOTECCrestronHomeSetup();
        private readonly List<string> errors = new List<string>();
        private int invalidLogins;

        public CrestronHomeSetupTests()
        {
            setup.onError = errors.Add;
            setup.onInvalidLogin = () => invalidLogins++;
            // Linking here only stores the host and credentials for later calls; the tests call
            // Link again with "wrong" to switch the same object to refused logins.
            setup.Link("127.0.0.1", "admin", "home");
        }

        public void Dispose()
        {
            setup.Dispose();
            StandIn.Stop(app);
        }

        [Fact]
        public void CheckLogin_AcceptsOnlyTheRightPassword()
        {
            Assert.True(setup.checkLogin());
            setup.Link("127.0.0.1", "admin", "wrong");
            Assert.False(setup.checkLogin());
            // Only the wrong-password check raises onInvalidLogin, so a count of exactly 1 also
            // shows that the accepted login raised none.
            Assert.Equal(1, invalidLogins);
        }

        [Fact]
        public void AddDeviceToRoom_CopiesValuesAndDefaults_RefusesUnknownDriverOrNoRoom()
        {
            var id = setup.addDeviceToRoom(Model, "Back Door", "Garden", new Dictionary<string, string> { ["address"] = "10.0.0.7" });
            Assert.NotNull(id);
            Assert.True(setup.deviceExists(id));
            Assert.Equal("Garden", setup.roomOfManagedDevice(id));
            // address comes from the values, username from the driver's default.
            Assert.Equal(id, setup.managedIdOf(Manufacturer, Model, new Dictionary<string, string> { ["address"] = "10.0.0.7", ["username"] = "admin" }));

            Assert.Null(setup.addDeviceToRoom("no.such.driver", "Side Door", "Garden", new Dictionary<string, string>()));
            Assert.Null(setup.addDeviceToRoom(Model, "Side Door", "", new Dictionary<string, string>()));
            // Each refused add, whether for an unknown driver or an empty room, reports one error
            // naming the device, so two refusals give a count of 2.
            Assert.Equal(2, errors.FindAll(e => e.StartsWith("Cannot add Side Door")).Count);
        }

        [Fact]
        public void DeviceExistsAndRoom_OfSeededDevice_NullWhenUnknownOrLoginRefused()
        {
            Assert.True(setup.deviceExists("2N-1"));
            Assert.False(setup.deviceExists("nope"));
            Assert.Equal("Entry", setup.roomOfManagedDevice("2N-1"));
            // A device whose id differs from its managed id is found by the managed id.
            Assert.Equal("Garage", setup.roomOfManagedDevice("kp-1"));
            Assert.Null(setup.roomOfManagedDevice("nope"));
            // The controller's error object fails the call and is reported.
            Assert.False(setup.removeDevice("nope"));
            Assert.Contains(errors, e => e.Contains("failed with error 404:Unknown device nope"));

            setup.Link("127.0.0.1", "admin", "wrong");
            // With the login refused, deviceExists gives null rather than false, which tells
            // "could not ask" apart from the false for "nope" above.
            Assert.Null(setup.deviceExists("2N-1"));
            Assert.Null(setup.roomOfManagedDevice("2N-1"));
        }

        [Fact]
        public void ManagedIdOf_OneMatchOnly()
        {
            var items = new Dictionary<string, string> { ["address"] = "127.0.0.1", ["httpPort"] = "8443" };
            Assert.Equal("2N-1", setup.managedIdOf(Manufacturer, Model, items));
            // No constraints: manufacturer and model alone; the managed id, not the device's own id.
            Assert.Equal("kp-1", setup.managedIdOf("crestron", "keypad", null));
            Assert.Null(setup.managedIdOf(Manufacturer, Model, new Dictionary<string, string> { ["address"] = "10.9.9.9" }));
            // Neither the single matches nor the lookup that finds nothing may report an error.
            Assert.Empty(errors);

            // The second device takes the same address and httpPort as 2N-1, so the same
            // constraints now match two devices.
            Assert.NotNull(setup.addDeviceToRoom(Model, "Gate", "Garden", items));
            // An ambiguous match gives null, like no match, but unlike no match it reports exactly
            // one error saying how many devices were found.
            Assert.Null(setup.managedIdOf(Manufacturer, Model, items));
            Assert.Contains("2 devices found", Assert.Single(errors));
        }
    }
}
