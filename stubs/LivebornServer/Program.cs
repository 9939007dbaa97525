// Stands in for the Liveborn backend: GET User and POST Observation/NeoBeatEpisode/MoyoEpisode on 127.0.0.1.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace LivebornServer
{
    /// <summary>
    /// Data folder (--data, default the current folder): signin.json (issuer and signing key shared
    /// with the sign-in stand-in), users.json (user id to name and approvals), received/ (each body,
    /// as received/&lt;endpoint&gt;/&lt;Id&gt;.json).
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            if (args.Length >= 2 && args[0] == "init")
            {
                Init(args[1], args.Length > 2 ? args[2] : "Test User");
                Console.WriteLine($"Wrote {Path.Combine(args[1], "signin.json")} and users.json");
                return;
            }
            await Build(args).RunAsync();
        }

        /// <summary>
        /// Writes a data folder for one user with every approval given and a fresh random key.
        /// </summary>
        public static void Init(string dataDir, string userName)
        {
            Directory.CreateDirectory(dataDir);
            string userId = Guid.NewGuid().ToString();
            File.WriteAllText(Path.Combine(dataDir, "signin.json"), new JsonObject
            {
                ["Issuer"] = "https://signin.standin.invalid/", ["UserId"] = userId, ["UserName"] = userName,
                ["Key"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            }.ToJsonString());
            File.WriteAllText(Path.Combine(dataDir, "users.json"), new JsonObject
            {
                [userId] = new JsonObject { ["UserName"] = userName, ["ApprovedLiveBorn"] = true, ["ApprovedNeoBeat"] = true, ["ApprovedMoyo"] = true }
            }.ToJsonString());
        }

        public static WebApplication Build(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            string dataDir = Path.GetFullPath(builder.Configuration["data"] ?? ".");
            WebApplication app = builder.Build();

            app.MapGet("/User", (HttpRequest request) =>
            {
                string userId = Authenticate(request, dataDir);
                if (userId == null)
                {
                    return Results.Unauthorized();
                }
                JsonNode user = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "users.json")))[userId];
                return user == null ? Results.NotFound() : Results.Text(user.ToJsonString(), "application/json");
            });
            foreach (string endpoint in new[] { "Observation", "NeoBeatEpisode", "MoyoEpisode" })
            {
                app.MapPost("/" + endpoint, async (HttpRequest request) =>
                {
                    if (Authenticate(request, dataDir) == null)
                    {
                        return Results.Unauthorized();
                    }
                    string body = await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync();
                    string id = (string)JsonNode.Parse(body)?["Id"] ?? Guid.NewGuid().ToString();
                    string folder = Directory.CreateDirectory(Path.Combine(dataDir, "received", endpoint)).FullName;
                    await File.WriteAllTextAsync(Path.Combine(folder, Path.GetFileName(id) + ".json"), body);
                    Console.WriteLine($"Stored {endpoint} {id} ({body.Length} chars)");
                    return Results.Ok();
                });
            }
            return app;
        }

        /// <summary>
        /// The user id ("sub") of a bearer ID token signed with the shared key by the configured
        /// issuer and not expired; otherwise null.
        /// </summary>
        private static string Authenticate(HttpRequest request, string dataDir)
        {
            string header = request.Headers.Authorization.ToString();
            string[] parts = header.StartsWith("Bearer ") ? header.Substring(7).Split('.') : Array.Empty<string>();
            if (parts.Length != 3)
            {
                return null;
            }
            JsonNode config = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "signin.json")));
            byte[] signature = HMACSHA256.HashData(Convert.FromBase64String((string)config["Key"]), Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
            if (!CryptographicOperations.FixedTimeEquals(signature, FromBase64Url(parts[2])))
            {
                return null;
            }
            JsonNode claims = JsonNode.Parse(FromBase64Url(parts[1]));
            bool valid = (string)claims["iss"] == (string)config["Issuer"]
                         && (long)claims["exp"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return valid ? (string)claims["sub"] : null;
        }

        private static byte[] FromBase64Url(string text)
        {
            string base64 = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }
}
