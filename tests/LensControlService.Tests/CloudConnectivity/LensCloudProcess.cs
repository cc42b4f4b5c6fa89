using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace LensControlService.Tests.CloudConnectivity;

/// <summary>
/// The Lens cloud stand-in (stubs/LensCloud, in the test's output) run as its own process on a free port of
/// 127.0.0.1, which a test can stop and start again.
/// </summary>
public sealed class LensCloudProcess : IDisposable
{
    private Process? process;

    public LensCloudProcess()
    {
        // Binding port 0 reserves a free port. Disposing the listener releases it for the child
        // process to bind.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Address = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
    }

    public string Address { get; }

    /// <summary>The settings that point the service's cloud queries and health check at the stand-in.</summary>
    public string[] ServiceSettings => [$"--Lens:Production:GraphQlEndPoint={Address}/graphql", $"--Lens:Production:AuthAudience={Address}"];

    public async Task StartAsync()
    {
        // Redirected output is drained by BeginOutputReadLine, so the child never blocks on a full
        // pipe.
        process = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "LensCloud.dll"), $"--Urls={Address}"])
        {
            RedirectStandardOutput = true,
        })!;
        process.BeginOutputReadLine();
        using var client = new HttpClient();
        // Polls the health check every 100 ms for up to 20 s. Connection errors while the child is
        // still starting are swallowed.
        for (var deadline = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < deadline; await Task.Delay(100))
        {
            try
            {
                (await client.GetAsync($"{Address}/healthcheck")).EnsureSuccessStatusCode();
                return;
            }
            catch (HttpRequestException)
            {
            }
        }

        throw new TimeoutException("The Lens cloud stand-in did not start");
    }

    public void Stop()
    {
        // Waiting for the exit frees the port before StartAsync can run again.
        process?.Kill();
        process?.WaitForExit();
        process?.Dispose();
        process = null;
    }

    /// <summary>
    /// Stop nulls the process, so disposing after Stop does nothing more.
    /// </summary>
    public void Dispose() => Stop();
}
