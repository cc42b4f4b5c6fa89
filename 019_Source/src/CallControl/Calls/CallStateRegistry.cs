namespace CallControl.Calls;

/// <summary>
/// Registry for managing call state across the application.
/// </summary>
public class CallStateRegistry : ICallStateRegistry
{
    /// <summary>
    /// Every read and write goes through this one lock. Queries build their lists inside it, so
    /// callers get a snapshot of the registry. The ICall objects in that snapshot are still shared.
    /// </summary>
    private readonly object lockObject = new();
    private readonly Dictionary<Guid, ICall> calls = new();

    /// <summary>
    /// Gets the number of tracked calls.
    /// </summary>
    public int Count
    {
        get
        {
            lock (lockObject)
            {
                return calls.Count;
            }
        }
    }


    /// <summary>
    /// Adds or updates a call in the registry.
    /// </summary>
    /// <param name="call">The call to add.</param>
    public void Add(ICall call)
    {
        lock (lockObject)
        {
            // Adding stamps LastActivity, so an added or re-added call becomes the newest one and
            // is what GetCurrent returns. Adding an existing Id replaces the stored entry.
            call.LastActivity = DateTime.UtcNow;
            calls[call.Id] = call;
        }
    }

    /// <summary>
    /// Removes a call from the registry.
    /// </summary>
    /// <param name="callId">The call ID to remove.</param>
    /// <returns>True if the call was removed, false if not found.</returns>
    public bool Remove(Guid callId)
    {
        lock (lockObject)
        {
            return calls.Remove(callId);
        }
    }

    /// <summary>
    /// Updates the state of a call.
    /// </summary>
    /// <param name="callId">The call ID to update.</param>
    /// <param name="state">The new state.</param>
    /// <returns>True if the call was updated, false if not found.</returns>
    public bool UpdateCallState(Guid callId, CallState state)
    {
        lock (lockObject)
        {
            if (!calls.TryGetValue(callId, out var call))
            {
                return false;
            }

            call.State = state;
            // A state change also refreshes LastActivity, which moves the call to the end of every
            // time-ordered query.
            call.LastActivity = DateTime.UtcNow;
            return true;
        }
    }

    /// <inheritdoc />
    public ICall? GetCurrent()
    {
        lock (lockObject)
        {
            // Order is ascending by LastActivity, so the last item is the most recent. Returns
            // null when the registry is empty.
            return calls.Values.OrderBy(c => c.LastActivity).LastOrDefault();
        }
    }

    /// <inheritdoc />
    public ICall? GetPrevious()
    {
        lock (lockObject)
        {
            var sortedCalls = calls.Values.OrderBy(c => c.LastActivity).ToList();
            // ^2 is the second most recent call. For calls touched at t=1, t=2 and t=3, this
            // returns the t=2 call. With zero or one call it returns null.
            return sortedCalls.Count > 1
                ? sortedCalls[^2]
                : null;
        }
    }

    /// <inheritdoc />
    public ICall? GetActiveCallForPlugin(Guid pluginId)
    {
        lock (lockObject)
        {
            return calls.Values
                .Where(c => c.PluginId == pluginId && c.State == CallState.Active)
                .OrderBy(c => c.LastActivity)
                .LastOrDefault();
        }
    }

    /// <inheritdoc />
    public ICall? GetActiveCall()
    {
        lock (lockObject)
        {
            return calls.Values
                .Where(c => c.State == CallState.Active)
                .OrderBy(c => c.LastActivity)
                .LastOrDefault();
        }
    }

    /// <inheritdoc />
    public ICall? GetInProgressCallForPlugin(Guid pluginId)
    {
        lock (lockObject)
        {
            var pluginCalls = calls.Values
                .Where(c => c.PluginId == pluginId)
                .OrderBy(c => c.LastActivity)
                .ToList();

            // An Active call wins over a Held one regardless of recency. A held call touched at
            // t=10 loses to an active call touched at t=5.
            return pluginCalls.Where(c => c.State == CallState.Active).LastOrDefault()
                ?? pluginCalls.Where(c => c.State == CallState.Held).LastOrDefault();
        }
    }

    /// <inheritdoc />
    public ICall? GetInProgressCall()
    {
        lock (lockObject)
        {
            var sortedCalls = calls.Values.OrderBy(c => c.LastActivity).ToList();
            return sortedCalls.Where(c => c.State == CallState.Active).LastOrDefault()
                ?? sortedCalls.Where(c => c.State == CallState.Held).LastOrDefault();
        }
    }

    /// <inheritdoc />
    public ICall? GetRingingCallForPlugin(Guid pluginId)
    {
        lock (lockObject)
        {
            return calls.Values
                .Where(c => c.PluginId == pluginId && c.State == CallState.Incoming)
                .OrderBy(c => c.LastActivity)
                .LastOrDefault();
        }
    }

    /// <inheritdoc />
    public ICall? FindById(Guid callId)
    {
        lock (lockObject)
        {
            return calls.TryGetValue(callId, out var call) ? call : null;
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<Guid> GetCallIdsForPlugin(Guid pluginId)
    {
        lock (lockObject)
        {
            return calls.Values
                .Where(c => c.PluginId == pluginId)
                .Select(c => c.Id)
                .ToList();
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<ICall> GetAll()
    {
        lock (lockObject)
        {
            // The list is oldest first. DeviceActionRouter's First/Last picks depend on this
            // order.
            return calls.Values.OrderBy(c => c.LastActivity).ToList();
        }
    }
}
