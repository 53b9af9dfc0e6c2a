using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace JobStores
{
    /// <summary>
    /// Keeps each job's data (&lt;id&gt;.job) and its typed documents (&lt;id&gt;.&lt;TypeName&gt;).
    /// </summary>
    public interface IJobStore
    {
        bool Initialize();

        /// <summary>
        /// Whether the job's data is stored.
        /// </summary>
        bool Contains(Guid jobId);

        /// <summary>
        /// Whether the job's document of type T is stored.
        /// </summary>
        bool Contains<T>(Guid jobId);

        /// <summary>
        /// Creates the job's data; the job must not be stored yet.
        /// </summary>
        Stream Create(Guid jobId);

        Stream Open(Guid jobId);

        Task Save<T>(Guid jobId, T document);

        /// <summary>
        /// Saves like Save, but answers false instead of throwing.
        /// </summary>
        Task<bool> TrySave<T>(Guid jobId, T document);

        Task<T> Load<T>(Guid jobId);

        Task<bool> Delete<T>(Guid jobId);

        /// <summary>
        /// Deletes the job's data and all its documents.
        /// </summary>
        Task<bool> DeleteJob(Guid jobId);

        /// <summary>
        /// The ids of the jobs whose data is stored.
        /// </summary>
        List<Guid> ListJobs();

        long GetDataFileSize(Guid jobId);

        bool HasAvailableDiskSpace();

        /// <summary>
        /// Moves the job's data and documents into the shared store.
        /// </summary>
        Task Share(Guid jobId);
    }
}
