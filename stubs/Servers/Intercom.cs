// Stands in for a 2N IP intercom: its HTTPS API (/api/...) behind HTTP Digest login, with switches
// and an event queue (subscribe, long-poll pull, unsubscribe). Loopback-only /test routes let a run or
// test queue an intercom event (POST /test/event) and read the switch activity (GET /test/switches).
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

namespace StandIns
{
    public static class IntercomStandIn
    {
        private const string Realm = "2N API";
        private const int SwitchCount = 4;

        private sealed class Subscription
        {
            public long NextEventId = 1;
            public readonly Channel<JsonObject> Queue = Channel.CreateUnbounded<JsonObject>();
        }

        /// <summary>
        /// Starts the intercom on https://127.0.0.1:port, accepting the given login.
        /// </summary>
        public static WebApplication Start(int port, string username, string password)
        {
            var cert = Program.Certificate();
            var builder = Program.Builder();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(cert)));
            var app = builder.Build();

            var nonces = new ConcurrentDictionary<string, DateTime>();
            var subscriptions = new ConcurrentDictionary<long, Subscription>();
            var triggers = new int[SwitchCount + 1];
            var active = new bool[SwitchCount + 1];
            long lastSubscription = 0;
            var stopping = app.Lifetime.ApplicationStopping;

            // Digest check on every /api request: a missing or wrong login gets 401 and a new challenge.
            app.Use(async (ctx, next) =>
            {
                if (ctx.Request.Path.StartsWithSegments("/api") && !Authorized(ctx, username, password, nonces))
                {
                    var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                    nonces[nonce] = DateTime.UtcNow;
                    foreach (var old in nonces.Where(n => n.Value < DateTime.UtcNow.AddMinutes(-10)))
                        nonces.TryRemove(old.Key, out _);
                    ctx.Response.StatusCode = 401;
                    ctx.Response.Headers.WWWAuthenticate = $"Digest realm=\"{Realm}\", nonce=\"{nonce}\", qop=\"auth\", algorithm=MD5";
                    return;
                }
                await next(ctx);
            });

            // These identity values are fixed, where a real intercom reports its own serial
            // number, MAC address and versions.
            app.MapGet("/api/system/info", () => Ok(new JsonObject
            {
                ["variant"] = "2N IP Stand-in",
                ["serialNumber"] = "54-0000-0001",
                ["macAddr"] = "7C-1E-B3-00-00-01",
                ["hwVersion"] = "535v1",
                ["swVersion"] = "2.40.0.0.0",
                ["deviceName"] = "Front Door",
            }));

            // Every switch is reported as enabled and monostable with the same on-time, where a
            // real intercom reports each switch as it is configured.
            app.MapGet("/api/switch/caps", () => Ok(new JsonObject
            {
                ["switches"] = new JsonArray(Enumerable.Range(1, SwitchCount).Select(n => (JsonNode)new JsonObject
                {
                    ["switch"] = n,
                    ["enabled"] = true,
                    ["mode"] = "monostable",
                    ["switchOnDuration"] = 5,
                    ["type"] = "normal",
                }).ToArray()),
            }));

            app.MapGet("/api/switch/ctrl", (HttpRequest request) =>
            {
                if (string.IsNullOrEmpty(request.Query["switch"]))
                    return Error(11, "switch", "missing mandatory parameter");
                if (!int.TryParse(request.Query["switch"], out var n) || n < 1 || n > SwitchCount)
                    return Error(12, "switch", "invalid parameter value");
                var action = request.Query["action"].ToString();
                lock (triggers)
                {
                    switch (action)
                    {
                    case "trigger": break;
                    case "on": active[n] = true; break;
                    case "off": active[n] = false; break;
                    default: return Error(12, "action", "invalid parameter value");
                    }
                    triggers[n]++;
                }
                Console.WriteLine($"2N intercom: switch {n} {action}");
                return Ok(null);
            });

            app.MapGet("/api/switch/event/subscribe", () =>
            {
                var id = Interlocked.Increment(ref lastSubscription);
                subscriptions[id] = new Subscription();
                return Ok(new JsonObject { ["id"] = id });
            });

