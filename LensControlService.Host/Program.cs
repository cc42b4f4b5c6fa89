using System.Reflection;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.LocalProductCatalog;
using LensControlService.DfuValidation;
using LensControlService.Events;
using LensControlService.Events.Implementation;
using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;
using LensControlService.Utilities.ClientContext;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Networking;
using LensControlService.Utilities.Security;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LinuxHost;
using Serilog;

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

        // Without the cloud, product catalogue and firmware queries go to the local product catalogue.
        builder.Services.Configure<LensOptions>(configuration.GetSection("Lens"))
            .AddSingleton<IGraphQlQuery, LocalProductCatalogQuery>()
            .AddSingleton<ILocalProductCatalogReader, LocalProductCatalogReader>();
        builder.Services.UseDevices(configuration);
        builder.Services.UseSocketServer();

        // Firmware updates (parts 009, 011, 013, 017, 021, 031): availability, policies, execution through the
        // executors of {Constants:NugetRootPath}/eDfu, stuck-DFU recovery, analytics; firmware files from the catalogue.
        builder.Services.UseDfuOptions(configuration).UseServiceOptions(configuration).UseAutomaticUpdateWindowOptions(configuration)
            .UseSilentAudioOptions(configuration).UseServiceUpdateOptions(configuration)
            .Configure<StandaloneDfuOptions>(configuration.GetSection(StandaloneDfuOptions.SectionName))
            .AddSingleton<IChannelProvider, ChannelProvider>()
            .AddSingleton<ITaskHelper, TaskHelper>()
            .AddTransient<IWebFileDownloader, LocalProductCatalogFileDownloader>()
            .AddSingleton<ITargetFirmwareResolver, TargetFirmwareResolver>()
            .AddSingleton<IDfuAvailabilityWarningsProcessor, DfuAvailabilityWarningsProcessor>()
            .AddSingleton<IPostponeDfuManager, PostponeDfuManager>()
            .AddHostedService<DfuBatteryReadinessBackgroundService>()
            .AddHostedService<DfuAvailabilityBackgroundService>()
            .UseDfuExecution().UseStuckDfuRecovery().UseDevicePolicies().UseAnalyticsTelemetry();
        if (OperatingSystem.IsWindows())
        {
            builder.Services.UseWindowsDesktopInstaller().UseWUSDfuExecution();
        }
        else if (OperatingSystem.IsMacOS())
        {
            builder.Services.UseMacDesktopInstaller();
        }

        return builder;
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
