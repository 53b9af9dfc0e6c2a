/*
 * Defines a disposable user session holding a native token handle, a user name and a session
 * number.
 */
using System;

namespace DesktopInterfaceUtils
{
    public interface IUserSession : System.IDisposable
    {
        IntPtr ExplorerProcessToken { get; set; }
        string Username { get; set; }
        int SessionId { get; set; }
    }
}