            app.MapGet("/api/switch/event/unsubscribe", (long? id) =>
                id != null && subscriptions.TryRemove(id.Value, out _) ? Ok(null) : Error(12, "id", "invalid parameter value"));

            // Holds the pull until an event is queued for the subscription or the timeout passes.
            app.MapGet("/api/switch/event", async (long? subscriptionID, int? timeout, HttpContext ctx) =>
            {
                if (subscriptionID == null || !subscriptions.TryGetValue(subscriptionID.Value, out var sub))
                    return Error(12, "subscriptionID", "invalid parameter value");
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, stopping);
                wait.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(timeout ?? 0, 0, 3600)));
                try
                {
                    await sub.Queue.Reader.WaitToReadAsync(wait.Token);
                }
                catch (OperationCanceledException)
                {
                }
                var events = new JsonArray();
                while (sub.Queue.Reader.TryRead(out var e))
                    events.Add(e);
                return Ok(new JsonObject { ["events"] = events });
            });

            app.MapPost("/test/event", async (HttpContext ctx) =>
            {
                if (!IPAddress.IsLoopback(ctx.Connection.RemoteIpAddress))
                    return Results.StatusCode(403);
                var body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
                if (body?["event"] == null)
                    return Results.BadRequest();
                var delivered = 0;
                foreach (var sub in subscriptions.Values)
                {
                    sub.Queue.Writer.TryWrite(new JsonObject
                    {
                        ["id"] = Interlocked.Increment(ref sub.NextEventId) - 1,
                        ["utcTime"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                        ["event"] = body["event"].DeepClone(),
                        ["params"] = body["params"]?.DeepClone() ?? new JsonObject(),
                    });
                    delivered++;
                }
                return Json(new JsonObject { ["subscriptions"] = delivered });
            });

            app.MapGet("/test/switches", (HttpContext ctx) =>
            {
                if (!IPAddress.IsLoopback(ctx.Connection.RemoteIpAddress))
                    return Results.StatusCode(403);
                var result = new JsonObject();
                lock (triggers)
                    for (var n = 1; n <= SwitchCount; n++)
                        result[n.ToString()] = triggers[n];
                return Json(result);
            });

            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        /// <summary>
        /// Checks an RFC 2617 Digest answer (MD5, qop=auth) against one of the nonces handed out.
        /// </summary>
        private static bool Authorized(HttpContext ctx, string username, string password, ConcurrentDictionary<string, DateTime> nonces)
        {
            var header = ctx.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase))
                return false;
            var p = Regex.Matches(header.Substring(7), "(\\w+)=(?:\"([^\"]*)\"|([^\\s,]*))")
                .GroupBy(m => m.Groups[1].Value.ToLowerInvariant())
                .ToDictionary(g => g.Key, g => g.First().Groups[2].Success && g.First().Groups[2].Length > 0 ? g.First().Groups[2].Value : g.First().Groups[3].Value);
            string v(string k) => p.TryGetValue(k, out var s) ? s : string.Empty;
            var target = ctx.Features.Get<IHttpRequestFeature>()?.RawTarget ?? string.Empty;
            if (v("username") != username || v("realm") != Realm || !nonces.ContainsKey(v("nonce")) || v("qop") != "auth" || v("uri") != target)
                return false;
            var ha1 = Md5($"{username}:{Realm}:{password}");
            var ha2 = Md5($"{ctx.Request.Method}:{v("uri")}");
            return v("response") == Md5($"{ha1}:{v("nonce")}:{v("nc")}:{v("cnonce")}:auth:{ha2}");
        }

        private static string Md5(string text) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

        private static IResult Json(JsonNode body) => Results.Text(body.ToJsonString(), "application/json");

        private static IResult Ok(JsonObject result)
        {
            var body = new JsonObject { ["success"] = true };
            if (result != null)
                body["result"] = result;
            return Json(body);
        }

        private static IResult Error(int code, string param, string description) => Json(new JsonObject
        {
            ["success"] = false,
            ["error"] = new JsonObject { ["code"] = code, ["param"] = param, ["description"] = description },
        });
    }
}
