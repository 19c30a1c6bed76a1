// Stand-in for the licence server that the driver's LicenseKey asks (setting SOLNOTEC_LICENSE_SERVER).
// It reads each request (product, bundle, key) and always refuses: no licence is ever granted.
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace StandIns
{
    public static class LicenseServer
    {
        /// <summary>
        /// Told of each request read: product, bundle, key.
        /// </summary>
        public static Action<string, string, string> onAsked;

        /// <summary>
        /// Starts the server on url (plain HTTP) and returns it running.
        /// </summary>
        public static WebApplication Start(string url)
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls(url);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            app.MapPost("/license/check", (Func<HttpContext, Task<IResult>>)check);
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        private static async Task<IResult> check(HttpContext context)
        {
            string product = null, bundle = null, key = null;
            try
            {
                using (var json = await JsonDocument.ParseAsync(context.Request.Body))
                {
                    product = text(json.RootElement, "product");
                    bundle = text(json.RootElement, "bundle");
                    key = text(json.RootElement, "key");
                }
            }
            catch (JsonException)
            {
                return Results.BadRequest(new { licensed = false, reason = "unreadable request" });
            }
            Console.WriteLine($"Licence server: product '{product}', bundle '{bundle}', key '{key}': refused");
            onAsked?.Invoke(product, bundle, key);
            return Results.Json(new { licensed = false, product, reason = "refused" });
        }

        private static string text(JsonElement root, string name)
        {
            JsonElement value;
            return root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() : null;
        }
    }
}
