/*
 * Stores product catalog data under a lens product ID and reads it back as hardware product data,
 * both asynchronously and cancellable.
 */
using LensControlService.Utilities;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Devices.Device
{
    public interface IHardwareProductDataProvider
    {
        Task SaveDataAsync(string lensProductId, ProductCatalogData productCatalogData, CancellationToken cancellationToken);

        Task<HardwareProductData> GetDataAsync(string lensProductId, CancellationToken cancellationToken);
    }
}
