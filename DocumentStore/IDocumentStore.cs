using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace DocumentStore
{
    /// <summary>
    /// Storage of documents and folders, addressed by relative paths.
    /// </summary>
    public interface IDocumentStore
    {
        /// <summary>
        /// Initializes document store
        /// </summary>
        /// <returns>if the initialization was successful</returns>
        bool Initialize();

        /// <summary>
        /// Create document
        /// </summary>
        /// <param name="documentPath">path to document</param>
        /// <param name="overwrite">overwrite existing file</param>
        Stream Create(string documentPath, bool overwrite=false);

        /// <summary>
        /// Confirms whether the store contains the document
        /// </summary>
        /// <param name="documentPath">path to document</param>
        /// <returns>if the store contains the document</returns>
        bool Contains(string documentPath);

        /// <summary>
        /// Opens document
        /// </summary>
        /// <param name="documentPath">path of the document</param>
        /// <returns>stream to the document</returns>
        Stream Open(string documentPath);

        /// <summary>
        /// Get document information
        /// </summary>
        /// <param name="documentPath">path to document</param>
        /// <returns>document information, if document doesn't exist, return all datetime attributes set to the minimal file time and Size set to 0</returns>
        DocumentInfo GetDocumentInfo(string documentPath);

        /// <summary>
        /// Deletes document
        /// </summary>
        /// <param name="documentPath">path to document</param>
        /// <returns>if the file was deleted</returns>
        Task<bool> Delete(string documentPath);

        /// <summary>
        /// Save byte array document to the store
        /// </summary>
        /// <param name="documentPath">path of the document</param>
        /// <param name="document">document content</param>
        Task Save(string documentPath, byte[] document);

        /// <summary>
        /// Save document to the store
        /// </summary>
        /// <typeparam name="TDocument">type of the document</typeparam>
        /// <param name="documentPath">path of the document</param>
        /// <param name="document">document content</param>
        Task Save<TDocument>(string documentPath, TDocument document);

        /// <summary>
        /// Load document from the store
        /// </summary>
        /// <param name="documentPath">path of the document</param>
        /// <returns>document content</returns>
        Task<byte[]> Load(string documentPath);

        /// <summary>
        /// Load document from the store
        /// </summary>
        /// <param name="documentPath">path of the document</param>
        /// <returns>document content</returns>
        Task<TDocument> Load<TDocument>(string documentPath);

        /// <summary>
        /// List documents in specific folder
        /// </summary>
        /// <param name="folderPath">path to the folder with documents</param>
        /// <returns>list of documents</returns>
        List<string> ListDocuments(string folderPath = "");

        /// <summary>
        /// Deletes empty folder
        /// </summary>
        /// <param name="folderName">path to the folder</param>
        void DeleteFolderIfEmpty(string folderName);

        /// <summary>
        /// Moves document to a new path
        /// </summary>
        /// <param name="originalDocument">original document</param>
        /// <param name="newDocument">new document</param>
        /// <returns>if the move succeeded</returns>
        Task<bool> Move(string originalDocument,
                              string newDocument);

        /// <summary>
        /// Create a folder
        /// </summary>
        /// <param name="folderPath">path to folder</param>
        void CreateFolder(string folderPath);

        /// <summary>
        /// Confirms whether the store contains the folder
        /// </summary>
        /// <param name="folderPath">path to the folder</param>
        /// <returns>if the store contains the folder</returns>
        bool ContainsFolder(string folderPath);

        /// <summary>
        /// Get folder information
        /// </summary>
        /// <param name="folderPath">path of the folder</param>
        /// <returns>folder information, if folder doesn't exist, return all datetime attributes set to the minimal file time</returns>
        FolderInfo GetFolderInfo(string folderPath);

        /// <summary>
        /// Delete folder with all contents
        /// </summary>
        /// <param name="folderPath">path of the folder</param>
        void DeleteFolder(string folderPath);

        /// <summary>
        /// List folders in specific folder
        /// </summary>
        /// <param name="folderPath">path to the folder with folders</param>
        /// <returns>list of folders</returns>
        List<string> ListFolders(string folderPath = "");
    }
}
