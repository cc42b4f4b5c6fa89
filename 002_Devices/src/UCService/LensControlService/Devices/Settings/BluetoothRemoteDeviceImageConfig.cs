/*
 * Supplies a Bluetooth remote's product image URL as a setting, taken from device catalog data
 * fetched over GraphQL rather than from the device; deviceId and device are not consulted.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;

namespace LensControlService.Devices.Settings;

internal sealed class BluetoothRemoteDeviceImageConfig : SettingConfigBase
{
    private readonly IGraphQlQuery graphQlQuery;
    public BluetoothRemoteDeviceImageConfig(string settingName, IGraphQlQuery graphQlQuery) : base(settingName)
    {
        this.graphQlQuery = graphQlQuery;
    }

    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
    {
        var heritageData = await graphQlQuery.GetDeviceCatalogDataAsync("Bluetooth Remote", CancellationToken.None);
        // A missing product or image list yields null, so no setting is reported.
        if (heritageData?.HardwareProduct?.ProductImages == null)
        {
            return null;
        }

        var productImageEdge = heritageData.HardwareProduct.ProductImages.Edges.FirstOrDefault();
        if (productImageEdge == null)
        {
            return null;
        }

        // Only the first image is used; its URL fills both Value and ValueString, and both are
        // null if the edge has no node.
        return new Setting
        {
            Name = SettingName,
            Value = productImageEdge.Node?.Url,
            ValueString = productImageEdge.Node?.Url
        };
    }
}
