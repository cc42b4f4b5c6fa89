/*
 * Registers the Windows session-monitoring sources in the service container and adds the hosted
 * service that turns session changes into published events.
 */
using Microsoft.Extensions.DependencyInjection;
using LensControlService.SessionEventMonitor;
using LensControlService.SessionEventMonitor.Interfaces;
using LensControlService.SessionEventMonitor.Utils;
using SessionEventMonitor;
using SessionEventMonitor.Interfaces;

namespace LensControlService;
public static partial class DependencyInjection
{
    public static IServiceCollection UseWindowsSessionEvents(this IServiceCollection services)
    {
        // Singleton lifetimes give every consumer one shared instance of each source.
        return services
            .AddSingleton<ISessionWindow, SessionWindow>()
            .AddSingleton<ISessionEvents, SessionSwitchEventWrapper>()
            .AddSingleton<ISessionEventWatcher, SessionEventWatcher>()
            .AddHostedService<SessionEventsBackgroundService>();
    }
}
