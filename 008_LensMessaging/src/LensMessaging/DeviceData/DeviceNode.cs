using LensControlService.CloudConnectivity.LensMessaging.DataModel;

namespace LensControlService.LensMessaging.DeviceData;

/// <summary>
/// A device, peripheral or device attached to a peripheral that the Lens cloud hears of, with its parent's id.
/// </summary>
internal sealed record DeviceNode(DeviceInfoStateEntityData Data, DeviceNodeType Type, string? ParentDeviceId = null);
