using LensControlService.Utilities;

namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

public record ProductImagesDetails
{
    /// <summary>
    /// Name of a hardware product, e.g. "x4" for Stavanger.
    /// </summary>
    public string Name { get; init; } = "";

    /// <summary>
    /// Initialized empty, so this is non-null even when the response omits it.
    /// </summary>
    public ProductImages ProductImages { get; init; } = new ProductImages();
}
