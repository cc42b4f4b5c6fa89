using LensControlService.Utilities;

namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// The product catalogue's entry of a hardware product: its name, manuals, images and life cycle.
/// </summary>
public record ProductCatalogResponse
{
    public CatalogHardwareProduct HardwareProduct { get; init; } = new();

    public record CatalogHardwareProduct
    {
        public string Name { get; init; } = "";
        public CatalogMetadata? Metadata { get; init; }
        public ProductImages ProductImages { get; init; } = new();
        public HardwareModel HardwareModel { get; init; } = new();
    }

    public record CatalogMetadata
    {
        public string QuickStartUrl { get; init; } = "";
        public string UserGuideUrl { get; init; } = "";
    }
}
