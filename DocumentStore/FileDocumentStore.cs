/*
 * Stores documents as files below a root folder, which may be a remote share mounted by an
 * IRemoteFolderConnector. Every document and folder name passes through PathProvider, which
 * refuses names that resolve outside the root. Create, Save, Open and Load take shared locks in a
 * DocumentsLocker. Delete and Move wait for an exclusive lock, so no stream from this instance is
 * open on the file while it is removed or renamed. Streams returned by Create and Open release
 * their lock when closed. Typed Save and Load go through the IDataSerializer, which is a
 * BinarySerializer unless another is given.
 */
namespace DocumentStore
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security;
    using System.Threading.Tasks;
    using NLog;

    public class FileDocumentStore : IDocumentStore
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        //Asynchronous flag enables asynchronous IO on Windows and is ignored on other platforms
        private static readonly bool isMac = Environment.OSVersion.Platform == PlatformID.MacOSX || Environment.OSVersion.Platform == PlatformID.Unix;
        /// <summary>
        /// Every FileStream below is opened with these options.
        /// </summary>
        private static readonly FileOptions options =
            isMac ? FileOptions.None : FileOptions.Asynchronous;

        /// <summary>
        /// The configured path, kept for log messages after path has been replaced by the mounted
        /// location.
        /// </summary>
        private readonly string originalPath;
        private readonly int bufferSize;
        private readonly IDataSerializer serializer;
        private readonly IRemoteFolderConnector folderConnector;

        /// <summary>
        /// The current root. Initialize replaces it with the result of Connect, and
        /// CreateFolderIfNecessary passes it to Connect again when it reconnects.
        /// </summary>
        private string path;
        private readonly PathProvider pathProvider;
        private readonly DocumentsLocker locker = new DocumentsLocker();

        /// <summary>
        /// Until Initialize runs, the root is the given path as is. bufferSize is passed to every
        /// FileStream.
        /// </summary>
        public FileDocumentStore(string path, int bufferSize, IDataSerializer serializer = null, IRemoteFolderConnector folderConnector = null)
        {
            pathProvider = new PathProvider(path);
            this.path = this.originalPath = path;
            this.bufferSize = bufferSize;
            this.serializer = serializer ?? new BinarySerializer();
            this.folderConnector = folderConnector;
        }

        /// <summary>
        /// Connects if a connector is set, moves the root there, and proves access with a probe
        /// file. It returns false and logs instead of throwing. DirectoryNotFoundException, which
        /// MacRemoteFolderConnector throws when a mount fails, gets its own message.
        /// </summary>
        public bool Initialize()
        {
            try
            {
                if (folderConnector != null)
                {
                    path = folderConnector.Connect(path);
                }
                pathProvider.SetRoot(path);

                TestFileSystemAccess();

                logger.Info($"[{originalPath}] Document Store initialized.");
                return true;
            }
            catch (DirectoryNotFoundException)
            {
                logger.Error($"[{originalPath}] Failed to initialize Document Store, " +
                             "cannot connect to a remote directory with username and " +
                             "password if that directory doesn't exist. Please create it manually.");
                return false;
            }
            catch (Exception e)
            {
                logger.Error(e, $"[{originalPath}] Failed to initialize Document Store.");
                return false;
            }
        }

        private void TestFileSystemAccess()
        {
            // An empty relative path resolves to the root itself. GetValidPath accepts it because
            // its check appends a separator to both sides.
            var testFolder = pathProvider.GetValidPath(String.Empty);

            if (!Directory.Exists(testFolder))
                Directory.CreateDirectory(testFolder);

            var testFile = pathProvider.GetValidPath("FileDocumentStoreAccessTest.tmp");
            // Writing one byte, reading it back and deleting it makes missing rights fail here
            // rather than during later document operations.
            File.WriteAllBytes(testFile, new byte[] { 1 });
            File.ReadAllBytes(testFile);
            File.Delete(testFile);
        }

        /// <summary>
        /// CreateSharedLock throws if the name is already locked, before any file is touched.
        /// FileShare.Read lets Open read the file while it is still being written. The returned
        /// stream's closing action releases the lock. If opening fails, the lock is released and
        /// the exception rethrown.
        /// </summary>
        public Stream Create(string documentPath, bool overwrite = false)
        {
            locker.CreateSharedLock(documentPath);
            logger.Debug($"[{originalPath}] Creating document [{documentPath}].");
            try
            {
                // With a connector, a failed folder creation triggers one reconnect and one retry.
                CreateFolderIfNecessary(documentPath, folderConnector != null);
                return new StreamWithClosingAction(new FileStream(
                    pathProvider.GetValidPath(documentPath),
                    overwrite
                        ? FileMode.Create //If the file exists, it will be overwritten, otherwise created
                        : FileMode.CreateNew, //An exception will be raised if the file specified by path exists
                    FileAccess.Write,
                    FileShare.Read,
                    bufferSize,
                    options), s => locker.RemoveSharedLock(documentPath));
            }
            catch (Exception)
            {
                locker.RemoveSharedLock(documentPath);
                throw;
            }
        }

        /// <summary>
        /// Path.GetDirectoryName("a/b.doc") is "a", while for "b.doc" it is empty and so resolves
        /// to the root. A true retry flag allows exactly one reconnect. The second call passes
        /// false, so a second failure is rethrown.
        /// </summary>
        private void CreateFolderIfNecessary(string documentName, bool retry)
        {
            try
            {
                var directory = Path.GetDirectoryName(documentName);
                if (directory != null)
                    Directory.CreateDirectory(pathProvider.GetValidPath(directory));
            }
            catch (Exception e)
            {
                if (retry)
                {
                    logger.Warn(e, "Create folder [{0}] failed", documentName);
                    // The reconnect result is only logged; the retry uses the root set by
                    // Initialize.
                    var newPath = folderConnector?.Connect(path);
                    logger.Debug(e, "Reconnect result: [{0}]", newPath);
                    CreateFolderIfNecessary(documentName, false);
                }
                else
                {
                    throw;
                }

            }
        }

        /// <summary>
        /// Takes no lock, so a file still being written counts as present.
        /// </summary>
        public bool Contains(string documentPath)
        {
            return File.Exists(pathProvider.GetValidPath(documentPath));
        }

        /// <summary>
        /// FileShare.ReadWrite is needed because a writer from Create or Save may hold the file
        /// with write access. The lock is released when the returned stream closes, or at once if
        /// opening fails.
        /// </summary>
        public Stream Open(string documentPath)
        {
            locker.AddSharedLock(documentPath);
            logger.Debug($"[{originalPath}] Opening document [{documentPath}].");

            try
            {
                return new StreamWithClosingAction(new FileStream(
                    pathProvider.GetValidPath(documentPath),
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite,
                    bufferSize,
                    options), s => locker.RemoveSharedLock(documentPath));
            }
            catch (Exception)
            {
                locker.RemoveSharedLock(documentPath);
                throw;
            }
        }

        public DocumentInfo GetDocumentInfo(string documentPath)
        {
            // For a missing file, Size is 0 rather than an exception.
            var fileInfo = new FileInfo(pathProvider.GetValidPath(documentPath));
            return new DocumentInfo(fileInfo.CreationTimeUtc, fileInfo.LastWriteTimeUtc, fileInfo.Exists ? fileInfo.Length : 0);
        }

        /// <summary>
        /// Waits until every shared holder of the name has released it. If another exclusive
        /// request holds or awaits the name, the call counts as success without acting. Errors
        /// other than SecurityException are logged and return false. The lock entry is dropped in
        /// every case.
        /// </summary>
        public async Task<bool> Delete(string documentPath)
        {
            var gotTheLock = await locker.AwaitExclusiveLock(documentPath).ConfigureAwait(false);
            if (gotTheLock == false)
            {
                logger.Debug($"[{originalPath}] Document [{documentPath}] is already being deleted, no need to take action.");
                return true;
            }

            logger.Debug($"[{originalPath}] Deleting document [{documentPath}].");
            try
            {
                DeleteFile(documentPath);
                return true;
            }
            catch (SecurityException) //Deliberate security check
            {
                // A SecurityException from GetValidPath is rethrown, so a name outside the root is
                // not reported as an ordinary failed delete.
                throw;
            }
            catch (Exception e)
            {
                logger.Error(e, $"[{originalPath}] Failed to delete document [{documentPath}].");
                return false;
            }
            finally
            {
                locker.RemoveLocks(documentPath);
            }
        }

        private void DeleteFile(string documentName)
        {
            var filePath = pathProvider.GetValidPath(documentName);
            // A missing file is not an error, and Delete still returns true.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
                logger.Debug($"[{originalPath}] Document [{documentName}] was deleted successfully.");
            }
            else
                logger.Debug($"[{originalPath}] Document [{documentName}] was not found, cannot delete.");
        }

        /// <summary>
        /// Always uses CreateNew, so an existing file raises IOException, which propagates after
        /// the lock is released. Unlike Create, the lock is held only for the duration of the
        /// write.
        /// </summary>
        public async Task Save(string documentPath, byte[] document)
        {
            locker.CreateSharedLock(documentPath);
            logger.Debug($"[{originalPath}] Saving document [{documentPath}].");
            try
            {
                CreateFolderIfNecessary(documentPath, folderConnector != null);
                using (var file = new FileStream(
                    pathProvider.GetValidPath(documentPath),
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.Read,
                    bufferSize,
                    options))
                {
                    await file.WriteAsync(document, 0, document.Length).ConfigureAwait(false);
                    await file.FlushAsync().ConfigureAwait(false);
                }
            }
            finally
            {
                locker.RemoveSharedLock(documentPath);
            }
        }

        public Task Save<TDocument>(string documentPath, TDocument document)
        {
            // Serialization runs before any lock or file work, so its errors leave the store
            // untouched.
            var documentData = serializer.Serialize(document);
            return Save(documentPath, documentData);
        }

        /// <summary>
        /// Holds a shared lock while reading. The whole file is read into an array sized to the
        /// length at open time.
        /// </summary>
        public async Task<byte[]> Load(string documentPath)
        {
            locker.AddSharedLock(documentPath);
            logger.Info($"[{originalPath}] Loading document [{documentPath}].");

            try
            {
                using (var file = new FileStream(
                    pathProvider.GetValidPath(documentPath),
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite,
                    bufferSize,
                    options))
                {
                    var document = new byte[file.Length];
                    int read, offset = 0;
                    // ReadAsync may return fewer bytes than asked, so the loop continues from
                    // offset. For a 10-byte file, a first read of 6 is followed by a read of 4 at
                    // offset 6. A read of 0 ends the loop early, leaving any remaining bytes zero.
                    while (offset < document.Length && (read = await file.ReadAsync(document, offset, document.Length - offset).ConfigureAwait(false)) > 0)
                        offset += read;
                    return document;
                }
            }
            finally
            {
                locker.RemoveSharedLock(documentPath);
            }
        }

        public async Task<TDocument> Load<TDocument>(string documentPath)
        {
            var document = await Load(documentPath).ConfigureAwait(false);
            // Deserialization happens after the lock has been released.
            return serializer.Deserialize<TDocument>(document);
        }

        /// <summary>
        /// Returns file names only, not full paths, from the folder itself without subfolders. A
        /// missing folder gives an empty list.
        /// </summary>
        public List<string> ListDocuments(string folderPath = "")
        {
            var validFolder = pathProvider.GetValidPath(folderPath);
            if (Directory.Exists(validFolder) == false)
                return new List<string>();

            return Directory.EnumerateFiles(validFolder).Select(Path.GetFileName).ToList();
        }

        /// <summary>
        /// Deletes the folder only when it has no files and no subfolders. Other failures are
        /// logged at Trace and swallowed, while SecurityException is rethrown.
        /// </summary>
        public void DeleteFolderIfEmpty(string folderName)
        {
            try
            {
                var validFolder = pathProvider.GetValidPath(folderName);
                if (Directory.Exists(validFolder)
                    && Directory.EnumerateFiles(validFolder).Any() == false
                    && Directory.EnumerateDirectories(validFolder).Any() == false)
                {
                    Directory.Delete(validFolder);
                    logger.Trace($"Empty directory deleted [{folderName}]");
                }
            }
            catch (SecurityException) //Deliberate security check
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Trace(e, $"Cannot delete folder [{folderName}]");
            }
        }

        /// <summary>
        /// Waits for an exclusive lock on the source, then takes a shared lock on the destination
        /// so that a Create, Save or Move already using that name makes the move fail. Any error
        /// other than SecurityException, including File.Move finding an existing destination,
        /// returns false.
        /// </summary>
        public async Task<bool> Move(string originalDocument, string newDocument)
        {
            var gotTheLock = await locker.AwaitExclusiveLock(originalDocument).ConfigureAwait(false);
            if (gotTheLock == false)
            {
                logger.Warn($"[{originalPath}] Unable to get exclusive access and move document [{originalDocument}].");
                return false;
            }

            logger.Debug($"[{originalPath}] Moving document [{originalDocument}] to [{newDocument}]");
            // Ensures finally releases the destination lock only if this call took it.
            var newDocumentLocked = false;
            try
            {
                CreateFolderIfNecessary(newDocument, folderConnector != null);
                locker.CreateSharedLock(newDocument);
                newDocumentLocked = true;
                File.Move(pathProvider.GetValidPath(originalDocument), pathProvider.GetValidPath(newDocument));
                return true;
            }
            catch (SecurityException) //Deliberate security check
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Warn(e, $"[{originalPath}] Cannot move document [{originalDocument}].");
                return false;
            }
            finally
            {
                // Drops the source entry whether or not the move succeeded.
                locker.RemoveLocks(originalDocument);
                if (newDocumentLocked)
                    locker.RemoveSharedLock(newDocument);
            }
        }

        public void CreateFolder(string folderPath)
        {
            // Creates every missing parent folder as well; an existing folder is not an error.
            Directory.CreateDirectory(pathProvider.GetValidPath(folderPath));
        }

        public bool ContainsFolder(string folderPath)
        {
            return Directory.Exists(pathProvider.GetValidPath(folderPath));
        }

        public FolderInfo GetFolderInfo(string folderPath)
        {
            var folder = pathProvider.GetValidPath(folderPath);
            return new FolderInfo(Directory.GetCreationTimeUtc(folder), Directory.GetLastWriteTimeUtc(folder));
        }

        public void DeleteFolder(string folderPath)
        {
            // Deletes recursively without consulting the locker.
            Directory.Delete(pathProvider.GetValidPath(folderPath), true);
        }

        public List<string> ListFolders(string folderPath = "")
        {
            var validFolder = pathProvider.GetValidPath(folderPath);
            if (Directory.Exists(validFolder) == false)
                return new List<string>();

            // Returns folder names only, one level deep. A missing folder gives an empty list.
            return Directory.GetDirectories(validFolder).Select(Path.GetFileName).ToList();
        }
    }
}
