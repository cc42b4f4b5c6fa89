/*
 * Turns the single true/false availability event of an injected state source into separate
 * InternetAvailable and InternetUnavailable events. It subscribes in the constructor and
 * unsubscribes on Dispose.
 */
using System;
using System.Net.NetworkInformation;

namespace SystemEventMonitor
{
    /// <summary>
    /// Wraps network availability changes into clean InternetAvailable and InternetUnavailable events
    /// that can be directly subscribed to without requiring consumers to filter NetworkAvailabilityChanged.
    /// </summary>
    public sealed class NetworkChangeEventsWrapper : INetworkChangeEvents, IDisposable
    {
        /// <summary>
        /// Both events start with an empty handler, so they can be raised without a null check when
        /// nobody has subscribed.
        /// </summary>
        public event EventHandler InternetAvailable = (e, p) => { };

        public event EventHandler InternetUnavailable = (e, p) => { };

        readonly INetworkAvailabilityStateSource networkAvailabilityStateSource;
        bool disposed = false;

        public NetworkChangeEventsWrapper(INetworkAvailabilityStateSource networkAvailabilityStateSource)
        {
            this.networkAvailabilityStateSource = networkAvailabilityStateSource;
            networkAvailabilityStateSource.AvailabilityChanged += HandleNetworkAvailabilityChanged;
        }

        /// <summary>
        /// Asks the operating system directly on each call instead of using the last value reported
        /// by the state source.
        /// </summary>
        public bool IsNetworkAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only an explicit Dispose detaches the handler. The disposed flag is set either way, so
        /// later calls do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed && disposing)
            {
                networkAvailabilityStateSource.AvailabilityChanged -= HandleNetworkAvailabilityChanged;
            }
            disposed = true;
        }

        private void HandleNetworkAvailabilityChanged(object sender, bool isAvailable)
        {
            if (isAvailable)
                InternetAvailable(this, EventArgs.Empty);
            else
                InternetUnavailable(this, EventArgs.Empty);
        }
    }
}
