using System.Diagnostics;
using CallControl.CallControlApp;
using CallControl.CallControlApp.Linux;
using CallControl.CallControlProvider;
using CallControl.Devices;
using CallControl.Plugin.AvayaWorkplace;
using CallControl.Plugin.Jabber;
using CallControl.Plugin.Zoom;
using CallControl.Softphones;
using CallControl.Utilities;
using LensControlService.JsonMessageClient;
using LensControlService.LensServiceApi.Messages;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Softphones;

namespace CallControlApp.Tests;

/// <summary>
/// The app's services as its start registers them (004's AppHostBuilder, and the platform services that Program
/// registers off Windows): once the service has registered the app, a softphone's process starting loads its plugin.
/// </summary>
[Collection("Softphone pipes")]
public class AppStartTests
{
    [Fact]
    public async Task RegisteredAppLoadsThePluginOfASoftphoneThatStarts()
    {
        var link = new ServiceLink();
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { DisableDefaults = true });
        builder.Services.AddCommonServices(builder.Configuration);
        builder.Services
            .AddSingleton<IDeviceConnectionManager, DeviceConnectionManager>()
            .AddSingleton<IDeviceContainerIdResolver, LinuxDeviceContainerIdResolver>()
            .AddSingleton<ISystemAudioDeviceWatcher, LinuxSystemAudioDeviceWatcher>()
            .AddSingleton<IProcessEventWatcher, PollingProcessEventWatcher>()
            .AddSingleton<IZoomSdkDll, ZoomSdkDll>()
            .AddSingleton<IAvayaIpcFactory, AvayaIpcFactory>()
            .AddSingleton<ISoftphonePluginFactory, JabberPluginFactory>()
            .AddSingleton<IMessageClient<JsonMessage>>(link);
        using var host = builder.Build();
        await host.StartAsync();
        using var stop = new CancellationTokenSource();
        var directory = Directory.CreateTempSubdirectory("softphone-");
        var softphone = Path.Combine(directory.FullName, "CiscoJabber");
        File.Copy("/bin/sleep", softphone);
        using var jabberProcess = Process.Start(softphone, "30");
        try
        {
            link.Connect();
            link.Deliver(new ClientRegistered { ServiceProductName = "Lens Control Service", ServiceVersion = "1.0" });
            var jabber = new JabberAddIn("Poly Blackwire 8225");
            _ = jabber.RunAsync(stop.Token);

            await jabber.Linked.WaitAsync(TimeSpan.FromSeconds(15));
        }
        finally
        {
            jabberProcess.Kill();
            stop.Cancel();
            await host.StopAsync();
            directory.Delete(true);
        }
    }
}
