using LensControlService.Devices;
using LensControlService.Devices.Configuration;
using LensControlService.Devices.Device;
using LensControlService.Devices.Device.Certificates;
using LensControlService.Devices.Favorites;
using LensControlService.Interfaces;
using LensControlService.Utilities.LogFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace LensControlService;

public static partial class DependencyInjection
{
    public static IServiceCollection UseDevices(this IServiceCollection services, IConfiguration configuration)
    {
        services.TryAddSingleton<ILogFileCompressor, LogFileCompressor>();
        return services
            .Configure<LensDeviceIdOptions>(configuration.GetSection(LensDeviceIdOptions.OptionsSection))
            .AddSingleton<IDevicesDatabase, DevicesDatabase>()
            .AddSingleton<ILockedSettingsStorage, LockedSettingsStorage>()
            .AddSingleton<IHardwareProductDataProvider, HardwareProductDataProvider>()
            .AddSingleton<ICertificatesUtilities, CertificatesUtilities>()
            .AddSingleton<IFavoritesProcessor, FavoritesProcessor>()
            .AddSingleton<IDeviceBlockingState, DeviceBlockingState>()
            .AddSingleton<IDevicesRepository, DevicesRepository>()
            .AddHostedService<DevicesBackgroundService>()
            .AddHostedService<DeviceBlockingStateBackgroundService>()
            .AddHostedService<SettingsStatusesBackgroundService>();
    }
}
