/*
 * Builds one HTTP request per call against the configured server address, with an optional JSON or
 * stream body, optional gzip and caller headers. It sends the request through one HttpClient
 * shared by all instances and turns the response into a status plus data. Any exception while
 * building, sending or decoding becomes ServiceUnavailable, so callers check Status rather than
 * catch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Configuration;
using Newtonsoft.Json;
using NLog;

namespace RemoteProxies
{
    /// <summary>
    /// HTTP with JSON to the configured server address; data null makes a GET.
    /// </summary>
    public class CommunicationClient : ICommunicationClient
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly HttpClient httpClient = new HttpClient();

        /// <summary>
        /// Headers of one connection, which a forwarded request does not carry on.
        /// </summary>
        private static readonly HashSet<string> connectionHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Host", "Connection", "Content-Length", "Expect", "Transfer-Encoding"
        };
        private readonly IConfiguration configuration;

        public CommunicationClient(IConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public string Id => configuration.SpoolerId;

        public async Task<CommunicationResponse<TResponse>> TryRequest<TRequest, TResponse>(string path, TRequest data,
            Dictionary<string, string> headers = null, bool compress = false)
        {
            // The path resolves against ServerAddress by Uri rules: with a base path ending in
            // /api/, the path jobs gives /api/jobs; with one ending in /api, it gives /jobs; and a
            // leading slash replaces the whole base path.
            var request = new HttpRequestMessage(data == null ? HttpMethod.Get : HttpMethod.Post, new Uri(new Uri(configuration.ServerAddress), path));
            try
            {
                if (data != null)
                {
                    // A Stream is sent as it is; any other value is serialized to UTF-8 JSON.
                    request.Content = data is Stream stream ? new StreamContent(stream)
                        : new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");
                    if (compress)
                    {
                        // The body is read fully into memory and gzipped; the replacing
                        // ByteArrayContent has no Content-Type unless a caller header supplies
                        // one.
                        request.Content = new ByteArrayContent(Compress(await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false)));
                        request.Content.Headers.ContentEncoding.Add("gzip");
                    }
                }
                // Connection-level headers are skipped. A header the request refuses, such as a
                // content header, goes on the body when there is one that lacks it, and is dropped
                // otherwise.
                foreach (var header in (headers ?? new Dictionary<string, string>()).Where(header => !connectionHeaders.Contains(header.Key)))
                {
                    if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value) && request.Content != null
                        && !request.Content.Headers.Contains(header.Key))
                    {
                        request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }

                using (var response = await httpClient.SendAsync(request).ConfigureAwait(false))
                {
                    // With TResponse as byte[], the raw body is returned whatever the status;
                    // otherwise JSON is decoded only on a success status, and other statuses give
                    // default.
                    var body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    return new CommunicationResponse<TResponse>
                    {
                        Status = response.StatusCode,
                        Data = body is TResponse bytes ? bytes
                            : response.IsSuccessStatusCode ? JsonConvert.DeserializeObject<TResponse>(Encoding.UTF8.GetString(body)) : default(TResponse)
                    };
                }
            }
            catch (Exception ex)
            {
                // This status is set locally rather than received, and the failure is logged only
                // at Debug level.
                logger.Debug(ex, $"Request [{path}] to [{configuration.ServerAddress}] failed.");
                return new CommunicationResponse<TResponse> { Status = HttpStatusCode.ServiceUnavailable };
            }
        }

        private static byte[] Compress(byte[] data)
        {
            using (var compressed = new MemoryStream())
            {
                using (var gzip = new GZipStream(compressed, CompressionMode.Compress))
                {
                    gzip.Write(data, 0, data.Length);
                }
                // The GZipStream is disposed first so that its trailer is written; ToArray still
                // works on the closed MemoryStream.
                return compressed.ToArray();
            }
        }
    }
}
