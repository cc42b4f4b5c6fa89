/*
 * Queues outgoing cloud messages from many callers and sends them one at a time, in enqueue order,
 * from a single background loop. Most Send methods wrap their data through CreateMessage into an
 * envelope carrying an event type string and the app name; the others build a specific message
 * type with a frame id. All of them push onto the shared concurrent queue. Start launches the
 * loop, which peeks the head, sends it through the device client, starts telemetry forwarding and
 * only then dequeues, so a failed head is retried after a one-second pause. StopAsync cancels the
 * loop, waits up to a shutdown timeout and then cancels whatever is still queued.
 */
using LensControlService.CloudConnectivity.LensMessaging;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;
using LensControlService.CloudConnectivity.LensMessaging.DataModel.Outgoing;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;
using LensControlService.LensMessaging.TelemetryForwarder;
using Microsoft.Azure.Devices.Client.Exceptions;
using Microsoft.Azure.Devices.Shared;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace LensControlService.LensMessaging;

/// <summary>
/// Raised with the head message and the exception whenever a send attempt fails with an error other
/// than cancellation or a non-transient authorization failure; because the message stays queued and
/// is retried, the same message can be reported many times.
/// </summary>
public delegate void SendingMessageFailedHandler(ILensMessage message, Exception exception);

/// <summary>
/// Service that pushes messages towards Lens Cloud.
/// Here is the main public API to be used in this service.
/// </summary>
public class LensMessageSender : IDisposable
{
    private readonly ILogger<LensMessageSender> logger;
    /// <summary>
    /// Performs the actual network send; every queued message goes through its SendMessageAsync on
    /// the background loop.
    /// </summary>
    private readonly ILensDeviceClient lensDeviceClient;
    private readonly IClientContextProvider clientContextProvider;
    private readonly ITelemetryForwarder telemetryForwarder;

    /// <summary>
    /// Concurrent queue of messages to be sent and TaskCompletionSource to signal when message is sent.
    /// The tasks are from API callers' side (pushing messages) so that they can wait while the message is sent.
    /// </summary>
    private readonly ConcurrentQueue<(ILensMessage message, TaskCompletionSource? sent)> messages;

    /// <summary>
    /// Guards Dispose so the token source is cancelled and disposed only once.
    /// </summary>
    private bool disposed;

    /// <summary>
    /// Delay when no messages are available.
    /// </summary>
    private const int WaitForMessagesDelay = 10;

    /// <summary>
    /// Delay between retries on errors when sending messages.
    /// </summary>
    private const int WaitForRetryDelay = 1000;

    /// <summary>
    /// Event that notifies about messages that failed to be sent, and some exception occurred.
    /// </summary>
    public event SendingMessageFailedHandler SendingMessageFailed;

    /// <summary>
    /// Event that notifies that we need to re-register the device.
    /// </summary>
    public event Action ReRegisterNeeded;

    /// <summary>
    /// Replaced by a source linked to the caller's token on each Start; StopAsync cancels it, and
    /// the loop condition and both delays in the send step watch it.
    /// </summary>
    private CancellationTokenSource cancellation;
    /// <summary>
    /// Task.CompletedTask stands for "not running": Running compares against it, and both the
    /// loop's end and StopAsync reset it to that value.
    /// </summary>
    private Task sendingTask;

    /// <summary>
    /// Return whether the machine is running.
    /// </summary>
    public bool Running => this.sendingTask != Task.CompletedTask;

    public LensMessageSender(
        ILogger<LensMessageSender> logger,
        ILensDeviceClient lensDeviceClient,
        IClientContextProvider clientContextProvider,
        ITelemetryForwarder telemetryForwarder)
    {
        this.logger = logger;
        this.lensDeviceClient = lensDeviceClient;
        this.clientContextProvider = clientContextProvider;
        this.telemetryForwarder = telemetryForwarder;
        this.messages = new ConcurrentQueue<(ILensMessage, TaskCompletionSource?)>();
        // A source exists from construction, so StopAsync or Dispose before Start still has
        // something to cancel.
        this.cancellation = new CancellationTokenSource();
        this.sendingTask = Task.CompletedTask;
    }

    public void Start(CancellationToken cancellationToken)
    {
        this.logger.LogDebug("Starting sending Lens Cloud messages");
        // Linking means either StopAsync or the caller's token ends the loop, but only the
        // caller's token is passed into the send step itself.
        this.cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        this.sendingTask = Task.Run(async () =>
        {
            this.logger.LogDebug("Started sending Lens Cloud messages");
            while (!this.cancellation.IsCancellationRequested)
            {
                // Each call handles at most one message, so the loop keeps calling until
                // cancelled.
                await this.SendMessagesToLensCloudAsync(cancellationToken);
            }

            // Makes Running false once the loop exits on its own.
            this.sendingTask = Task.CompletedTask;
        });
    }

