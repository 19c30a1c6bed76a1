// Starts the stand-ins of the machines the driver talks to: the licence server, the 2N intercom and
// the Crestron Home controller, each at its README address, and runs until killed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging;

namespace StandIns
{
    public static class Program
    {
        /// <summary>
        /// Arguments are name=value pairs overriding the defaults below, e.g. intercomPort=9443 homePassword=x.
        /// </summary>
        public static void Main(string[] args)
        {
            var o = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["license"] = "http://127.0.0.1:8180",
                ["intercomPort"] = "8443",
                ["intercomUser"] = "admin",
                ["intercomPassword"] = "2n",
                ["homeWsPort"] = "49000",
                ["homePort"] = "8444",
                ["homeUser"] = "admin",
                ["homePassword"] = "home",
                ["cwsToken"] = "cws-token",
                ["seed"] = Path.Combine(AppContext.BaseDirectory, "crestron-home.json"),
            };
            foreach (var arg in args)
            {
                var i = arg.IndexOf('=');
                if (i <= 0 || !o.ContainsKey(arg.Substring(0, i)))
                {
                    Console.Error.WriteLine("Unknown argument " + arg + "; known: " + string.Join(", ", o.Keys));
                    Environment.Exit(2);
                }
                o[arg.Substring(0, i)] = arg.Substring(i + 1);
            }

            var license = LicenseServer.Start(o["license"]);
            Console.WriteLine("Licence server:        " + o["license"]);
            var intercom = IntercomStandIn.Start(int.Parse(o["intercomPort"]), o["intercomUser"], o["intercomPassword"]);
            Console.WriteLine($"2N intercom:           https://127.0.0.1:{o["intercomPort"]} (user {o["intercomUser"]}, password {o["intercomPassword"]})");
            var home = CrestronHomeStandIn.Start(int.Parse(o["homeWsPort"]), int.Parse(o["homePort"]), o["homeUser"], o["homePassword"], o["cwsToken"], o["seed"]);
            Console.WriteLine($"Crestron Home login:   wss://127.0.0.1:{o["homeWsPort"]} (user {o["homeUser"]}, password {o["homePassword"]})");
            Console.WriteLine($"Crestron Home REST:    https://127.0.0.1:{o["homePort"]} (config editor, CWS /cws/api token {o["cwsToken"]})");
            Console.WriteLine("Running; stop with Ctrl+C.");
            // Ctrl+C or SIGTERM stops the hosts; then the program ends.
            using var stop = new ManualResetEventSlim();
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
            stop.Wait();
            home.StopAsync().Wait();
            intercom.StopAsync().Wait();
            license.StopAsync().Wait();
        }

        /// <summary>
        /// A self-signed certificate for 127.0.0.1/localhost, made anew at each start.
        /// </summary>
        public static X509Certificate2 Certificate()
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
        }

        /// <summary>
        /// A quiet host builder; the caller adds its listeners.
        /// </summary>
        public static WebApplicationBuilder Builder()
        {
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            return builder;
        }
    }
}
