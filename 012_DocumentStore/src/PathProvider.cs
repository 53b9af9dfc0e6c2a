using System;
using System.IO;
using System.Security;

namespace DocumentStore
{
    public class PathProvider
    {
        private string rootPath;
        private string fullRootPath;

        public PathProvider(string rootPath)
        {
            SetRoot(rootPath);
        }

        public string GetValidPath(string relativePath)
        {
            var path = Path.Combine(rootPath, relativePath);

            var fullPath = Path.GetFullPath(path);
            var rootWithSeparator = fullRootPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

            if ((fullPath + Path.DirectorySeparatorChar).StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase) == false)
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
    }
}
