using Serilog;

namespace DisplayManagerCore.Utils
{
    /// <summary>
    /// Serializes the requests to the display controls library: its DDC/CI channel does not take concurrent
    /// requests. A thread that holds the gate may acquire it again.
    /// </summary>
    public static class DisplayControlsGate
    {
        private const int AcquireTimeoutMs = 3000;
        private static readonly object _gate = new();

        /// <summary>
        /// Acquires the gate for the named request.
        /// </summary>
        /// <param name="owner">The request, for the log.</param>
        /// <returns>A lease to dispose when the request is done, or null if the gate stayed busy.</returns>
        public static IDisposable? Acquire(string owner)
        {
            if (!Monitor.TryEnter(_gate, AcquireTimeoutMs))
            {
                Log.Warning("DDC/CI channel busy for {AcquireTimeoutMs} ms, {Owner} not run.", AcquireTimeoutMs, owner);
                return null;
            }
            return new Lease();
        }

        private sealed class Lease : IDisposable
        {
            private int _released;

            public void Dispose()
            {
                if (Interlocked.Exchange(ref _released, 1) == 0)
                {
                    Monitor.Exit(_gate);
                }
            }
        }
    }
}
