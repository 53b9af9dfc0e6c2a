/*
 * Maps job ids onto file names in two FileDocumentStore folders: raw job data goes to <id>.job and
 * each typed document to <id>.<TypeName> as JSON, and all files of a job are found by the shared
 * <id>. prefix. Jobs stay in the main folder until Share copies every file of the job into the
 * shared folder and removes the originals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Configuration;
using DocumentStore;
using NLog;

namespace JobStores
{
    /// <summary>
    /// The job store over a folder of the file system; shared jobs move into a second folder.
    /// </summary>
    public class JobStore : IJobStore
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private const string dataExtension = "job";
        private const long bytesInMegabyte = 1024 * 1024;

        private readonly IJobStoreConfiguration configuration;
        private readonly FileDocumentStore store;
        private readonly FileDocumentStore sharedStore;

        public JobStore(IJobStoreConfiguration configuration)
        {
            this.configuration = configuration;
            var serializer = new JsonDocumentSerializer();
            store = new FileDocumentStore(configuration.Path, configuration.BufferSize, serializer);
            sharedStore = new FileDocumentStore(configuration.SharedPath, configuration.BufferSize, serializer);
        }

        /// <summary>
        /// The &amp;&amp; skips initializing the shared folder when the main one fails.
        /// </summary>
        public bool Initialize() => store.Initialize() && sharedStore.Initialize();

        public bool Contains(Guid jobId) => store.Contains(DataPath(jobId));

        public bool Contains<T>(Guid jobId) => store.Contains(DocumentPath<T>(jobId));

        public Stream Create(Guid jobId) => store.Create(DataPath(jobId));

        public Stream Open(Guid jobId) => store.Open(DataPath(jobId));

        public Task Save<T>(Guid jobId, T document) => store.Save(DocumentPath<T>(jobId), document);

        public async Task<bool> TrySave<T>(Guid jobId, T document)
        {
            try
            {
                // Any failure of Save is logged and turned into false, so callers can treat saving
                // a document as optional.
                await Save(jobId, document).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, $"Could not save [{typeof(T).Name}] of job [{jobId}].");
                return false;
            }
        }

        public Task<T> Load<T>(Guid jobId) => store.Load<T>(DocumentPath<T>(jobId));

        public Task<bool> Delete<T>(Guid jobId) => store.Delete(DocumentPath<T>(jobId));

        public async Task<bool> DeleteJob(Guid jobId)
        {
            var deleted = true;
            // The &= keeps going after a failed delete so every file is attempted; the result is
            // true only when each delete succeeded, and also when the job has no files at all.
            foreach (var document in JobDocuments(store, jobId))
            {
                deleted &= await store.Delete(document).ConfigureAwait(false);
            }
            return deleted;
        }

        public List<Guid> ListJobs()
        {
            // Only .job names count, so documents without data are not listed; names whose stem
            // does not parse as a Guid are dropped.
            return store.ListDocuments()
                .Where(name => Path.GetExtension(name) == "." + dataExtension)
                .Select(name => Guid.TryParse(Path.GetFileNameWithoutExtension(name), out var id) ? id : Guid.Empty)
                .Where(id => id != Guid.Empty)
                .ToList();
        }

        public long GetDataFileSize(Guid jobId) => store.GetDocumentInfo(DataPath(jobId)).Size;

        public bool HasAvailableDiskSpace()
        {
            // The configured path is made absolute first, so a relative one resolves against the
            // working directory before its drive root is taken. With the default 100 MB, at least
            // 104,857,600 free bytes are needed.
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(configuration.Path)));
            return drive.AvailableFreeSpace >= configuration.MinimumFreeDiskSpaceMB * bytesInMegabyte;
        }

        public async Task Share(Guid jobId)
        {
            foreach (var document in JobDocuments(store, jobId))
            {
                using (var source = store.Open(document))
                using (var target = sharedStore.Create(document, true))
                {
                    await source.CopyToAsync(target, configuration.BufferSize).ConfigureAwait(false);
                }
                // Each file is deleted only after both streams are disposed, so a failed copy
                // leaves that file and the ones after it in the main store.
                await store.Delete(document).ConfigureAwait(false);
            }
            logger.Debug($"Job [{jobId}] was shared.");
        }

        private static IEnumerable<string> JobDocuments(FileDocumentStore documentStore, Guid jobId)
        {
            return documentStore.ListDocuments().Where(name => name.StartsWith(jobId + "."));
        }

        private static string DataPath(Guid jobId) => $"{jobId}.{dataExtension}";

        /// <summary>
        /// Only the short type name is used, so Load must ask for a type with the same name that
        /// Save was given.
        /// </summary>
        private static string DocumentPath<T>(Guid jobId) => $"{jobId}.{typeof(T).Name}";
    }
}
