/*
 * Contract for a source that raises a true/false event whenever network availability changes.
 */
using System;
using System.Net.NetworkInformation;

namespace SystemEventMonitor
{
    public interface INetworkAvailabilityStateSource
    {
        event EventHandler<bool> AvailabilityChanged;
    }
}
