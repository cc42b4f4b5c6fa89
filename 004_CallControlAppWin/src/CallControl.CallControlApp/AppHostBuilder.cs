/*
 * Registers the app's components on a dependency injection container and supplies path constants
 * to configuration. AddCommonServices reads the "Constants" and "LcsDeviceFilter" sections and
 * binds them into ConstantsOptions and a LcsDeviceFilterOptions instance. It then registers its
 * components as singletons, plus CallControlHostedService as a hosted service. Several interfaces
 * are mapped through factory lambdas to one concrete registration, so they share a single
 * instance. InjectConstantsConfiguration adds in-memory "Constants:*" keys, which reach
 * AddCommonServices only if they are added to the builder before the configuration is built.
 */
using CallControl;
using CallControl.ActiveDevices;
using CallControl.Calls;
using CallControl.Devices;
using CallControl.Plugin.AvayaWorkplace;
using CallControl.Plugin.Teams;
using CallControl.Plugin.Zoom;
using CallControl.PluginLoader;
using CallControl.Services;
using CallControl.Services.CallEventReporter;
using CallControl.Services.DeviceMetadataResolver;
using CallControl.Services.LcsConnection;
using CallControl.Services.LcsEventHandler;
using CallControl.Services.TeamsTelemetry;
using CallControl.Services.PluginStatusNotifier;
using CallControl.Softphones;
using CallControl.Utilities;
using LensControlService.Database;
using LensControlService.Events;
using LensControlService.Events.Implementation;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.JsonMessageClient;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CallControl.CallControlApp;
public static class AppHostBuilder
{
    /// <summary>
    /// Passed to LcsClientService as its third constructor argument in the registration below.
    /// </summary>
    private const string AppName = "RenvaBex";

    public static IServiceCollection AddCommonServices(this IServiceCollection services, IConfiguration configuration)
    {
        // The section is captured here, but its values are read inside the Configure lambda when
        // ConstantsOptions is first resolved. A missing key becomes an empty string, never null.
        var constantsSection = configuration.GetSection("Constants");
        IConfigurationSection lcsDeviceFilterSection = configuration.GetSection("LcsDeviceFilter");
        var lcsDeviceFilterEnabledValue = lcsDeviceFilterSection["Enabled"];
        // Enabled is true only when the value parses as a boolean true; bool.TryParse ignores
        // case, so "True" and "true" both work. A missing, empty or unparsable value such as "yes"
        // gives false.
        var lcsDeviceFilterEnabled = bool.TryParse(lcsDeviceFilterEnabledValue, out var parsedLcsDeviceFilterEnabled) && parsedLcsDeviceFilterEnabled;
        // Keeps the non-blank list entries, trims them and drops case-insensitive duplicates,
        // keeping the first. For example, [" Teams", "teams", "  "] becomes ["Teams"]: "  " is
        // filtered before trimming, and "teams" repeats "Teams".
        string[] lcsDeviceFilterSupportedHandledBy = [.. lcsDeviceFilterSection.GetSection("SupportedHandledBy")
            .GetChildren()
            .Select(child => child.Value)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)];

        services.Configure<ConstantsOptions>(options =>
        {
            options.ValnenexParentFolder = constantsSection["ValnenexParentFolder"] ?? string.Empty;
            options.ProgramFilesValnenexPath = constantsSection["ProgramFilesValnenexPath"] ?? string.Empty;
            options.ProgramDataPath = constantsSection["ProgramDataPath"] ?? string.Empty;
            options.LocalDataPath = constantsSection["LocalDataPath"] ?? string.Empty;
            options.ServiceProgramDataPath = constantsSection["ServiceProgramDataPath"] ?? string.Empty;
            options.ProgramFilesValnenexLcsPath = constantsSection["ProgramFilesValnenexLcsPath"] ?? string.Empty;
        });

        // When the filter is disabled, the parsed list is discarded and the shared
        // EmptySupportedHandledBy is used instead, so a disabled filter carries no entries.
        // Registering a prebuilt instance gives every consumer the same object.
        services.AddSingleton(new LcsDeviceFilterOptions
        {
            Enabled = lcsDeviceFilterEnabled,
            SupportedHandledBy = lcsDeviceFilterEnabled
                ? lcsDeviceFilterSupportedHandledBy
                : LcsDeviceFilterOptions.EmptySupportedHandledBy
        });

        services.AddSingleton<IBus, ConcurrentBus>();

        services.AddSingleton<IMessageClient<JsonMessage>, JsonSocketClient>();

        // The concrete type is registered so that the two interface factories below resolve it,
        // and both interfaces share one repository instance.
        IServiceCollection deviceRepositoryRegistration = services.AddSingleton<LcsDeviceRepository>();
        services.AddSingleton<IBlockedDevicePolicy, BlockedDevicePolicy>();
        services.AddSingleton<ILcsDeviceRepository>(sp => sp.GetRequiredService<LcsDeviceRepository>());
        services.AddSingleton<ILcsDeviceSnapshotProvider>(sp => sp.GetRequiredService<LcsDeviceRepository>());

        services.AddHostedService<CallControlHostedService>();

