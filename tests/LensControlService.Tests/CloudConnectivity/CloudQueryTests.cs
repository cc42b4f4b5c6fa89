using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.Events;
using Microsoft.Extensions.DependencyInjection;
using SystemEventMonitor;

namespace LensControlService.Tests.CloudConnectivity;

public class CloudQueryTests
{
    [Fact]
    public async Task FirmwareQueryIsAnsweredByTheCloudAndThenFromTheCache()
    {
        using var cloud = new LensCloudProcess();
        await cloud.StartAsync();
        await using var service = new StartedHost(cloud.ServiceSettings);
        var query = service.Get<IGraphQlQuery>();

        var firmware = await query.GetAllFirmwareVersionsAsync("AC27", CancellationToken.None);
        // Stopping the cloud before the second call means the second answer can only come from the
        // cache; Assert.Same then checks it is the very same object.
        cloud.Stop();
        var cached = await query.GetAllFirmwareVersionsAsync("AC27", CancellationToken.None);

        Assert.Equal(["1.3.1", "1.4.0", "1.5.0", "1.5.2", "1.6.0"], firmware!.HardwareProduct!.SoftwareReleases!.Edges.Select(edge => edge.Node!.Version));
        Assert.Equal("1.5.2", firmware.HardwareProduct.AvailableProductSoftware!.Version);
        Assert.Same(firmware, cached);
    }

    [Fact]
    public async Task AnErrorThatARetryCannotMendFailsAtOnce()
    {
        using var cloud = new LensCloudProcess();
        await cloud.StartAsync();
        await using var service = new StartedHost(cloud.ServiceSettings);
        var query = service.Get<IGraphQlQuery>();
        var failures = new List<string>();
        query.QueryFailed += failures.Add;

        var error = await Assert.ThrowsAsync<GraphQlQueryException>(() => query.GetAllFirmwareVersionsAsync("FFFF", CancellationToken.None));

        Assert.Contains("not found", error.Message);
        // An error the cloud reports as not found is thrown straight away, with no failed attempt
        // reported through QueryFailed.
        Assert.Empty(failures);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task AQueryThatTheCloudDoesNotAnswerIsRetriedWithinItsWindowAndThenFails(bool answersTooLate)
    {
        // A cloud that refuses the connection, or one that takes it and never answers (past the 1 s timeout).
        using var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        silent.Start();
        // In the refused case a LensCloudProcess is built but never started, so its address names
        // a free port nothing listens on.
        string address = answersTooLate ? $"http://127.0.0.1:{((System.Net.IPEndPoint)silent.LocalEndpoint).Port}" : new LensCloudProcess().Address;
        // A window of 0.0001 hours is 0.36 s; with a 1 s timeout, a 0.1 s retry interval and no
        // jitter, the test expects exactly two failed attempts before the query gives up.
        await using var service = new StartedHost(
            $"--Lens:Production:GraphQlEndPoint={address}/graphql", "--Lens:GraphQlTimeoutInSeconds=1",
            "--Lens:GraphQlRetryIntervalInSeconds=0.1", "--Lens:GraphQlRetryJitterMaxMilliseconds=0", "--Lens:GraphQlGeneralRetryWindowInHours=0.0001");
        var query = service.Get<IGraphQlQuery>();
        var failures = new List<string>();
        query.QueryFailed += failures.Add;

        var error = await Record.ExceptionAsync(() => query.GetAllFirmwareVersionsAsync("AC27", CancellationToken.None));

        // A silent cloud ends in OperationCanceledException from the timeout, a refused connection
        // in GraphQlQueryException; the exception text becomes the failure message.
        Assert.True(answersTooLate ? error is OperationCanceledException : error is GraphQlQueryException, error?.ToString());
        Assert.Equal(2, failures.Count);
    }

    [Fact]
    public async Task AvailabilityFollowsTheHealthCheckAndQueriesWaitForTheCloud()
    {
        using var cloud = new LensCloudProcess();
        await cloud.StartAsync();
        var network = new NetworkSwitch();
        await using var service = new StartedHost(services => services.AddSingleton<INetworkAvailabilityStateSource>(network), cloud.ServiceSettings);
        await service.StartAsync(typeof(CloudAvailable), typeof(CloudUnavailable));
        await service.WaitFor<CloudAvailable>();

        cloud.Stop();
        // The network event is raised as available even though the cloud is down; the health check
        // it prompts fails and so produces CloudUnavailable.
        network.Change(isAvailable: true);
        await service.WaitFor<CloudUnavailable>();
        var waiting = service.Get<IGraphQlQuery>().GetDeviceCatalogDataAsync("92B3", CancellationToken.None);
        // Half a second without completion shows the query waits while the cloud is unavailable
        // instead of failing.
        await Task.Delay(500);
        Assert.False(waiting.IsCompleted);

        await cloud.StartAsync();
        // A second network event lets the service check the restarted cloud, after which the
        // waiting query must finish within 20 s.
        network.Change(isAvailable: true);
        Assert.Equal("Poly Studio P15", (await waiting.WaitAsync(TimeSpan.FromSeconds(20)))!.HardwareProduct.Name);
    }

    /// <summary>
    /// Replaces the network state source so the test decides when availability changes; the empty
    /// default handler keeps Change from invoking a null event.
    /// </summary>
    private sealed class NetworkSwitch : INetworkAvailabilityStateSource
    {
        public event EventHandler<bool> AvailabilityChanged = (_, _) => { };

        public void Change(bool isAvailable) => AvailabilityChanged(this, isAvailable);
    }
}
