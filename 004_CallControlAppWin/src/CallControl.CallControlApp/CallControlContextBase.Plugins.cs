using CallControl.Events;
using LensControlService.Events;
using Microsoft.Extensions.Logging;

namespace CallControl.CallControlApp;

public partial class CallControlContextBase
{
    private ISubscription? subscription;

    /// <summary>
    /// Once the service has registered the app, reports the plugins' status changes from the bus to it and starts the
    /// softphone plugins; on later registrations the event handler sends the plugins' status itself.
    /// </summary>
    private void OnLcsClientRegistered()
    {
        if (Interlocked.Exchange(ref lcsClientRegistered, 1) == 1)
        {
            return;
        }

        logger.LogInformation("{AppContextName}: registered with the Lens Control Service, starting the softphone plugins", this.AppContextName);
        this.subscription = this.eventBus.Subscribe(this.AppContextName);
        this.subscription.RegisterBlocking<PluginStatusChanged>(this.pluginStatusNotifier.NotifyStatusChanged);
        _ = Task.Run(() => SubscriptionEventListenerAsync(this.subscription, this.gracefulShutdown.Token));
        if (!this.subscriptionListenerReady.Wait(SubscriptionListenerReadyTimeoutMs))
        {
            logger.LogWarning("{AppContextName}: the plugin status listener did not start in time", this.AppContextName);
        }

        this.softphonePluginManager.Start();
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 1)
        {
            return;
        }

        Stop();
        this.softphonePluginManager.Stop();
        this.subscription?.Dispose();
        this.gracefulShutdown.Dispose();
        this.subscriptionListenerReady.Dispose();
        GC.SuppressFinalize(this);
    }
}
