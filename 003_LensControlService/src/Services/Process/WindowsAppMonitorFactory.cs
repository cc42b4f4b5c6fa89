/*
 * Builds a new WindowsAppMonitor on each call, handing it the logger, session helper, launcher,
 * signature validator and watcher factory this factory was given.
 */
using LensControlService.Interfaces;
using LensControlService.Interfaces.Validation;
using Microsoft.Extensions.Logging;
using System.Management;

namespace LensControlService.Utilities.ProcessWatcher;

public sealed class WindowsAppMonitorFactory(ILogger<WindowsAppMonitor> logger,
                                        IUserSessionHelper userSessionHelper,
                                        IAppLauncher appLauncher,
                                        ISignatureValidation signatureValidation,
                                        Func<ManagementEventWatcher, IManagementEventWatcher> watcherFactory) : IAppMonitorFactory
{

    /// <inheritdoc/>
    public IAppMonitor CreateAppMonitor() => new WindowsAppMonitor(logger, userSessionHelper, appLauncher, signatureValidation, watcherFactory);
}
