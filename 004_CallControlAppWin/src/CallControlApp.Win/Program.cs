/*
 * Windows entry point. It makes sure the message assembly is loaded and then runs the shared host
 * startup in ProgramBase. It also supplies that startup with the log and program-data folders and
 * the platform services. Service implementations are chosen by a runtime OS check, and the
 * softphone plugin factories are registered alongside them.
 */
using System.Reflection;

using CallControl.CallControlProvider;
using CallControl.CallControlApp.Linux;
using CallControl.CallControlProvider.Services;
using CallControl.Devices;
using CallControl.Plugin.AvayaOneXAgent;
using CallControl.Plugin.AvayaWorkplace;
using CallControl.Plugin.Jabber;
using CallControl.Plugin.Webex;
using CallControl.Plugin.Zoom;
using CallControl.Softphones;
using CallControl.Utilities;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CallControl.CallControlApp.Win;

internal sealed class Program : ProgramBase
{
    private static void Main(string[] args)
    {
        // Ensure Messages.dll is loaded into the AppDomain so that source-generated JSON contexts
        // can locate Messages.JsonMessageRegistryContext via AppDomain.GetAssemblies(). Without this,
        // message deserialization throws "Cannot find MessageRegistryContext in any assembly".
        Assembly.Load("Messages");

        // Main blocks until RunHostAsync returns, which happens only after the host has stopped.
        Program app = new();
        app.RunHostAsync(args).GetAwaiter().GetResult();
    }

    protected override string GetLogsDirectory()
    {
        // If building the path throws, the method returns an empty string instead.
        string logsDirectory = string.Empty;

        try
        {
            logsDirectory = Directory.GetCurrentDirectory();
            string companyDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fabrikam");
            logsDirectory = Path.Combine(companyDir, "Call Control App", "Logs");
        }
        catch { }

        return logsDirectory;
    }

    protected override string GetProgramDataPath()
    {
        // This folder is under the machine-wide common application data folder, not a per-user
        // one.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Valnenex");
    }

    protected override void AddPlatformServices(IServiceCollection services)
    {
        services.AddSingleton<IDeviceConnectionManager, DeviceConnectionManager>();
        // The check happens at runtime, so the same build registers the Linux implementations on
        // any other OS.
        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<IMicrophoneControllerFactory, MicrophoneControllerFactory>();
            services.AddSingleton<IDeviceContainerIdResolver, WindowsDeviceContainerIdResolver>();
            services.AddSingleton<ISystemAudioDeviceWatcher, WinSystemAudioDeviceWatcher>();
            services.AddSingleton<IProcessEventWatcher, WmiProcessEventWatcher>();
            services.AddHostedService<WindowsShutdownSignalService>();
        }
        else
        {
            // Elsewhere the microphone, audio endpoints, container IDs and process traces come from stand-ins (stubs/CallControlLinuxHost).
            services.AddSingleton<IMicrophoneControllerFactory, LinuxMicrophoneControllerFactory>();
            services.AddSingleton<IDeviceContainerIdResolver, LinuxDeviceContainerIdResolver>();
            services.AddSingleton<ISystemAudioDeviceWatcher, LinuxSystemAudioDeviceWatcher>();
            services.AddSingleton<IProcessEventWatcher, PollingProcessEventWatcher>();
        }
        services.AddSingleton<IZoomSdkDll, ZoomSdkDll>();
        services.AddSingleton<IAvayaIpcFactory, AvayaIpcFactory>();

        // A factory lambda is used because this plugin also needs the logs directory, which is
        // computed when the factory is first resolved.
        services.AddSingleton<ISoftphonePluginFactory>(sp => new AvayaOneXAgentPluginFactory(
            sp.GetRequiredService<ILoggerFactory>(),
            GetLogsDirectory()));
        // ISoftphonePluginFactory has several registrations. Resolving IEnumerable returns all of
        // them, while resolving a single instance returns the last one.
        services.AddSingleton<ISoftphonePluginFactory, JabberPluginFactory>();
        services.AddSingleton<ISoftphonePluginFactory, WebexPluginFactory>();
    }

    protected override Task OnHostBuiltAsync(IHost host)
    {
        // Run blocks until the host shuts down, so the returned task is already complete and
        // RunHostAsync's cleanup runs after shutdown.
        host.Run();
        return Task.CompletedTask;
    }
}
