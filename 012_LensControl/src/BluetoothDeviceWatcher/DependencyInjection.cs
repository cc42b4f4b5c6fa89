/*
 * Adds the device watcher to a service collection. Each dependency it and its helpers need is
 * registered as a singleton, so one listener, trace logger and interop instance is shared per
 * container. The watcher itself is added as a hosted service, which the host starts and stops.
 */
using Microsoft.Extensions.DependencyInjection;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;
using LensControlService.Utilities.Database;
using LensControlService.Utilities.Wrappers;
using LensControlService.Utilities.Impersonation;
using LensControlService.BluetoothDeviceWatcher;
using LensControlService.BluetoothDeviceWatcher.DeviceDetection;

namespace LensControlService
{
    /// <summary>
    /// Provides extension methods to register BluetoothDeviceWatcher services.
    /// </summary>
    public static partial class DependencyInjection
    {
        public static IServiceCollection UseBluetoothDeviceWatcher(this IServiceCollection services)
        {
            // Returns the same collection, so further registrations can be chained after this one.
            return services
                .AddSingleton<IFilterDriverNotificationListener, FilterDriverNotificationListener>()
                .AddSingleton<IEtlLogger, HpPairEtlLogger>()
                .AddSingleton<IInterop, Interop>()
                .AddSingleton<IOverlappedWrapper, OverlappedWrapper>()
                .AddSingleton<IManagementEventWatcherFactory, WrappedManagementEventWatcherFactory>()
                .AddSingleton<IWindowsRegistryTool, WindowsRegistryTool>()
                .AddSingleton<ILowerFiltersSettingWatchdog, LowerFiltersSettingWatchdog>()
                .AddHostedService<BluetoothDeviceWatcherBackgroundService>();
        }
    }
}
