namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// Where the next page of a GraphQL connection starts.
/// </summary>
public record PageInfo
{
    public string EndCursor { get; init; } = "";

    public bool HasNextPage { get; init; }
}