    public async Task StopAsync()
    {
        this.logger.LogDebug("Stopping sending Lens Cloud messages");
        this.cancellation.Cancel();

        // wait for the sending task to finish but only up to shutdown timeout so that we can exit even if sending task is stuck
        var completed = await Task.WhenAny(this.sendingTask, Task.Delay(ShutdownTimeouts.LensMessagingBackgroundService));
        // If the timeout won, the loop may still be running; the stop logs the problem and
        // continues anyway.
        if (completed != this.sendingTask)
        {
            this.logger.LogError("Service was not able to finish sending all messages to Lens Cloud");
        }

        this.sendingTask = Task.CompletedTask;
        // Messages still queued are dropped, not sent; a caller awaiting one through
        // SendUnregisterDeviceRequestAsync sees cancellation.
        while (this.messages.TryDequeue(out var pending))
        {
            pending.sent?.TrySetCanceled();
        }

        this.logger.LogDebug("Stopped sending Lens Cloud messages");
    }

    public void SendPrimaryDeviceInfoMessage(PrimaryDeviceInfoData data)
    {
        this.EnqueueMessage(CreateMessage(data, "DeviceInfo.primaryDeviceInfo"));
    }

    public void SendDeviceInfoStateMessage(DeviceInfoStateData data)
    {
        this.EnqueueMessage(CreateMessage(data, "DeviceInfo.deviceInfoState"));
    }

    public void SendNetworkInfoMessage(NetworkInfoData data)
    {
        // For example, this queues a LensMessage whose EventType is "DeviceInfo.networkInfo",
        // whose AppName comes from the client context and whose DeviceId is null.
        this.EnqueueMessage(CreateMessage(data, "DeviceInfo.networkInfo"));
    }

    public void SendDeviceInfoUpdateMessage(DeviceInfoUpdateData data)
    {
        this.EnqueueMessage(CreateMessage(data, "DeviceInfo.deviceInfoUpdate"));
    }

    public void SendDeviceCallConnectionUpdateMessage(DeviceCallConnectionUpdateData data)
    {
        // Shares its event type with SendCallConnectionMessage, but this variant leaves DeviceId
        // unset.
        this.EnqueueMessage(CreateMessage(data, "DeviceInfo.callConnection"));
    }

    public void SendZooEntityUpdateMessage(DeviceZooEntityUpdateData data)
    {
        this.EnqueueMessage(CreateMessage(data, "Zoo.entityUpdate"));
    }

    public void SendUploadArchiveMessage(UploadDiagnosticsData data, string frameId)
    {
        // The caller's frameId is copied onto the response unchanged.
        this.EnqueueMessage(new UploadDiagnosticsResponseMessage() { FrameId = frameId, Payload = data });
    }

    public void SendUploadArchiveResponse(UploadFileData data, string frameId)
    {
        this.EnqueueMessage(new UploadFileResponseMessage() { FrameId = frameId, Payload = data });
    }

    public void SendUploadSnapshotResponse(UploadSnapshotData data, string frameId)
    {
        this.EnqueueMessage(new UploadSnapshotResponseMessage() { FrameId = frameId, Payload = data });
    }

    public void SendInitMessage(InitData data)
    {
        this.EnqueueMessage(new InitMessage { Payload = data });
    }

    public void SendRebootResponseAsync(RebootResponsePayload data, string frameId)
    {
        // Only enqueues and returns; nothing here waits for the send.
        this.EnqueueMessage(new RebootResponseMessage { FrameId = frameId, Payload = data });
    }

    public void SendResetResponseAsync(ResetResponsePayload data, string frameId)
    {
        this.EnqueueMessage(new ResetResponseMessage { FrameId = frameId, Payload = data });
    }

    public void SendDfuStatusUpdateMessage(DfuStatusUpdateMessage data)
    {
        // The event type is fixed to "DeviceEvent.DfuFailure" whatever the message contents are.
        this.EnqueueMessage(CreateMessage(data, "DeviceEvent.DfuFailure"));
    }

    public async Task UpdateDeviceTwinAsync(TwinCollection twinCollection)
    {
        // Bypasses the queue and is awaited directly, so it can finish before earlier queued
        // messages have gone out.
        await this.lensDeviceClient.UpdateDeviceTwinAsync(twinCollection);
    }

