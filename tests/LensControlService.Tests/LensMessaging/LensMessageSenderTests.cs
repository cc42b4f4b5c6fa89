/*
 * Checks LensMessageSender's retry path against a fake ILensDeviceClient whose first two sends
 * throw and whose third succeeds. The sender comes from the service's real host with only the
 * device client replaced. The test starts it, hands it one request, and stops it once the fake
 * records a delivery or ten seconds pass. Between them, the two failures must raise
 * SendingMessageFailed once and ReRegisterNeeded once, and the message must still be delivered.
 */
using LensControlService.CloudConnectivity.DeviceClient;
using LensControlService.CloudConnectivity.LensMessaging;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.CloudConnectivity.LensMessaging.DataModel.Outgoing;
using LensControlService.LensMessaging;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Client.Exceptions;
using Microsoft.Azure.Devices.Shared;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService.Tests.LensMessaging;

public class LensMessageSenderTests
{
    /// <summary>A hub link whose sends fail with the given errors, one per attempt, and then go through.</summary>
    private sealed class FailingDeviceClient(params Exception[] failures) : ILensDeviceClient
    {
        /// <summary>
        /// Failures are consumed in constructor order, one per call to SendMessageAsync; once the
        /// queue is empty, every call succeeds.
        /// </summary>
        private readonly Queue<Exception> failures = new(failures);

        public List<object> Sent { get; } = [];

        public int Attempts { get; private set; }

        public Task SendMessageAsync(object message, CancellationToken cancellationToken)
        {
            // Counts every call, failed or not, so the test can tell how many tries the sender
            // made.
            Attempts++;
            if (failures.TryDequeue(out var failure))
            {
                throw failure;
            }

            Sent.Add(message);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Members outside the send path throw, so an unexpected call surfaces as a test failure;
        /// ResetAsync and DisposeAsync complete quietly instead.
        /// </summary>
        public void Initialize(IDeviceClient deviceClient) => throw new NotSupportedException();
        public Task InitializeAsync(string assignedHub, IAuthenticationMethod authenticationMethod) => throw new NotSupportedException();
        public Task ResetAsync() => Task.CompletedTask;
        public Task UpdateDeviceTwinAsync(TwinCollection twinCollection) => throw new NotSupportedException();
        public Task<Message> ReceiveMessageAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task CompleteAsync(Message message, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<UploadDiagnosticsData> UploadLogFilesToBlobStorage(Stream zippedLogs, string zipFileName, CancellationToken cancellationToken) => throw new NotSupportedException();
        public void SetConnectionStatusChangesHandler(ConnectionStatusChangesHandler handler) => throw new NotSupportedException();
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    [Fact]
    public async Task AFailedSendStaysQueuedAndIsRetriedReportingAFailureOrTheNeedToRegisterAgain()
    {
        var client = new FailingDeviceClient(new HttpRequestException("hub unreachable"), new UnauthorizedException("key refused"));
        // The client registered here replaces the one the host's start registers, so every send in
        // the test goes to the fake.
        await using var service = new StartedHost(services => services.AddSingleton<ILensDeviceClient>(client),
            "--Lens:Production:GraphQlEndPoint=http://127.0.0.1:9/graphql");
        var sender = service.Get<LensMessageSender>();
        var failed = new List<ILensMessage>();
        var reRegistrations = 0;
        sender.SendingMessageFailed += (message, _) => failed.Add(message);
        sender.ReRegisterNeeded += () => reRegistrations++;

        sender.Start(CancellationToken.None);
        sender.SendPushDevicePolicyCapabilitiesRequest(Guid.NewGuid(), "BW8225A0117", "AC27");
        for (var deadline = DateTime.UtcNow.AddSeconds(10); client.Sent.Count == 0 && DateTime.UtcNow < deadline;)
        {
            await Task.Delay(50);
        }

        await sender.StopAsync();
        var sent = Assert.IsType<PushDevicePolicyCapabilitiesRequest>(Assert.Single(client.Sent));
        // The device id given in upper case is sent lower-cased.
        Assert.Equal("bw8225a0117", sent.Payload.DeviceId);
        // Three attempts means two that threw and one that succeeded, so the message was retried
        // after each failure rather than dropped.
        Assert.Equal(3, client.Attempts);
        // The failed message and the delivered one are the same object, so the retry resends the
        // queued message rather than building a new one.
        Assert.Same(sent, Assert.Single(failed));
        Assert.Equal(1, reRegistrations);
    }
}
