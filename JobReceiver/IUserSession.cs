using System;

namespace JobReceiver
{
    /// <summary>
    /// Windows session as returned by ProcessIdToSessionId.
    /// </summary>
    /// <remarks>
    /// To determine whether or not a session is an Interactive Session
    /// check that the SessionId is not 0, which is reserved for operating system processes.
    /// </remarks>
    internal interface IUserSession : IDisposable
    {
        /// <summary>
        /// Owned by the session; the implementation closes it when disposed.
        /// </summary>
        IntPtr ExplorerProcessToken { get; set; }
        string Username { get; set; }
        int SessionId { get; set; }
    }
}
