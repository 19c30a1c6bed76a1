// Stands in for the CWS REST API (/cws/api) of a Crestron Home controller: token login that hands out
// session keys, logout, the rooms, lights and shades lists, and setting light levels and shade positions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIns
{
    public static class Cws
    {
        /// <summary>
        /// Adds the /cws/api routes to app. Rooms, lights and shades are kept in memory, copied from the
        /// seed's "rooms", "lights" and "shades" arrays; token is the one the login accepts.
        /// </summary>
        public static void Map(WebApplication app, JsonObject seed, string token)
        {
            var gate = new object();
            var keys = new HashSet<string>();
            var store = new Dictionary<string, JsonArray>();

            foreach (var kind in new[] { "rooms", "lights", "shades" })
                store[kind] = seed?[kind]?.DeepClone() as JsonArray ?? new JsonArray();

            IResult refuse(string message) =>
                Results.Json(new JsonObject { ["errorSource"] = 5001, ["errorMessage"] = message }, statusCode: 401);

            bool keyed(HttpRequest request)
            {
                lock (gate)
                    return keys.Contains(request.Headers["Crestron-RestAPI-AuthKey"].ToString());
            }

            JsonObject find(string kind, int id) =>
                store[kind].OfType<JsonObject>().FirstOrDefault(item => (int?)item["id"] == id);

            app.MapGet("/cws/api/cwsfirmware:firmwareversion", (HttpRequest request) =>
            {
                if (string.IsNullOrEmpty(token) || request.Headers["Crestron-RestAPI-AuthToken"].ToString() != token)
                    return refuse("Invalid authentication token");

                var key = Guid.NewGuid().ToString("N");

                lock (gate)
                    keys.Add(key);

                // The version here is always "3.0.0", whereas a real controller reports its own
                // firmware version.
                return Results.Json(new JsonObject { ["version"] = "3.0.0", ["authkey"] = key });
            });

            app.MapGet("/cws/api/connections/authentications", (HttpRequest request) =>
            {
                if (!keyed(request))
                    return refuse("Invalid authentication key");

                lock (gate)
                    keys.Remove(request.Headers["Crestron-RestAPI-AuthKey"].ToString());

                return Results.Json(new JsonObject { ["status"] = true });
            });

            foreach (var kind in store.Keys.ToList())
            {
                app.MapGet($"/cws/api/{kind}", (HttpRequest request) =>
                {
                    if (!keyed(request))
                        return refuse("Invalid authentication key");

                    lock (gate)
                        return Results.Json(new JsonObject { [kind] = store[kind].DeepClone() });
                });
            }

            // Sets field on each listed device; unknown ids turn the answer into a failure naming them.
            async System.Threading.Tasks.Task<IResult> setState(HttpRequest request, string kind, string field)
            {
                if (!keyed(request))
                    return refuse("Invalid authentication key");

                var body = await request.ReadFromJsonAsync<JsonObject>();
                var errors = new JsonArray();

                lock (gate)
                {
                    foreach (var entry in (body?[kind] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                    {
                        var device = find(kind, (int?)entry["id"] ?? -1);

                        if (device == null)
                            errors.Add((int?)entry["id"]);
                        else
                            device[field] = (int?)entry[field] ?? 0;
                    }
                }

                if (errors.Count == 0)
                    return Results.Json(new JsonObject { ["status"] = "success" });

                return Results.Json(new JsonObject { ["status"] = "failure", ["errorMessage"] = "Unknown device", ["errorDevices"] = errors });
            }

            app.MapPost("/cws/api/lights/SetState", (HttpRequest request) => setState(request, "lights", "level"));
            app.MapPost("/cws/api/shades/SetState", (HttpRequest request) => setState(request, "shades", "position"));

            // A change made on the controller itself (no key needed): {id, level, connectionStatus}.
            app.MapPost("/cws/api/test/lights", async (HttpRequest request) =>
            {
                var body = await request.ReadFromJsonAsync<JsonObject>();

                lock (gate)
                {
                    var light = find("lights", (int?)body?["id"] ?? -1);

                    if (light == null)
                        return Results.NotFound();

                    if (body["level"] != null)
                        light["level"] = (int)body["level"];

                    if (body["connectionStatus"] != null)
                        light["connectionStatus"] = (string)body["connectionStatus"];

                    return Results.Json(light.DeepClone());
                }
            });
        }
    }
}
