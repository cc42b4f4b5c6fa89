namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// The cloud's answer to the analytics key query: the key kept in a hardware product's metadata.
/// </summary>
public record AnalyticsKeyResponse
{
    public AnalyticsKeyHardwareProduct HardwareProduct { get; init; } = new();

    public record AnalyticsKeyHardwareProduct
    {
        public AnalyticsKeyMetadata Metadata { get; init; } = new();
    }

    public record AnalyticsKeyMetadata
    {
        public string? AnalyticsKey { get; init; }
    }
}
