/*
 * Finds the interactive Windows session and its user, checks whether that user is in the local
 * Administrators group, and starts processes inside that session. The native session, token and
 * process calls go through the injected IWtsMethods and IImpersonationImportedMethodsHelper
 * wrappers. Each of the two session queries opens a server handle and walks an unmanaged array of
 * session records. It then frees the array and closes the handle in finally blocks. To launch a
 * process, the code resolves a session if none is given, cleans the executable path and builds a
 * quoted command line. It then gets a primary token and an environment block for the session user,
 * and may wait for the exit code.
 */
namespace LensControlService.Utilities.ProcessWatcher
{
    using Microsoft.Extensions.Logging;
    using System;
    using System.Collections;
    using System.DirectoryServices;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Runtime.Versioning;
    using System.Security.Principal;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Web;
    using global::LensControlService.Interfaces;

    /// <summary>
    /// Gives access to the active windows session.
    /// </summary>
    public sealed class WindowsUserSessionHelper : IUserSessionHelper
    {
        /// <summary>
        /// Most methods catch exceptions, log them and return null, empty or false, so this log is
        /// the main record of why a call failed.
        /// </summary>
        private readonly ILogger<WindowsUserSessionHelper> logger;
        /// <summary>
        /// Wraps token duplication, environment block creation and destruction, process creation
        /// and handle closing.
        /// </summary>
        private readonly IImpersonationImportedMethodsHelper impersonation;
        /// <summary>
        /// Wraps the terminal-service session calls, plus the wait and exit-code calls used after a
        /// process is created.
        /// </summary>
        private readonly IWtsMethods wtsMethods;

        /// <summary>
        /// Initializes a new instance of the <see cref="WindowsUserSessionHelper"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="impersonationHelper">The impersonation importer.</param>
        /// <param name="wtsMethods">The wts methods.</param>
        public WindowsUserSessionHelper(ILogger<WindowsUserSessionHelper> logger, IImpersonationImportedMethodsHelper impersonationHelper, IWtsMethods wtsMethods)
        {
            this.logger = logger;
            this.impersonation = impersonationHelper;
            this.wtsMethods = wtsMethods;
        }

