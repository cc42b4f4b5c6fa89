namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// The device settings that the cloud supports for a product and firmware version.
/// </summary>
public record GlobalSettingsResponse
{
}
