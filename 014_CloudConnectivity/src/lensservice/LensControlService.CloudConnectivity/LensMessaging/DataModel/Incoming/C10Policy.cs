namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// A device policy from the Lens cloud: the devices it is for and, under input.com.valnenex, the policy itself; under
/// input.com.poly the device settings it sets, and under lockedCapabilities.com.poly those it locks.
/// </summary>
public sealed class C10Policy
{
    public string DeviceToUpdateId { get; init; } = "";
    public List<string> DeviceIds { get; init; } = [];
    public InputSchema Input { get; init; } = new();
    public InputSchema? LockedCapabilities { get; init; }

    public List<string> GetDeviceIds() => [.. DeviceIds];

    public sealed class InputSchema
    {
        public ComSchema Com { get; init; } = new();
    }

    public sealed class ComSchema
    {
        public string DeviceToUpdateId { get; init; } = "";
        public ValnenexSchema Valnenex { get; init; } = new();
        public Poly? Poly { get; init; }
    }

    public sealed class ValnenexSchema
    {
        public SoftwareUpdateSchema? SoftwareUpdate { get; init; }
    }
}
