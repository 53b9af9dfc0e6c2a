using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace RemoteProxies
{
    /// <summary>
    /// Requests to the management server.
    /// </summary>
    public interface ICommunicationClient
    {
        /// <summary>
        /// This spooler's id.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Posts data to the server's path and answers the status and the answer's data; a failed
        /// request answers a status instead of throwing. A stream is sent as it is, other data as
        /// JSON; compress gzips the body.
        /// </summary>
        Task<CommunicationResponse<TResponse>> TryRequest<TRequest, TResponse>(string path, TRequest data,
            Dictionary<string, string> headers = null, bool compress = false);
    }

    public class CommunicationResponse<T>
    {
        public HttpStatusCode Status { get; set; }

        public T Data { get; set; }
    }
}