        /// <summary>
        /// Gets the active windows session id.
        /// </summary>
        /// <returns>Nullable session id</returns>
        [SupportedOSPlatform("windows")]
        public int? GetActiveSessionId()
        {
            // The handle is closed in the outer finally on every path, including a return from
            // inside the loop, because return runs the finally blocks first.
            var serverHandle = this.wtsMethods.CallWTSOpenServer(Environment.MachineName);
            try
            {
                IntPtr sessionInfoPtr = IntPtr.Zero;
                int sessionCount = 0;

                this.logger.LogInformation("Enumerating sessions");
                // A non-zero result means success, and sessionInfoPtr then points at sessionCount
                // consecutive WTS_SESSION_INFO records.
                var result = this.wtsMethods.CallWTSEnumerateSessions(serverHandle, 0, 1, ref sessionInfoPtr, ref sessionCount);
                // This is the record stride. For example, with three sessions the records are read
                // at offsets 0, dataSize and 2*dataSize from sessionInfoPtr.
                int dataSize = Marshal.SizeOf(typeof(WindowsNativeMethods.WTS_SESSION_INFO));
                // A separate cursor is advanced so that sessionInfoPtr stays at the start of the
                // buffer, which the inner finally needs in order to free the whole array.
                IntPtr currentSession = sessionInfoPtr;

                if (result != 0)
                {
                    try
                    {
                        this.logger.LogInformation("Querying active session. Existing sessions: {Sessioncount}", sessionCount);
                        for (int i = 0; i < sessionCount; ++i)
                        {
                            try
                            {
                                var siPointer = currentSession;
                                var structure = Marshal.PtrToStructure(siPointer, typeof(WindowsNativeMethods.WTS_SESSION_INFO));
                                // The cursor moves before either continue below, so a skipped
                                // record does not make the loop read the same record again.
                                currentSession += dataSize;
                                if (structure is not WindowsNativeMethods.WTS_SESSION_INFO siInfo)
                                {
                                    continue;
                                }

                                var user = siInfo.state;
                                // Only sessions in the WTSActive state qualify, and the first one
                                // in enumeration order is returned.
                                if (user != WindowsNativeMethods.WTS_CONNECTSTATE_CLASS.WTSActive)
                                {
                                    continue;
                                }

                                this.logger.LogInformation("Active session ID: {SiSessionid}", siInfo.sessionId);

                                return siInfo.sessionId;
                            }
                            catch (Exception e)
                            {
                                this.logger.LogError(e, "Error while querying active session information. Iteration: {I}", i);
                            }
                        }

                        this.logger.LogInformation("Failed enumerating windows terminal service sessions.");
                    }
                    finally
                    {
                        // The array is freed even when the loop returns early, and also when no
                        // record is active.
                        if (sessionInfoPtr != IntPtr.Zero)
                        {
                            this.wtsMethods.CallWTSFreeMemory(sessionInfoPtr);
                        }
                    }
                }
                else
                {
                    // The error code is read straight after the failed enumeration, before any
                    // other native call can overwrite it.
                    var error = Marshal.GetLastWin32Error();
                    this.logger.LogInformation("Error getting sessions information. ERROR: {Error}", error);
                }
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Error getting sessions information");
            }
            finally
            {
                this.wtsMethods.CallWTSCloseServer(serverHandle);
            }

            // No active session found - try the console session.
            var consoleSession = this.wtsMethods.CallWTSGetActiveConsoleSessionId();
            // 0xFFFFFFFF is treated as having no session attached to the console. Any other value,
            // including 0, is returned as the fallback session id.
            if (consoleSession != 0xFFFFFFFF)
            {
                return (int)consoleSession;
            }

            this.logger.LogInformation("Pc has no active session.");
            return null;
        }

