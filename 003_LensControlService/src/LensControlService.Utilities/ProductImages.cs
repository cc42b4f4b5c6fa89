using System.Collections.Generic;

namespace LensControlService.Utilities;

/// <summary>
/// The product catalogue's images of a hardware product.
/// </summary>
public record ProductImages
{
    public List<Edge> Edges { get; init; } = new();

    public record Edge
    {
        public Node? Node { get; init; }
    }

    public record Node
    {
        public string Url { get; init; } = "";
    }
}
