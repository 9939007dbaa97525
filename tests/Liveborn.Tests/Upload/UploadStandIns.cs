/*
 * Prepares a local backend and sign-in configuration for the upload tests. The constructor copies
 * the process-wide sign-in files into a fresh data folder, picks a port and sets the environment
 * variables. StartServerAsync then runs the server on that folder and port, and Received reads
 * back the bodies it stored. SetApprovals edits the copied users file, and the tests call it
 * before starting the server. Dispose stops the server if it was started, clears the variables and
 * deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Liveborn.Upload;
using Microsoft.AspNetCore.Builder;
using SignIn;
using Xamarin.Forms;

namespace Liveborn.Tests.Upload
{
    /// <summary>
    /// The backend stand-in on a free 127.0.0.1 port with its own data folder, the sign-in stand-in
    /// registered, and the app's settings pointing at both. Fresh B2CUserProvider and UploadManager
    /// instances are registered so the app started next reads these settings. One user and signing
    /// key serve the whole test run, as MSAL's token cache may outlive a test.
    /// </summary>
    internal sealed class UploadStandIns : IDisposable
    {
        /// <summary>
        /// These are the variables the constructor sets; Dispose clears all of them so a later test
        /// starts without backend settings.
        /// </summary>
        private static readonly string[] Variables =
        {
            "LIVEBORN_BACKEND_URL", "LIVEBORN_B2C_AUTHORITY", "LIVEBORN_B2C_CLIENT_ID", SignInStandIn.ConfigVariable
        };

        /// <summary>
        /// Built on first use and shared by every instance in the process; Init prepares the folder
        /// that holds signin.json and users.json, and the folder is deleted when the process exits.
        /// </summary>
        private static readonly Lazy<string> SharedSignIn = new Lazy<string>(() =>
        {
            string folder = Path.Combine(Path.GetTempPath(), "signin-" + Guid.NewGuid());
            LivebornServer.Program.Init(folder, "Jane Doe");
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(folder, true);
            return folder;
        });

        private WebApplication _server;

        public UploadStandIns()
        {
            DataDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "server-" + Guid.NewGuid())).FullName;
            // Each instance works on its own copies, so SetApprovals and the server edit those
            // copies and not the shared files.
            foreach (string file in new[] { "signin.json", "users.json" })
            {
                File.Copy(Path.Combine(SharedSignIn.Value, file), Path.Combine(DataDir, file));
            }
            // Port 0 lets the system pick a free port; the listener is stopped at once so the
            // server can bind that same port later.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            listener.Stop();

            Environment.SetEnvironmentVariable("LIVEBORN_BACKEND_URL", Url);
            Environment.SetEnvironmentVariable("LIVEBORN_B2C_AUTHORITY", "https://login.standin.invalid/tfp/standin.onmicrosoft.com/B2C_1_signin/");
            Environment.SetEnvironmentVariable("LIVEBORN_B2C_CLIENT_ID", "00000000-0000-0000-0000-000000000001");
            Environment.SetEnvironmentVariable(SignInStandIn.ConfigVariable, Path.Combine(DataDir, "signin.json"));
            // It reads the variable set just above, so it must come after that line.
            SignInStandIn.RegisterFromEnvironment();
            DependencyService.Register<B2CUserProvider, B2CUserProvider>();
            DependencyService.Register<UploadManager, UploadManager>();
        }

        public string DataDir { get; }

        public string Url { get; }

        public async Task StartServerAsync()
        {
            // The server is started on demand, so a test can run the app with the backend down
            // first and start it later.
            _server = LivebornServer.Program.Build(new[] { "--urls", Url, "--data", DataDir });
            await _server.StartAsync();
        }

        public void SetApprovals(bool liveborn, bool neoBeat, bool moyo)
        {
            string file = Path.Combine(DataDir, "users.json");
            JsonObject users = JsonNode.Parse(File.ReadAllText(file)).AsObject();
            // Only the first user in the file is changed.
            JsonNode user = users.First().Value;
            user["ApprovedLiveBorn"] = liveborn;
            user["ApprovedNeoBeat"] = neoBeat;
            user["ApprovedMoyo"] = moyo;
            File.WriteAllText(file, users.ToJsonString());
        }

        /// <summary>The ids of the bodies the server stored for an endpoint.</summary>
        public string[] Received(string endpoint)
        {
            string folder = Path.Combine(DataDir, "received", endpoint);
            // A missing folder means the server stored nothing for the endpoint, so an empty array
            // is returned; the ids are sorted so tests can compare them with sorted expectations.
            return Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*.json").Select(Path.GetFileNameWithoutExtension).OrderBy(id => id).ToArray()
                : new string[0];
        }

        public void Dispose()
        {
            // _server is null when StartServerAsync was never called.
            _server?.StopAsync().Wait();
            foreach (string variable in Variables)
            {
                // Setting a null value removes the variable.
                Environment.SetEnvironmentVariable(variable, null);
            }
            // Registering again drops the instances built with this test's settings, so the next
            // test's app builds new ones.
            DependencyService.Register<B2CUserProvider, B2CUserProvider>();
            DependencyService.Register<UploadManager, UploadManager>();
            Directory.Delete(DataDir, true);
        }
    }
}