        /// <summary>
        /// Gets the username of active windows session.
        /// </summary>
        /// <param name="sessionId">The session id.</param>
        /// <param name="ignoreRemoteDesktop">A value indicating whether to ignore remote desktop session.</param>
        /// <returns>a user name.</returns>
        [SupportedOSPlatform("windows")]
        public string GetActiveUsername(out int sessionId, bool ignoreRemoteDesktop = true)
        {
            // sessionId stays -1 unless an active session passes the filters. If a later name
            // query fails, sessionId keeps that session's id even though the method returns an
            // empty string.
            var serverHandle = this.wtsMethods.CallWTSOpenServer(Environment.MachineName);
            sessionId = -1;
            string sUsrName = string.Empty;
            try
            {
                IntPtr sessionInfoPtr = IntPtr.Zero;
                int sessionCount = 0;
                // When ignoreRemoteDesktop is true, a session whose station name begins with this
                // prefix (ignoring case) is skipped. For example, "RDP-Tcp#3" is skipped and
                // "Console" is not.
                const string rdpSessionName = "RDP-Tcp";

                this.logger.LogInformation("Enumerating sessions");
                var result = this.wtsMethods.CallWTSEnumerateSessions(serverHandle, 0, 1, ref sessionInfoPtr, ref sessionCount);
                int dataSize = Marshal.SizeOf(typeof(WindowsNativeMethods.WTS_SESSION_INFO));
                IntPtr currentSession = sessionInfoPtr;

                if (result != 0)
                {
                    try
                    {
                        this.logger.LogInformation("Querying active session. Existing sessions: {Sessioncount}", sessionCount);
                        for (int i = 0; i < sessionCount; ++i)
                        {
                            try
                            {
                                var siPointer = currentSession;
                                var structure = Marshal.PtrToStructure(siPointer, typeof(WindowsNativeMethods.WTS_SESSION_INFO));
                                currentSession += dataSize;
                                if (structure is not WindowsNativeMethods.WTS_SESSION_INFO siInfo)
                                {
                                    continue;
                                }

                                var user = siInfo.state;
                                if (user != WindowsNativeMethods.WTS_CONNECTSTATE_CLASS.WTSActive)
                                {
                                    continue;
                                }

                                if (ignoreRemoteDesktop)
                                {
                                    if (!string.IsNullOrEmpty(siInfo.pWinStationName) && siInfo.pWinStationName.StartsWith(rdpSessionName, StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        continue;
                                    }
                                }

                                // sessionId is set before the name lookups, so it names the
                                // session that was tried last.
                                sessionId = siInfo.sessionId;
                                this.logger.LogInformation("Active session ID: {SiSessionid}; Name={SiPwinstationname}", siInfo.sessionId, siInfo.pWinStationName);
                                // Each successful query allocates a buffer that must be released
                                // with CallWTSFreeMemory. A failed query moves on to the next
                                // active session instead of returning.
                                var result1 = this.wtsMethods.CallWTSQuerySessionInformation(serverHandle, siInfo.sessionId, WindowsNativeMethods.WTS_INFO_CLASS.WTSUserName, out IntPtr userPwr, out var bytesReturned);
                                if (!result1)
                                {
                                    var error = Marshal.GetLastWin32Error();
                                    this.logger.LogInformation("Error getting user name info. ERROR: {Error}", error);
                                    continue;
                                }

                                // The string is copied out before the buffer is freed, because
                                // reading userPwr after the free would read released memory.
                                sUsrName = Marshal.PtrToStringAnsi(userPwr);
                                this.wtsMethods.CallWTSFreeMemory(userPwr);

                                var result2 = this.wtsMethods.CallWTSQuerySessionInformation(serverHandle, siInfo.sessionId, WindowsNativeMethods.WTS_INFO_CLASS.WTSDomainName, out IntPtr domainPwr, out bytesReturned);
                                if (!result2)
                                {
                                    var error = Marshal.GetLastWin32Error();
                                    this.logger.LogInformation("Error getting user domain info. ERROR: {Error}", error);
                                    continue;
                                }

                                var sDomain = Marshal.PtrToStringAnsi(domainPwr);
                                this.wtsMethods.CallWTSFreeMemory(domainPwr);

                                // Joins the two parts with a backslash. For example, domain "LAB"
                                // and user "op1" give "LAB\op1", which IsUserAnAdministrator can
                                // split again.
                                return sDomain + "\\" + sUsrName;
                            }
                            catch (Exception e)
                            {
                                this.logger.LogError(e, "Error while querying active session information. Iteration: {I}", i);
                            }
                        }
                    }
                    finally
                    {
                        if (sessionInfoPtr != IntPtr.Zero)
                        {
                            this.wtsMethods.CallWTSFreeMemory(sessionInfoPtr);
                        }
                    }
                }
                else
                {
                    int ret = Marshal.GetLastWin32Error();
                    this.logger.LogInformation("Error getting processes information. Error: {Error}", ret);
                }
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Error getting processes information");
            }
            finally
            {
                this.wtsMethods.CallWTSCloseServer(serverHandle);
            }

            // An empty result means either that enumeration failed or that no qualifying session
            // returned both a user and a domain.
            return string.Empty;
        }

        /// <summary>
        /// Check if user is an admin.
        /// </summary>
        /// <param name="username">user name.</param>
        /// <returns>true if user is admin.</returns>
        [SupportedOSPlatform("windows")]
        public bool IsUserAnAdministrator(string username)
        {
            // Splits on the last backslash. "LAB\op1" gives domain "LAB" and name "op1". For
            // "op1", LastIndexOf returns -1, Math.Max turns that into an empty domain, and
            // Substring(0) keeps the whole name.
            var separatorIndex = username.LastIndexOf('\\');
            var domain = username.Substring(0, Math.Max(separatorIndex, 0));
            username = username.Substring(username.LastIndexOf('\\') + 1);
            var machineName = Environment.MachineName;
            using DirectoryEntry localMachine = new ("WinNT://" + machineName);
            // Takes the Administrators group name from its well-known SID, so the lookup works
            // when the group name is localized. The translated account reads BUILTIN\name, and
            // only the part after the last backslash is kept.
            var lastIndexOf = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Translate(typeof(NTAccount)).Value.Split('\\').Last();
            using DirectoryEntry admGroup = localMachine.Children.Find(lastIndexOf, "Group");
            // The Members call goes through ADSI. Each returned object is wrapped in a
            // DirectoryEntry so its Name and Path can be read, and each wrapper is disposed per
            // iteration.
            if (admGroup.Invoke("Members", null) is IEnumerable admins)
            {
                foreach (object groupMember in admins)
                {
                    using DirectoryEntry member = new DirectoryEntry(groupMember);
                    var name = member.Name;
                    // Names are compared ignoring case. When a domain was given, the member's
                    // WinNT path must also end in /domain/name, for example ".../LAB/op1", so a
                    // same-named account from another domain does not match. With no domain, any
                    // member with that name matches.
                    if (username.Equals(name, StringComparison.CurrentCultureIgnoreCase)
                        && (domain.Length == 0 || member.Path.EndsWith("/" + domain + "/" + name, StringComparison.OrdinalIgnoreCase)))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Check's if the active user is an admin.
        /// </summary>
        /// <returns>true if user is admin.</returns>
        [SupportedOSPlatform("windows")]
        public bool IsActiveSessionAdmin(out int sessionId, out string userName)
        {
            // Passes false so that a remote desktop session can also supply the user. If no user
            // is found, the empty name goes on to the group check.
            userName = this.GetActiveUsername(out sessionId, false);
            return this.IsUserAnAdministrator(userName);
        }

        /// <summary>
        /// Writes a primary token for the session user into phUserToken and returns true only if
        /// the duplication succeeds. The caller owns phUserToken and must close it. The
        /// intermediate token from the session query is always closed here. A null session id is
        /// first resolved through GetActiveSessionId.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private bool GetSessionUserToken(ref IntPtr phUserToken, int? activeSessionId)
        {
            var bResult = false;
            var hImpersonationToken = IntPtr.Zero;
            if (activeSessionId == null)
            {
                activeSessionId = this.GetActiveSessionId();
            }

            if (activeSessionId != null)
            {
                try
                {
                    // A non-zero rc means the token of the user logged on to that session was
                    // obtained.
                    var rc = this.wtsMethods.CallWTSQueryUserToken((uint)activeSessionId.Value, ref hImpersonationToken);
                    if (rc != 0)
                    {
                        // nLength carries the structure size that the native call checks. The
                        // other fields stay zeroed, so no descriptor is set and the handle is not
                        // inheritable.
                        SECURITY_ATTRIBUTES sa = default;
                        sa.nLength = (uint)Marshal.SizeOf(sa);
                        // Duplicates as a TokenPrimary token, the kind of token that process
                        // creation under another user's identity takes.
                        bResult = this.impersonation.CallDuplicateTokenEx(
                            hImpersonationToken,
                            0,
                            ref sa,
                            SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation,
                            TOKEN_TYPE.TokenPrimary,
                            ref phUserToken);
                        if (!bResult)
                        {
                            var error = Marshal.GetLastWin32Error();
                            this.logger.LogInformation("DuplicateToken failed. Error code: {Errorcode}.", error);
                        }
                    }
                    else
                    {
                        var error = Marshal.GetLastWin32Error();
                        this.logger.LogInformation("QueryUserToken failed. Error code: {Errorcode}.", error);
                    }
                }
                catch (Exception ex)
                {
                    this.logger.LogInformation("Failed to get user token. Error: {ExMessage}.", ex.Message);
                }
                finally
                {
                    if (hImpersonationToken != IntPtr.Zero)
                    {
                        this.impersonation.CallCloseHandle(hImpersonationToken);
                    }
                }
            }
            else
            {
                this.logger.LogInformation("There is no active session.");
            }

            return bResult;
        }

        /// <summary>
        /// Run a process in the the active user session.
        /// </summary>
        /// <param name="appPath">Process to start.</param>
        /// <param name="args">Arguments.</param>
        /// <param name="processName">name of the process.</param>
        /// <param name="processId">Id of the process.</param>
        /// <param name="activeSessionId">Active session id.</param>
        /// <param name="timeInSecondsToWaitFor">Time in seconds to wait for process to terminate.</param>
        /// <returns>true if process created correctly.</returns>
        [SupportedOSPlatform("windows")]
        public bool RunAsActiveSessionUser(string appPath, string args, string processName, out int processId, int? activeSessionId = null, uint? timeInSecondsToWaitFor = null)
        {
            // Discards the exit code and reports only whether the process was spawned.
            // waitForProcResult keeps its default of false, so there is no wait and
            // timeInSecondsToWaitFor has no effect.
            var processInformation = this.RunAsActiveSessionUserWithProcResult(appPath, args, processName, out processId, activeSessionId, timeInSecondsToWaitFor);
            return processInformation.successfullySpawned;
        }

        /// <summary>
        /// Run a process in the the active user session.
        /// </summary>
        /// <param name="appPath">Process to start.</param>
        /// <param name="args">Arguments.</param>
        /// <param name="processName">name of the process.</param>
        /// <param name="processId">Id of the process.</param>
        /// <param name="activeSessionId">Active session id.</param>
        /// <param name="timeInSecondsToWaitFor">Time in seconds to wait for process to terminate.</param>
        /// <param name="waitForProcResult">Wait for proc result.</param>
        /// <returns>Process result.</returns>
        [SupportedOSPlatform("windows")]
        public ProcResult RunAsActiveSessionUserWithProcResult(string appPath, string args, string processName, out int processId, int? activeSessionId = null, uint? timeInSecondsToWaitFor = null, bool waitForProcResult = false)
        {
            // processId stays -1 and result stays default (not spawned) when appPath is null, when
            // no session can be resolved, or when the cleaned path is empty.
            processId = -1;
            ProcResult result = default;
            if (appPath != null)
            {
                if (activeSessionId == null)
                {
                    activeSessionId = this.GetActiveSessionId();
                }

                if (activeSessionId != null)
                {
                    // Removes quotes and trailing arguments so that only the executable path is
                    // passed as the application name.
                    var appPath1 = this.GetPathWithoutArguments(appPath);
                    if (string.IsNullOrEmpty(appPath1) == false)
                    {
                        this.logger.LogInformation("resolved path = {Resolvedpath}", HttpUtility.HtmlEncode(appPath1));
                        var commandline = GetCommandLine(appPath1, args);
                        this.logger.LogInformation("Command line = {Commandline}", HttpUtility.HtmlEncode(commandline));

                        // lpDesktop names the interactive window station and its default desktop,
                        // so the process runs on the desktop the session user sees.
                        STARTUPINFO startupInfo = new ()
                        {
                            wShowWindow = 0,
                            lpDesktop = @"winsta0\default",
                        };
                        PROCESS_INFORMATION procInfo = default;
                        var hUserToken = IntPtr.Zero;
                        // CREATE_NO_WINDOW keeps a console window from appearing.
                        // CREATE_UNICODE_ENVIRONMENT is set because the environment block built
                        // from the user token is Unicode.
                        uint dwCreationFlags = 0x08000000 /*CREATE_NO_WINDOW*/ | 0x00000400 /*CREATE_UNICODE_ENVIRONMENT*/;
                        var pEnv = IntPtr.Zero;
                        try
                        {
                            // The token and the environment block are acquired in this order, and
                            // the finally below releases whichever of them were obtained.
                            if (this.GetSessionUserToken(ref hUserToken, activeSessionId) == true)
                            {
                                // Builds the environment block from the session user's token, so
                                // the child process sees that user's variables rather than the
                                // service's.
                                if (this.impersonation.CallCreateEnvironmentBlock(ref pEnv, hUserToken, waitForProcResult))
                                {
                                    // cb must carry the structure size before the process-creation
                                    // call reads the structure.
                                    startupInfo.cb = (uint)Marshal.SizeOf(startupInfo);
                                    SECURITY_ATTRIBUTES saProcess = default;
                                    saProcess.nLength = (uint)Marshal.SizeOf(saProcess);
                                    SECURITY_ATTRIBUTES saThread = default;
                                    saThread.nLength = (uint)Marshal.SizeOf(saThread);
                                    // appPath1 is given both as the application name and, quoted,
                                    // as the first token of commandline, followed by args.
                                    if (this.impersonation.CallCreateProcessAsUser(
                                        hUserToken, // client's access token
                                        appPath1,   // file to execute
                                        commandline, // command line
                                        ref saProcess,     // pointer to process SECURITY_ATTRIBUTES
                                        ref saThread,    // pointer to thread SECURITY_ATTRIBUTES
                                        false,      // handles are not inheritable
                                        dwCreationFlags, // creation flags
                                        pEnv,        // pointer to new environment block
                                        null,            // name of current directory
                                        ref startupInfo,       // pointer to STARTUPINFO structure
                                        ref procInfo))
                                    {
                                        result.successfullySpawned = true;
                                        // dwProcessId is unsigned and is cast to fit the int out
                                        // parameter.
                                        processId = (int)procInfo.dwProcessId;
                                        this.logger.LogInformation("Process has been started. ProcessId: {ProcinfoDwprocessid}", procInfo.dwProcessId);
                                    }
                                    else
                                    {
                                        result.successfullySpawned = false;
                                        var error = Marshal.GetLastWin32Error();
                                        this.logger.LogInformation("CreateProcessAsUser failed. Error Code: {Errorcode}", error);
                                    }
                                }
                                else
                                {
                                    result.successfullySpawned = false;
                                    var error = Marshal.GetLastWin32Error();
                                    this.logger.LogInformation("CreateEnvironmentBlock failed. Error Code: {Errorcode}", error);
                                }
                            }
                            else
                            {
                                result.successfullySpawned = false;
                                var error = Marshal.GetLastWin32Error();
                                this.logger.LogInformation("GetSessionUserToken failed. Error Code: {Errorcode}", error);
                            }
                        }
                        catch (Exception ex)
                        {
                            result.successfullySpawned = false;
                            this.logger.LogError(ex, "Failed to spawn process in user session");
                        }
                        finally
                        {
                            // The token and the environment block are released first, then the
                            // thread handle. The process handle stays open until after the
                            // optional wait, because both the wait and the exit-code read use it.
                            if (hUserToken != IntPtr.Zero)
                            {
                                this.impersonation.CallCloseHandle(hUserToken);
                            }

                            if (pEnv != IntPtr.Zero)
                            {
                                this.impersonation.CallDestroyEnvironmentBlock(pEnv);
                            }

                            if (procInfo.hThread != IntPtr.Zero)
                            {
                                this.impersonation.CallCloseHandle(procInfo.hThread);
                            }

                            if (waitForProcResult == true)
                            {
                                // Seconds are converted to milliseconds, so 30 becomes 30000 and 0
                                // means no wait at all. A missing timeout becomes 0xFFFFFFFF, an
                                // infinite wait. A return value of 0xFFFFFFFF marks a failed wait.
                                // A timeout returns a different value and falls through to the
                                // exit-code read.
                                if (0xFFFFFFFF == this.wtsMethods.CallWaitForSingleObject(procInfo.hProcess, timeInSecondsToWaitFor.HasValue ? timeInSecondsToWaitFor.Value * 1000 : 0xFFFFFFFF))
                                {
                                    var error = Marshal.GetLastWin32Error();
                                    this.logger.LogInformation("WaitForSingleObject failed. Error Code: {Errorcode}", error);
                                    result.successfullySpawned = false;
                                }
                                else if (!this.wtsMethods.CallGetExitCodeProcess(procInfo.hProcess, out result.exitCode))
                                {
                                    var error = Marshal.GetLastWin32Error();
                                    this.logger.LogInformation("GetExitCodeProcess failed. Error Code: {Errorcode}", error);
                                    result.successfullySpawned = false;
                                }
                            }

                            // Closed last, after the wait and exit-code read above have finished
                            // with the handle.
                            if (procInfo.hProcess != IntPtr.Zero)
                            {
                                this.impersonation.CallCloseHandle(procInfo.hProcess);
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the executable path with its arguments removed. Ends are trimmed of quotes,
        /// spaces and slashes, environment variables are expanded, the path is lowercased, and "//"
        /// and "/" become "-", so an argument like "/q" is not split as a directory. For example,
        /// "C:\Tools\app.exe /q" becomes "c:\tools\app.exe -q", the file name "app.exe -q" matches
        /// "app.exe ", and the result is "c:\tools\app.exe". With no whitespace after the extension
        /// the whole file name is kept. On an exception the original fullpath is returned
        /// unchanged.
        /// </summary>
        private string GetPathWithoutArguments(string fullpath)
        {
            var result = fullpath;
            try
            {
                var replace = Environment.ExpandEnvironmentVariables(fullpath.Trim(['"', ' ', '\'', '\\'])).ToLowerInvariant().Replace("//", "-").Replace('/', '-');
                var directoryName = Path.GetDirectoryName(replace);
                var fileName = Path.GetFileName(replace);
                var match = Regex.Match(fileName, @"([A-Za-z0-9\-+=\s\.!%&$@{}\[\]'_])+\.([A-Za-z0-9\-+=!%&$@{}\[\]'_])+\s", RegexOptions.IgnoreCase).Value;
                if (match == string.Empty)
                {
                    match = fileName;
                }
                else
                {
                    // Drops the single whitespace character that the pattern requires after the
                    // extension.
                    match = match[..^1];
                }

                // GetDirectoryName returns null for a root path, so the cleaned file name is used
                // on its own.
                if (directoryName == null)
                {
                    result = match;
                }
                else
                {
                    result = Path.Combine(directoryName, match);
                }
            }
            catch (Exception e)
            {
                this.logger.LogError(e, "Fail to read from the path + {Fullpath}", HttpUtility.HtmlEncode(fullpath));
            }

            return result;
        }

        /// <summary>
        /// Wraps appPath in double quotes unless it already starts or ends with one, so a path
        /// containing spaces stays a single token, and then appends args after a space. For
        /// example, "c:\tools\app.exe" with "-q" gives "\"c:\tools\app.exe\" -q". An empty appPath
        /// gives an empty string.
        /// </summary>
        private static string GetCommandLine(string appPath, string args)
        {
            string result = string.Empty;
            if (!string.IsNullOrEmpty(appPath))
            {
                StringBuilder commandLine = new StringBuilder();
                if (!appPath.StartsWith('\"'))
                {
                    commandLine.Append('"');
                }

                commandLine.Append(appPath);
                if (!appPath.EndsWith('\"'))
                {
                    commandLine.Append('"');
                }

                if (!string.IsNullOrEmpty(args))
                {
                    commandLine.Append($" {args}");
                }

                result = commandLine.ToString();
            }

            return result;
        }
    }
}
