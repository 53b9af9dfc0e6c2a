/*
 * Immutable record of a document's UTC creation time, UTC last write time and size in bytes,
 * filled by FileDocumentStore.GetDocumentInfo from file metadata.
 */
using System;

namespace DocumentStore
{
    public class DocumentInfo
    {
        public DateTime Created { get; private set; }
        public DateTime LastModified { get; private set; }
        public long Size { get; private set; }

        public DocumentInfo(DateTime created, DateTime lastModified, long size)
        {
            Created = created;
            LastModified = lastModified;
            Size = size;
        }
    }
}
