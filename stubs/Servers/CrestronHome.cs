// Stands in for a Crestron Home controller: the WebSocket login (wss, any path) and, on the HTTPS
// port its login reply names, the config-editor REST (/config/editor/..., /logout, also wrapped as
// /chapi<id>/ {command, params}) over devices kept in memory, seeded from crestron-home.json. The CWS
// REST (/cws/api) is added by Cws.Map.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace StandIns
{
    public static class CrestronHomeStandIn
    {
        /// <summary>
        /// Starts the controller: WebSocket login on wss://127.0.0.1:wsPort, REST on https://127.0.0.1:httpsPort.
        /// seedPath null → crestron-home.json beside the program.
        /// </summary>
        public static WebApplication Start(int wsPort, int httpsPort, string user, string password, string cwsToken, string seedPath)
        {
            var seed = JsonNode.Parse(File.ReadAllText(seedPath ?? Path.Combine(AppContext.BaseDirectory, "crestron-home.json"))).AsObject();
            if (seed["devices"] is not JsonArray)
                seed["devices"] = new JsonArray();
            var devices = seed["devices"].AsArray();
            var drivers = seed["drivers"] as JsonObject ?? new JsonObject();
            // token → apiToken of each logged-in session
            var sessions = new ConcurrentDictionary<string, string>();
            var lastId = 0;

            var cert = Program.Certificate();
            var builder = Program.Builder();
            builder.WebHost.ConfigureKestrel(k =>
            {
                k.Listen(IPAddress.Loopback, wsPort, l => l.UseHttps(cert));
                k.Listen(IPAddress.Loopback, httpsPort, l => l.UseHttps(cert));
            });
            var app = builder.Build();
            var stopping = app.Lifetime.ApplicationStopping;
            app.UseWebSockets();

            app.Use(async (ctx, next) =>
            {
                if (ctx.Connection.LocalPort != wsPort)
                {
                    await next(ctx);
                    return;
                }
                if (!ctx.WebSockets.IsWebSocketRequest)
                {
                    ctx.Response.StatusCode = 400;
                    return;
                }
                using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
                try
                {
                    while (ws.State == WebSocketState.Open)
                    {
                        var text = await Receive(ws, stopping);
                        if (text == null)
                            break;
                        JsonObject login = null;
                        try
                        {
                            login = JsonNode.Parse(text) as JsonObject;
                        }
                        catch (Exception)
                        {
                        }
                        JsonObject reply = new JsonObject { ["status"] = false };
                        if (login?["login"]?.ToString() == user && login?["password"]?.ToString() == password)
                        {
                            var token = NewToken();
                            sessions[token] = NewToken();
                            reply = new JsonObject { ["status"] = true, ["token"] = token, ["apiToken"] = sessions[token], ["apiPort"] = httpsPort };
                        }
                        await ws.SendAsync(Encoding.UTF8.GetBytes(reply.ToJsonString()), WebSocketMessageType.Text, true, stopping);
                    }
                }
                catch (Exception e) when (e is OperationCanceledException || e is WebSocketException)
                {
                }
            });

            JsonObject find(string managedId) => devices.OfType<JsonObject>().FirstOrDefault(d => d["managedId"]?.ToString() == managedId);
            JsonArray items(JsonObject device) => device["interfaces"]?["items"] as JsonArray ?? new JsonArray();

            // The config-editor commands: (request, arguments, id) → reply. id is the managed id the
            // caller names outside the arguments (see the routes below).
            var commands = new Dictionary<string, Func<HttpContext, JsonObject, string, JsonObject>>();

            commands["/config/editor/get"] = (ctx, body, id) =>
            {
                var list = new JsonArray();
                foreach (var device in devices.OfType<JsonObject>())
                {
                    var summary = device.DeepClone().AsObject();
                    summary.Remove("interfaces");
                    list.Add(summary);
                }
                return Params(list);
            };

            // One device, with its parameters as "items" and as "interfaces.items".
            commands["/config/editor/device/id/"] = (ctx, body, id) =>
            {
                var device = find(id);
                if (device == null)
                    return Error(404, "Unknown device " + id);
                var copy = device.DeepClone().AsObject();
                copy["items"] = items(device).DeepClone();
                return Params(copy);
            };

            // Sets the device's parameters; names it has no item for come back in changeFilters.
            commands["/config/editor/device"] = (ctx, body, id) =>
            {
                id = body["managedId"]?.ToString() ?? id;
                var device = find(id);
                if (device == null)
                    return Error(404, "Unknown device " + id);
                var filters = new JsonArray();
                foreach (var (name, value) in body["parameters"] as JsonObject ?? new JsonObject())
                {
                    var item = items(device).OfType<JsonObject>().FirstOrDefault(i => i["managedId"]?.ToString() == name);
                    if (item == null)
                        filters.Add(new JsonObject { ["managedId"] = name, ["message"] = "Unknown parameter" });
                    else
                        item["details"] = new JsonObject { ["value"] = value?.ToString() ?? string.Empty, ["defaultValue"] = item["details"]?["defaultValue"]?.DeepClone() };
                }
                return Params(new JsonObject { ["changeFilters"] = filters });
            };

            // A manual camera {type,name,details} or a device in a room {type,name,room,virtual}.
            commands["/config/editor/none/addDevice"] = (ctx, body, id) =>
            {
                var type = body["type"]?.ToString() ?? string.Empty;
                var name = body["name"]?.ToString() ?? string.Empty;
                var room = body["room"]?.ToString() ?? string.Empty;
                var camera = body["details"] != null;
                var status = drivers[type] is not JsonObject ? "Unknown driver " + type
                    : name == string.Empty ? "No name"
                    : devices.OfType<JsonObject>().Any(d => d["name"]?.ToString() == name) ? "Name in use: " + name
                    : !camera && room == string.Empty ? "No room"
                    : "ok";
                if (status != "ok")
                    return camera ? Error(400, status) : Params(new JsonObject { ["status"] = status });
                var managedId = "dev-" + ++lastId;
                var list = new JsonArray();
                foreach (var (item, defaultValue) in drivers[type]["items"] as JsonObject ?? new JsonObject())
                    list.Add(new JsonObject { ["managedId"] = item, ["details"] = new JsonObject { ["value"] = "", ["defaultValue"] = defaultValue?.DeepClone() } });
                var device = new JsonObject
                {
                    ["id"] = managedId,
                    ["managedId"] = managedId,
                    ["name"] = name,
                    ["manufacturer"] = drivers[type]["manufacturer"]?.DeepClone(),
                    ["model"] = type,
                    ["interfaces"] = new JsonObject { ["items"] = list },
                };
                if (!camera)
                    device["roomName"] = room;
                // Added and removed devices live only in this process's memory. The seed file is
                // never written back, so a restart returns to its contents, whereas a real
                // controller keeps its configuration.
                devices.Add(device);
                return Params(camera ? new JsonObject { ["managedId"] = managedId } : new JsonObject { ["status"] = "ok", ["managedId"] = managedId });
            };

            commands["/config/editor/none/removeDevice"] = (ctx, body, id) =>
            {
                var device = find(body["id"]?.ToString());
                if (device == null)
                    return Error(404, "Unknown device " + body["id"]);
                devices.Remove(device);
                return Params(new JsonObject { ["status"] = "ok" });
            };

            // {device:id} → true/false; {type:driverId} → "ok" or why it cannot be added.
            commands["/config/editor/none/exists"] = (ctx, body, id) =>
            {
                if (body["device"] != null)
                    return Params(find(body["device"].ToString()) != null);
                if (body["type"] != null)
                    return Params(drivers[body["type"].ToString()] is JsonObject ? "ok" : "Unknown driver " + body["type"]);
                return Error(400, "Expected device or type");
            };

            commands["/logout"] = (ctx, body, id) =>
            {
                sessions.TryRemove(ctx.Request.Headers["token"].ToString(), out _);
                return Params(new JsonObject { ["status"] = "ok" });
            };

            // Every call needs the session's token and apiToken headers (else 401); an unknown command
            // gets 404; errors answer {"error":{code,message}}. target picks command, arguments and id
            // out of the request body.
            async Task serve(HttpContext ctx, Func<JsonObject, (string, JsonObject, string)> target)
            {
                if (!sessions.TryGetValue(ctx.Request.Headers["token"].ToString(), out var apiToken) || apiToken != ctx.Request.Headers["apiToken"].ToString())
                {
                    ctx.Response.StatusCode = 401;
                    return;
                }
                var text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
                JsonObject body;
                try
                {
                    body = string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text).AsObject();
                }
                catch (Exception)
                {
                    ctx.Response.StatusCode = 400;
                    return;
                }
                var (command, args, id) = target(body);
                if (!commands.TryGetValue(command ?? string.Empty, out var handle))
                {
                    ctx.Response.StatusCode = 404;
                    return;
                }
                JsonObject reply;
                lock (seed)
                    reply = handle(ctx, args, id);
                if (command != "/config/editor/get" && command != "/config/editor/device/id/")
                    Console.WriteLine($"Crestron Home: {command} {args.ToJsonString()} -> {reply.ToJsonString()}");
                ctx.Response.ContentType = "application/json";
                await ctx.Response.WriteAsync(reply.ToJsonString());
            }

            // Direct form: POST <command> with the arguments as body; the id comes in the ver header,
            // or for device/id/<managedId> in the path.
            foreach (var command in commands.Keys)
                app.MapPost(command, ctx => serve(ctx, body => (command, body, ctx.Request.Headers["ver"].ToString())));
            app.MapPost("/config/editor/device/id/{id}", ctx => serve(ctx, body => ("/config/editor/device/id/", body, ctx.Request.RouteValues["id"].ToString())));
            // Wrapped form: POST /chapi<id>/ with {command, params}; <id> is -5, -6 or a managed id.
            app.MapPost("/chapi{id}", ctx => serve(ctx, body => (body["command"]?.ToString(), body["params"] as JsonObject ?? new JsonObject(), ctx.Request.RouteValues["id"].ToString())));

            Cws.Map(app, seed, cwsToken);
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

        private static JsonObject Params(JsonNode value) => new JsonObject { ["params"] = value };

        private static JsonObject Error(int code, string message) => new JsonObject
        {
            ["error"] = new JsonObject { ["code"] = code, ["message"] = message },
        };

        /// <summary>
        /// One whole text message, or null when the client closes.
        /// </summary>
        private static async Task<string> Receive(WebSocket ws, CancellationToken stopping)
        {
            var buffer = new byte[4096];
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(buffer, stopping);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, stopping);
                    return null;
                }
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            return Encoding.UTF8.GetString(message.ToArray());
        }
    }
}
