using LensControlService.CloudConnectivity.LensMessaging.DataModel.Outgoing;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// A D2C cloud message payload, used to request that certain operations should be performed by the device.
/// Specific use case depends on the message payload contents.
/// </summary>
public record UniversalLensMessage : IncomingLensMessage
{
    /// <summary>
    /// The contents of this message.
    /// </summary>
    public PayloadSchema Payload { get; init; } = default!;

    /// <summary>
    /// The schema of the object we expect to find in <c>DeviceToCloudMessage.Payload</c> for this message type.
    /// </summary>
    public record PayloadSchema
    {
        /// <summary>
        /// Indicates whether the device has already been onboarded or not; this influences what the Lens service should do next.
        /// </summary>
        public bool IsOnboarded { get; init; } = false;
            
        /// <summary>
        /// This is the code that a user should enter for the device to become onboarded; if the device has already been onboarded then this will not have a value.
        /// </summary>
        public string? OnboardingCode { get; init; } = default!;
        
        /// <summary>
        /// The number of seconds until the current onboarding code expires. If the device has already been onboarded then this will not have a value.
        /// </summary>
        public int OnboardingCodeExpiration { get; init; } = default!;

        /// <summary>
        /// Declared non-nullable, but default! leaves it null unless deserialization supplies a
        /// value, so an omitted field still arrives as null.
        /// </summary>
        public string OnboardingUrl { get; init; } = default!;
        
        /// <summary>
        /// Like OnboardingUrl, this is null when the payload omits it, despite the non-nullable
        /// type.
        /// </summary>
        public string OnboardingQrUrl { get; init; } = default!;
        
        /// <summary>
        /// Null when the payload omits it.
        /// </summary>
        public string? DeviceId { get; init; } = default!;

        /// <summary>
        /// Null when the payload omits it.
        /// </summary>
        public string? TenantId { get; init; } = default!;
        
        /// <summary>
        /// Null when the payload omits it. This is a separate field from DeviceId.
        /// </summary>
        public string? LinkedDeviceId { get; init; } = default!;
        
        /// <summary>
        /// This is the unique ID for what Frame the Lens device is connected to; multiple Lens devices can link to the same Frame. If the device is unlinked then this will not have a value.
        /// </summary>
        public string? FrameId { get; init; } = default!;
        
        /// <summary>
        /// Null when the payload omits it.
        /// </summary>
        public string? Attr { get; init; } = default!;

        /// <summary>
        /// This has no initializer, unlike the fields around it, but it is still null when the
        /// payload omits it.
        /// </summary>
        public string? Message { get; init; }
        
        /// <summary>
        /// Details user-facing toggles that enable or disable particular features (e.g. enable/disable keeping or uploading service logs).
        /// </summary>
        public OptionsSchema Options { get; init; } = default!;
    }

    /// <summary>
    /// An object containing user-controlled toggles for various Lens features.
    /// </summary>
    public record OptionsSchema
    {
        /// <summary>
        /// The last known value of the 'keepCertificates' setting for the Lens device, i.e. whether it should take periodic certificate snapshots.
        /// </summary>
        public bool KeepCertificates { get; init; } = false;
        
        /// <summary>
        /// The last known value of the 'keepCdr' setting for the Lens device, i.e. whether it should keep only the CDRs, not the raw logs.
        /// </summary>
        public bool KeepCdr { get; init; } = false;
        
        /// <summary>
        /// The last known value of the 'keepDirectory' setting for the Lens device, i.e. whether it should take periodic directory snapshots.
        /// </summary>
        public bool KeepDirectory { get; init; } = false;
        
        /// <summary>
        /// The last known value of the 'keepLogs' setting for the Lens device, i.e. whether it should keep the service logs and also upload them as Blobs.
        /// </summary>
        public bool KeepLogs { get; init; } = false;
    }
}
