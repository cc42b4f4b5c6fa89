using LensControlService.CloudConnectivity.LensMessaging.DataModel.Outgoing;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// A D2C cloud message payload used to inform the Lens of any directly attached devices that has been seen since the last update.
/// Specific use case depends on the message payload contents.
/// </summary>
public record UpdateAttachedDevicesMessage : IncomingLensMessage
{
    /// <summary>
    /// The contents of this message.
    /// </summary>
    public PayloadSchema Payload { get; init; } = new();

    /// <summary>
    /// The object we expect to find in <c>DeviceToCloudMessage.Payload</c> for this message type.
    /// </summary>
    public record PayloadSchema
    {
        /// <summary>
        /// The list of device entries to provide.
        /// </summary>
        public IReadOnlyList<DeviceEntry> Devices { get; init; } = [];
    }

    /// <summary>
    /// A list of performative flags that can be communicated to the client when updating the attached devices registry.
    /// </summary>
    public record DeviceFlags
    {
        /// <summary>
        /// Three states: null means the flag was not sent at all, which is distinct from an
        /// explicit false.
        /// </summary>
        public bool? RemoveFromPrevConnected { get; init; } = null;
    }
        
    /// <summary>
    /// An object whose structure allows devices to read attached device information.
    /// </summary>
    public record DeviceEntry
    {
        /// <summary>
        /// An entry that omits this field gets an empty string, not null.
        /// </summary>
        public string DeviceId { get; init; } = "";
            
        /// <summary>
        /// Initialized so that an entry with no flags still has a Flags object, and its properties
        /// can be read without a null check.
        /// </summary>
        public DeviceFlags Flags { get; init; } = new();
    }
}
