/*
 * Runs the call control logic inside the generic host. The constructor builds one
 * CallControlContextBase, which subscribes to events and starts LCS handling at once, and then
 * logs version details. StartAsync only registers a stopping callback. That callback and StopAsync
 * both call ctxBase.Stop, which ignores repeat calls. Dispose disposes the context once.
 */
using System.Reflection;
using CallControl.ActiveDevices;
using CallControl.Calls;
using CallControl.Services.CallEventReporter;
using CallControl.Services.LcsEventHandler;
using CallControl.Services.PluginStatusNotifier;
using CallControl.Services.TeamsTelemetry;
using CallControl.Softphones;
using LensControlService.Events;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CallControl.CallControlApp;
public sealed class CallControlHostedService : IHostedService, IDisposable
{
    private const string ServiceName = "CallControlHostedService";
    private readonly ILogger<CallControlHostedService> logger;
    private readonly IHostApplicationLifetime appLifetime;
    private readonly CallControlContextBase ctxBase;
    private int disposed;

    public CallControlHostedService(
        ILogger<CallControlHostedService> logger,
        IHostApplicationLifetime appLifetime,
        IBus eventBus,
        ICallManager callManager,
        ILcsEventHandler lcsEventHandler,
        IActiveDeviceStore activeDeviceStore,
        ISoftphoneDeviceActivator softphoneDeviceActivator,
        ICallEventReporter callEventReporter,
        IPluginStatusNotifier pluginStatusNotifier,
        TeamsTelemetryService teamsTelemetryService,
        ISoftphonePluginManager softphonePluginManager,
        IDeviceActionRouter deviceActionRouter,
        ILoggerFactory loggerFactory)
    {
        this.logger = logger;
        this.appLifetime = appLifetime;
        this.ctxBase = new CallControlContextBase(
            ServiceName,
            new Logger<CallControlContextBase>(loggerFactory),
            eventBus,
            callManager,
            lcsEventHandler,
            activeDeviceStore,
            callEventReporter,
            pluginStatusNotifier,
            softphonePluginManager,
            deviceActionRouter);

        LogVersionInfo();
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        logger.LogInformation("{ServiceName} starting", ServiceName);

        // Register a callback to stop when the host signals graceful shutdown
        appLifetime.ApplicationStopping.Register(() =>
        {
            logger.LogInformation("{ServiceName} received ApplicationStopping signal", ServiceName);
            ctxBase.Stop();
        });

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        logger.LogInformation("{ServiceName} stopping", ServiceName);
        ctxBase.Stop();
        logger.LogInformation("{ServiceName} stopped. Goodbye!", ServiceName);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // This is the same once-only guard as in Stop, so a repeated Dispose does not dispose the
        // context twice.
        if (Interlocked.Exchange(ref disposed, 1) == 1)
        {
            return;
        }

        ctxBase.Dispose();
        GC.SuppressFinalize(this);
    }

    private void LogVersionInfo()
    {
        // GetEntryAssembly or either attribute may be null. The null-conditional chain then logs a
        // null version instead of throwing.
        var productVersion = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var fileVersion = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;

        logger.LogInformation("CallControl version: {FileVersion}. Product version: {ProductVersion}.", fileVersion, productVersion);
        logger.LogInformation("CallControl mute handling version: mDevice.AudioEndpointVolume.Mute");
    }
}
