/*
 * Record wrapping one optional Node; check Node for null before using it.
 */
namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

public record Edge
{
    public Node? Node { get; init; }
}
