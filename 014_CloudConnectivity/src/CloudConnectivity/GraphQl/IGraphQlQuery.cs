using LensControlService.CloudConnectivity.GraphQl.DataModel;

namespace LensControlService.CloudConnectivity.GraphQl;

/// <summary>
/// The queries of the Lens cloud's GraphQL service.
/// </summary>
public interface IGraphQlQuery
{
    Task<ProductCatalogResponse?> GetDeviceCatalogDataAsync(string pid, CancellationToken cancellationToken);

    Task<FirmwareResponse?> GetAllFirmwareVersionsAsync(string pid, CancellationToken cancellationToken);

    Task<FirmwareResponse?> GetFirmwareInfoByVersionAsync(string pid, string firmwareVersion, CancellationToken cancellationToken);

    Task<FirmwareResponse?> GetSteppedFirmwareInfoAsync(string pid, string currentVersion, string targetVersion, CancellationToken cancellationToken);

    Task<MatchedFirmwareResponse?> GetMatchedFirmwareVersionAsync(List<DeviceComponentInput> deviceComponentsJson, string pid, string version, CancellationToken cancellationToken);
}
