using System;
using Microsoft.Extensions.Logging;

namespace CallControl.Calls;

/// <summary>
/// Default ICallFactory that constructs VoipCall instances with the factory's
/// logger.
/// </summary>
public class CallFactory : ICallFactory
{
    private readonly ILoggerFactory loggerFactory;

    /// <summary>
    /// Creates the factory that builds calls with loggers from the given factory.
    /// </summary>
    public CallFactory(ILoggerFactory loggerFactory)
    {
        this.loggerFactory = loggerFactory;
    }

    /// <summary>
    /// Builds an incoming VoipCall owned by the plugin.
    /// </summary>
    public ICall CreateIncomingCall(Guid pluginId, Guid callId)
    {
        // Each call gets its own logger from the shared factory. Incoming and outgoing calls
        // differ only in the CallType that is passed.
        return new VoipCall(pluginId, callId, CallType.IncomingCall, loggerFactory.CreateLogger<VoipCall>());
    }

    /// <summary>
    /// Builds an outgoing VoipCall owned by the plugin.
    /// </summary>
    public ICall CreateOutgoingCall(Guid pluginId, Guid callId)
    {
        return new VoipCall(pluginId, callId, CallType.OutgoingCall, loggerFactory.CreateLogger<VoipCall>());
    }
}
