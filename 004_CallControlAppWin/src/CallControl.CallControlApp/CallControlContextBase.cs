/*
 * Connects the call manager's events to the call event reporter and the LCS event handler's events
 * to handlers here, then starts the handler, all in the constructor. Stop detaches those handler
 * subscriptions, cancels gracefulShutdown and stops the handler, running at most once.
 * SubscriptionEventListenerAsync signals subscriptionListenerReady, then waits on a subscription
 * until it ends or fails. Quick-disconnect and keep-link-up events are passed to the call manager
 * by device id.
 */
using CallControl.ActiveDevices;
using CallControl.Calls;
using CallControl.Services.CallEventReporter;
using CallControl.Services.LcsEventHandler;
using CallControl.Services.PluginStatusNotifier;
using CallControl.Softphones;
using LensControlService.Events;
using Microsoft.Extensions.Logging;

namespace CallControl.CallControlApp;
public partial class CallControlContextBase : IDisposable
{
    private readonly string AppContextName;
    private readonly IBus eventBus;
    private readonly CancellationTokenSource gracefulShutdown = new CancellationTokenSource();
    private readonly ILogger<CallControlContextBase> logger;
    private readonly ICallManager callManager;
    private readonly ILcsEventHandler lcsEventHandler;
    private readonly IActiveDeviceStore activeDeviceStore;
    private readonly ICallEventReporter callEventReporter;
    private readonly IPluginStatusNotifier pluginStatusNotifier;
    private readonly ISoftphonePluginManager softphonePluginManager;
    private readonly IDeviceActionRouter deviceActionRouter;
    private readonly ManualResetEventSlim subscriptionListenerReady = new();
    private const int SubscriptionListenerReadyTimeoutMs = 5000;
    /// <summary>
    /// Each flag holds 0 or 1. It is an int rather than a bool so that Interlocked.Exchange can
    /// flip it atomically.
    /// </summary>
    private int stopped;
    private int disposed;
    private int lcsClientRegistered;

    public CallControlContextBase(
        string appContextName,
        ILogger<CallControlContextBase> logger,
        IBus eventBus,
        ICallManager callManager,
        ILcsEventHandler lcsEventHandler,
        IActiveDeviceStore activeDeviceStore,
        ICallEventReporter callEventReporter,
        IPluginStatusNotifier pluginStatusNotifier,
        ISoftphonePluginManager softphonePluginManager,
        IDeviceActionRouter deviceActionRouter)
    {
        this.AppContextName = appContextName;
        this.logger = logger;
        this.lcsEventHandler = lcsEventHandler;
        this.activeDeviceStore = activeDeviceStore;
        this.callEventReporter = callEventReporter;
        this.pluginStatusNotifier = pluginStatusNotifier;
        this.eventBus = eventBus;
        this.callManager = callManager;
        this.softphonePluginManager = softphonePluginManager;
        this.deviceActionRouter = deviceActionRouter;
        // Call manager events go straight to the reporter's methods, with no wrapper here.
        callManager.CallControlEvent += callEventReporter.ReportCallEvent;
        callManager.InCallStateChanged += callEventReporter.ReportInCallStateChanged;
        callManager.DeviceMuteStateChanged += callEventReporter.ReportDeviceMuteStateChanged;
        // Handlers are attached before Start, so events raised as soon as the handler starts
        // already reach them.
        lcsEventHandler.ClientRegistered += OnLcsClientRegistered;
        lcsEventHandler.QuickDisconnectHoldResume += OnQuickDisconnectHoldResume;
        lcsEventHandler.KeepLinkUpSettingChanged += OnKeepLinkUpSettingChanged;
        lcsEventHandler.Start();
    }

    public void Stop()
    {
        // Exchange returns the previous value, so only the first caller sees 0 and continues. The
        // ApplicationStopping callback and StopAsync both call this, and the second call returns
        // here.
        if (Interlocked.Exchange(ref stopped, 1) == 1)
        {
            return;
        }

        // Handlers are detached before the handler stops, so events raised during shutdown no
        // longer reach the call manager.
        lcsEventHandler.ClientRegistered -= OnLcsClientRegistered;
        lcsEventHandler.QuickDisconnectHoldResume -= OnQuickDisconnectHoldResume;
        lcsEventHandler.KeepLinkUpSettingChanged -= OnKeepLinkUpSettingChanged;
        this.gracefulShutdown.Cancel();
        lcsEventHandler.Stop();
    }

    protected async Task SubscriptionEventListenerAsync(ISubscription subscription, CancellationToken gracefulShutdownToken)
    {
        try
        {
            // Set before the await so that readiness is signalled as soon as listening begins, not
            // after it ends.
            this.subscriptionListenerReady.Set();
            await subscription.WaitForEventsAsync(gracefulShutdownToken);
            logger.LogWarning("Finished executing {@AppContextName}", this.AppContextName);
        }
        catch (Exception ex)
        {
            // Any exception is caught here, including cancellation through gracefulShutdownToken,
            // so the returned task never faults.
            logger.LogError(ex, "Executing {@AppContextName} failed", this.AppContextName);
        }
    }

    private void OnQuickDisconnectHoldResume(QuickDisconnectAction action)
    {
        // The device id and action are passed on unchanged; the call manager decides between hold
        // and resume.
        callManager.HandleQuickDisconnectHoldResume(action.DeviceId, action.Action);
    }

    private void OnKeepLinkUpSettingChanged(KeepLinkUpSettingChanged settingChanged)
    {
        callManager.HandleKeepLinkUpSettingChanged(settingChanged.DeviceId, settingChanged.Value);
    }
}
