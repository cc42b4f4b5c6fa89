using System;

namespace SystemEventMonitor
{
    /// <summary>
    /// Abstraction for network availability changes that encapsulates NetworkChange event handling.
    /// </summary>
    public interface INetworkChangeEvents
    {
        /// <summary>
        /// Raised when internet becomes available.
        /// </summary>
        event EventHandler InternetAvailable;
        
        /// <summary>
        /// Raised when internet becomes unavailable.
        /// </summary>
        event EventHandler InternetUnavailable;
        
        /// <summary>
        /// Checks if network is currently available.
        /// </summary>
        bool IsNetworkAvailable();
    }
}
