namespace LensControlService.Utilities.ConfigurationOptions;

/// <summary>
/// Properties with no initializer are false or 0 unless configured. Only the last two have
/// defaults.
/// </summary>
public sealed class StandaloneDfuOptions
{
    public const string SectionName = "StandaloneDfu";

    public bool StartNotificationUIApp { get; set; }
    
    public bool ScheduleImmediateDfu { get; set; }

    public double AdditionalDelayBeforeDfuInSeconds { get; set; }

    public double DevicesReadyForWUSDfuRetryInSeconds { get; set; }

    public double DevicesNotReadyForWUSDfuMaxRetryTimeInSeconds { get; set; }

    public double DfuMetadataFileInUseRetryInSeconds { get; set; }

    public double DfuMetadataFileInUseMaxRetryInSeconds { get; set; }

    /// <summary>
    /// Cooldown period in seconds between attempts to start WUS DFU for individual devices.
    /// If a device attempt to start WUS dfu failed recently (within this period), it will be skipped.
    /// Default is 300 seconds (5 minutes).
    /// </summary>
    public double PerDeviceWusMetadataCooldownInSeconds { get; set; } = 300;

    /// <summary>
    /// Time window in seconds for deduplicating metadata path violations.
    /// If the same metadata path is violated multiple times within this window, only one incident is logged.
    /// Default is 5 seconds.
    /// </summary>
    public double MetadataPathDeduplicationWindowInSeconds { get; set; } = 5;
}
