using LensControlService.CallControl.Softphone.Registry;
using LensControlService.Interfaces.Version;
using LensControlService.LensServiceApi.SocketServer;
using LensControlService.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace LensControlService;

public static partial class DependencyInjection
{
    /// <summary>
    /// The socket API: the server that clients reach on 127.0.0.1 at the port in "SocketPortNumber", and the softphone
    /// registry that it routes softphone control by.
    /// </summary>
    public static IServiceCollection UseSocketServer(this IServiceCollection services)
    {
        services.TryAddSingleton<ILensControlServiceVersion, LensControlServiceVersion>();
        return services
            .AddSingleton<SoftphoneRegistry>()
            .AddSingleton<ISoftphoneRegistry>(provider => provider.GetRequiredService<SoftphoneRegistry>())
            .AddHostedService(provider => provider.GetRequiredService<SoftphoneRegistry>())
            .AddHostedService<SocketServerBackgroundService>();
    }
}
