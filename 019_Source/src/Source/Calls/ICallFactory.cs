/*
 * Creates incoming or outgoing ICall objects for a plugin from a caller-supplied call id.
 */
using System;

namespace CallControl.Calls;

public interface ICallFactory
{
    ICall CreateIncomingCall(Guid pluginId, Guid callId);
    ICall CreateOutgoingCall(Guid pluginId, Guid callId);
}
