/*
 * Keeps per-document reader/writer state in memory for one store instance, so that deletes and
 * moves wait until this instance's open streams and loads are done. Each name maps to a Lock that
 * counts shared holders. The entry is removed when the last shared holder leaves and no exclusive
 * request is waiting. AwaitExclusiveLock allows one waiter per name; the waiter is granted at once
 * or later by the last RemoveSharedLock. RemoveLocks drops the entry once the exclusive holder is
 * finished. AddSharedLock and AwaitExclusiveLock take the entry's monitor and first check that the
 * entry is still the registered one.
 */
namespace DocumentStore
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading.Tasks;

    internal class DocumentsLocker
    {
        private readonly ConcurrentDictionary<string, Lock> locks = new ConcurrentDictionary<string, Lock>();

        /// <summary>
        /// Used when creating a document. It fails instead of waiting whenever any entry exists for
        /// the name, for example during a second Create or Save, or while the file is open for
        /// reading. Readers may still join this lock later through AddSharedLock.
        /// </summary>
        public void CreateSharedLock(string documentName)
        {
            var documentLock = new Lock { SharedLocks = 1 };
            if (locks.TryAdd(documentName, documentLock) == false)
                throw new InvalidOperationException("Document " + documentName + " is already locked!");
        }

        public void AddSharedLock(string documentName)
        {
            // GetOrAdd builds a new Lock on every call even when an entry exists; the unused one
            // is simply discarded.
            var documentLock = locks.GetOrAdd(documentName, new Lock());
            lock (documentLock)
            {
                // A lock that RemoveSharedLock dropped meanwhile guards nothing; the current one is
                // taken instead.
                if (locks.TryGetValue(documentName, out var current) == false || current != documentLock)
                {
                    // Retries until it locks the entry that is currently registered for the name.
                    AddSharedLock(documentName);
                    return;
                }
                // Only a granted exclusive lock refuses readers. A pending exclusive request lets
                // them in and keeps waiting.
                if (documentLock.LockedExclusively)
                    throw new InvalidOperationException("Document is already locked exclusively!");
                documentLock.SharedLocks++;
            }
        }

        public void RemoveSharedLock(string documentName)
        {
            // A name with no entry is ignored, for example after RemoveLocks has already dropped
            // it.
            if (locks.TryGetValue(documentName, out var documentLock) == false)
                return;

            lock (documentLock)
            {
                documentLock.SharedLocks--;

                if (documentLock.SharedLocks > 0)
                    return;

                // With a waiter present, the entry stays registered and moves straight to
                // exclusive state, so no new reader can join between this release and the waiter
                // resuming.
                if (documentLock.AwaitingExclusiveLock != null)
                {
                    documentLock.LockedExclusively = true;
                    //Process awaiting tasks asynchronously so they wouldn't compete with the current thread for synchronized access to the document locker
                    Task.Run(() => documentLock.AwaitingExclusiveLock.SetResult(true));
                }
                else
                {
                    locks.TryRemove(documentName, out _);
                }
            }
        }

        /// <summary>
        /// Returns true once exclusive access is held. It returns false at once if another
        /// exclusive request is pending or already holds the name, so concurrent Delete and Move
        /// calls on one name do not queue behind each other.
        /// </summary>
        public Task<bool> AwaitExclusiveLock(string documentName)
        {
            var lockObject = locks.GetOrAdd(documentName, new Lock());
            lock (lockObject)
            {
                if (locks.TryGetValue(documentName, out var current) == false || current != lockObject)
                    return AwaitExclusiveLock(documentName);
                if (lockObject.AwaitingExclusiveLock != null)
                    return Task.FromResult(false);
                // The completion source is set even when access is granted immediately, so it also
                // marks exclusive ownership for later callers.
                lockObject.AwaitingExclusiveLock = new TaskCompletionSource<bool>();

                if (lockObject.SharedLocks == 0)
                {
                    lockObject.LockedExclusively = true;
                    return Task.FromResult(true);
                }

                return lockObject.AwaitingExclusiveLock.Task;
            }
        }

        /// <summary>
        /// Ends exclusive ownership by dropping the entry. The next lock request for the name
        /// starts with a fresh Lock.
        /// </summary>
        public void RemoveLocks(string documentName)
        {
            locks.TryRemove(documentName, out _);
        }

        /// <summary>
        /// Per-name state. AddSharedLock, RemoveSharedLock and AwaitExclusiveLock change it while
        /// holding this object's monitor.
        /// </summary>
        private class Lock
        {
            public int SharedLocks;
            public bool LockedExclusively;
            public TaskCompletionSource<bool> AwaitingExclusiveLock;
        }
    }
}
