/*
 * Holds one interactive session's user name, session id and an open handle to that session's
 * explorer process token, and closes the handle on Dispose. A failure to close is only logged.
 * Equals and GetHashCode cover all three values, so LINQ set operations such as Except in the
 * desktop launcher treat two sessions as equal only when handle, user and session all match.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using NLog;
using Logger = NLog.Logger;

namespace JobReceiver
{
    /// <summary>
    /// Represents a user session with a hold on their explorer process token.
    /// </summary>
    internal sealed class UserSession : IUserSession
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        [DllImport("kernel32", SetLastError = true, ExactSpelling = true), SuppressUnmanagedCodeSecurity]
        private static extern bool CloseHandle(IntPtr handle);

        public IntPtr ExplorerProcessToken { get; set; } = IntPtr.Zero;
        public string Username { get; set; }
        public int SessionId { get; set; }

        public override string ToString() => $"SessionId=[{SessionId}], Username=[{Username}]";

        /// <summary>
        /// Closes the token only when one was set. A failed close is logged and not thrown, so
        /// disposing a whole list of sessions carries on past a bad handle.
        /// </summary>
        public void Dispose()
        {
            if (ExplorerProcessToken == IntPtr.Zero)
                return;

            if (!CloseHandle(ExplorerProcessToken)) // token for the explorer process's user
            {
                logger.Warn($"{nameof(CloseHandle)} failed for explorer process handle for interactive session for user [{Username}] and SessionId [{SessionId}], native error code [{Marshal.GetLastWin32Error()}].");
            }
        }

        public override bool Equals(object obj)
        {
            return obj is UserSession session &&
                   EqualityComparer<IntPtr>.Default.Equals(ExplorerProcessToken, session.ExplorerProcessToken) &&
                   Username == session.Username &&
                   SessionId == session.SessionId;
        }

        /// <summary>
        /// Combines the same three fields that Equals compares, so equal sessions hash alike, which
        /// Except in the launcher depends on.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = 2068617575;
            hashCode = hashCode * -1521134295 + EqualityComparer<IntPtr>.Default.GetHashCode(ExplorerProcessToken);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Username);
            hashCode = hashCode * -1521134295 + SessionId.GetHashCode();
            return hashCode;
        }
    }
}
