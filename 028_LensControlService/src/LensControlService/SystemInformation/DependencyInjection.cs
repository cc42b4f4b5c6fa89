/*
 * Registers the platform-specific system-information services in a dependency-injection container,
 * with one extension method per operating system. Both methods add the same network-interface data
 * provider, DNS wrapper, key-value database and background hosted service. They differ in the
 * network, info helper, device-id resolver and system-information implementations they bind. Every
 * binding is a singleton, so each device-id resolver keeps its cached id for the container's
 * lifetime.
 */
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static partial class DependencyInjection
{
    /// <summary>
    /// Binds the Windows implementations, whose info helper answers hardware queries through WMI.
    /// </summary>
    public static IServiceCollection UseWindowsSystemInformation(this IServiceCollection services)
    {
        services.AddSingleton<Interfaces.INetwork, Utilities.Networking.WindowsNetwork>();
        services.AddSingleton<SystemInformation.INetworkInterfaceDataProvider, SystemInformation.NetworkInterfaceDataProvider>();
        services.AddSingleton<Interfaces.IDnsWrapper, Utilities.Wrappers.DnsWrapper>();
        services.AddSingleton<Interfaces.Database.IKeyValueDatabase, Database.ProgramDataDatabase>();
        services.AddSingleton<SystemInformation.IInfoHelper, SystemInformation.WindowsInfoHelper>();
        services.AddSingleton<IDeviceIdResolver, SystemInformation.WindowsDeviceIdResolver>();
        services.AddSingleton<SystemInformation.ISystemInformation, SystemInformation.WindowsSystemInformation>();
        services.AddHostedService<SystemInformation.SystemInformationBackgroundService>();
        return services;
    }

    /// <summary>
    /// The Mac variant also registers the CoreFoundation interop and the legacy repository, which
    /// MacInfoHelper and MacDeviceIdResolver take in their constructors.
    /// </summary>
    public static IServiceCollection UseMacSystemInformation(this IServiceCollection services)
    {
        services.AddSingleton<Interfaces.INetwork, Utilities.Networking.MacNetwork>();
        services.AddSingleton<SystemInformation.INetworkInterfaceDataProvider, SystemInformation.NetworkInterfaceDataProvider>();
        services.AddSingleton<Interfaces.IDnsWrapper, Utilities.Wrappers.DnsWrapper>();
        services.AddSingleton<Interfaces.Database.IKeyValueDatabase, Database.ProgramDataDatabase>();
        services.AddSingleton<IMacOSCoreFoundationInterop, MacOSCoreFoundationInterop>();
        services.AddSingleton<Interfaces.IMacLegacyRepository, Utilities.MacLegacyRepository>();
        services.AddSingleton<SystemInformation.IInfoHelper, SystemInformation.MacInfoHelper>();
        services.AddSingleton<IDeviceIdResolver, SystemInformation.MacDeviceIdResolver>();
        services.AddSingleton<SystemInformation.ISystemInformation, SystemInformation.MacSystemInformation>();
        services.AddHostedService<SystemInformation.SystemInformationBackgroundService>();
        return services;
    }
}
