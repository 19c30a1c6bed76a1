/*
 * Tests the support layer against real resources: the .NET AesGcm class as a reference, a
 * temporary flag folder, an HTTP licence server on a free loopback port, timers and a worker
 * thread. Tests that change process-wide state (environment variables, the poller's ambient owner)
 * restore it in finally blocks or right after use. Timing checks poll with WaitFor or sleep longer
 * than the intervals involved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

using Crestron.SimplSharp;
using Microsoft.AspNetCore.Builder;

using SOLNOTEC.License;
using SOLNOTEC.Support;
using StandIns;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The framework's support layer: AES-GCM (job 13), the Home version (job 12), the debug switch
    /// (job 11), the licence (job 10) and the poller and queue they rest on.
    /// </summary>
    public class SupportTests
    {
        /// <summary>
        /// Binding to port 0 lets the OS choose a free port. The listener is stopped so the licence
        /// server can bind that port next.
        /// </summary>
        private static int freePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void AesGcmAgreesWithDotNetAndRejectsAChangedTag()
        {
            // The 12-byte nonce and the 16-byte tag size passed to AesGcm fix the layout the
            // comparison expects.
            var iv = RandomNumberGenerator.GetBytes(12);
            var aad = RandomNumberGenerator.GetBytes(20);
            foreach (int keyLength in new[] { 16, 32 })
            {
                // Length 0 checks that an empty message still yields a tag. Length 37 leaves a
                // partial final block.
                foreach (int plainLength in new[] { 0, 37 })
                {
                    var key = RandomNumberGenerator.GetBytes(keyLength);
                    var plain = RandomNumberGenerator.GetBytes(plainLength);
                    var cipher = new byte[plainLength];
                    var tag = new byte[16];
                    using (var gcm = new AesGcm(key, 16))
                        gcm.Encrypt(iv, plain, cipher, tag, aad);

                    var ours = SOLNOTECAesGcm.encrypt(key, iv, plain, aad);
                    // The output must be the ciphertext followed by the 16-byte tag, so 16 bytes
                    // for the empty message and 53 bytes for the 37-byte one.
                    Assert.Equal(cipher.Concat(tag).ToArray(), ours);
                    Assert.Equal(plain, SOLNOTECAesGcm.decrypt(key, iv, ours, aad));

                    // Flipping one bit of the last tag byte must make decrypt return null rather
                    // than throw.
                    ours[ours.Length - 1] ^= 1;
                    Assert.Null(SOLNOTECAesGcm.decrypt(key, iv, ours, aad));
                }
            }
        }

        /// <summary>
        /// One test, in this order, since the version is cached for the process and retries are
        /// throttled after three attempts.
        /// </summary>
        [Fact]
        public void HomeVersionComesFromTheConsoleReply()
        {
            // With no reply, the version is empty. A true third argument lets an unknown version
            // pass. The empty result is not cached, because the next reply is read.
            CrestronConsole.Answer("version", null);
            Assert.Equal("", SOLNOTECHomeVersion.version());
            Assert.True(SOLNOTECHomeVersion.atLeast(1, 0, true));

            // The version is taken from the "version:" field. Parts compare as numbers: 1.4 is
            // below 1.37, while 1.38 is above it. Once the version is known, the third argument
            // does not override the comparison.
            CrestronConsole.Answer("version", "properties:model:CP4-R,id:,version:1.37.399,prefix:,default:0, L1Comm(1018):$properties");
            Assert.Equal("1.37.399", SOLNOTECHomeVersion.version());
            Assert.True(SOLNOTECHomeVersion.atLeast(1, 4));
            Assert.True(SOLNOTECHomeVersion.atLeast(1, 37));
            Assert.False(SOLNOTECHomeVersion.atLeast(1, 38));
            Assert.False(SOLNOTECHomeVersion.atLeast(2, 0, true));
        }

        [Fact]
        public void DebugSwitchFollowsTheFlagFile()
        {
            string root = Path.Combine(Path.GetTempPath(), "solnotec-" + Guid.NewGuid().ToString("N"));
            string folder = Path.Combine(root, "SOLNOTEC", "Debug", "On");
            Directory.CreateDirectory(folder);
            // The switch watches the file named SOLNOTEC in the Debug/On folder under the root
            // given by SOLNOTEC_ROOT.
            Environment.SetEnvironmentVariable("SOLNOTEC_ROOT", root);
            var changes = new List<bool>();
            var debug = new SOLNOTECDebugSwitch(typeof(SOLNOTECDebugSwitch).Assembly, "Test", false);
            try
            {
                // The callback can run on another thread, so the list is locked on write and on
                // read.
                debug.onChanged = on => { lock (changes) changes.Add(on); };
                debug.Start();
                Assert.False(debug.isOn);

                // Creating the file turns the switch on and deleting it turns it off. Each change
                // must be reported exactly once, in order.
                File.WriteAllText(Path.Combine(folder, "SOLNOTEC"), "");
                Assert.True(StandIn.WaitFor(() => debug.isOn, 5));
                File.Delete(Path.Combine(folder, "SOLNOTEC"));
                Assert.True(StandIn.WaitFor(() => !debug.isOn, 5));
                lock (changes) Assert.Equal(new[] { true, false }, changes);
            }
            finally
            {
                debug.Dispose();
                Environment.SetEnvironmentVariable("SOLNOTEC_ROOT", null);
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void LicenseKeyStaysUnlicensedWithARefusingServerAndWithNone()
        {
            string url = "http://127.0.0.1:" + freePort();
            WebApplication server = LicenseServer.Start(url);
            var asked = new List<string>();
            LicenseServer.onAsked = (product, bundle, key) => { lock (asked) asked.Add($"{product}|{bundle}|{key}"); };
            // Set before the LicenseKey is built, so its requests go to the local server.
            Environment.SetEnvironmentVariable("SOLNOTEC_LICENSE_SERVER", url);
            int flips = 0;
            var license = new LicenseKey(typeof(LicenseKey).Assembly, 60);
            try
            {
                license.onLicensed = () => flips++;
                license.setID("2n_intercom");
                license.setBundle("bundle");
                license.applyKey(true, true, "KEY-123");
                // Waits until the request carries the id, bundle and key. The 300 ms that follow
                // give the refusal time to be handled.
                Assert.True(StandIn.WaitFor(() => { lock (asked) return asked.Contains("2n_intercom|bundle|KEY-123"); }, 10));
                Thread.Sleep(300);
                Assert.False(license.isLicensed);

                StandIn.Stop(server);
                server = null;
                // With the server stopped, the request for the new key fails. After 1.5 s the key
                // is still unlicensed and onLicensed has never fired.
                license.applyKey(true, true, "KEY-456");
                Thread.Sleep(1500);
                Assert.False(license.isLicensed);
                Assert.Equal(0, flips);
            }
            finally
            {
                license.Dispose();
                LicenseServer.onAsked = null;
                StandIn.Stop(server);
                Environment.SetEnvironmentVariable("SOLNOTEC_LICENSE_SERVER", null);
            }
        }

        [Fact]
        public void PollerBacksOffResetsReportsAndIsReleasedWithItsOwner()
        {
            var owner = new object();
            // Setting the ambient owner only while the poller is built ties this poller to that
            // owner. Clearing it at once keeps later pollers unbound.
            SOLNOTECPolling.ambient = owner;
            var poller = new SOLNOTECPolling { backoffMaximum = 3 };
            SOLNOTECPolling.ambient = null;
            int ticks = 0;
            var errors = new List<string>();
            // The first tick throws. Its message must reach onException, and polling must go on.
            poller.onTimedout = () => { if (Interlocked.Increment(ref ticks) == 1) throw new InvalidOperationException("tick"); };
            poller.onException = (m, e) => { lock (errors) errors.Add(e.Message); };
            poller.Start(1);

            Assert.True(StandIn.WaitFor(() => ticks >= 2, 5));
            lock (errors) Assert.Equal(new[] { "tick" }, errors);

            // The first failure keeps the start interval; later ones double it up to the maximum: 1, 2, 3 s.
            poller.Failed();
            poller.Failed();
            poller.Failed();
            int backedOff = ticks;
            // 2.5 s is shorter than the 3 s cap, so no tick may land. Succeeded restores the 1 s
            // interval, so a tick must come within 2 s.
            Thread.Sleep(2500);
            Assert.Equal(backedOff, ticks);
            poller.Succeeded();
            Assert.True(StandIn.WaitFor(() => ticks > backedOff, 2));

            // Releasing the owner stops its poller. Left running at 1 s, it would tick during the
            // 1.5 s sleep.
            SOLNOTECPolling.release(owner);
            int stopped = ticks;
            Thread.Sleep(1500);
            Assert.Equal(stopped, ticks);
        }

        [Fact]
        public void QueueRefusesPastItsSizeAndAfterStopAndKeepsGoingAfterAnException()
        {
            var queue = new PCQueue<int>("Test Worker", ThreadPriority.Normal, 2);
            var taken = new ManualResetEvent(false);
            var gate = new ManualResetEvent(false);
            var done = new List<string>();
            var errors = new List<string>();
            queue.onException = (m, e) => { lock (errors) errors.Add(m); };
            // Signals that an item was taken, then blocks on the gate, so the worker holds item 1
            // while the capacity is tested.
            queue.onDequeued = n =>
            {
                taken.Set();
                gate.WaitOne();
                // Item 2 throws. The handler receives the worker's name, and item 3 is still
                // processed on the same thread.
                if (n == 2) throw new InvalidOperationException();
                lock (done) done.Add($"{n} on {Thread.CurrentThread.Name}");
            };

            Assert.True(queue.TryEnqueue(1));
            Assert.True(taken.WaitOne(2000));
            // 1 is in hand, 2 and 3 wait, so 4 is refused.
            Assert.True(queue.TryEnqueue(2));
            Assert.True(queue.TryEnqueue(3));
            Assert.False(queue.TryEnqueue(4));

            gate.Set();
            // The done list is complete as soon as Stop(true) returns, so it waits for queued
            // items to finish. After that, new items are refused.
            queue.Stop(true);
            Assert.Equal(new[] { "1 on Test Worker", "3 on Test Worker" }, done);
            lock (errors) Assert.Equal(new[] { "Test Worker" }, errors);
            Assert.False(queue.TryEnqueue(5));
            queue.Dispose();
        }
    }
}
