using System;
using System.Threading.Tasks;

namespace LensControlService.CloudConnectivity
{
    /// <summary>
    /// No-op implementation of the cloud network availability service.
    /// This implementation always reports the cloud as available.
    /// </summary>
    sealed class NoOpCloudNetworkAvailabilityService
    {
        /// <summary>
        /// Always returns <c>true</c>, indicating the cloud is always considered available.
        /// </summary>
        public bool IsCloudAvailable => true;

        /// <summary>
        /// Event that is never triggered in this implementation.
        /// </summary>
        public event EventHandler? CloudAvailable
        {
            // Handlers passed in are discarded rather than stored, so subscribers are never kept
            // alive by this service.
            add { }    // Intentionally empty - no events will ever be raised
            remove { } // Intentionally empty - no events will ever be raised
        }

        /// <summary>
        /// Event that is never triggered in this implementation.
        /// </summary>
        public event EventHandler? CloudUnavailable
        {
            add { }    // Intentionally empty - no events will ever be raised
            remove { } // Intentionally empty - no events will ever be raised
        }

        /// <summary>
        /// Returns a task that completes immediately with <c>true</c>.
        /// </summary>
        public Task<bool> WaitForAvailabilityAsync()
        {
            // FromResult yields an already completed task, so awaiting callers continue
            // synchronously without yielding.
            return Task.FromResult(true);
        }

        /// <summary>
        /// Disposes of the service. (No-op)
        /// </summary>
        public void Dispose()
        {
            // No resources to dispose
        }
    }
}
