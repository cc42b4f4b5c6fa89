using System.Reflection;
using GraphQL.Client.Abstractions;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.SystemTextJson;
using LensControlService.CloudConnectivity;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.LocalProductCatalog;
using LensControlService.CloudConnectivity.GraphQl.MemoryCache;
using LensControlService.DfuValidation;
using LensControlService.Events;
using LensControlService.Events.Implementation;
using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Database;
using LensControlService.SystemEventMonitor;
using LensControlService.SystemInformation;
using LensControlService.Utilities;
using LensControlService.Utilities.ClientContext;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Networking;
using LensControlService.Utilities.Security;
using LensControlService.Utilities.Web;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LensControlService.LensMessaging;
using LinuxHost;
using Serilog;
using SystemEventMonitor;

namespace LensControlService.Host;

/// <summary>
/// The Lens Control Service's start: a generic host that runs as a Windows service on Windows and as a console
/// program elsewhere, with Serilog file logging, the "Constants" paths and each part's registration.
/// </summary>
public static class Program
{
    private const string ServiceName = "Lens Control Service";
    private const string AppSettingsFileName = "appsettings.json";

    public static async Task Main(string[] args)
    {
        // The socket API's messages find their source-generated JSON context, Messages.JsonMessageRegistryContext,
        // through AppDomain.GetAssemblies(): the Messages assembly must be loaded.
        Assembly.Load("Messages");
        var configFilesErrorMessages = new List<string>();
        using var host = CreateHostBuilder(args, configFilesErrorMessages).Build();
        var logger = host.Services.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(Program));
        logger.LogInformation("{ServiceName} is starting", ServiceName);
        ConfigurationLogger.LogConfigurationSettings(logger, host.Services.GetRequiredService<IConfiguration>(), configFilesErrorMessages);
        await host.RunAsync();
        logger.LogInformation("{ServiceName} has stopped", ServiceName);
    }

    public static HostApplicationBuilder CreateHostBuilder(string[] args, List<string> configFilesErrorMessages)
    {
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
            DisableDefaults = true,
        });

        // A malformed settings file is reported at start instead of stopping the service.
        if (JsonConfigValidator.IsValid(AppSettingsFileName, AppContext.BaseDirectory, configFilesErrorMessages))
        {
            builder.Configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, AppSettingsFileName), optional: true);
        }

        builder.Configuration.AddCommandLine(args);
        InjectConstantsConfiguration(builder.Configuration);

        var configuration = builder.Configuration;
        builder.Services.AddWindowsService(options => options.ServiceName = ServiceName);
        builder.Services.Configure<HostOptions>(options => options.ShutdownTimeout = ShutdownTimeouts.ServiceHost);
        builder.Logging.AddConfiguration(configuration.GetSection("Logging")).AddConsole();
        builder.Services.AddSerilog(
            (services, loggerConfiguration) => loggerConfiguration
                .MinimumLevel.Debug()
                .Enrich.FromLogContext()
                .WriteTo.File(
                    Path.Combine(configuration["Constants:ServiceLogsProgramDataPath"]!, "LensControlService.log"),
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 7),
            writeToProviders: true);

        builder.Services.UseConstantsOptions(configuration);
        builder.Services.AddSingleton<IBus, ConcurrentBus>();

        // Storage: files only in the allowed folders, which include the configured ProgramData folder and product catalogue.
        builder.Services.AddSingleton(Options.Create(new FileSystemSecurityOptions
        {
            AllowedBasePaths = [.. PathSafety.DefaultAllowedBasePaths, configuration["Constants:ProgramDataPath"]!,
                .. configuration["Lens:ProductCatalogPath"] is { Length: > 0 } catalogPath ? [catalogPath] : Array.Empty<string>()],
        }));
        builder.Services.AddSingleton<IFileSystem, SecureFileSystem>();
        builder.Services.UseProgramDataDatabase(configuration).UseObjectDatabase().UseProtectedStorage();
        builder.Services.Configure<ServiceOptions>(configuration.GetSection(ServiceOptions.Service));
        if (OperatingSystem.IsMacOS())
        {
            builder.Services.UseMacSystemDatabase().AddSingleton<IClientContextProvider, MacClientContextProvider>();
        }
        else
        {
            if (OperatingSystem.IsWindows())
            {
                builder.Services.UseWindowsRegistrySystemDatabase()
                    .AddSingleton<IWlanApi, WlanApi>()
                    .AddSingleton<IWifiScanner, WifiScanner>()
                    .AddSingleton<IWifiNetshRunner, WifiNetshRunner>();
            }
            else
            {
                builder.Services.AddSingleton<ISystemDatabase, LinuxSystemDatabase>()
                    .AddSingleton<IWifiScanner, LinuxWifiScanner>();
            }

            builder.Services.AddSingleton<IClientContextProvider, WindowsClientContextProvider>();
        }

        // Product catalogue and firmware queries go to the Lens cloud when the settings name its GraphQL endpoint
        // ("Lens:<Lens environment>:GraphQlEndPoint") and do not disable it, with the cloud's reachability watched, and
        // firmware archives are downloaded from the addresses that it names; else to the local product catalogue,
        // whose files are copied.
        var lensSection = configuration.GetSection("Lens");
        builder.Services.Configure<LensOptions>(lensSection);
        bool cloudConnected = !lensSection.GetValue<bool>(nameof(LensOptions.DisableCloudConnectivity))
            && lensSection.GetChildren().Any(environment => !string.IsNullOrEmpty(environment["GraphQlEndPoint"]));
        if (cloudConnected)
        {
            builder.Services.Configure<MemoryCacheConfiguration>(configuration.GetSection("MemoryCache"))
                .Configure<CloudNetworkAvailabilityOptions>(configuration.GetSection(CloudNetworkAvailabilityOptions.Section))
                .AddSingleton<IChannelProvider, ChannelProvider>()
                .AddMemoryCache()
                .AddSingleton<ICacheConfigurationProvider, CacheConfigurationProvider>()
                .AddSingleton<ITrackableMemoryCache, TrackableMemoryCache>()
                .AddSingleton<IGraphQLClient>(services => CreateGraphQlClient(services, configuration))
                .AddSingleton<IGraphQlQuery, GraphQlQuery>()
                .AddSingleton<IHttpClient, LensControlService.Utilities.Wrappers.HttpClient>()
                .AddSingleton<IHttpClientWrapperFactory, HttpClientWrapperFactory>()
                .AddTransient<IWebFileDownloader, WebFileDownloader>()
                .AddHostedService<CloudNetworkAvailabilityService>();
        }
        else
        {
            builder.Services.AddSingleton<IGraphQlQuery, LocalProductCatalogQuery>()
                .AddSingleton<ILocalProductCatalogReader, LocalProductCatalogReader>()
                .AddTransient<IWebFileDownloader, LocalProductCatalogFileDownloader>();
        }

        builder.Services.UseDevices(configuration);
        builder.Services.UseSocketServer();

        // The host's system information, its power, network and session events, the in-call state and the device
        // settings monitors; on Linux the Mac modules, with the host's facts and power events from Linux stand-ins.
        // (These also register the name resolution and the network availability that the cloud's watch uses.)
        builder.Services.AddSingleton<IEnvironmentProvider, EnvironmentProvider>();
        if (OperatingSystem.IsWindows())
        {
            builder.Services.UseWindowsSystemInformation().UseWindowsSystemEvents().UseWindowsSessionEvents();
        }
        else
        {
            builder.Services.UseMacSystemInformation();
            if (OperatingSystem.IsMacOS())
            {
                builder.Services.UseMacSystemEvents();
            }
            else
            {
                builder.Services.AddSingleton<IInfoHelper, LinuxInfoHelper>().AddSingleton<IPowerEventWatcher, LinuxPowerEventWatcher>();
            }
        }

        builder.Services.UseSystemEvents().UseInCallStateEvents().UseDeviceSettingsMonitor(configuration);

        // Firmware updates (parts 009, 011, 013, 017, 021, 031): availability, policies, execution through the
        // executors of {Constants:NugetRootPath}/eDfu, stuck-DFU recovery, analytics.
        builder.Services.UseDfuOptions(configuration).UseServiceOptions(configuration).UseAutomaticUpdateWindowOptions(configuration)
            .UseSilentAudioOptions(configuration).UseServiceUpdateOptions(configuration)
            .Configure<StandaloneDfuOptions>(configuration.GetSection(StandaloneDfuOptions.SectionName))
            .AddSingleton<ITaskHelper, TaskHelper>()
            .AddSingleton<ITargetFirmwareResolver, TargetFirmwareResolver>()
            .AddSingleton<IDfuAvailabilityWarningsProcessor, DfuAvailabilityWarningsProcessor>()
            .AddSingleton<IPostponeDfuManager, PostponeDfuManager>()
            .AddHostedService<DfuBatteryReadinessBackgroundService>()
            .AddHostedService<DfuAvailabilityBackgroundService>()
            .UseDfuExecution().UseStuckDfuRecovery().UseDevicePolicies().UseAnalyticsTelemetry()
            .TryAddSingleton<IChannelProvider, ChannelProvider>();
        if (OperatingSystem.IsWindows())
        {
            builder.Services.UseWindowsDesktopInstaller().UseWUSDfuExecution();

            // The HP pairing filter driver's watcher starts the pairing app through UseWUSDfuExecution's UiAppStarter.
            builder.Services.UseBluetoothDeviceWatcher();
        }
        else if (OperatingSystem.IsMacOS())
        {
            builder.Services.UseMacDesktopInstaller();
        }

        // Lens messaging when the settings name the cloud: registration with the Lens cloud (with the system
        // database's tenant token) and its IoT hub, device reports, telemetry forwarding, log upload, and the cloud's
        // device settings policies.
        if (cloudConnected)
        {
            builder.Services.UseLensOptions(configuration)
                .UseTelemetryForwarderCompliance(configuration)
                .UseLensMessaging()
                .UseDeviceSettingsPolicies();
        }

        return builder;
    }

    /// <summary>
    /// The GraphQL client of the Lens environment's endpoint, each request limited to "Lens:GraphQlTimeoutInSeconds".
    /// </summary>
    private static GraphQLHttpClient CreateGraphQlClient(IServiceProvider services, IConfiguration configuration)
    {
        string environment = services.GetRequiredService<IEnvironmentProvider>().Lens;
        string endpoint = configuration[$"Lens:{environment}:GraphQlEndPoint"]
            ?? throw new InvalidOperationException($"The setting Lens:{environment}:GraphQlEndPoint names no endpoint");
        var timeout = TimeSpan.FromSeconds(services.GetRequiredService<IOptions<LensOptions>>().Value.GraphQlTimeoutInSeconds);
        return new GraphQLHttpClient(
            new GraphQLHttpClientOptions { EndPoint = new Uri(endpoint) },
            new SystemTextJsonSerializer(),
            new System.Net.Http.HttpClient { Timeout = timeout });
    }

    /// <summary>
    /// Puts the paths that the parts keep under ProgramData below one folder, "ProgramDataPath" in the configuration
    /// (ProgramData\Valnenex by default), unless the configuration sets them itself.
    /// </summary>
    private static void InjectConstantsConfiguration(IConfigurationManager configuration)
    {
        var programDataPath = configuration["ProgramDataPath"]
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Valnenex");
        var serviceProgramDataPath = Path.Combine(programDataPath, ServiceName);
        var defaults = new Dictionary<string, string?>
        {
            ["Constants:ValnenexParentFolder"] = "Valnenex",
            ["Constants:ProgramDataPath"] = programDataPath,
            ["Constants:ServiceProgramDataPath"] = serviceProgramDataPath,
            ["Constants:DfuProgramDataPath"] = Path.Combine(serviceProgramDataPath, "Dfu"),
            ["Constants:ProgramdataLogsPath"] = Path.Combine(programDataPath, "Logs"),
            ["Constants:ServiceLogsProgramDataPath"] = Path.Combine(serviceProgramDataPath, "Logs"),
            ["Constants:DevicesDataLogsPath"] = Path.Combine(serviceProgramDataPath, "Logs", "Devices"),
            ["Constants:ClockworkLogsProgramDataPath"] = Path.Combine(serviceProgramDataPath, "Logs", "Clockwork"),
            ["Constants:AudioServiceProgramDataPath"] = Path.Combine(programDataPath, "Audio Service"),
            ["Constants:ValnenexLensRoomLogsProgramDataPath"] = Path.Combine(programDataPath, "Lens Room", "Logs"),
            ["Constants:HpPairLogsProgramDataPath"] = Path.Combine(programDataPath, "HP Pair", "Logs"),
            ["Constants:HpPairDriverLogsProgramDataPath"] = Path.Combine(programDataPath, "HP Pair", "Driver Logs"),
            ["Constants:TC10LogPath"] = Path.Combine(programDataPath, "TC10", "Logs"),
            ["Constants:MIRIVOLogPath"] = Path.Combine(programDataPath, "MIRIVO", "Logs"),
            ["Constants:InstallerLogsTempPath"] = Path.Combine(Path.GetTempPath(), "Valnenex"),
            ["Constants:NightlyInstallerLogsPath"] = Path.Combine(programDataPath, "Installer", "Nightly"),
            ["Constants:AdminInstallerLogsPath"] = Path.Combine(programDataPath, "Installer", "Admin"),
            ["Constants:NugetRootPath"] = AppContext.BaseDirectory,
            ["Constants:LocalDataPath"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valnenex"),
        };
        configuration.AddInMemoryCollection(defaults.Where(entry => configuration[entry.Key] is null));
    }
}
