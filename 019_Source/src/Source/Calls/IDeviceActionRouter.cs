using System;

namespace CallControl.Calls;

/// <summary>
/// Abstracts device button events and routes them to call actions.
/// </summary>
public interface IDeviceActionRouter : IDisposable
{
    /// <summary>
    /// Raised when a device button (or UI control) requests an action on a plugin.
    /// </summary>
    event Action<Guid /*pluginId*/, Guid /*callId*/>? AnswerRequested;
    event Action<Guid /*pluginId*/, Guid /*callId*/>? EndRequested;
    event Action<Guid /*pluginId*/, Guid /*callId*/>? RejectRequested;
    event Action<Guid /*pluginId*/, Guid /*callId*/>? HoldRequested;
    event Action<Guid /*pluginId*/, Guid /*callId*/>? ResumeRequested;
    event Action<Guid /*pluginId*/, Guid /*callId*/>? FlashRequested;
    /// <summary>
    /// This carries a flag instead of a call id, so mute applies per plugin, not per call.
    /// </summary>
    event Action<Guid /*pluginId*/, bool /*actionNeeded*/>? MuteRequested;
}
