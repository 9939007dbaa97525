/*
 * Serializes an object to JSON in memory and posts it as a request body whose copy into the
 * network stream reports progress. CreateHttpContent fills a MemoryStream through
 * SerializeJsonIntoStream, rewinds it and wraps it in ProgressEnabledStreamContent.
 * PostStreamAsync attaches that content and a bearer header to a POST and sends it through the
 * caller's HttpClient.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Liveborn.Models.Db;
using Newtonsoft.Json;
using Zalrevel.BLE;

namespace Liveborn.Upload
{
    public static class StreamingUpload
    {
        private const int DefaultBufferSize = 16384;

        private static void SerializeJsonIntoStream(object value, Stream stream)
        {
            // The JSON is written as UTF-8 without a byte-order mark, and leaveOpen keeps the
            // target stream usable after the writer is disposed.
            using (var sw = new StreamWriter(stream, new System.Text.UTF8Encoding(false), DefaultBufferSize, leaveOpen: true))
            using (var jtw = new JsonTextWriter(sw)
            {
                Formatting = Newtonsoft.Json.Formatting.None,
                DateTimeZoneHandling = DateTimeZoneHandling.Utc
            })
            {
                var js = new JsonSerializer();
                js.Serialize(jtw, value);
                jtw.Flush();
            }
        }

        private static ProgressEnabledStreamContent CreateHttpContent(object content, IProgress<long> progressReporter)
        {
            // A null object yields null content, so the POST is sent with no body.
            if (content == null)
            {
                return null;
            }

            var ms = new MemoryStream();
            SerializeJsonIntoStream(content, ms);
            // The writer leaves the position at the end of the stream, so it is reset here for the
            // content to copy from the first byte.
            ms.Seek(0, SeekOrigin.Begin);
            return new ProgressEnabledStreamContent(ms, progressReporter, DefaultBufferSize)
            {
                Headers = { ContentType = new MediaTypeHeaderValue("application/json") }
            };
        }

        public static async Task<bool> PostStreamAsync(object content, string endpointSuffix, string authToken, HttpClient httpClient, IProgress<long> progressReporter)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, endpointSuffix))
            using (var httpContent = CreateHttpContent(content, progressReporter))
            {
                request.Content = httpContent;
                request.Headers.Add("Authorization", "Bearer " + authToken);

                // Only the headers are awaited. A non-success status throws from
                // EnsureSuccessStatusCode, so whenever this method returns, it returns true.
                using (var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    return response.IsSuccessStatusCode;
                }
            }
        }
    }
}
