/*
 * Quotes each parameter, joins them with spaces and asks a new WindowsUserSessionHelper to run the
 * program in the active session. On success, the returned process id becomes a Process that is
 * stored back into the caller's args.
 */
using System.Diagnostics;
using LensControlService.Interfaces;
using LensControlService.Utilities.ProcessWatcher;
using Microsoft.Extensions.Logging;

namespace LensControlService.Utilities.Impersonation;

/// <summary>
/// Starts programs in the active Windows session through <see cref="WindowsUserSessionHelper"/>.
/// </summary>
public sealed class WindowsProcessServices(ILoggerFactory loggerFactory, IImpersonationImportedMethodsHelper impersonation) : IProcessServices
{
    public bool StartProcessAsCurrentUser(ref StartProcessAsCurrentUserArgs args)
    {
        var sessionHelper = new WindowsUserSessionHelper(loggerFactory.CreateLogger<WindowsUserSessionHelper>(), impersonation, new WtsMethods());
        // Example: the parameters a and b c become "a" "b c"; null parameters give an empty
        // argument string.
        var arguments = string.Join(" ", (args.Parameters ?? []).Select(parameter => $"\"{parameter}\""));
        if (!sessionHelper.RunAsActiveSessionUser(args.ProcessCommandLine, arguments, Path.GetFileNameWithoutExtension(args.ProcessCommandLine), out int processId))
        {
            return false;
        }

        args.UserProcess = Process.GetProcessById(processId);
        return true;
    }
}
