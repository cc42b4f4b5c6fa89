namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// The analytics key of a product.
/// </summary>
public record AnalyticsKeyResponse
{
}
