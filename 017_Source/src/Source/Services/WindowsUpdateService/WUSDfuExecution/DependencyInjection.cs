/*
 * Registers the components of DFU execution with the dependency container: shared singleton
 * helpers, a hosted background service and bound options.
 */
using LensControlService.Interfaces;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Impersonation;
using LensControlService.Utilities.Wrappers;
using LensControlService.WUSDfuExecution;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static partial class DependencyInjection
{
    public static IServiceCollection UseWUSDfuExecution(this IServiceCollection services)
    {
        services.AddSingleton<IFileSystemWatcher, LensControlService.Utilities.Wrappers.FileSystemWatcher>();
        services.AddSingleton<IImpersonationImportedMethodsHelper, ImpersonationImportedMethodsHelper>();
        services.AddSingleton<IProcessServices, WindowsProcessServices>();
        services.AddSingleton<IWindowsIdentity, WindowsIdentity>();
        services.AddSingleton<UiAppStarter>();

        // The host starts this service at startup and stops it at shutdown.
        services.AddHostedService<DfuMetadataWUSFilesWatcherBackgroundService>();

        // Binds the StandaloneDfu configuration section on first resolution; absent keys keep
        // default values.
        services
            .AddOptions<StandaloneDfuOptions>()
            .BindConfiguration("StandaloneDfu");

        // Returning the collection allows chained registration calls.
        return services;
    }
}