    public async Task SendUnregisterDeviceRequestAsync(string deviceId, CancellationToken cancellationToken)
    {
        // The only sender whose caller waits: the task completes once the loop sends the request
        // and faults if a send attempt throws. It is cancelled by the token, StopAsync or
        // ClearMessages. After a fault the request stays queued and may still be sent later.
        await this.EnqueueMessageWithSentTaskAsync(new UnregisterDeviceRequest()
        {
            Payload = new UnregisterDeviceRequest.PayloadSchema
            {
                DeviceId = deviceId,
            },
        }, cancellationToken);
    }

    public void SendPushDevicePolicyCapabilitiesRequest(Guid frameId, string deviceId, string productId)
    {
        this.logger.LogDebug("SendPushDevicePolicyCapabilitiesRequest frameId: {Frameid} deviceId: {DeviceId} productId: {Productid}", frameId, deviceId, productId);

        this.EnqueueMessage(
        new PushDevicePolicyCapabilitiesRequest
        {
            FrameId = frameId.ToString(),
            Payload = new PushDevicePolicyCapabilitiesRequest.PayloadSchema
            {
                DeviceId = deviceId.ToLower(),
                ProductId = productId,
            }
        });
    }

    public void SendCallConnectionMessage(CallConnectionProcessed data)
    {
        // Passing the device id from the data fills DeviceId in the envelope.
        this.EnqueueMessage(CreateMessage(data, "DeviceInfo.callConnection", data.LensDeviceId));
    }

    public void SendCallCdrInfoMessage(CallCdrInfoProcessed data)
    {
        this.EnqueueMessage(CreateMessage(data, "DeviceInfo.cdrInfo", data.LensDeviceId));
    }

    public void SendAcousticIncidentBatchMessage(AcousticIncidentEventBatch data)
    {
        this.EnqueueMessage(CreateMessage(data, "DeviceInfo.AcousticIncident", data.LensDeviceId));
    }

    public void SendConversationAnalyticsBatchMessage(ConversationAnalyticsEventBatch data)
    {
        this.EnqueueMessage(CreateMessage(data, "DeviceInfo.ConversationAnalytics", data.LensDeviceId));
    }

    public void SendLinkQualityBatchMessage(LinkQualityEventBatch data)
    {
        this.EnqueueMessage(CreateMessage(data, "DeviceInfo.LinkQuality", data.LensDeviceId));
    }

    public void SendTwaBatchMessage(TwaEventBatch data)
    {
        this.EnqueueMessage(CreateMessage(data, "DeviceInfo.AcousticAggregates", data.LensDeviceId));
    }

    public void SendFaceTrackingInfoMessage(LensControlService.Events.DeviceFaceTrackingUpdated data)
    {
        this.EnqueueMessage(CreateMessage(data, "DeviceInfo.FaceTracking", data.DeviceId));
    }

    /// <summary>
    /// Forward C10 message request from the Lens to Cloud.
    /// This is used to send C10 message results to the cloud.
    /// </summary>
    public void SendC10MessageResponse(LensDeviceC10PolicyMessage originalRequest)
    {
        // The response reuses the request's frame id and payload unchanged.
        this.EnqueueMessage(new LensDeviceC10PolicyMessageResponse()
        {
            FrameId = originalRequest.FrameId,
            Payload = originalRequest.Payload
        });
    }

    /// <summary>
    /// Sends one Lens Analytics report to Lens Cloud.
    /// </summary>
    public void SendLensAnalyticsMessage(LensAnalyticsReport analyticsEvent)
    {
        // The event type comes from the report instead of a fixed string.
        this.EnqueueMessage(CreateMessage(analyticsEvent.EventData, analyticsEvent.EventType, analyticsEvent.DeviceId));
    }

    public void SendSpeedTestInfo(SpeedTestPayload payload)
    {
        var message = new SpeedTestMessage()
        {
            AppName = this.clientContextProvider.AppName,
            Payload = payload,
        };

        // The message is serialized for the log only when debug logging is on, so the cost is
        // skipped otherwise.
        if (this.logger.IsEnabled(LogLevel.Debug))
        {
            var jsonMessage = System.Text.Json.JsonSerializer.Serialize(message);
            this.logger.LogDebug("SpeedTestMessage : {JsonMessage}", jsonMessage);
        }

        this.EnqueueMessage(message);
    }

    public void SendRemoteSnapshotInfoMessage(RemoteSnapshotInfoData data)
    {
        this.EnqueueMessage(CreateMessage(data, "DeviceInfo.RemoteSnapshotInfo"));
    }

