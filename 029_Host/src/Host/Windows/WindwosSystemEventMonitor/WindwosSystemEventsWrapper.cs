using System;
using System.Net.NetworkInformation;

namespace SystemEventMonitor
{
    /// <summary>
    /// Wraps NetworkChange.NetworkAvailabilityChanged into a directly subscribable AvailabilityChanged event.
    /// Simplifies consumer code by passing on only the availability flag of each NetworkAvailabilityChanged event.
    /// </summary>
    public sealed class NetworkAvailabilityStateSource : INetworkAvailabilityStateSource, IDisposable
    {
        /// <summary>
        /// The empty initial handler lets OnNetworkAvailabilityChanged raise the event without a
        /// null check.
        /// </summary>
        public event EventHandler<bool> AvailabilityChanged = (e, p) => { };
        bool disposed = false;
        public NetworkAvailabilityStateSource()
        {
            // The static NetworkChange event keeps this instance reachable until Dispose
            // unsubscribes it.
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        }

        public void Dispose()
        {
            // Repeated calls are no-ops, so the static event is unsubscribed only once.
            if (disposed) return;
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            disposed = true;
        }

        void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs eventArgs)
        {
            AvailabilityChanged(this, eventArgs.IsAvailable);
        }
    }
}
