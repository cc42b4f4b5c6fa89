namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

public record Node
{
    /// <summary>
    /// Empty defaults keep Id and Version non-null when they are omitted.
    /// </summary>
    public string Id { get; init; } = "";

    public string Version { get; init; } = "";

    /// <summary>
    /// Any product build specific fields are stored and handled here.
    /// </summary>
    public ProductBuild? ProductBuild { get; init; }
}
