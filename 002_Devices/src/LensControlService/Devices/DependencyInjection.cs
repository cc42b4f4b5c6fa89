/*
 * Registers the device layer in the service container: option classes bound to their configuration
 * sections, singleton caches, stores and state objects, the device library, and four hosted
 * background services.
 */
using LensControlService.DeviceLibraries;
using LensControlService.DeviceLibraries.PolyBus.Settings;
using LensControlService.DeviceLibraries.ValnenexBus;
using LensControlService.DeviceLanguages;
using LensControlService.Devices;
using LensControlService.Devices.Configuration;
using LensControlService.Devices.Device;
using LensControlService.Devices.Device.Certificates;
using LensControlService.Devices.Favorites;
using LensControlService.Interfaces;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.LogFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace LensControlService;

public static partial class DependencyInjection
{
    /// <summary>
    /// Returns the same collection, so the call can be chained with other registrations.
    /// </summary>
    public static IServiceCollection UseDevices(this IServiceCollection services, IConfiguration configuration)
    {
        // TryAdd leaves an earlier registration of the compressor in place, so another module can
        // supply its own; every other registration here is added unconditionally.
        services.TryAddSingleton<ILogFileCompressor, LogFileCompressor>();
        // ValnenexBusLibrary is registered once as itself, and each of its four interfaces is
        // resolved through that registration, so users of IDeviceLibrary, IDeviceOperations,
        // IDeviceEnumeration and IDeviceEvents share one instance. Registering each interface
        // directly with the type would create separate instances. Hosted services start in the
        // order they are registered here.
        return services
            .Configure<DeviceSettingsOptions>(configuration.GetSection(DeviceSettingsOptions.OptionsSection))
            .Configure<SettingVerifierOptions>(configuration.GetSection(SettingVerifierOptions.Section))
            .AddSingleton<ISettingsRegistryCache, SettingsRegistryCache>()
            .AddSingleton<ISettingsMetadataCache, SettingsMetadataCache>()
            .AddSingleton<ISettingVerifier, SettingVerifier>()
            .AddSingleton<ValnenexBusLibrary>()
            .AddSingleton<IDeviceLibrary>(provider => provider.GetRequiredService<ValnenexBusLibrary>())
            .AddSingleton<IDeviceOperations>(provider => provider.GetRequiredService<ValnenexBusLibrary>())
            .AddSingleton<IDeviceEnumeration>(provider => provider.GetRequiredService<ValnenexBusLibrary>())
            .AddSingleton<IDeviceEvents>(provider => provider.GetRequiredService<ValnenexBusLibrary>())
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
            .AddHostedService<SettingsStatusesBackgroundService>()
            .AddHostedService<DeviceLanguagesBackgroundService>();
    }
}
