/*
 * Extension methods that wire the DFU execution feature into a Microsoft dependency-injection
 * container. Each method returns the same collection so calls can be chained at startup. The core
 * services and two hosted services come from one method. Configuration sections bind to option
 * types one method at a time. The desktop installer variant and the stuck-DFU recovery service are
 * added by separate opt-in methods. The aliases below make names such as HttpClient and Process
 * resolve to the project's wrapper types instead of same-named framework types.
 */
using LensControlService.DfuExecution;
using LensControlService.DfuExecution.Configuration;
using LensControlService.DfuExecution.Executor;
using LensControlService.DfuExecution.ServiceUpdate;
using LensControlService.DfuExecution.ServiceUpdate.ServiceUpdateOptions;
using LensControlService.DfuExecution.SoftwareUpdate;
using LensControlService.DfuExecution.SoftwareUpdate.LensDesktop;
using LensControlService.Executors;
using LensControlService.Interfaces;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using EventAwaiter = LensControlService.Utilities.EventAwaiter.EventAwaiter;
using HttpClient = LensControlService.Utilities.Wrappers.HttpClient;
using IEventAwaiter = LensControlService.Interfaces.IEventAwaiter;
using IHttpClient = LensControlService.Interfaces.IHttpClient;
using IProcess = LensControlService.Interfaces.IProcess;
using LensControlServiceUpdater = LensControlService.DfuExecution.ServiceUpdate.LensControlServiceUpdater;
using Process = LensControlService.Utilities.Wrappers.Process.Process;
using StaticProcess = LensControlService.Utilities.Wrappers.Process.StaticProcess;

namespace LensControlService
{
    public static partial class DependencyInjection
    {
        /// <summary>
        /// Transient registrations give a new instance on every resolution, while singletons share
        /// one instance for the container's lifetime. A singleton that depends on a transient keeps
        /// that one transient instance for its whole life. The two hosted services are started and
        /// stopped by the generic host together with the application.
        /// </summary>
        public static IServiceCollection UseDfuExecution(this IServiceCollection services)
        {
            return services
                .AddTransient<ISoftwareComponentUpdater, SoftwareComponentUpdater>()
                .AddTransient<ISoftwareUpdateHandler, SoftwareUpdateHandler>()
                .AddSingleton<IDfuSupportedDevicesHelper, DfuSupportedDevicesHelper>()
                .AddSingleton<IExecutorVersionLogger, ExecutorVersionLogger>()
                .AddSingleton<IHttpClient, HttpClient>()
                .AddTransient<IExecutor, DfuExecutor>()
                .AddTransient<IEventAwaiter, EventAwaiter>()
                .AddSingleton<IStaticProcess, StaticProcess>()
                .AddTransient<IProcess, Process>()
                .AddSingleton<IFirmwareVersionGetter, FirmwareVersionGetter>()
                .AddTransient<ILocalDfuRepository, LocalDfuRepository>()
                .AddSingleton<ISilentUpdateManagerFactory, SilentUpdateManagerFactory>()
                .AddTransient<ILensControlServiceUpdater, LensControlServiceUpdater>()
                .AddHostedService<DfuExecutionBackgroundService>()
                .AddHostedService<LensDesktopSoftwareUpdateBackgroundService>();
        }

        public static IServiceCollection UseDfuOptions(this IServiceCollection services, IConfiguration configuration)
        {
            // GetSection never returns null, so a missing "Dfu" section binds nothing and
            // DfuOptions keeps its default property values. The section name must match the
            // configuration key exactly, apart from case.
            return services.Configure<DfuOptions>(configuration.GetSection("Dfu"));
        }

        public static IServiceCollection UseServiceOptions(this IServiceCollection services, IConfiguration configuration)
        {
            return services.Configure<ServiceOptions>(configuration.GetSection("Service"));
        }

        public static IServiceCollection UseAutomaticUpdateWindowOptions(this IServiceCollection services, IConfiguration configuration)
        {
            return services.Configure<AutomaticUpdateWindowOptions>(configuration.GetSection("AutomaticUpdateWindow"));
        }

        public static IServiceCollection UseSilentAudioOptions(this IServiceCollection services, IConfiguration configuration)
        {
            return services.Configure<SilentAudioOptions>(configuration.GetSection("SilentAudio"));
        }

        public static IServiceCollection UseServiceUpdateOptions(this IServiceCollection services, IConfiguration configuration)
        {
            return services.Configure<ServiceAutomaticUpdateOptions>(configuration.GetSection("ServiceUpdate"));
        }

        /// <summary>
        /// Both installer methods register ILensDesktopInstaller. If both are called, resolving one
        /// instance yields whichever was registered last, while an IEnumerable of the interface
        /// yields both.
        /// </summary>
        public static IServiceCollection UseWindowsDesktopInstaller(this IServiceCollection services)
        {
            return services.AddTransient<ILensDesktopInstaller, LensDesktopInstaller>();
        }

        public static IServiceCollection UseMacDesktopInstaller(this IServiceCollection services)
        {
            return services.AddTransient<ILensDesktopInstaller, MacLensDesktopInstaller>();
        }

        /// <summary>
        /// Kept apart from UseDfuExecution so the recovery background service runs only in hosts
        /// that call this method.
        /// </summary>
        public static IServiceCollection UseStuckDfuRecovery(this IServiceCollection services)
        {
            return services.AddHostedService<StuckDfuRecoveryBackgroundService>();
        }
    }
}
