/*
 * Tests SOLNOTECCrestronHome against the CWS routes that Cws.Map installs in a Kestrel app built
 * here on port 18444. That app uses a fresh self-signed certificate, so a test can stop the
 * "controller" and start it again from a changed seed. Callbacks on _home record the names of
 * added and updated rooms, error texts, and counts of invalid logins and unreachable addresses,
 * which the asserts read. client() signs in on its own, so stored() and change() read or alter the
 * controller's data apart from _home's session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

using SOLNOTEC.Devices;
using StandIns;
using Xunit;

namespace Tests
{
    /// <summary>
    /// SOLNOTECCrestronHome against the CWS part of the Crestron Home stand-in, served over
    /// HTTPS here with a certificate made at start.
    /// </summary>
    public class CrestronHomeTests : IDisposable
    {
        private const int Port = 18444;
        /// <summary>
        /// Host must name the same port as Port, since _home and client() connect through it.
        /// </summary>
        private const string Host = "127.0.0.1:18444";
        private const string Token = "cws-token";

        private WebApplication _app;
        private readonly SOLNOTECCrestronHome _home = new SOLNOTECCrestronHome();
        /// <summary>
        /// Filled by the _home callbacks set in the constructor; the tests compare them in the
        /// order the callbacks came.
        /// </summary>
        private readonly List<string> _added = new List<string>(), _updated = new List<string>(), _errors = new List<string>();
        private int _invalidLogins, _invalidIPs;

        public CrestronHomeTests()
        {
            _home.onAdd = room => _added.Add(room.Name);
            _home.onUpdate = room => _updated.Add(room.Name);
            _home.onError = _errors.Add;
            _home.onInvalidLogin = () => _invalidLogins++;
            _home.onInvalidIP = () => _invalidIPs++;
            // Every test starts from the unmodified seed; a test may stop it and start a changed
            // copy.
            start(seed());
        }

        public void Dispose()
        {
            // _home is disposed while the controller still answers; stop() then tolerates an app
            // that a test already stopped.
            _home.Dispose();
            stop();
        }

        /// <summary>
        /// The file is read again on each call, so a test can edit the returned object without
        /// touching what other starts see.
        /// </summary>
        private static JsonObject seed() =>
            JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "crestron-home.json"))).AsObject();

        private void start(JsonObject seed)
        {
            using var rsa = RSA.Create(2048);
            // The certificate is valid from a day before now to a day after, so it is already
            // valid when the test connects.
            using var self = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            // Exporting to PFX and loading it back yields a certificate carrying its private key
            // in a form Kestrel can serve with.
            var certificate = X509CertificateLoader.LoadPkcs12(self.Export(X509ContentType.Pfx), null);

            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            // Only loopback HTTPS on Port is opened.
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, Port, listen => listen.UseHttps(certificate)));
            _app = builder.Build();
            // The controller's data and session keys live in this app, so a stop and start forgets
            // them, as FailedSetIsReportedAfterSigningInAgain requires.
            Cws.Map(_app, seed, Token);
            // Blocks until the app listens, so a test can connect right after start.
            _app.StartAsync().Wait();
        }

        private void stop()
        {
            // The null check makes a second stop (a test's, then Dispose's) do nothing.
            _app?.StopAsync().Wait();
            _app = null;
        }

        /// <summary>
        /// A client of the stand-in with its own session key.
        /// </summary>
        private static HttpClient client()
        {
            var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true });
            http.BaseAddress = new Uri($"https://{Host}/cws/api/");
            http.DefaultRequestHeaders.Add("Crestron-RestAPI-AuthToken", Token);
            // The leading "./" keeps the colon from being read as a URI scheme; this first
            // request's answer carries the authkey that later requests send as their session key.
            var login = JsonNode.Parse(http.GetStringAsync("./cwsfirmware:firmwareversion").Result);
            http.DefaultRequestHeaders.Add("Crestron-RestAPI-AuthKey", (string)login["authkey"]);
            return http;
        }

        /// <summary>
        /// The collection named kind holds its array under the same name. First throws when no item
        /// has the id, so a missing id fails the test, and the field is read as an int.
        /// </summary>
        private static int stored(string kind, int id, string field)
        {
            using var http = client();
            var list = JsonNode.Parse(http.GetStringAsync(kind).Result)[kind].AsArray();
            return (int)list.First(item => (int)item["id"] == id)[field];
        }

        /// <summary>
        /// A change made on the controller itself.
        /// </summary>
        private static void change(object light)
        {
            using var http = client();
            // The posted object names an id and only the fields that change, as in the calls below
            // (level, connectionStatus). EnsureSuccessStatusCode throws on a refused change.
            http.PostAsync("test/lights", JsonContent.Create(light)).Result.EnsureSuccessStatusCode();
        }

        [Fact]
        public void LinkShowsFilteredRoomsAndCommandsReachTheController()
        {
            Assert.True(_home.Link(Host, Token, "Den", 30, true, true));

            // Den is filtered out; the whole house and the intercom room are always hidden.
            Assert.Equal(new[] { "Kitchen" }, _added);
            // Rooms counts four although only Kitchen was added, so rooms that are filtered or
            // hidden are still held.
            Assert.Equal(4, _home.Rooms.Count);
            Assert.True(_home.getRoom(1).isAvailable && _home.getRoom(1).isOn);
            Assert.True(_home.getShade(31).isAvailable);

            _home.getLight(11).setOn();
            // setOn stores the cFull level for light 11 on the controller.
            Assert.Equal(CrestronHomeLight.cFull, stored("lights", 11, "level"));

            _home.getRoom(1).setOff();
            // Turning room 1 off sets every light in it, 11 and 12, to level 0.
            Assert.Equal(0, stored("lights", 11, "level"));
            Assert.Equal(0, stored("lights", 12, "level"));

            _home.getShade(31).setPosition(30000);
            Assert.Equal(30000, stored("shades", 31, "position"));

            Assert.Empty(_errors);
        }

        [Fact]
        public void PollReportsRoomsChangedOnTheController()
        {
            Assert.True(_home.Link(Host, Token, "", 30, true, true));
            // With an empty filter both ordinary rooms are added.
            Assert.Equal(new[] { "Den", "Kitchen" }, _added);

            change(new { id = 12, level = 0 });
            _home.pollingUpdate();
            // Only the room holding the changed light is reported, and its on state follows the
            // new level.
            Assert.Equal(new[] { "Kitchen" }, _updated);
            Assert.False(_home.getRoom(1).isOn);

            // Den's only light dropping off takes the room out of service.
            _updated.Clear();
            change(new { id = 21, connectionStatus = "OFFLINE" });
            _home.pollingUpdate();
            Assert.Equal(new[] { "Den" }, _updated);
            Assert.False(_home.getRoom(2).isAvailable);
        }

        [Fact]
        public void FailedSetIsReportedAfterSigningInAgain()
        {
            Assert.True(_home.Link(Host, Token, "", 30, true, true));

            // A restarted controller no longer knows the session key nor light 21.
            stop();
            var restarted = seed();
            var lights = restarted["lights"].AsArray();
            // Light 21 is left out of the restarted seed, so the controller no longer knows it.
            lights.Remove(lights.First(light => (int)light["id"] == 21));
            start(restarted);

            _home.getLight(21).setOn();

            // Signing in again succeeds because the token is unchanged, so no invalid login is
            // counted; only the set itself fails.
            Assert.Equal(0, _invalidLogins);
            Assert.Single(_errors);
            Assert.Contains("failure", _errors[0]);
            // The error text ends with the id of the light that could not be set.
            Assert.EndsWith("= 21", _errors[0]);
        }

        [Fact]
        public void LoginOutcomes()
        {
            // A token of only a space is refused like a wrong one and counts as an invalid login.
            Assert.False(_home.Link(Host, " "));
            Assert.Equal(1, _invalidLogins);

            Assert.False(_home.Link(Host, "wrong-token"));
            Assert.Equal(2, _invalidLogins);
            // A refused Link leaves _home unlinked.
            Assert.False(_home.isLinked);

            // checkLogin has three outcomes: true when accepted, false when refused, and null when
            // nothing answers (the last assert, after stop).
            Assert.True(_home.checkLogin(Host, Token));
            Assert.False(_home.checkLogin(Host, "wrong-token"));

            stop();
            Assert.Null(_home.checkLogin(Host, Token));
        }

        [Fact]
        public void StoppedControllerTakesRoomsOffline()
        {
            Assert.True(_home.Link(Host, Token, "", 30, true, true));
            stop();

            _home.pollingUpdate();
            // The order of the reports is not fixed, so the names are sorted before comparing.
            Assert.Equal(new[] { "Den", "Kitchen" }, _updated.OrderBy(name => name));
            Assert.False(_home.isOnline);
            Assert.False(_home.getRoom(1).isAvailable);

            // Only the first failed poll reports the rooms.
            _home.pollingUpdate();
            // The second poll, still failing, adds no reports; the count stays at the first poll's
            // two rooms.
            Assert.Equal(2, _updated.Count);

            Assert.False(_home.Link(Host, Token));
            // A Link with nothing answering counts as an invalid IP, not an invalid login.
            Assert.Equal(1, _invalidIPs);
        }
    }
}
