namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// A tenant's call usage over a period.
/// </summary>
public record CallDurationResponse
{
}
