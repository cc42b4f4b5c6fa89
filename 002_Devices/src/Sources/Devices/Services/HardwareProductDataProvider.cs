/*
 * Supplies processed hardware product data per lens product id, preferring a fresh cloud query and
 * falling back to a locally persisted cache. The cache is a concurrent dictionary loaded once in
 * the constructor from the object database and saved in full whenever cloud data arrives.
 * GetDataAsync always queries the cloud first; only when the result has no data does it use the
 * cached entry, and with neither it returns null. The chosen catalog data is then processed
 * together with the system's product version.
 */
using System.Collections.Concurrent;

using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.Devices.Device;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;
using Microsoft.Extensions.Options;

namespace LensControlService.Devices;

public sealed class HardwareProductDataProvider : IHardwareProductDataProvider
{
    private readonly IObjectDatabase database;
    private readonly ISystemDatabase systemDatabase;
    private readonly IGraphQlQuery graphQlQuery;
    private readonly string databaseKeyDirectory;
    private ConcurrentDictionary<string, ProductCatalogData> LensProductIdProductCatalogData { get; set; }
    /// <summary>
    /// Read from the system database on each access; a missing product version becomes an empty
    /// string.
    /// </summary>
    private string ProductVersion => systemDatabase.GetProductVersion() ?? "";
    private readonly string productCatalogDataKeyName = "HardwareProductData";

    public HardwareProductDataProvider(IObjectDatabase objectDatabase, IOptions<ConstantsOptions> constantsOptions,
        ISystemDatabase systemDatabase, IGraphQlQuery graphQlQuery)
    {
        database = objectDatabase;
        this.systemDatabase = systemDatabase;
        this.graphQlQuery = graphQlQuery;
        databaseKeyDirectory = constantsOptions.Value.ServiceProgramDataPath;
        // A missing stored dictionary yields an empty cache, so lookups work before anything has
        // been saved.
        LensProductIdProductCatalogData = database.Read<ConcurrentDictionary<string, ProductCatalogData>>(
            productCatalogDataKeyName, databaseKeyDirectory) ?? [];
    }

    public async Task SaveDataAsync(string lensProductId, ProductCatalogData productCatalogData,
        CancellationToken cancellationToken)
    {
        // The whole dictionary, not just this entry, is saved under one key, so every product's
        // cached data is rewritten on each save.
        LensProductIdProductCatalogData[lensProductId] = productCatalogData;
        await database.SaveAsync(LensProductIdProductCatalogData,
            productCatalogDataKeyName, cancellationToken, databaseKeyDirectory);
    }

    public async Task<HardwareProductData> GetDataAsync(string lensProductId, CancellationToken cancellationToken)
    {
        ProductCatalogData productCatalogData = await GetDataFromCloudAsync(lensProductId, cancellationToken);
        // Only a response with data replaces the cache; a response without data leaves the last
        // saved copy in place and uses it.
        if (productCatalogData.Data is null)
        {
            if (LensProductIdProductCatalogData.TryGetValue(lensProductId, out ProductCatalogData? data))
            {
                productCatalogData = data;
            }
            else
            {
                // Callers must handle null here despite the non-nullable return type.
                return null!;
            }
        }
        else
        {
            await SaveDataAsync(lensProductId, productCatalogData, cancellationToken);
        }

        return HardwareProductDataProcessor.ProcessProductCatalogResponse(productCatalogData.Data, ProductVersion);
    }

    private async Task<ProductCatalogData> GetDataFromCloudAsync(string lensProductId, CancellationToken cancellationToken)
    {
        var data = await graphQlQuery.GetDeviceCatalogDataAsync(lensProductId, cancellationToken);
        // UpdatedAt is set to the query time in UTC even when Data is null, but such results are
        // never saved.
        return new ProductCatalogData() { Data = data, UpdatedAt = DateTime.UtcNow };
    }
}
