using System;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using Microsoft.AspNetCore.Builder;

namespace Tests
{
    /// <summary>
    /// Shared helpers for tests that run stand-ins in-process.
    /// </summary>
    public static class StandIn
    {
        private static readonly HttpClient client = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (m, c, ch, e) => true,
        });

        /// <summary>
        /// Stops and disposes a started stand-in; null is ignored.
        /// </summary>
        public static void Stop(WebApplication app)
        {
            if (app == null)
                return;
            app.StopAsync().GetAwaiter().GetResult();
            app.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Polls the condition every 100 ms; false when it is still false after the given seconds.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, double seconds)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>
        /// Queues an intercom event (params as JSON text) on the intercom stand-in at the port, trying
        /// for up to the given seconds until a subscription takes it; false when none did.
        /// </summary>
        public static bool QueueEvent(int port, string name, string parameters = "{}", double seconds = 10)
        {
            var body = $"{{\"event\":\"{name}\",\"params\":{parameters}}}";
            return WaitFor(() =>
            {
                var reply = client.PostAsync($"https://127.0.0.1:{port}/test/event", new StringContent(body, Encoding.UTF8, "application/json")).Result;
                return (int)JsonNode.Parse(reply.Content.ReadAsStringAsync().Result)["subscriptions"] > 0;
            }, seconds);
        }

        /// <summary>
        /// How many control requests switch n of the intercom stand-in at the port has taken.
        /// </summary>
        public static int Triggers(int port, int n)
        {
            return (int)JsonNode.Parse(client.GetStringAsync($"https://127.0.0.1:{port}/test/switches").Result)[n.ToString()];
        }
    }
}
