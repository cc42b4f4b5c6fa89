namespace LensControlService.Utilities;

/// <summary>
/// Represents the call status send in notifications
/// </summary>
public enum CallStateName
{
    /// <summary>
    /// Unknown is zero, so an unset call state reads as Unknown.
    /// </summary>
    Unknown,
    Accept, // Create 
    Terminate, // Remove
    Hold, // Update
    Resume, // Update
    InProgress, // Update
    Ringing, // Create
    Ended, // Remove
    Mute, // Update
    /// <summary>
    /// Values are implicit and sequential, so inserting a member renumbers every later one.
    /// </summary>
    MobileCallRinging,
    MobileCallInProgress,
    MobileCallEnded,
    Reject, //Remove
    Idle,
    DTMFKey, // For Logging call anomalies
    MakeCall,
    ZoomEndCallNotification,
    Created,
    Active,
    Outgoing,
    Connected,
    Disconnecting,
    Disconnected
}
