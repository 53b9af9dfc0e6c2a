/*
 * Immutable pair of UTC creation and last write times for a folder, filled by
 * FileDocumentStore.GetFolderInfo.
 */
namespace DocumentStore
{
    public sealed class FolderInfo
    {
        public FolderInfo(System.DateTime createdUtc, System.DateTime lastModifiedUtc)
        {
            this.CreatedUtc = createdUtc;
            this.LastModifiedUtc = lastModifiedUtc;
        }
        public System.DateTime CreatedUtc { get; }
        public System.DateTime LastModifiedUtc { get; }
    }
}
