namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// HardwareProduct is nullable and stays null if the response lacks it.
/// </summary>
public record ProductImagesCatalogResponse
{
    /// <summary>
    /// Details of all the product images that match the GraphQL query.
    /// </summary>
    public ProductImagesDetails? HardwareProduct { get; init; }
}
