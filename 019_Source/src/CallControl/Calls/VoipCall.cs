using CallControl.Utilities;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

namespace CallControl.Calls;

/// <summary>
/// Represents a VoIP call with comprehensive state management and event handling capabilities.
/// </summary>
public class VoipCall : ICall
{
    private readonly ILogger<VoipCall> logger;
    private CallState callState;

    /// <summary>
    /// Gets the unique identifier for the call.
    /// </summary>
    public Guid Id { get; }

    /// <summary>
    /// Gets the current state of the call.
    /// </summary>
    public CallState State
    {
        get => callState;
        set
        {
            // The comparison only skips a redundant assignment. No event or log is raised on a
            // change.
            if (value != callState)
            {
                callState = value;
            }
        }
    }

    /// <summary>
    /// Gets or sets the time when the call started.
    /// </summary>
    public DateTime StartTime { get; set; }

    /// <summary>
    /// Gets or sets the time of last activity on the call.
    /// </summary>
    public DateTime LastActivity { get; set; }

    /// <summary>
    /// Gets the call type.
    /// </summary>
    public CallType Type { get; }

    /// <summary>
    /// Gets the plugin ID associated with this call.
    /// </summary>
    public Guid PluginId { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="VoipCall"/> class.
    /// </summary>
    /// <param name="pluginId">The identifier of the plugin handling the call.</param>
    /// <param name="callId">The unique call identifier.</param>
    /// <param name="callType">Whether the call is inbound or outbound.</param>
    /// <param name="logger">Logger for call-related events.</param>
    public VoipCall(
        Guid pluginId,
        Guid callId,
        CallType callType,
        ILogger<VoipCall> logger)
    {
        PluginId = pluginId;
        Id = callId;
        // StartTime is UTC and is the base for DurationMilliseconds in GetCallInfo.
        StartTime = DateTime.UtcNow;
        Type = callType;

        this.logger = logger;

        // Set initial state based on call type
        switch (Type)
        {
            case CallType.IncomingCall:
                callState = CallState.Incoming;
                break;
            case CallType.OutgoingCall:
                callState = CallState.Outgoing;
                break;
        }

        logger.LogInformation("VoipCall created. Type: {CallType}. Call id: [{CallId}]", callType, Id);
    }

    /// <summary>
    /// Gets comprehensive call information for external consumers.
    /// </summary>
    /// <returns>CallInfo containing current call details.</returns>
    public CallInfo GetCallInfo()
    {
        // Any type other than IncomingCall reports Outgoing. Duration is truncated to whole
        // milliseconds, so 90.5 s gives 90500. Beyond int.MaxValue ms, about 24.8 days, the cast
        // does not give a usable value, and a StartTime set later than now gives a negative
        // duration.
        return new CallInfo
        {
            PluginGuid = PluginId,
            Id = Id.ToString(),
            Direction = Type == CallType.IncomingCall ? CallDirection.Incoming : CallDirection.Outgoing,
            DurationMilliseconds = (int)(DateTime.UtcNow - StartTime).TotalMilliseconds,
            LineType = CallLineType.Personal,
            Type = "Call",
            UserAction = CallUserAction.StartedByClient
        };
    }
}
