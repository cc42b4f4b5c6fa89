using System.Management;
using LensControlService.Interfaces;
using LensControlService.Utilities.Logging;
using Microsoft.Extensions.Logging;
using System.Web;

namespace LensControlService.Utilities.ProcessWatcher;

/// <summary>
/// Information about an application and how it is started.
/// </summary>
public sealed class AppDetails
{
    public string FileName { get; set; }
    public string FileLocation { get; set; }
    public string Arguments { get; set; }
    public string Manufacturer { get; set; }
    public int ProcessId { get; set; }
    public int SessionId { get; set; }
    public string OriginalFileName { get; set; }
    public ApplicationStartMode StartMode { get; set; }
}

/// <summary>
/// Provides the ability to launch a process
/// </summary>
public sealed class WindowsAppLauncher(
    ILogger<WindowsAppLauncher> logger,
    IUserSessionHelper userSessionHelper,
    IStaticProcess staticProcess,
    Func<string, IManagementObjectSearcher> searcherFactory) : IAppLauncher
{
    /// <summary>
    /// Gets the process id for the specified file name.
    /// </summary>
    /// <param name="fileName">Name of the file.</param>
    /// <returns>The process ID.  Will return -1 if the process is not found</returns>
    public int GetProcessId(string fileName)
    {
        logger.LogDebug("GetProcessId requested. FileName={FileName}",
            Logger.SanitizeForLogs(fileName));

        var processId = -1;

        // EscapeWql keeps a quote or backslash in the file name from ending the WQL string
        // literal. When nothing matches, processId stays -1.
        var query = "SELECT ProcessId FROM Win32_Process WHERE Name = '" + EscapeWql(fileName) + "'";
        try
        {
            using var searcher = searcherFactory(query);
            // Only the first match is used. When several processes share the name, the id is
            // whichever one WMI lists first.
            using var results = searcher.Get().FirstOrDefault();
            if (results is not null)
            {
                // If the value does not parse, foundProcessId is 0, so 0 is returned rather than
                // -1.
                _ = int.TryParse(results.GetPropertyValue("ProcessId"), out var foundProcessId);
                processId = foundProcessId;
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "Unable to get process id. FileName={FileName}",
                Logger.SanitizeForLogs(fileName));
        }

        logger.LogDebug("GetProcessId returning. FileName={FileName} ProcessId={ProcessId}",
            Logger.SanitizeForLogs(fileName),
            processId);

        return processId;
    }

    /// <summary>
    /// Kills the running instance of the application.
    /// </summary>
    /// <param name="processId">The process id.</param>
    /// <returns>True if the process was terminated or was not running; otherwise false.</returns>
    public bool Terminate(int processId)
    {
        logger.LogInformation("Terminate requested. ProcessId={ProcessId}", processId);

        // Covers the -1 that Start and GetProcessId return when nothing was found or started.
        if (processId <= 0)
        {
            // Already terminated ( or never started ).
            return true;
        }

        try
        {
            // An ArgumentException from here means no process has this id, which counts as already
            // terminated. Other exceptions are not caught and reach the caller.
            var instance = staticProcess.GetProcessById(processId);
            instance.Kill();
            instance.Close();
        }
        catch (ArgumentException noLongerRunning)
        {
            logger.LogInformation(noLongerRunning,
                "Process not running. ProcessId={ProcessId}",
                processId);
            return true;
        }
        return true;
    }

    /// <summary>
    /// Starts the specified application
    /// </summary>
    /// <param name="appDetails">Information about the application and its startup properties.</param>
    /// <param name="sessionId">The session id for which the application should be started in.</param>
    /// <param name="runAsCurrentUser">
    /// True to start the process as the active session user without naming a session; false to start
    /// it as the user of the specified session.
    /// </param>
    /// <returns>The process id of the newly started application.  -1 is returned if the application could not be started.</returns>
    public int Start(AppDetails appDetails, int sessionId = 0,
        bool runAsCurrentUser = false)
    {
        var processId = -1;

        try
        {
            // Both parts are required before Path.Combine. A rooted FileName would make Combine
            // ignore FileLocation.
            if (string.IsNullOrEmpty(appDetails.FileLocation) ||
                string.IsNullOrEmpty(appDetails.FileName))
            {
                logger.LogWarning(
                    "Cannot start application: FileLocation or FileName is null or empty.");
                return processId;
            }

            var executablePath = Path.Combine(appDetails.FileLocation, appDetails.FileName);
            // Null arguments are passed on as an empty string.
            var args = appDetails.Arguments ?? string.Empty;

            // Check for single instance
            if (appDetails.StartMode.HasFlag(ApplicationStartMode.SingleInstance))
            {
                // This may kill instances running in other sessions. A returned id means an
                // instance is reused and nothing new is started.
                processId = IsRunningInSession(sessionId, appDetails);
            }

            // Without SingleInstance, processId is still -1 here, so a new process is always
            // started.
            if (processId < 0)
            {
                if (runAsCurrentUser)
                {
                    // sessionId is not passed on here; it was only used for the single-instance
                    // check above.
                    processId = StartAsCurrentUser(executablePath, args, appDetails.FileName);
                }
                else
                {
                    processId = StartAsActiveSession(executablePath, args, appDetails.FileName, sessionId);
                }
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to start application.");
        }

        return processId;
    }

    private int StartAsCurrentUser(string executablePath, string args, string fileName)
    {
        var processId = -1;

        try
        {
            logger.LogInformation(
                "Starting executable as current user. Path={ExecutablePath} Name={FileName}",
                HttpUtility.HtmlEncode(executablePath), HttpUtility.HtmlEncode(fileName));

            // The out value may already be set when the helper throws, so the catch forces it back
            // to -1.
            userSessionHelper.RunAsActiveSessionUser(executablePath, args, fileName, out processId);
        }
        catch (Exception e)
        {
            logger.LogError(e,
                "Failed to start as current user. Path={ExecutablePath} Name={FileName}",
                HttpUtility.HtmlEncode(executablePath), HttpUtility.HtmlEncode(fileName));
            processId = -1;
        }

        return processId;
    }

    private int StartAsActiveSession(string executablePath, string args, string fileName, int sessionId)
    {
        var processId = -1;

        try
        {
            logger.LogInformation(
                "Starting executable as active session user. Path={ExecutablePath} Name={FileName} SessionId={SessionId}",
                HttpUtility.HtmlEncode(executablePath), HttpUtility.HtmlEncode(fileName), sessionId);

            userSessionHelper.RunAsActiveSessionUser(executablePath, args, fileName, out processId, sessionId);
        }
        catch (Exception e)
        {
            logger.LogError(e,
                "Failed to start executable as active session user. Path={ExecutablePath} Name={FileName} SessionId={SessionId}",
                HttpUtility.HtmlEncode(executablePath), HttpUtility.HtmlEncode(fileName), sessionId);
            processId = -1;
        }

        return processId;
    }

    /// <summary>
    /// Enumerates all running instances of the specified application within the session
    /// in which we want to run our application.  If we find another instance of the application
    /// in a different session, we must kill it as it was likely the process started by the system
    /// prior to a user logging in. At the time the system starts an application, the session
    /// is the session 0.  When a user finally logs in, the session goes from 0 to 1 and the
    /// system starts another instance of the process under a different session, which our application
    /// will be in session 1 under the same user context.  This creates the scenario we need to handle.
    /// </summary>
    /// <param name="sessionId">The session identifier.</param>
    /// <param name="appDetails">The application details.</param>
    /// <returns>The process Id of the first running instance of the application found within the specified session</returns>
    private int IsRunningInSession(int sessionId, AppDetails appDetails)
    {
        var processId = -1;

        try
        {
            // Only Name, ProcessId, SessionId and ThreadCount are read below; CommandLine is
            // fetched but unused.
            var query = "SELECT Name,ProcessId,SessionId,CommandLine,ThreadCount FROM Win32_Process WHERE Name = '" +
                        EscapeWql(appDetails.FileName) +
                        "'";
            using var searcher = searcherFactory(query);
            foreach (var managementObject in searcher.Get())
            {
                _ = int.TryParse(managementObject.GetPropertyValue("ProcessId"),
                    out var existingProcessId);
                _ = int.TryParse(managementObject.GetPropertyValue("SessionId"),
                    out var existingSessionId);
                // A missing or unparsable ThreadCount does not skip the entry; only a reported
                // zero does.
                var isThreadCountProvided = int.TryParse(managementObject.GetPropertyValue("ThreadCount"),
                    out var existingThreadCount);

                // Entries reporting zero threads are neither reused nor killed.
                if (isThreadCountProvided && existingThreadCount == 0)
                {
                    logger.LogWarning(
                        "Skipping process snapshot candidate with zero threads. Name={FileName} ExistingProcessId={ProcessId} ExistingSessionId={ExistingSessionId} ThreadCount={ThreadCount}. This is most likely a WER process snapshot.",
                        Logger.SanitizeForLogs(appDetails.FileName ?? string.Empty),
                        existingProcessId, existingSessionId, existingThreadCount);
                    continue;
                }

                if (existingSessionId != sessionId)
                {
                    // A session 0 instance of a System-mode app is reused as is and ends the
                    // search, without checking the remaining entries.
                    if (existingSessionId == 0 &&
                        appDetails.StartMode.HasFlag(ApplicationStartMode.System))
                    {
                        logger.LogDebug(
                            "System instance already running. Name={FileName} ExistingProcessId={ProcessId} ExistingSessionId={ExistingSessionId}",
                            Logger.SanitizeForLogs(appDetails.FileName ?? string.Empty),
                            existingProcessId, existingSessionId);
                        processId = existingProcessId;
                        break;
                    }

                    // The wrong instance of the program running is running.  Kill it.
                    logger.LogDebug(
                        "Single instance running in different session. Killing. Name={FileName} ExistingProcessId={ProcessId} ExistingSessionId={ExistingSessionId}",
                        Logger.SanitizeForLogs(appDetails.FileName ?? string.Empty),
                        existingProcessId, existingSessionId);
                    // The scan continues after a kill. If the kill throws, the catch below ends
                    // the scan with processId still -1, so Start launches a new instance.
                    staticProcess.GetProcessById(existingProcessId).Kill();
                }
                else
                {
                    logger.LogDebug(
                        "Single instance already in current session. Name={FileName} ExistingProcessId={ProcessId} SessionId={ExistingSessionId}",
                        Logger.SanitizeForLogs(appDetails.FileName ?? string.Empty),
                        existingProcessId, existingSessionId);
                    // processId is only assigned right before a break. Any earlier exit therefore
                    // leaves -1.
                    processId = existingProcessId;
                    break;
                }
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "Unable to enumerate process. Name={FileName}",
                Logger.SanitizeForLogs(appDetails.FileName ?? string.Empty));
        }

        return processId;
    }

    /// <summary>
    /// Escapes a value for use inside a single-quoted WQL string literal.
    /// </summary>
    private static string EscapeWql(string value)
    {
        // Backslashes are doubled first so the backslash added before each quote is not doubled
        // again. For example, a\b'c becomes a\\b\'c. Null becomes empty.
        return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
    }
}
