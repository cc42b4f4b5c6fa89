/*
 * Holds a product catalog response together with the time it was last updated.
 */
using LensControlService.CloudConnectivity.GraphQl.DataModel;

namespace LensControlService.Devices;

public sealed class ProductCatalogData
{
    public ProductCatalogResponse? Data { get; set; }

    public DateTime? UpdatedAt { get; set; }
}
