/*
 * Turns a product catalog response into the hardware product data the desktop client shows,
 * including a computed support state. ProcessProductCatalogResponse copies the metadata URLs,
 * name, images and hardware model, then calls ProcessSupportData. ProcessSupportData picks the
 * catalog client entry for the current OS and weighs launch date, end-of-life date and the listed
 * client version against the running desktop version.
 */
using LensControlService.Utilities;
using LensControlService.CloudConnectivity.GraphQl.DataModel;

namespace LensControlService.Devices
{
    public static class HardwareProductDataProcessor
    {
        public static SupportData ProcessSupportData(HardwareModel hardwareModel, string desktopProductVersion)
        {
#pragma warning disable CA1416
            // Only one product id is matched per OS, and any non-Windows platform is treated as
            // the Mac client.
            var osPids = OperatingSystem.IsWindows()
                ? new[] { "lens-desktop-windows" }
                : new[] { "lens-desktop-mac" };
#pragma warning restore CA1416
            // Entries with a blank version are skipped, so a client listed without a version
            // counts as no match.
            var desktopSupportedClient = hardwareModel.SupportedByClients?
                .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.Version) && osPids.Contains(x.ProductId));
            DeviceSupportState supportState;
            // Branches are checked in order: a model with no dates and no matching client counts
            // as supported, and a past end-of-life date wins over every later check.
            if (hardwareModel.LaunchDate is null && hardwareModel.EndOfLifeDate is null && desktopSupportedClient is null)
            {
                supportState = DeviceSupportState.Supported;
            }
            else if (hardwareModel.EndOfLifeDate is not null && hardwareModel.EndOfLifeDate <= DateTime.UtcNow)
            {
                supportState = DeviceSupportState.DeviceIsEndOfLife;
            }
            else if (hardwareModel.LaunchDate is null ||
               hardwareModel.LaunchDate.Value.Date > DateTime.UtcNow.Date ||
               desktopSupportedClient is null)
            {
                supportState = DeviceSupportState.NotSupportedByProduct;
            }
            else if (VersionsHelper.Compare(desktopProductVersion, desktopSupportedClient.Version) == -1)
            {
                supportState = DeviceSupportState.SupportLevelRequiresUpgrade;
            }
            else
            {
                supportState = DeviceSupportState.Supported;
            }
            return new SupportData
            {
                Version = desktopSupportedClient?.Version ?? string.Empty,
                State = supportState
            };
        }

        public static HardwareProductData? ProcessProductCatalogResponse(ProductCatalogResponse? hardwareModel,  string desktopProductVersion)
        {
            if (hardwareModel is null)
            {
                return null;
            }

            return new HardwareProductData
            {
                QuickStartUrl = hardwareModel.HardwareProduct.Metadata?.QuickStartUrl ?? string.Empty,
                UserGuideUrl = hardwareModel.HardwareProduct.Metadata?.UserGuideUrl ?? string.Empty,
                ProductName = hardwareModel.HardwareProduct.Name,
                ProductImages = hardwareModel.HardwareProduct.ProductImages,
                HardwareModel = hardwareModel.HardwareProduct.HardwareModel,
                SupportData = ProcessSupportData(hardwareModel.HardwareProduct.HardwareModel, desktopProductVersion)
            };
        }
    }
}
