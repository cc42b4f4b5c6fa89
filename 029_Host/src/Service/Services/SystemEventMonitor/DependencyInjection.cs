/*
 * Registers the system event services. One platform method supplies the IPowerEventWatcher, and
 * UseSystemEvents adds the hosted service that consumes it plus the network availability
 * singletons.
 */
using Microsoft.Extensions.DependencyInjection;
using SystemEventMonitor;
using LensControlService.SystemEventMonitor;

namespace LensControlService
{
    public static partial class DependencyInjection
    {
        /// <summary>
        /// The Windows watcher depends on ISystemEvents, so that wrapper is registered here too.
        /// The Mac watcher needs no such dependency.
        /// </summary>
        public static IServiceCollection UseWindowsSystemEvents(this IServiceCollection services)
        {
            return services
                .AddSingleton<IPowerEventWatcher, WindowsPowerEventWatcher>()
                .AddSingleton<ISystemEvents, WindowsSystemEventsWrapper>();
        }

        public static IServiceCollection UseMacSystemEvents(this IServiceCollection services)
        {
            return services
                .AddSingleton<IPowerEventWatcher, MacPowerEventWatcher>();
        }

        /// <summary>
        /// The hosted service needs an IPowerEventWatcher, so one of the platform methods must also
        /// be called.
        /// </summary>
        public static IServiceCollection UseSystemEvents(this IServiceCollection services)
        {
            services
                .AddHostedService<SystemEventsBackgroundService>()
                .AddSingleton<INetworkAvailabilityStateSource, NetworkAvailabilityStateSource>()
                .AddSingleton<INetworkChangeEvents, NetworkChangeEventsWrapper>();
            return services;
        }
    }
}
