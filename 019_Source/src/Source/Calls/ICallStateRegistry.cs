/*
 * Declares a registry of calls across plugins. It offers lookups by id, by plugin, by recency
 * through current and previous, and by state; nullable returns mean no call was found. Add returns
 * nothing, while Remove and UpdateCallState report their outcome as a bool.
 */
using System;
using System.Collections.Generic;

namespace CallControl.Calls
{
    public interface ICallStateRegistry
    {
        int Count { get; }
        void Add(ICall call);
        bool Remove(Guid callId);
        bool UpdateCallState(Guid callId, CallState state);

        ICall? GetCurrent();
        ICall? GetPrevious();

        ICall? GetActiveCallForPlugin(Guid pluginId);
        ICall? GetActiveCall(); // any plugin
        ICall? GetInProgressCallForPlugin(Guid pluginId); // Outgoing/Active/Held/Incoming
        ICall? GetInProgressCall(); // Outgoing/Active/Held/Incoming
        ICall? GetRingingCallForPlugin(Guid pluginId); // Incoming only

        ICall? FindById(Guid callId);
        IReadOnlyList<Guid> GetCallIdsForPlugin(Guid pluginId);
        IReadOnlyList<ICall> GetAll();
    }
}
