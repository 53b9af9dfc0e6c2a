using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Contracts;

namespace RemoteProxies
{
    /// <summary>
    /// The management server as this spooler sees it.
    /// </summary>
    public interface IServerProxy
    {
        /// <summary>
        /// True while the server cannot be reached.
        /// </summary>
        bool OfflineMode { get; }

        event Action OfflineModeChanged;

        Task<bool> Start();

        void Stop();

        /// <summary>
        /// The printers the server knows.
        /// </summary>
        Task<List<Printer>> LoadDevices();

        /// <summary>
        /// Hands a job's ticket to the server.
        /// </summary>
        Task<AcceptJobResult> AcceptJob<T>(T ticket);
    }

    public class AcceptJobResult
    {
        public bool JobAccepted { get; set; }

        /// <summary>
        /// True when the server could not be asked, as opposed to refusing the job.
        /// </summary>
        public bool CommunicationFailed { get; set; }
    }
}
