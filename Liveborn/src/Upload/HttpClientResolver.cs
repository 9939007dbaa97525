using System;
using System.Net.Http;

namespace Liveborn.Upload
{
    /// <summary>
    /// Builds the backend client. The base address comes from the environment variable
    /// LIVEBORN_BACKEND_URL; requests use paths relative to it ("User", "Observation"...).
    /// </summary>
    public static class HttpClientResolver
    {
        public const string BackendUrlVariable = "LIVEBORN_BACKEND_URL";

        /// <summary>
        /// A new client each call; UploadManager, the one caller, keeps its own for every request.
        /// </summary>
        public static HttpClient GetHttpClient()
        {
            var client = new HttpClient();
            string url = Environment.GetEnvironmentVariable(BackendUrlVariable);
            if (!string.IsNullOrEmpty(url))
            {
                client.BaseAddress = new Uri(url.EndsWith("/") ? url : url + "/");
            }
            return client;
        }
    }
}
