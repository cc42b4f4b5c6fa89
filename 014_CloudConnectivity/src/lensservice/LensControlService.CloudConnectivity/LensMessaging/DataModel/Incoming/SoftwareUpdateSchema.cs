namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// The software update part of a device policy: the firmware archive and its rules, and the update policy, whose
/// values the cloud sends as strings.
/// </summary>
public sealed class SoftwareUpdateSchema
{
    public string ArchiveUrl { get; init; } = "";
    public string Rules { get; init; } = "";
    public PolicySchema Policy { get; init; } = new();

    public sealed class PolicySchema
    {
        public string UseLatest { get; init; } = "";
        public string Version { get; init; } = "";
        public string DisableSoftwareUpdate { get; init; } = "";
        public string AllowFirmwarePostponeTimes { get; init; } = "";
        public string AllowUpdatePostponeTimes { get; init; } = "";
        public SteppedUpgradeSchema? SteppedUpgrade { get; init; }
        public SoftwareUpgradeAutoSchema? SoftwareUpgradeAuto { get; init; }
    }

    public sealed class SteppedUpgradeSchema
    {
        public List<string> SteppedVersionsList { get; init; } = [];
        public string IsExplicitTarget { get; init; } = "";
    }

    public sealed class SoftwareUpgradeAutoSchema
    {
        public TimeFrameSchema? TimeFrame { get; init; }
    }

    public sealed class TimeFrameSchema
    {
        public string StartTime { get; init; } = "";
        public string EndTime { get; init; } = "";
        public string CheckInterval { get; init; } = "";
    }
}
