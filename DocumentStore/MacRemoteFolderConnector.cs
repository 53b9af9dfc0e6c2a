/*
 * Mounts an SMB share on macOS by running mount with credentials, and returns the local folder
 * that FileDocumentStore then uses as its root. Connect first parses mount's output for an
 * existing mount of the same share and reuses that folder. Otherwise it creates a numbered folder
 * under the working directory and mounts the share there. A failed mount becomes
 * DirectoryNotFoundException.
 */
using System;
using System.IO;
using System.Threading;
using NLog;

namespace DocumentStore
{
    internal class MacRemoteFolderConnector : IRemoteFolderConnector
    {
        private readonly string userName;
        private readonly string password;

        /// <summary>
        /// Static, so it is shared by all instances. Interlocked gives each new mount a distinct
        /// folder within the process, such as ReplicationFolder1 and then ReplicationFolder2.
        /// </summary>
        private static int mountingFolderNumber;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public MacRemoteFolderConnector(string userName, string password)
        {
            this.userName = userName;
            this.password = password;
        }

        public string Connect(string remoteUnc)
        {
            var mountedFolder = GetMountedFolder(remoteUnc);
            if (!String.IsNullOrEmpty(mountedFolder))
            {
                logger.Debug($"Remote folder [{remoteUnc}] is already mounted to [{mountedFolder}].");
            }
            else
            {
                mountedFolder = Path.Combine(Directory.GetCurrentDirectory(),
                    $"ReplicationFolder{Interlocked.Increment(ref mountingFolderNumber)}");

                Directory.CreateDirectory(mountedFolder);

                logger.Info($"Mounting remote folder [{remoteUnc}] to [{mountedFolder}].");
                MountFolder(remoteUnc, mountedFolder);
            }

            return mountedFolder;
        }

        /// <summary>
        /// Returns an empty string when mount fails or no line matches.
        /// </summary>
        private static string GetMountedFolder(string remoteUnc)
        {
            //remoteUnc is expected to start with //
            var prefix = remoteUnc.Substring(2);

            var result = ExternalProcess.Run("mount");
            if (result.Success == false)
                return "";

            var mountedFolders = result.StandardOutput.Split(new[]
            {
                Environment.NewLine
            }, StringSplitOptions.None);

            foreach (var mountedFolder in mountedFolders)
            {
                var index = mountedFolder.IndexOf($"@{prefix} on ", StringComparison.Ordinal);
                if (index != -1)
                {
                    // For remoteUnc "//server/share", prefix is "server/share". In a line
                    // "//name@server/share on /Users/x/ReplicationFolder1 (smbfs, ...)", index
                    // points at '@'. Adding the prefix length plus 5 (one for '@', four for " on
                    // ") lands on "/Users/...". The folder then ends at " (".
                    index += prefix.Length + 5;
                    var endIndex = mountedFolder.IndexOf(" (", index, StringComparison.Ordinal);
                    return mountedFolder.Substring(index, endIndex - index);
                }
            }

            return "";
        }

        private void MountFolder(string remoteUnc, string localPath)
        {
            // A backslash between domain and user becomes ';', which is restored after escaping so
            // the separator survives percent-encoding: "DOMAIN\name" gives "DOMAIN;name".
            var username = Uri.EscapeDataString(userName.Replace("\\", ";")).Replace("%3B", ";");
            // A null password is treated as empty.
            var connectionString = $"//{username}:{Uri.EscapeDataString(password ?? "")}@{remoteUnc.Substring(2)}";
            var arguments = $"-t smbfs \"{connectionString}\" \"{localPath}\"";
            // hideArguments keeps the connection string, which includes the password, out of the
            // log.
            var result = ExternalProcess.Run("mount", arguments, hideArguments: true);

            if (result.Success == false)
            {
                throw new DirectoryNotFoundException();
            }
        }
    }
}
