/*
 * Resolves document-relative paths against a root folder and refuses any path that resolves
 * outside it. GetValidPath combines the root and the relative path, then normalizes the result
 * with GetFullPath. It requires that full path plus a separator to start with the full root plus a
 * separator. Letter case is compared as the file system treats it, probed once when the type
 * loads. SetRoot lets the root change after a remote mount. The combined path is returned, not the
 * normalized one.
 */
using System;
using System.IO;
using System.Security;

namespace DocumentStore
{
    public class PathProvider
    {
        /// <summary>
        /// Names that differ only in case are one file only where the file system ignores case.
        /// </summary>
        private static readonly StringComparison pathComparison = FileSystemIgnoresCase() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        private string rootPath;
        private string fullRootPath;

        public PathProvider(string rootPath)
        {
            SetRoot(rootPath);
        }

        public string GetValidPath(string relativePath)
        {
            // An absolute relativePath replaces the root in Path.Combine, and the check below then
            // refuses it unless it lies under the root.
            var path = Path.Combine(rootPath, relativePath);

            var fullPath = Path.GetFullPath(path);
            var rootWithSeparator = fullRootPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

            // Appending the separator to both sides lets the root itself pass and stops a sibling
            // with the same prefix: with root /data, "../data2/x" gives "/data2/x/", which does
            // not start with "/data/".
            if ((fullPath + Path.DirectorySeparatorChar).StartsWith(rootWithSeparator, pathComparison) == false)
            {
                //This check protects against directory traversal attack
                throw new SecurityException($"Opening document [{relativePath}] outside root folder [{rootPath}] is not allowed");
            }

            return path;
        }

        public void SetRoot(string path)
        {
            rootPath = path;
            fullRootPath = Path.GetFullPath(path);
        }

        private static bool FileSystemIgnoresCase()
        {
            // If the temp file is found under both its upper-case and lower-case names, the file
            // system ignores case. The file is deleted in every case.
            var file = Path.GetTempFileName();
            try
            {
                return File.Exists(file.ToUpperInvariant()) && File.Exists(file.ToLowerInvariant());
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
