/*
 * Stores documents on a WebDAV server and holds each path under this instance's document locks
 * while it is written, read, deleted or moved. Initialize must run first, because it builds the
 * client the other methods use and checks that both the server and the local temp folder accept
 * writes. Writes go to a local temp file, and the upload happens only when the returned stream is
 * closed. Reads stream the server download directly. Typed Save and Load wrap the byte methods
 * with the configured serializer, and an item counts as a folder when the server marks it as a
 * collection.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using WebDAVClient;
using WebDAVClient.Helpers;
using WebDAVClient.Model;

namespace DocumentStore
{
    public class WebDAVDocumentStore : IDocumentStore
    {
        /// <summary>
        /// Timestamp returned for missing items or absent dates. It is file time zero in UTC, so it
        /// always has a value and is never null.
        /// </summary>
        public static readonly DateTime MinFileTime = DateTime.FromFileTimeUtc(0);

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IDataSerializer serializer;
        private readonly Uri uri;
        /// <summary>
        /// Stays null until Initialize builds it, so methods that reach the server throw
        /// NullReferenceException if they are called before Initialize.
        /// </summary>
        private IClient webDavClient;
        private readonly string userName;
        private readonly string password;
        /// <summary>
        /// Local folder for the temp files that buffer documents before upload. Initialize checks
        /// that it exists and accepts new files.
        /// </summary>
        private readonly string tempPath;

        /// <summary>
        /// DocumentsLocker is used to protect documents from concurrent access.
        /// </summary>
        private readonly DocumentsLocker locker = new DocumentsLocker();

        /// <summary>
        /// A blank tempPath falls back to the system temp folder, and a null serializer falls back
        /// to BinarySerializer. The path must parse as an absolute URI, or new Uri throws.
        /// </summary>
        public WebDAVDocumentStore(string path, string userName, string password, string tempPath, IDataSerializer serializer = null)
        {
            this.tempPath = string.IsNullOrWhiteSpace(tempPath) ? Path.GetTempPath() : tempPath;
            this.password = password;
            this.userName = userName;
            uri = new Uri(path);
            this.serializer = serializer ?? new BinarySerializer();
        }

        /// <summary>
        /// Never throws: any failure in the steps below is logged and reported as false.
        /// </summary>
        public bool Initialize()
        {
            try
            {
                webDavClient = new WebDAVClient.Client(new NetworkCredential { UserName = userName, Password = password });
                webDavClient.Server = $"{uri.Scheme}://{uri.Authority}/";
                webDavClient.BasePath = uri.LocalPath;
                // Listing the root one level deep and fetching the folder fail on a bad address or
                // bad credentials, and Wait surfaces that as an exception that the catch below
                // handles.
                webDavClient.List("/", 1).Wait();
                webDavClient.GetFolder(uri.ToString()).Wait();

                // A randomly named folder is created and then removed to prove the account may
                // write, without clashing with existing content.
                string testFolder = Path.GetRandomFileName();
                if(!webDavClient.CreateDir("/", testFolder).Result)
                {
                    throw new Exception($"Error while creating test folder");
                }
                Item folder = webDavClient.GetFolder("/" + testFolder).Result;
                webDavClient.DeleteFolder(folder.Href).Wait();

                logger.Info($"Document Store initialized on [{uri}].");

                // The local temp folder is checked only after the server checks pass. A missing
                // folder returns false.
                if (!Directory.Exists(tempPath))
                {
                    logger.Error($"Failed to initialize Document Store: working path [{tempPath}] doesn't exist");
                    return false;
                }

                // Creating and deleting a randomly named empty file proves that the temp folder
                // accepts new files.
                string workingPath = Path.Combine(tempPath, Path.GetRandomFileName());

                //Test both read and write
                using (File.OpenWrite(workingPath))
                {
                }
                File.Delete(workingPath);
                return true;
            }
            catch( Exception e)
            {
                logger.Error(e, $"Failed to initialize Document Store on [{uri}].");
                return false;
            }
        }

        public Stream Create(string documentPath, bool overwrite = false)
        {
            // Without overwrite, an existing document is rejected before any lock is taken. With
            // overwrite, the upload goes ahead regardless.
            if (!overwrite)
            {
                if (Contains(documentPath))
                {
                    throw new InvalidOperationException($"[{uri}] File [{documentPath}] already exist");
                }
            }

            // This shared lock is released only by the closing action or the catch below, so it
            // covers the whole time the caller is writing. Delete and Move ask for an exclusive
            // lock on the same path.
            locker.CreateSharedLock(documentPath);
            logger.Debug($"[{uri}] Creating document [{documentPath}].");

            try
            {
                FileStream workingFileStream = CreateTempFile();
                if (workingFileStream == null)
                {
                    throw new InvalidOperationException("Can't create temporary file.");
                }

                // The caller writes into the local temp file, and the closing action given to
                // StreamWithClosingAction performs the real upload.
                return new StreamWithClosingAction(workingFileStream,
                                                   stream =>
                                                   {
                                                       try
                                                       {
                                                           // Parent folders are created on the server first,
                                                           // because the upload targets the full documentPath.
                                                           CreateFolder(Path.GetDirectoryName(documentPath));
                                                           // Rewinds so the upload sends the whole file from
                                                           // its first byte, not from where the caller stopped
                                                           // writing.
                                                           stream.Position = 0;
                                                           webDavClient.Upload(uri.ToString(), stream, documentPath).Wait();
                                                       }
                                                       finally
                                                       {
                                                           // Runs whether or not the upload succeeds, so a
                                                           // failed upload still releases the lock and removes
                                                           // the temp file.
                                                           locker.RemoveSharedLock(documentPath);
                                                           //we need to close the stream so the following delete will delete the file, not just reduce the file size to 0
                                                           workingFileStream.Close();
                                                           File.Delete(workingFileStream.Name);
                                                       }
                                                   });
            }
            catch (Exception)
            {
                // No stream was handed out, so nothing else would release the lock; it is released
                // here before rethrowing.
                locker.RemoveSharedLock(documentPath);
                throw;
            }
        }

        /// <summary>
        /// Tries up to five random names in tempPath. CreateNew fails if a name already exists, and
        /// FileShare.None keeps other handles out. After five failures it returns null, which
        /// Create turns into an exception.
        /// </summary>
        private FileStream CreateTempFile()
        {
            const int retryCount = 5;
            for (int i = 0; i < retryCount; i++)
            {
                string workingPath = Path.Combine(tempPath, Path.GetRandomFileName());
                try
                {
                    // open exclusively, no sharing
                    return File.Open(workingPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
                }
                catch (Exception e)
                {
                    logger.Warn(e,$"Can't access temporary file [{workingPath}]");
                }
            }
            return null;
        }

        public bool Contains(string documentPath)
        {
            Item item = GetItem(documentPath);
            return item != null && !item.IsCollection;
        }

        /// <summary>
        /// Looks up files and folders alike and returns null when the server reports the item
        /// missing. Handle rethrows unless every inner exception is a WebDAVException whose message
        /// contains NotFound, so other errors still propagate.
        /// </summary>
        private Item GetItem(string path)
        {
            try
            {
                return webDavClient.GetFile(path).Result;
            }
            catch (AggregateException ag)
            {
                ag.Handle((e) => e is WebDAVException && e.Message.Contains("NotFound"));
            }
            return null;
        }

        public Stream Open(string documentPath)
        {
            // The shared lock stays held for as long as the caller keeps the returned stream open,
            // and it is released on close or when the download fails.
            locker.AddSharedLock(documentPath);
            logger.Debug($"[{uri}] Opening document [{documentPath}].");
            try
            {
                return new StreamWithClosingAction(webDavClient.Download(documentPath).Result,s => { locker.RemoveSharedLock(documentPath); });
            }
            catch (Exception)
            {
                locker.RemoveSharedLock(documentPath);
                throw;
            }
        }

        /// <summary>
        /// A missing document gives file time zero for both dates and size 0. Server dates are
        /// converted to UTC, and absent fields fall back the same way.
        /// </summary>
        public DocumentInfo GetDocumentInfo(string documentPath)
        {
            Item item = GetItem(documentPath);
            if (item == null)
            {
                return new DocumentInfo(MinFileTime, MinFileTime, 0);
            }
            return new DocumentInfo(item.CreationDate?.ToUniversalTime() ?? MinFileTime,
                item.LastModified?.ToUniversalTime() ?? MinFileTime,
                item.ContentLength ?? 0);
        }

        public async Task<bool> Delete(string documentPath)
        {
            // A false result is taken to mean another caller is already deleting this path, so the
            // call reports success without acting.
            bool lockAcquired = await locker.AwaitExclusiveLock(documentPath).ConfigureAwait(false);
            if (!lockAcquired)
            {
                logger.Debug($"[{uri}] Document [{documentPath}] is already being deleted, no need to take action.");
                return true;
            }

            logger.Debug($"[{uri}] Deleting document [{documentPath}].");
            try
            {
                Item item = GetItem(documentPath);
                if (item != null)
                {
                    // Deletes by the Href the server returned for the item, not by the caller's
                    // path.
                    await webDavClient.DeleteFile(item.Href);
                    logger.Debug($"File [{item.Href}] was deleted");
                }
                else
                {
                    logger.Debug($"[{uri}] File [{documentPath}] doesn't exist");
                }
                // A document that was already gone also counts as deleted.
                return true;
            }
            catch (Exception e)
            {
                logger.Error(e,$"[{uri}] Failed to delete document [{documentPath}].");
                return false;
            }
            finally
            {
                // Clears this path's locks whether the delete succeeded or failed.
                locker.RemoveLocks(documentPath);
            }
        }

        /// <summary>
        /// Uses Create without overwrite, so saving over an existing document throws
        /// InvalidOperationException. The upload happens when the using block disposes the stream
        /// after the write.
        /// </summary>
        public async Task Save(string documentPath, byte[] document)
        {
            using (Stream stream = Create(documentPath))
            {
                await stream.WriteAsync(document, 0, document.Length);
            }
        }

        /// <summary>
        /// Serializes with the configured serializer, then stores the bytes the same way as the
        /// untyped Save.
        /// </summary>
        public Task Save<TDocument>(string documentPath, TDocument document)
        {
            byte[] data = serializer.Serialize(document);
            return Save(documentPath, data);
        }

        /// <summary>
        /// Sizes the buffer from the stream's Length and reads until the buffer is full. If the
        /// stream ends early the loop stops, so a Length of 100 with only 60 bytes delivered
        /// returns those 60 bytes followed by 40 zeros.
        /// </summary>
        public async Task<byte[]> Load(string documentPath)
        {
            using (Stream readStream = Open(documentPath))
            {
                byte[] buffer = new byte[readStream.Length];
                int offset = 0;
                while (offset < buffer.Length)
                {
                    int read = await readStream.ReadAsync(buffer, offset, buffer.Length - offset);
                    if (read == 0)
                    {
                        break;
                    }
                    offset += read;
                }
                return buffer;
            }
        }

        public async Task<TDocument> Load<TDocument>(string documentPath)
        {
            byte[] data = await Load(documentPath).ConfigureAwait(false);
            return serializer.Deserialize<TDocument>(data);
        }

        /// <summary>
        /// Lists one level below folderPath and returns the display names of non-collection items,
        /// so the results are names, not full paths.
        /// </summary>
        public List<string> ListDocuments(string folderPath = "")
        {
            return webDavClient.List(folderPath,1).Result.Where(f => !f.IsCollection).Select(f => f.DisplayName).ToList();
        }

        /// <summary>
        /// Best effort: a missing folder, any listed content or any error leaves the folder in
        /// place, and errors are only traced.
        /// </summary>
        public void DeleteFolderIfEmpty(string folderPath)
        {
            try
            {
                if (!ContainsFolder(folderPath))
                {
                    return;
                }
                if (webDavClient.List(folderPath,1).Result.Any())
                {
                    return;
                }
                DeleteFolder(folderPath);
                logger.Trace($"Empty folder deleted [{folderPath}]");
            }
            catch (Exception e)
            {
                logger.Trace(e, $"Cannot delete folder [{folderPath}]");
            }
        }

        /// <summary>
        /// Both existence checks run before the lock is taken. A missing source or an existing
        /// destination returns false without moving anything.
        /// </summary>
        public async Task<bool> Move(string originalDocument,
                                           string newDocument)
        {
            if (!Contains(originalDocument))
            {
                logger.Error($"File [{originalDocument}] doesn't exist");
                return false;
            }
            if (Contains(newDocument))
            {
                logger.Error($"Destination file [{newDocument}] already exists");
                return false;
            }

            // to check if we are able to move a document we need to acquire a lock on it
            // this ensures we will not move a document if it is being created or edited
            bool lockAcquired = await locker.AwaitExclusiveLock(originalDocument).ConfigureAwait(false);
            if (!lockAcquired)
            {
                logger.Warn($"[{uri}] Unable to get exclusive access and move document [{originalDocument}].");
                return false;
            }

            try
            {
                // The destination's parent folders must exist before MoveFile runs.
                CreateFolder(Path.GetDirectoryName(newDocument));
                // A shared lock marks the destination path as in use until MoveFile returns.
                locker.CreateSharedLock(newDocument);
                try
                {
                    return await webDavClient.MoveFile(originalDocument,newDocument);
                }
                finally
                {
                    locker.RemoveSharedLock(newDocument);
                }
            }
            catch (Exception e)
            {
                logger.Warn(e,$"[{uri}] Cannot move document [{originalDocument}] to [{newDocument}].");
                return false;
            }
            finally
            {
                // Releases the source's locks on every way out of the try, including failures.
                locker.RemoveLocks(originalDocument);
            }
        }

        /// <summary>
        /// Create a folder.
        /// </summary>
        /// <param name="folderPath">Path to the folder, use either '/' or '\' as folder separator. Do not prepend folder separator.</param>
        public void CreateFolder(string folderPath)
        {
            if (ContainsFolder(folderPath))
            {
                return;
            }
            // Trailing separators are trimmed so that GetFileName returns the last folder name,
            // not an empty string. For example, a/b/c/ yields the name c with the a/b path as its
            // parent.
            folderPath = folderPath.TrimEnd('/', '\\');

            string folderName = Path.GetFileName(folderPath);
            string parentPath = Path.GetDirectoryName(folderPath);
            // Missing ancestors are created first by recursion, so each level below the deepest
            // existing ancestor is created in turn.
            if (!ContainsFolder(parentPath))
            {
                CreateFolder(parentPath);
            }

            // A false result from the server becomes an exception, unlike the store's
            // bool-returning methods.
            if (!webDavClient.CreateDir(parentPath,folderName).Result)
            {
                throw new InvalidOperationException($"Can't create folder [{folderPath}]");
            }
        }

        /// <summary>
        /// Uses the same GetFile lookup as documents and accepts only items that the server marks
        /// as collections.
        /// </summary>
        public bool ContainsFolder(string folderPath)
        {
            Item item = GetItem(folderPath);
            return item != null && item.IsCollection;
        }

        /// <summary>
        /// A missing folder gets file time zero for both dates; dates that are present are
        /// converted to UTC.
        /// </summary>
        public FolderInfo GetFolderInfo(string folderPath)
        {
            Item attributes = GetItem(folderPath);
            if (attributes == null)
            {
                return new FolderInfo(MinFileTime, MinFileTime);
            }
            var lastModified = attributes.LastModified?.ToUniversalTime() ?? MinFileTime;
            return new FolderInfo(attributes.CreationDate?.ToUniversalTime() ?? MinFileTime, lastModified);
        }

        public void DeleteFolder(string folderPath)
        {
            // Blocks on the server delete, and Wait wraps any failure in AggregateException.
            webDavClient.DeleteFolder(folderPath).Wait();
        }

        /// <summary>
        /// Lists one level below folderPath and keeps the display names of collection items.
        /// </summary>
        public List<string> ListFolders(string folderPath = "")
        {
            return webDavClient.List(folderPath,1).Result.Where(f => f.IsCollection).Select(f => f.DisplayName).ToList();
        }
    }
}
