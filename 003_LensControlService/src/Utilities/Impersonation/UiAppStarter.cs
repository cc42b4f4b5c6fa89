/*
 * Builds the full path of a program that lies beside the service and asks IProcessServices to
 * start it in the user's session. The result is true only when the start reports success; a false
 * report and an exception are both logged and turned into false.
 */
using LensControlService.Interfaces;
using Microsoft.Extensions.Logging;

namespace LensControlService.Utilities.Impersonation;

/// <summary>
/// Starts the service's user interface programs, which lie beside the service, in the logged-on user's session:
/// the firmware update notification app and the HP Pair app.
/// </summary>
public sealed class UiAppStarter(ILogger<UiAppStarter> logger, IProcessServices processServices)
{
    private const string NotificationAppFileName = "NotificationUi.exe";
    private const string HpPairAppFileName = "HpPairUi.exe";

    /// <summary>
    /// The notification app is started with no arguments.
    /// </summary>
    public bool TryStartNotificationApp() => TryStart(NotificationAppFileName, []);

    public bool TryStartHpPairApp(string[] args) => TryStart(HpPairAppFileName, args);

    private bool TryStart(string fileName, string[] parameters)
    {
        // The program path and the working folder both come from the service's own base folder,
        // never from the caller.
        var args = new StartProcessAsCurrentUserArgs
        {
            ProcessCommandLine = Path.Combine(AppContext.BaseDirectory, fileName),
            ProcessWorkingDirectory = AppContext.BaseDirectory,
            Parameters = parameters,
        };
        try
        {
            if (processServices.StartProcessAsCurrentUser(ref args))
            {
                logger.LogInformation("Started {FileName} in the user's session", fileName);
                return true;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Starting {FileName} in the user's session failed", fileName);
            return false;
        }

        logger.LogWarning("{FileName} could not be started in the user's session", fileName);
        return false;
    }
}
