/*
 * Extension methods that wire lens messaging into the service container. UseLensMessaging
 * registers two hosted services plus the messaging, telemetry, log upload, registration,
 * authentication, encryption and device client services. UseLensOptions binds the configuration
 * sections those services read as options. UseLocalProductCatalog serves IGraphQlQuery and web
 * file downloads from a local product catalog.
 */
using LensControlService.CloudConnectivity.BlobStorageClient;
using LensControlService.CloudConnectivity.Authentication;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.Encryption;
using LensControlService.CloudConnectivity.DeviceRegistration;
using LensControlService.CloudConnectivity.LensMessaging;
using LensControlService.Interfaces;
using LensControlService.CloudConnectivity.GraphQl.LocalProductCatalog;
using LensControlService.LensMessaging;
using LensControlService.LensMessaging.DeviceLoggingHelper;
using LensControlService.LensMessaging.LogFiles;
using LensControlService.LensMessaging.TelemetryForwarder;
using LensControlService.LensMessaging.Authentication;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Web;
using LensControlService.Utilities.LogFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static partial class DependencyInjection
{
    public static IServiceCollection UseLensMessaging(this IServiceCollection services)
    {
        // Singletons share one instance for the container's lifetime; LensMessager is transient,
        // so each resolution gets a new one. LensMessageSender is registered by its concrete type
        // only.
        return services.AddHostedService<LensMessagingBackgroundService>()
            .AddTransient<ILensMessager, LensMessager>()
            .AddSingleton<LensMessageSender>()
            .AddHostedService<TelemetryZooEntityUpdateService>()
            .AddSingleton<ITelemetryConfigurationService, TelemetryConfigurationService>()
            .AddSingleton<ITelemetryForwarder, TelemetryForwarder>()
            .AddSingleton<IDeviceLoggingHelper, DeviceLoggingHelper>()
            .AddSingleton<ILogFilesUploader, LogFilesUploader>()
            .AddSingleton<ILogFileCompressor, LogFileCompressor>()
            .AddSingleton<IBlobClientFactory, BlobClientFactory>()
            .AddSingleton<IDeviceRegistration, DeviceRegistration>()
            .AddSingleton<ILensAuthLoginless, LensAuthLoginless>()
            .AddSingleton<ILensEncryption, LensEncryption>()
            .AddSingleton<ILensAuth, LensAuth>()
            .AddSingleton<ILensDeviceClient, LensDeviceClient>();
    }

    public static IServiceCollection UseLensOptions(this IServiceCollection services, IConfiguration configuration)
    {
        // A missing section binds nothing and leaves the options at their defaults.
        return services.Configure<LensOptions>(configuration.GetSection("Lens"))
            .Configure<TelemetryForwarderOptions>(configuration.GetSection("TelemetryForwarder"));
    }

    public static IServiceCollection UseLocalProductCatalog(this IServiceCollection services)
    {
        // If IGraphQlQuery is registered elsewhere too, the last registration wins when a single
        // instance is resolved.
        return services.AddSingleton<IGraphQlQuery, LocalProductCatalogQuery>()
            .AddSingleton<ILocalProductCatalogReader, LocalProductCatalogReader>()
            .AddSingleton<IWebFileDownloaderFactory, WebFileDownloaderFactory>()
            .AddTransient<IWebFileDownloader, LocalProductCatalogFileDownloader>();
    }
}