    /// <summary>
    /// Build Lens message for sending to Lens Cloud using event data and type.
    /// </summary>
    private LensMessage CreateMessage(object data, string type, string? deviceId = null)
    {
        // DeviceId stays null when the caller omits it.
        return new LensMessage()
        {
            DeviceId = deviceId,
            AppName = this.clientContextProvider.AppName,
            Payload = new LensMessagePayload
            {
                Value = new LensMessagePayloadValue
                {
                    EventType = type,
                    EventData = data,
                },
            },
        };
    }

    /// <summary>
    /// Enqueue message to be sent without sent task to signal when it is sent.
    /// </summary>
    private void EnqueueMessage(ILensMessage message)
    {
        // With no completion source, nobody waits on this message; a failure reaches only the log
        // and SendingMessageFailed.
        this.messages.Enqueue((message, null));
    }

    public void ClearMessages()
    {
        // Empties the queue without sending anything, and cancels the wait of any caller awaiting
        // a dropped message.
        while (this.messages.TryDequeue(out var pending))
        {
            pending.sent?.TrySetCanceled();
        }
    }

    /// <summary>
    /// Enqueue message to be sent along with sent task to signal when it is sent.
    /// </summary>
    private async Task EnqueueMessageWithSentTaskAsync(ILensMessage message, CancellationToken cancellationToken)
    {
        var sent = new TaskCompletionSource();
        // The registration is disposed when this method returns. Cancelling only ends the caller's
        // wait; the message itself stays queued.
        await using var _ = cancellationToken.Register(() => sent.TrySetCanceled());
        this.messages.Enqueue((message, sent));
        // Completes only when the send loop or a cancellation settles the source.
        await sent.Task;
    }

    /// <summary>
    /// Each pass checks for cancellation, pauses briefly on an empty queue, then tries to send the
    /// head; any failure is followed by a retry pause.
    /// </summary>
    private async Task SendMessagesToLensCloudAsync(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        if (this.messages.IsEmpty)
        {
            try
            {
                // A 10 ms pause keeps an empty queue from spinning the CPU. The linked token lets
                // StopAsync cut the pause short.
                await Task.Delay(WaitForMessagesDelay, this.cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }

        ILensMessage? message = null;
        TaskCompletionSource? sent = null;
        try
        {
            // Peeking rather than dequeuing keeps the message at the head until the send succeeds;
            // if the queue is still empty, nothing happens.
            if (this.messages.TryPeek(out (ILensMessage, TaskCompletionSource?) messagePair))
            {
                message = messagePair.Item1;
                sent = messagePair.Item2;
                await this.lensDeviceClient.SendMessageAsync(message, cancellationToken);

                // The returned task is not awaited, so the loop moves on while forwarding runs.
                this.telemetryForwarder.BeginForwardTelemetryAsync(message, cancellationToken);

                // only dequeue the message after successful sending so that send will eventually retry if it fails
                this.messages.TryDequeue(out var _);
                // If cancellation arrived during the send, the waiting caller sees cancellation
                // even though the message went out.
                if (cancellationToken.IsCancellationRequested)
                {
                    messagePair.Item2?.TrySetCanceled(cancellationToken);
                }
                else
                {
                    messagePair.Item2?.TrySetResult();
                }
            }

            // Success, or an empty queue, skips the retry delay below.
            return;
        }
        catch (UnauthorizedException e) when (!e.IsTransient)
        {
            // The message stays at the head of the queue and is retried after the pause.
            // SendingMessageFailed is not raised, and a waiting caller is left pending.
            this.logger.LogError(e, "Failed to send Lens Cloud message. Re-registration needed.");

            // Do not remove the message from the queue
            this.ReRegisterNeeded?.Invoke();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation of the Start token lands here; other cancellations fall to the
            // general handler. The message remains queued.
            this.logger.LogDebug("Message sending cancelled");
            sent?.TrySetCanceled(cancellationToken);
            return;
        }
        catch (Exception e)
        {
            // The event and the waiting caller both receive the exception, but the message stays
            // at the head, so it is retried roughly every second and can fail repeatedly.
            this.logger.LogError(e, "Failed to send Lens Cloud message");
            if (message != null)
            {
                this.SendingMessageFailed?.Invoke(message, e);
            }

            sent?.TrySetException(e);
        }

        try
        {
            // A one-second pause follows every non-cancellation failure; cancelling the token ends
            // it early, and the exception is swallowed so the loop can check its condition and
            // exit.
            await Task.Delay(WaitForRetryDelay, this.cancellation.Token);
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void Dispose()
    {
        // Dispose only cancels the token source; it does not wait for the loop to finish.
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (this.disposed)
        {
            return;
        }

        if (disposing)
        {
            // Cancelling before disposing lets any pending delay in the loop observe the stop.
            this.cancellation?.Cancel();
            this.cancellation?.Dispose();
        }

        this.disposed = true;
    }
}
