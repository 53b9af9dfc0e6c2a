using System;
using System.Text;
using Contracts;

namespace Configuration
{
    /// <summary>
    /// Settings of job reception: listening, parallel processing and analysis.
    /// </summary>
    public interface IReceiveConfiguration
    {
        /// <summary>
        /// Raised with the keys of the settings that changed when the settings are read again.
        /// </summary>
        event Action<string[]> ConfigurationChanged;

        /// <summary>
        /// The key under which the named property is kept.
        /// </summary>
        string GetKey(string propertyName);

        bool IsServer { get; }
        int Port { get; }
        bool LegacyClientEnabled { get; }
        int LegacyClientPort { get; }

        /// <summary>
        /// The port a server takes jobs on over HTTP.
        /// </summary>
        int HttpPort { get; }
        string ListeningForJobsOnAddress { get; }
        int MaxParallelJobProcessing { get; }
        int BufferSize { get; }
        bool DumpMemoryOnCrash { get; }
        JobLanguage DefaultJobLanguage { get; }
        string DefaultPaperSize { get; }
        bool? DeviceUpdate { get; }
        TimeSpan DeviceUpdateInterval { get; }
        Resolution JobAnalysisResolution { get; }
        Encoding LprEncoding { get; }
        bool ParseUserNameFromPjl { get; }
        string UserNamePjlPattern { get; }
        string UserNamesToBeReplaced { get; }
        string UserNameTitlePattern { get; }

        /// <summary>
        /// Milliseconds to wait for more job data before the reception counts as failed.
        /// </summary>
        int WaitForDataTimeout { get; }
    }

    /// <summary>
    /// Settings of the location this spooler belongs to.
    /// </summary>
    public interface ILocationConfiguration
    {
        Location Current { get; }
    }

    public class Location
    {
        /// <summary>
        /// True when jobs are kept here and announced with a ticket; false when they are handed
        /// to the server spooler.
        /// </summary>
        public bool Spooling { get; set; }
    }

    /// <summary>
    /// Settings of how finished jobs are delivered.
    /// </summary>
    public interface IDeliveryConfiguration
    {
        bool IsServer { get; }
        bool SaveTickets { get; }

        /// <summary>
        /// The folder that saved tickets are written to.
        /// </summary>
        string JobDataDump { get; }
    }

    /// <summary>
    /// Settings of the job store.
    /// </summary>
    public interface IJobStoreConfiguration
    {
        string Path { get; }

        /// <summary>
        /// The folder that shared jobs are moved to.
        /// </summary>
        string SharedPath { get; }

        int BufferSize { get; }

        /// <summary>
        /// Below this many free megabytes on the store's drive no job is taken.
        /// </summary>
        long MinimumFreeDiskSpaceMB { get; }
    }

    public interface ICommonConfiguration
    {
        bool IsServer { get; }
    }
}
