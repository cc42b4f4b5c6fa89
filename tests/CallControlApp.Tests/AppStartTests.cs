using System.Diagnostics;
using System.Reflection;
using CallControl.CallControlApp;
using LensControlService.JsonMessageClient;
using LensControlService.LensServiceApi.Messages;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Softphones;

namespace CallControlApp.Tests;

/// <summary>
/// The app as its start builds it (004's ProgramBase, AppHostBuilder and the platform services that Program adds),
/// with only the service link replaced: once the service has registered the app, a softphone's process starting
/// loads its plugin.
/// </summary>
[Collection("Softphone pipes")]
public class AppStartTests
{
    [Fact]
    public async Task RegisteredAppLoadsThePluginOfASoftphoneThatStarts()
    {
        var directory = Directory.CreateTempSubdirectory("softphone-");
        try
        {
            await new StartedApp(directory.FullName, async link =>
            {
                using var stop = new CancellationTokenSource();
                var softphone = Path.Combine(directory.FullName, "CiscoJabber");
                File.Copy("/bin/sleep", softphone);
                using var jabberProcess = Process.Start(softphone, "30");
                try
                {
                    link.Connect();
                    // The service registers the app only after the softphone's process is already
                    // running, so the plugin must still load for a softphone that was there first.
                    link.Deliver(new ClientRegistered { ServiceProductName = "Lens Control Service", ServiceVersion = "1.0" });
                    var jabber = new JabberAddIn("Poly Blackwire 8225");
                    _ = jabber.RunAsync(stop.Token);

                    // Linked completes only once the add-in reaches the Jabber plugin's pipe, so
                    // this proves the plugin loaded. After 15 seconds WaitAsync throws
                    // TimeoutException and the test fails.
                    await jabber.Linked.WaitAsync(TimeSpan.FromSeconds(15));
                }
                finally
                {
                    // Killed before cancelling, so the sleep process never outlives the test, even
                    // when the wait above fails.
                    jabberProcess.Kill();
                    stop.Cancel();
                }
            }).RunAsync();
        }
        finally
        {
            // Runs only after RunAsync has stopped the host, so nothing still writes logs or data
            // into the folder. It deletes recursively.
            directory.Delete(true);
        }
    }

    /// <summary>
    /// The app's start, with its logs and data in a folder of the test, Program's platform services and the test's
    /// service link; the test runs while the host does.
    /// </summary>
    private sealed class StartedApp(string directory, Func<ServiceLink, Task> test) : ProgramBase
    {
        /// <summary>
        /// Passing true makes GetType throw if the Win Program type is renamed or missing, instead
        /// of giving null.
        /// </summary>
        private static readonly Type Program = typeof(ProgramBase).Assembly.GetType("CallControl.CallControlApp.Win.Program", true)!;
        private readonly ServiceLink link = new();

        public Task RunAsync() => RunHostAsync([]);

        protected override string GetLogsDirectory() => directory;

        protected override string GetProgramDataPath() => directory;

        protected override void AddPlatformServices(IServiceCollection services)
        {
            Program.GetMethod(nameof(AddPlatformServices), BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(Activator.CreateInstance(Program, true), [services]);
            // Registered after Program's services. With Microsoft's container the last
            // registration wins, so the test's link replaces the app's own service link.
            services.AddSingleton<IMessageClient<JsonMessage>>(link);
        }

        protected override async Task OnHostBuiltAsync(IHost host)
        {
            // The host is stopped in finally and then disposed, even when the test throws.
            using (host)
            {
                await host.StartAsync();
                try
                {
                    await test(link);
                }
                finally
                {
                    await host.StopAsync();
                }
            }
        }
    }
}
