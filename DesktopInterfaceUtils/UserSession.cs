namespace DesktopInterfaceUtils
{
    using NLog;
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Security;

    /// <summary>
    /// Provides access to information about an interactive user session.
    /// </summary>
    public sealed class UserSession : IUserSession, IDisposable
    {
        #region Static Fields

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        #endregion

        #region Public Properties

        /// <summary>
        /// The token from the explorer.exe process running in the session.
        /// </summary>
        public IntPtr ExplorerProcessToken { get; set; } = IntPtr.Zero;

        /// <summary>
        /// The username of the user in the session.
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// The ID of the session.
        /// </summary>
        public int SessionId { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Converts the session data to a string.
        /// </summary>
        /// <returns>A string describing the session.</returns>
        public override string ToString()
        {
            return $@"SessionId=[{SessionId}], Username=[{Username}]";
        }

        /// <summary>
        /// Cleans up the open handle on the ExplorerProcessToken when no longer needed.
        /// </summary>
        public void Dispose()
        {
            // Skips a zero handle. Calling Dispose twice would close the same handle twice.
            if (ExplorerProcessToken != IntPtr.Zero && !CloseHandle(ExplorerProcessToken))
                logger.Warn($@"{nameof(CloseHandle)} failed for explorer process handle for interactive session for user [{Username}] and SessionId [{SessionId}], native error code [{Marshal.GetLastWin32Error()}].");
        }

        #endregion

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            // Equality includes the token handle, so two sessions with the same user and ID but
            // different handles are not equal.
            var other = obj as UserSession;
            return other != null                                                                         &&
                   EqualityComparer<IntPtr>.Default.Equals(ExplorerProcessToken, other.ExplorerProcessToken) &&
                   Username == other.Username &&
                   SessionId == other.SessionId;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            var hashCode = 2068617575;
            hashCode = hashCode * -1521134295 + EqualityComparer<IntPtr>.Default.GetHashCode(ExplorerProcessToken);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Username);
            hashCode = hashCode * -1521134295 + SessionId.GetHashCode();
            return hashCode;
        }

        [DllImport("kernel32", SetLastError = true), SuppressUnmanagedCodeSecurity]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
