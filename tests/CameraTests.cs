using System;
using System.Collections.Generic;
using System.IO;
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
    /// The intercom's camera in Crestron Home (job 5), through the extension against the intercom and
    /// Crestron Home stand-ins; the extension logs in at CHOSCRESTRON (hosts entry).
    /// </summary>
    public class CameraTests : IDisposable
    {
        private const int IntercomPort = 18446, HomePort = 18448;
        private readonly string seed = Path.GetTempFileName();
        private readonly WebApplication intercom = IntercomStandIn.Start(IntercomPort, "admin", "2n");
        private readonly WebApplication home;
        private readonly Extension ext = new Extension(new DriverControllerCreationArgs(), new DriverImplementationResources());
        private readonly SOLNOTECCrestronHomeSetup setup = new SOLNOTECCrestronHomeSetup();

        public CameraTests()
        {
            // The seeded intercom device names this test's intercom port.
            File.WriteAllText(seed, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "crestron-home.json")).Replace("\"8443\"", $"\"{IntercomPort}\""));
            home = CrestronHomeStandIn.Start(49000, HomePort, "admin", "home", "cws-token", seed);
            setup.Link("127.0.0.1", "admin", "home");
        }

        public void Dispose()
        {
            // The extension and the setup are disposed before the hosts they talk to are stopped.
            ext.Dispose();
            setup.Dispose();
            StandIn.Stop(home);
            StandIn.Stop(intercom);
            File.Delete(seed);
        }

        /// <summary>
        /// A null result means the step was accepted; otherwise Errors holds messages keyed by item
        /// id.
        /// </summary>
        private ConfigurationItemErrors apply(string step, params (string, object)[] items)
        {
            return ExtensionTests.apply(ext.ConfigurationController, step, items);
        }

        /// <summary>
        /// Asks the setup for the managed id of the manual camera whose parameters equal these.
        /// Equality with the saved token therefore means the extension's camera carries exactly the
        /// intercom's stream and snapshot addresses, user and this password.
        /// </summary>
        private string camera(string password)
        {
            return setup.managedIdOf("crestron", "other.crestron.manualcamera.tcpclient", new Dictionary<string, string>
            {
                ["streamUrl"] = SOLNOTECTwoN.streamUri("127.0.0.1"),
                ["snapshotUrl"] = SOLNOTECTwoN.snapshotUri("127.0.0.1", IntercomPort),
                ["userName"] = "admin",
                ["password"] = password,
            });
        }

        /// <summary>
        /// The extension's stored "token", or empty when none is stored; the test reads it as the
        /// id of the camera it made, empty while there is none.
        /// </summary>
        private string saved => ext.nd.getSaved<string>("token", string.Empty);

        [Fact]
        public void Camera_AddedWithTheIntercomsAddresses_UpdatedWithItsPassword_RemovedWhenDisabled()
        {
            // The connection step comes first, so the extension knows the intercom's address, port
            // and login before the camera is enabled.
            Assert.Null(apply("connection", ("address", "127.0.0.1"), ("httpPort", (long)IntercomPort), ("username", "admin"), ("password", "2n")));
            // A refused Crestron Home login is reported on the homePassword item, and no camera id
            // is stored.
            Assert.Equal("Crestron Home login failed", apply("extension", ("camEnable", true), ("homeUsername", "admin"), ("homePassword", "wrong")).Errors["homePassword"]);
            Assert.Equal(string.Empty, saved);

            // Only the password is sent again; a camera is still made, so camEnable and
            // homeUsername from the refused round were kept.
            Assert.Null(apply("extension", ("homePassword", "home")));
            // The camera is made after the apply returns, so the test polls until an id appears.
            Assert.True(StandIn.WaitFor(() => saved != string.Empty, 20));
            Assert.Equal(saved, camera("2n"));

            // The intercom refuses the new password, but the camera takes it.
            apply("connection", ("password", "new"));
            // The same saved id comes to match the new password, so the existing camera is updated
            // rather than a second one made.
            Assert.True(StandIn.WaitFor(() => camera("new") == saved, 20));

            // The id is kept here because the saved value is cleared when the camera is removed.
            var id = saved;
            apply("extension", ("camEnable", false));
            Assert.True(StandIn.WaitFor(() => saved == string.Empty, 20));
            // Disabling clears the stored id and deletes the device from Crestron Home as well.
            Assert.False(setup.deviceExists(id));
        }
    }
}
