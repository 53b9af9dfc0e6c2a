/*
 * Finds interactive user sessions through their explorer processes and starts an executable inside
 * a given session as that session's user. GetInteractiveSessions opens each qualifying explorer
 * token and wraps it in a UserSession, which the caller owns and must dispose.
 * TryLaunchProcessInInteractiveSession duplicates that token as a primary token and builds the
 * user's environment block from the explorer token. It passes both to CreateProcessAsUser, then
 * closes the duplicate and the new process's handles itself. ProcessExistsInSession lets callers
 * check by name and session id whether an instance is already running before launching.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.ComponentModel;
using NLog;
using Logger = NLog.Logger;

namespace JobReceiver
{
    /// <summary>
    /// Based on:
    /// https://docs.microsoft.com/en-us/previous-versions/windows/it-pro/windows-server-2003/cc759525(v=ws.10)?redirectedfrom=MSDN
    /// http://stackoverflow.com/questions/916898/create-a-new-process-under-a-different-user-from-windows-service
    /// http://stackoverflow.com/questions/35967135/winsta0default-desktop-icon-not-showing-when-running-process-from-windows-servi
    /// http://stackoverflow.com/questions/7680616/running-processes-in-session-1
    /// </summary>
    [SecuritySafeCritical]
    internal class WindowsProcessLauncher : IWindowsProcessLauncher
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        #region External Method Definitions
        
        // ReSharper disable MemberCanBePrivate.Local, UnusedMember.Local, EnumUnderlyingTypeIsInt, InconsistentNaming
        // For external method signatures and structs/enums see https://www.pinvoke.net/default.aspx/Enums/StandardAccessRights.html and https://www.pinvoke.net/default.aspx/advapi32/OpenProcessToken.html
        private const int SE_PRIVILEGE_ENABLED = 2;
        private const int TOKEN_ADJUST_PRIVILEGES = 0x20;
        /// <summary>
        /// Requests whatever access the caller is allowed, both when opening explorer tokens and
        /// when duplicating them.
        /// </summary>
        private const int MAXIMUM_ALLOWED = 0x02000000;
        private const string SE_INCREASE_QUOTA_NAME = "SeIncreaseQuotaPrivilege";
        [DllImport("advapi32.dll", EntryPoint = "LookupPrivilegeValue", SetLastError = true)]
        private static extern bool LookupPrivilegeValue([MarshalAs(UnmanagedType.LPTStr)][In] string host, [MarshalAs(UnmanagedType.LPTStr)][In] string name, ref Int64 pluid);
        [DllImport("advapi32.dll", EntryPoint = "AdjustTokenPrivileges", ExactSpelling = true, SetLastError = true)]
        private static extern bool AdjustTokenPrivileges([In] IntPtr htok, [MarshalAs(UnmanagedType.Bool), In] bool disall, [In] ref TokPriv1Luid newst, [In] int len, [In] IntPtr prev, [In] IntPtr relen);
        /// <summary>
        /// https://docs.microsoft.com/en-us/windows/win32/api/handleapi/nf-handleapi-closehandle?redirectedfrom=MSDN
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true), SuppressUnmanagedCodeSecurity]
        private static extern bool CloseHandle(IntPtr handle);
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TokPriv1Luid
        {
            public int Count;
            public long Luid;
            public int Attr;
        }
        [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken", ExactSpelling = true, SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);
        /// <summary>
        /// A zeroed instance leaves the security descriptor null, which gives the default
        /// descriptor, and makes the handle non-inheritable.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SECURITY_ATTRIBUTES
        {
            public Int32 nLength;
            public IntPtr lpSecurityDescriptor;
            public Int32 bInheritHandle;
        }
        /// <summary>
        /// The values follow the Win32 order starting at 0. DuplicateSessionToken uses
        /// SecurityImpersonation.
        /// </summary>
        private enum SECURITY_IMPERSONATION_LEVEL
        {
            SecurityAnonymous,
            SecurityIdentification,
            SecurityImpersonation,
            SecurityDelegation,
        }
        /// <summary>
        /// TokenPrimary must be 1 to match Win32. CreateProcessAsUser needs a primary token, which
        /// is why the explorer token is duplicated.
        /// </summary>
        private enum TOKEN_TYPE : int
        {
            TokenPrimary = 1,
            TokenImpersonation
        }
        /// <summary>
        /// SetLastError lets LogLastWin32Error after a failed duplication report its own error code.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "DuplicateTokenEx", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr hExistingToken, Int32 dwDesiredAccess, ref SECURITY_ATTRIBUTES lpThreadAttributes, SECURITY_IMPERSONATION_LEVEL impersonationLevel, TOKEN_TYPE dwTokenType, ref IntPtr phNewToken);
        [DllImport("userenv.dll", EntryPoint = "CreateEnvironmentBlock", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr lpEnvironment, IntPtr hToken, bool bInherit);
        [DllImport("userenv.dll", EntryPoint = "DestroyEnvironmentBlock", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);
        /// <summary>
        /// Field order and types mirror the Win32 STARTUPINFO. LaunchProcess sets only cb, so every
        /// other field stays zero or null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct STARTUPINFO
        {
            public UInt32 cb;
            // ReSharper disable IdentifierTypo, NotAccessedField.Local
            public String lpReserved;
            public String lpDesktop; // From https://msdn.microsoft.com/en-us/library/windows/desktop/ms687512%28v=vs.85%29.aspx : name of WindowStation and Desktop, or empty string to use inherited (default)
            public String lpTitle;
            public UInt32 dwX;
            public UInt32 dwY;
            public UInt32 dwXSize;
            public UInt32 dwYSize;
            public UInt32 dwXCountChars;
            public UInt32 dwYCountChars;
            public UInt32 dwFillAttribute;
            public UInt32 dwFlags;
            public Int16 wShowWindow;
            public Int16 cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
            // ReSharper restore IdentifierTypo, NotAccessedField.Local
        }
        /// <summary>
        /// Filled by CreateProcessAsUser. LaunchProcess closes both handles and keeps only the
        /// process id.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }
        /// <summary>
        /// Added to the creation flags only when CreateEnvironmentBlock succeeds, because that
        /// block holds Unicode strings.
        /// </summary>
        private const int CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        // ReSharper disable InconsistentNaming
        private const int NORMAL_PRIORITY_CLASS = 0x0020;
        /// <summary>
        /// Together with NORMAL_PRIORITY_CLASS this forms the base creation flags, so a console
        /// program gets its own console.
        /// </summary>
        private const int CREATE_NEW_CONSOLE = 0x00000010;
        /// <summary>
        /// CharSet.Unicode binds the wide-character entry point for the string parameters.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUser", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(
            IntPtr hToken, string lpApplicationName, string lpCommandLine,
            ref SECURITY_ATTRIBUTES lpProcessAttributes, ref SECURITY_ATTRIBUTES lpThreadAttributes,
            bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);
        // ReSharper restore UnusedParameter.Local, InconsistentNaming
        // ReSharper restore IdentifierTypo
        // ReSharper restore EnumUnderlyingTypeIsInt
        // ReSharper restore EnumUnderlyingTypeIsInt, InconsistentNaming, MemberCanBePrivate.Local, UnusedMember.Local
    
        #endregion External C++ Method Definitions
    
        public bool TryLaunchProcessInInteractiveSession(IUserSession session, string executablePath)
        {
            // Stays zero when duplication fails, and the finally block then has nothing to close.
            var duplicateToken = IntPtr.Zero;
            try
            {
                if (!DuplicateSessionToken(session, ref duplicateToken))
                    return false;

                // The explorer token is used only for the environment block and stays owned by the
                // session; it is not closed here.
                if (!LaunchProcess(executablePath, duplicateToken, session.ExplorerProcessToken))
                    return false;
            }
            finally
            {
                // Runs on every path that duplicated a token; a failed close is only logged so the
                // launch result is kept.
                if (duplicateToken != IntPtr.Zero && !CloseHandle(duplicateToken))
                    logger.LogLastWin32Error("CloseHandle on duplicated token failed but continuing", LogLevel.Warn);
            }

            return true;
        }

        /// <summary>
        /// Returns one entry per qualifying explorer process, so there may be several for one user
        /// or one session. An empty list makes the desktop launcher skip the whole run.
        /// </summary>
        public List<IUserSession> GetInteractiveSessions()
        {
            var interactiveSessions = new List<IUserSession>();

            // Each running explorer is taken as a logged-on desktop.
            var explorerProcesses = Process.GetProcessesByName("explorer");
            logger.Debug($"Found [{explorerProcesses.Length}] potential interactive sessions.");
            logger.Debug("Found following instances of process [explorer]: " +
                         $"{string.Join(",", explorerProcesses.OrderBy(e => e.SessionId).Select(p => $"[{LogProcess(p)}]"))}.");

            foreach (var explorerProcess in explorerProcesses)
            {
                var processHandle = IntPtr.Zero;
                // On success, the opened token either moves into the returned UserSession or is
                // closed on one of the skip paths below.
                if (!OpenProcessToken(explorerProcess.Handle, MAXIMUM_ALLOWED, ref processHandle))
                {
                    logger.LogLastWin32Error($"Unable to open process token for explorer process [{LogProcess(explorerProcess)}], skipping this session.", LogLevel.Error);
                    continue;
                }

                string username;
                try
                {
                    // A failure here skips the session and closes the token opened above.
                    username = new WindowsIdentity(processHandle).Name;
                }
                catch (Exception e)
                {
                    logger.Error(e, $"Unable to get username for the explorer process [{LogProcess(explorerProcess)}], skipping this session, native error code [{(e as Win32Exception)?.NativeErrorCode}].");
                    CloseHandle(processHandle);
                    continue;
                }

                var osVersionAboveWinXp = Environment.OSVersion.Version.Major > 5; // Windows XP is version 5 series，Windows Server 2003 too.
                // Because && binds tighter than ||, session 0 is dropped and session 2 kept on
                // major version 10. On major version 5 both are kept, and below 5 every session is
                // dropped.
                var osVersionIsXp = Environment.OSVersion.Version.Major == 5;
                // A session filtered out here has its opened token closed, since only sessions
                // added to the list are disposed later.
                if (!(osVersionAboveWinXp && explorerProcess.SessionId > 0 || osVersionIsXp)) { CloseHandle(processHandle); continue; } // SessionId = 0 is OS Reservsed SessionId

                // https://docs.microsoft.com/en-us/windows/win32/services/interactive-services
                // https://stackoverflow.com/questions/35967135/winsta0default-icon-not-showing-when-running-process-from-windows-service
                // Session 0 is reserved to non-interactive processes. Basically, session 0 created to isolate services from the console/user session. Console applications are run in session 1.
                // The session ID 0 is reserved for the system session in which the Local Security Authority (LSA) process and service processes run.
                // The first user to log on to a computer is assigned session ID 1, and each subsequent interactive logon session is assigned the next available session ID.
                var newSession = new UserSession { ExplorerProcessToken = processHandle, Username = username, SessionId = explorerProcess.SessionId };
                logger.Debug($"Found new interactive session [{newSession}].");
                interactiveSessions.Add(newSession);
            }
            logger.Trace("Found following interractive sessions: " + $"{string.Join(",", interactiveSessions.Select(s => $"[{s}]"))}.");
            return interactiveSessions;
        }

        private static string LogProcess(Process explorerProcess)
        {
            return $"SessionId=[{explorerProcess.SessionId}], PID=[{explorerProcess.Id}]";
        }

        public bool ProcessExistsInSession(IUserSession session, string processName)
        {
            // Any process with this name in the session counts, whoever started it.
            var pidsInSessionCandidates = Process.GetProcessesByName(processName).Where(
                    runningProcess => session.SessionId == runningProcess.SessionId)
                .Select(p => p.Id).ToArray();
            if (!pidsInSessionCandidates.Any())
                return false;
            logger.Debug($"Found process [{processName}] in session [{session}] with PID(S) [{string.Join(",", pidsInSessionCandidates)}].");
            return true;
        }

        /// <summary>
        /// Uses two tokens: the duplicated primary token creates the process, and the explorer
        /// token builds the environment block. Neither token is closed here.
        /// </summary>
        private bool LaunchProcess(string executablePath, IntPtr duplicateToken, IntPtr explorerProcessToken)
        {
            var processAttributes = new SECURITY_ATTRIBUTES();
            var threadAttributes = new SECURITY_ATTRIBUTES();
            var startupInfo = new STARTUPINFO();
            // cb must hold the structure's own size, as the Win32 STARTUPINFO contract requires.
            startupInfo.cb = (uint)Marshal.SizeOf(startupInfo);
            uint creationFlagsNative = NORMAL_PRIORITY_CLASS | CREATE_NEW_CONSOLE;
            IntPtr environmentBlock;
            // bInherit true merges the current process's environment with the user's variables. If
            // this fails, the launch still goes ahead without the Unicode flag.
            if (!CreateEnvironmentBlock(out environmentBlock, explorerProcessToken, true))
            {
                logger.LogLastWin32Error("Unable to create user's environment block");
            }
            else
            {
                creationFlagsNative |= CREATE_UNICODE_ENVIRONMENT;
            }

            // The duplicated token decides the user and, through its session id, which session the
            // process runs in. The working directory is the executable's own folder.
            if (
                !CreateProcessAsUser(duplicateToken, executablePath, string.Empty, ref processAttributes,
                    ref threadAttributes, false, creationFlagsNative, environmentBlock, Path.GetDirectoryName(executablePath), ref startupInfo,
                    out var processInformation))
            {
                // Read before logging, which may change it.
                var lastError = Marshal.GetLastWin32Error();
                // LogLastWin32Error reads the same stored error first thing, so both values refer
                // to the failed call.
                logger.LogLastWin32Error("Unable to launch process");
                if (lastError == 740) logger.Debug("Please check the installation as some elevated permissions is required to execute the binaries.");
                DestroyEnvironmentBlock(environmentBlock);
                return false;
            }

            // The new process's handles and the environment block are not needed any more.
            CloseHandle(processInformation.hThread);
            CloseHandle(processInformation.hProcess);
            DestroyEnvironmentBlock(environmentBlock);
            try
            {
                var process = Process.GetProcessById(Convert.ToInt32(processInformation.dwProcessId));
                process.StartInfo.LoadUserProfile = true;
            }
            catch (ArgumentException)
            {
                // The new process has already exited; it was launched all the same.
                logger.Debug($"Launched process [{processInformation.dwProcessId}] has already exited.");
            }

            // Success here only means the process was created; the caller checks whether it
            // connects.
            return true;
        }
        
        /// <summary>
        /// Writes the new handle into duplicateToken only on success, and the caller then owns and
        /// closes it.
        /// </summary>
        private static bool DuplicateSessionToken(IUserSession interactiveSession, ref IntPtr duplicateToken)
        {
            logger.Trace("Duplicating token for user [" + interactiveSession.Username + "].");

            var securityAttributes = new SECURITY_ATTRIBUTES();
            securityAttributes.nLength = Marshal.SizeOf(securityAttributes);
            // Makes a primary token at impersonation level from the explorer token, for
            // CreateProcessAsUser to run the process as that user.
            if (
                !DuplicateTokenEx(interactiveSession.ExplorerProcessToken, MAXIMUM_ALLOWED, ref securityAttributes,
                    SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation, TOKEN_TYPE.TokenPrimary, ref duplicateToken))
            {
                logger.LogLastWin32Error("Unable to duplicate token");
                return false;
            }

            return true;
        }
    }
}