        // All three factories share one interface. Resolving IEnumerable<ISoftphonePluginFactory>
        // yields them in this order, while resolving a single ISoftphonePluginFactory returns the
        // last one, ZoomPluginFactory.
        services.AddSingleton<ISoftphonePluginFactory, AvayaWorkplacePluginFactory>();
        services.AddSingleton<ISoftphonePluginFactory, TeamsPluginFactory>();
        services.AddSingleton<ISoftphonePluginFactory, ZoomPluginFactory>();

        // A factory is needed because the container cannot supply the plain AppName string
        // argument.
        services.AddSingleton<ILcsClientService>(provider =>
            new LcsClientService(
                provider.GetRequiredService<ILogger<LcsClientService>>(),
                provider.GetRequiredService<IMessageClient<JsonMessage>>(),
                AppName));
        services.AddSingleton<TeamsTelemetryService>();
        services.AddSingleton<ILcsEventHandler, LcsEventHandler>();
        services.AddSingleton<IPluginStatusNotifier, PluginStatusNotifier>();
        services.AddSingleton<ICallEventReporter, CallEventReporter>();
        services.AddSingleton<ISoftphoneDeviceActivator, SoftphoneDeviceActivator>();
        services.AddSingleton<IDeviceMetadataResolver, DeviceMetadataResolver>();
        services.AddSingleton<ILcsDeviceFinder, LcsDeviceFinder>();
        services.AddSingleton<IActiveDeviceStore, ActiveDeviceStore>();
        services.AddSingleton<ITeamsApi, CallControlProvider.TeamsApi>();
        services.AddSingleton<ISoftphonePluginsStateTracker, SoftphonePluginsStateTracker>();
        services.AddSingleton<ISoftphonesRegistry>(_ => new SoftphonesRegistry());
        services.AddSingleton<ISoftphoneProcessWatcher, SoftphoneProcessWatcher>();
        services.AddSingleton<IProcessProvider, ProcessProvider>();
        services.AddSingleton<IFileSystem, FileSystem>();
        services.AddSingleton<ISoftphonePluginLoader, SoftphonePluginLoader>();
        services.AddSingleton<ICallManager, CallManager>(); // singleton because we will need the same object when the plugins call callManager events
        services.AddSingleton<ICallFactory, CallFactory>(); // singleton because we will need a new call object for any new device
        services.AddSingleton<IDeviceActionRouter, DeviceActionRouter>();
        services.AddSingleton<ICallStateRegistry, CallStateRegistry>();
        services.AddSingleton<IPluginDeviceResolver, PluginDeviceResolver>();
        services.AddSingleton<IDeviceConnectionService, DeviceConnectionService>();
        // SoftphonePluginManager and SoftphonePluginsBridge each back several interfaces through
        // forwarding factories. Their concrete registrations can come later because factories run
        // only at resolution time, after the collection is complete.
        services.AddSingleton<ISoftphonePluginManager>(sp => sp.GetRequiredService<SoftphonePluginManager>());
        services.AddSingleton<ISoftphonePluginsQuery>(sp => sp.GetRequiredService<SoftphonePluginManager>());
        services.AddSingleton<ISoftphonePluginsEvents>(p => p.GetRequiredService<SoftphonePluginsBridge>());
        services.AddSingleton<ISoftphonePluginsCommands>(p => p.GetRequiredService<SoftphonePluginsBridge>());
        services.AddSingleton<ISoftphoneDeviceManager>(sp => sp.GetRequiredService<SoftphonePluginsBridge>());
        services.AddSingleton<SoftphonePluginsBridge>();
        services.AddSingleton<SoftphonePluginManager>();
        services.AddSingleton<IKeyValueDatabase, ProgramDataDatabase>();
        services.AddSingleton<ISystemAudioDeviceFinder, SystemAudioDeviceRepository>();

        return services;
    }

    public static void InjectConstantsConfiguration(IConfigurationBuilder configurationBuilder, string programDataPath)
    {
        // Paths are built from Windows special folders. For example, if ProgramFiles is C:\Program
        // Files, this gives C:\Program Files\Valnenex and the next-but-two line gives C:\Program
        // Files\Valnenex\Lens Control Service.
        var programFilesValnenexLcsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Valnenex");
        var localDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valnenex");
        // For programDataPath C:\ProgramData, this gives C:\ProgramData\Lens Control Service.
        var serviceProgramDataPath = Path.Combine(programDataPath, "Lens Control Service");
        var programFilesValnenexPath = Path.Combine(programFilesValnenexLcsPath, "Lens Control Service");

        // Inject constant values by KeyPaths
        configurationBuilder.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Constants:ValnenexParentFolder"] = "Valnenex",
            ["Constants:ProgramFilesValnenexPath"] = programFilesValnenexLcsPath,
            ["Constants:ProgramDataPath"] = programDataPath,
            ["Constants:LocalDataPath"] = localDataPath,
            ["Constants:ServiceProgramDataPath"] = serviceProgramDataPath,
            ["Constants:ProgramFilesValnenexLcsPath"] = programFilesValnenexPath,
        });
    }
}
