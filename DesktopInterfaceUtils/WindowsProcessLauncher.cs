/*
 * Finds interactive Windows user sessions through their explorer processes and starts programs in
 * them as the logged-on user. GetInteractiveSessions opens each explorer token and reads the user
 * name from it. It wraps token, name and session id in a UserSession, which then owns the token
 * handle. TryLaunchProcessInInteractiveSession duplicates that token into a primary token and
 * calls CreateProcessAsUser with the user's environment block. The handles a launch creates are
 * closed in this class, while explorer tokens stay open until the session objects are disposed.
 * Win32LogExtensions logs the last Win32 error code with its message.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;

namespace DesktopInterfaceUtils
{
    public class WindowsProcessLauncher : IWindowsProcessLauncher
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private         const  int    SE_PRIVILEGE_ENABLED           = 0x00000002;
        private         const  int    TOKEN_ADJUST_PRIVILEGES        = 0X00000020;
        private         const  int    MAXIMUM_ALLOWED                = 0x02000000;     // https://msdn.microsoft.com/en-us/library/aa374905.aspx
        private         const  int    CREATE_UNICODE_ENVIRONMENT     = 0x00000400;     // https://msdn.microsoft.com/en-us/library/windows/desktop/ms682425.aspx
        private         const  int    NORMAL_PRIORITY_CLASS          = 0x00000020;
        private         const  int    CREATE_NEW_CONSOLE             = 0x00000010;

        private const string SE_INCREASE_QUOTA_NAME = "SeIncreaseQuotaPrivilege";

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall, ref TokPriv1Luid newst, int len, IntPtr prev, IntPtr relen);

        [DllImport("kernel32.dll", SetLastError = true), SuppressUnmanagedCodeSecurity]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr h, Int32 acc, ref IntPtr phtok);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr hExistingToken, Int32 dwDesiredAccess, ref SECURITY_ATTRIBUTES lpThreadAttributes, SECURITY_IMPERSONATION_LEVEL impersonationLevel, TOKEN_TYPE dwTokenType, ref IntPtr phNewToken);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(
            IntPtr hToken,
            string lpApplicationName,
            string lpCommandLine,
            ref SECURITY_ATTRIBUTES lpProcessAttributes,
            ref SECURITY_ATTRIBUTES lpThreadAttributes,
            bool bInheritHandles,
            uint dwCreationFlags,
            IntPtr lpEnvironment,
            string lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TokPriv1Luid
        {
            public int  Count;
            public long Luid;
            public int  Attr;
        }

        /// <summary>
        /// Returns false when duplication or launch fails. It does not wait for the new process or
        /// check afterwards that it is still running.
        /// </summary>
        public bool TryLaunchProcessInInteractiveSession(IUserSession session, string executablePath)
        {
            var duplicateToken = IntPtr.Zero;
            try
            {
                if (!DuplicateSessionToken(session, ref duplicateToken))
                    return false;

                // The duplicated token becomes the new process's token; the explorer token itself
                // is only used to build the environment block.
                if (!LaunchProcess(executablePath, duplicateToken, session.ExplorerProcessToken))
                    return false;
            }
            finally
            {
                // A zero handle means duplication failed and there is nothing to close.
                if (duplicateToken != IntPtr.Zero && !CloseHandle(duplicateToken))
                    logger.LogLastWin32Error("CloseHandle on duplicated token failed but continuing", LogLevel.Warn);
            }

            return true;
        }
       
        /// <summary>
        /// A user with several sessions yields one entry per explorer process. Callers own the
        /// returned sessions and must dispose them to close the token handles.
        /// </summary>
        public List<IUserSession> GetInteractiveSessions()
        {
            var interactiveSessions = new List<IUserSession>();
            var explorerProcesses = Process.GetProcessesByName("explorer");
            logger.Debug($"Found [{explorerProcesses.Length}] potential interactive sessions.");
            logger.Debug("Found following instances of process [explorer]: " + String.Join(",", explorerProcesses.OrderBy(e => e.SessionId).Select(p => $@"[{LogProcess(p)}]")) + ".");
            foreach (var explorerProcess in explorerProcesses)
            {
                var explorerProcessToken = IntPtr.Zero;
                // MAXIMUM_ALLOWED asks for whatever access the caller is granted. If the token
                // cannot be opened, the session is skipped.
                if (!OpenProcessToken(explorerProcess.Handle, MAXIMUM_ALLOWED, ref explorerProcessToken))
                {
                    logger.LogLastWin32Error($@"Unable to open process token for explorer process [{LogProcess(explorerProcess)}], skipping this session.", LogLevel.Error);
                    continue;
                }

                string username;
                try
                {
                    var wi      = new WindowsIdentity(explorerProcessToken);
                    username = wi.Name;
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"Unable to get username for the explorer process [{LogProcess(explorerProcess)}], skipping this session, native error code [{(ex as Win32Exception)?.NativeErrorCode}].");
                    // Closed here because a skipped session has no UserSession to dispose it.
                    CloseHandle(explorerProcessToken);
                    continue;
                }

                // With an OS major version above 5, explorer in session 0 is skipped and only
                // sessions 1 and up are kept. With major version 5 every session is kept, and with
                // lower versions none are.
                var isWindows10OrHigher = Environment.OSVersion.Version.Major > 5;
                var isWindowsXP = Environment.OSVersion.Version.Major == 5;
                if ((isWindows10OrHigher && explorerProcess.SessionId > 0) || isWindowsXP)
                {
                    var interactiveSession = new UserSession
                    {
                        ExplorerProcessToken = explorerProcessToken,
                        Username = username,
                        SessionId = explorerProcess.SessionId
                    };
                    logger.Debug($"Found new interactive session [{interactiveSession}].");
                    interactiveSessions.Add(interactiveSession);
                }
                else
                    CloseHandle(explorerProcessToken);
            }
            logger.Trace("Found following interractive sessions: " + string.Join(",", interactiveSessions.Select(s => $@"[{s}]")) + ".");
            return interactiveSessions;
        }

        private static string LogProcess(Process explorerProcess)
        {
            return $@"SessionId=[{explorerProcess.SessionId}], PID=[{explorerProcess.Id}]";
        }

        /// <summary>
        /// Matches on the process name without extension and on the session id, so copies running
        /// in other users' sessions do not count.
        /// </summary>
        public bool ProcessExistsInSession(IUserSession session, string processName)
        {
            var ids = Process.GetProcessesByName(processName)
                .Where(runningProcess => session.SessionId == runningProcess.SessionId)
                .Select(p => p.Id)
                .ToArray();

            if (!ids.Any())
                return false;

            logger.Debug($@"Found process [{processName}] in session [{session}] with PID(S) [{string.Join(",", ids)}].");

            return true;
        }
        
        private bool LaunchProcess(string executablePath, IntPtr duplicateToken, IntPtr explorerProcessToken)
        {
            var sa  = new SECURITY_ATTRIBUTES();
            var sa1 = new SECURITY_ATTRIBUTES();
            var si  = new STARTUPINFO();
            // cb must hold the structure's size. All other fields stay zero or null, so default
            // startup settings are used, and a new console at normal priority is always requested.
            si.cb = (uint)Marshal.SizeOf(si);
            uint creationFlags = NORMAL_PRIORITY_CLASS | CREATE_NEW_CONSOLE;
            // A missing environment block does not stop the launch; it goes ahead without
            // CREATE_UNICODE_ENVIRONMENT. That flag is needed only when the Unicode block from
            // CreateEnvironmentBlock is passed. Passing true merges in the current process's
            // environment.
            if (!CreateEnvironmentBlock(out var envBlock, explorerProcessToken, true))
                logger.LogLastWin32Error("Unable to create user's environment block");
            else
                creationFlags |= CREATE_UNICODE_ENVIRONMENT;
            // The application path is passed on its own with an empty command line. Handles are
            // not inherited, and the working directory is the executable's folder.
            if (!CreateProcessAsUser(duplicateToken, executablePath, string.Empty, ref sa, ref sa1, false, creationFlags, envBlock, Path.GetDirectoryName(executablePath), ref si, out var pi))
            {
                // Read before logging, which may change it.
                var lastError = Marshal.GetLastWin32Error();
                logger.LogLastWin32Error("Unable to launch process");
                if (lastError == 740)
                    logger.Debug(@"Please check the installation as some elevated permissions is required to execute the binaries.");
                // The block is released on the failure path as well as after a successful launch.
                DestroyEnvironmentBlock(envBlock);
                return false;
            }

            // The new process's handles and the environment block are not needed any more.
            CloseHandle(pi.hThread);
            CloseHandle(pi.hProcess);
            DestroyEnvironmentBlock(envBlock);
            try
            {
                var launchedProcess = Process.GetProcessById(Convert.ToInt32(pi.dwProcessId));
                launchedProcess.StartInfo.LoadUserProfile = true;
            }
            catch (ArgumentException)
            {
                // The new process has already exited; it was launched all the same.
                logger.Debug($"Launched process [{pi.dwProcessId}] has already exited.");
            }

            return true;
        }

        /// <summary>
        /// CreateProcessAsUser needs a primary token, so the explorer token is duplicated as
        /// TokenPrimary at impersonation level. nLength must hold the structure's size before the
        /// call.
        /// </summary>
        private static bool DuplicateSessionToken(IUserSession interactiveSession, ref IntPtr duplicateToken)
        {
            logger.Trace("Duplicating token for user [" + interactiveSession.Username + "].");
            var sa = new SECURITY_ATTRIBUTES();
            sa.nLength = Marshal.SizeOf(sa);

            if (!DuplicateTokenEx(interactiveSession.ExplorerProcessToken, MAXIMUM_ALLOWED, ref sa, SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation, TOKEN_TYPE.TokenPrimary, ref duplicateToken))
            {
                logger.LogLastWin32Error("Unable to duplicate token");
                return false;
            }

            return true;
        }

        #region Win API Calls and Structures

        /// <summary>
        /// Ordinals 0 to 3 follow the Windows enumeration, because the value is passed to
        /// DuplicateTokenEx as an integer.
        /// </summary>
        private enum SECURITY_IMPERSONATION_LEVEL
        {
            SecurityAnonymous,
            SecurityIdentification,
            SecurityImpersonation,
            SecurityDelegation
        }

        /// <summary>
        /// TokenPrimary starts at 1 to match the Windows TOKEN_TYPE values, and TokenImpersonation
        /// follows as 2.
        /// </summary>
        private enum TOKEN_TYPE
        {
            TokenPrimary = 1,
            TokenImpersonation
        }

        /// <summary>
        /// Field order and sizes mirror the Windows structure, because it is passed by reference to
        /// native calls.
        /// </summary>
        private struct SECURITY_ATTRIBUTES
        {
            public Int32  nLength;
            public IntPtr lpSecurityDescriptor;
            public Int32  bInheritHandle;
        }

        /// <summary>
        /// Mirrors the Win32 STARTUPINFO field by field; this class sets only cb.
        /// </summary>
        private struct STARTUPINFO
        {
            public UInt32  cb;
            public string  lpReserved;
            public string  lpDesktop;
            public string  lpTitle;
            public UInt32  dwX;
            public UInt32  dwY;
            public UInt32  dwXSize;
            public UInt32  dwYSize;
            public UInt32  dwXCountChars;
            public UInt32  dwYCountChars;
            public UInt32  dwFillAttribute;
            public UInt32  dwFlags;
            public Int16   wShowWindow;
            public Int16   cbReserved2;
            public IntPtr  lpReserved2;
            public IntPtr  hStdInput;
            public IntPtr  hStdOutput;
            public IntPtr  hStdError;
        }

        /// <summary>
        /// Filled by CreateProcessAsUser. LaunchProcess closes both handles and afterwards uses
        /// only the process id.
        /// </summary>
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint   dwProcessId;
            public uint   dwThreadId;
        }
        
        #endregion
    }
    
    /// <summary>
    /// Logs the calling thread's last Win32 error together with its system message.
    /// </summary>
    internal static class Win32LogExtensions
    {
        public static void LogLastWin32Error(this Logger logger, string details, LogLevel logLevel)
        {
            // Read first, before the event is built, so no other call can overwrite the thread's
            // last error.
            var win32ErrorCode = Marshal.GetLastWin32Error();
            var logEvent = new LogEventInfo(logLevel, logger.Name, $@"{details}, native error code [{win32ErrorCode}], native error message [{new Win32Exception(win32ErrorCode).Message}].");
            // Passing this class as the wrapper type lets NLog report the method that called the
            // extension as the log source, not this helper.
            logger.Log(typeof(Win32LogExtensions), logEvent);
        }

        /// <summary>
        /// Logs at Debug level when no level is given.
        /// </summary>
        public static void LogLastWin32Error(this Logger logger, string details)
        {
            logger.LogLastWin32Error(details, LogLevel.Debug);
        }
    }
}
