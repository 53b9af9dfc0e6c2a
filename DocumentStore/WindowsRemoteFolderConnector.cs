/*
 * Connects to a remote share under a given user name and password by calling WNetUseConnection
 * from Mpr.dll, and hands back the same path for callers to use. Connect describes the share as a
 * disk resource and passes no window handle, flags or output buffers. It turns the native return
 * code into either the path or an exception.
 */
using NLog;
using System;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace DocumentStore
{
    internal class WindowsRemoteFolderConnector : IRemoteFolderConnector
    {

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly string userName;
        private readonly string password;

        [DllImport("Mpr.dll")]
        private static extern Int32 WNetUseConnection(
            [In] IntPtr hwndOwner,
            [In] NetResource lpNetResource,
            [In] string lpPassword,
            [In] string lpUserId,
            [In] Int32 dwFlags,
            [Out] string lpAccessName,
            [In, Out] string lpBufferSize,
            [Out] string lpResult
        );

        /// <summary>
        /// Sequential layout keeps the fields in declared order, so the object marshals as the
        /// native resource structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class NetResource
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName = "";
            public string lpRemoteName = "";
            public string lpComment = "";
            public string lpProvider = "";
        }

        private const int resourceTypeDisk = 0x00000001; //from winnetwk.h

        private const int connectOk = 0; // no error
        /// <summary>
        /// An already open connection to the share is accepted as success, since the share is
        /// reachable either way.
        /// </summary>
        private const int connectionAlreadyOpen = 1219; // from winerror.h
        private const int directoryNotFound = 55; // from winerror.h

        public WindowsRemoteFolderConnector(string userName, string password)
        {
            this.userName = userName;
            this.password = password;
        }

        public string Connect(string remoteUnc)
        {
            NetResource nr = new NetResource
            {
                dwType = resourceTypeDisk, lpRemoteName = remoteUnc
            };

            // The password and user name are passed as given. No local drive name is assigned,
            // because lpLocalName stays empty.
            int result = WNetUseConnection(IntPtr.Zero, nr, password, userName, 0, null, null, null);
            if (result == connectOk)
            {
                logger.Info($"Connection to remote directory with username and password was estabilished successfully [{remoteUnc}].");
                return remoteUnc;
            }
            if (result == connectionAlreadyOpen)
            {
                logger.Info($"Connection to remote directory already exists [{remoteUnc}]. ");
                return remoteUnc;
            }
            if (result == directoryNotFound)
            {
                throw new DirectoryNotFoundException();
            }
            // Any other code becomes a Win32Exception that carries the system message for that
            // code.
            throw new Win32Exception(result);

        }
    }
}
