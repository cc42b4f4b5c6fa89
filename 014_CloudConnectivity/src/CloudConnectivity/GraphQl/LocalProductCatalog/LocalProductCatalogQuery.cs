/*
 * Serves the GraphQL query interface without any network access, answering from a product catalog
 * on local disk. Firmware lookups go to the injected catalog reader, and the entry it finds is
 * wrapped by two builder methods into the same response shapes the cloud queries return. All other
 * operations log a warning and return null, or an invitation result carrying the warning text. The
 * catalog holds one entry per PID, so every firmware answer describes exactly that one version.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.CloudConnectivity.GraphQl.DataModel.ClientCredentialsFromTenantTokenModel;
using LensControlService.CloudConnectivity.GraphQl.DataModel.ExchangePublicKeyModel;
using static LensControlService.CloudConnectivity.GraphQl.DataModel.RegisteredDeviceModel;
using static LensControlService.CloudConnectivity.GraphQl.DataModel.RegisteredEndUserDeviceForTenantModel;
using static LensControlService.CloudConnectivity.GraphQl.DataModel.RegisteredEndUserDeviceModel;
using LensControlService.Events;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

namespace LensControlService.CloudConnectivity.GraphQl.LocalProductCatalog;

/// <inheritdoc/>
public sealed class LocalProductCatalogQuery : IGraphQlQuery, IDisposable
{
    /// <summary>
    /// Both dependencies are set once by the constructor and not reassigned afterwards; the class
    /// keeps no other state between calls.
    /// </summary>
    private ILogger<LocalProductCatalogQuery> logger;
    private ILocalProductCatalogReader localProductCatalogReader;

    /// <summary>
    /// Constructor for the LocalProductCatalogQuery.
    /// </summary>
    /// <param name="logger"></param>
    /// <param name="localProductCatalogReader"></param>
    public LocalProductCatalogQuery(ILogger<LocalProductCatalogQuery> logger, ILocalProductCatalogReader localProductCatalogReader)
    {
        this.logger = logger;
        this.localProductCatalogReader=localProductCatalogReader;
    }

    /// <inheritdoc/>
    public event Action<string> QueryFailed
    {
        // Handlers are neither stored nor raised, so subscribers never get a failure notification
        // from this class.
        add { }
        remove { }
    }

    /// <inheritdoc/>
    public async Task<CallDurationResponse?> GetCallUsageAsync(string jwt, string tenantId, DateTime timeStart, DateTime timeEnd, CancellationToken cancellationToken)
    {
        // These methods are async without any await, so they finish synchronously with an already
        // completed task, and the cancellation token is not observed.
        logger.LogWarning("Network communication disabled, reading call usage is not available");
        return null;
    }

    /// <inheritdoc/>
    public async Task<FirmwareResponse?> GetNewestFirmwareVersionAsync(string pid, CancellationToken cancellationToken)
    {
        // Returns the single version the catalog holds for the PID, or null if the PID folder is
        // missing or incomplete; no newer-than comparison takes place.
        return GetFirmwareResponseByPid(pid);
    }

    /// <inheritdoc/>
    public async Task<FirmwareResponse?> GetAllFirmwareVersionsAsync(string pid, CancellationToken cancellationToken)
    {
        // Because there is one entry per PID, this answer holds a single release edge, the same as
        // the newest-version call.
        return GetFirmwareResponseByPid(pid);
    }

    /// <inheritdoc/>
    public async Task<FirmwareResponse?> GetFirmwareInfoByVersionAsync(string pid, string firmwareVersion, CancellationToken cancellationToken)
    {
        return GetFirmwareResponseByPidAndVersion(pid, firmwareVersion);
    }

    /// <inheritdoc/>
    public async Task<FirmwareResponse?> GetSteppedFirmwareInfoAsync(string pid, string currentVersion, string targetVersion, CancellationToken cancellationToken)
    {
        // The current and target versions are ignored, so a request for a path from 1.0 to 3.0
        // gets a one-step list holding whatever version is on disk.
        return GetFirmwareResponseByPid(pid);
    }

    /// <inheritdoc/>
    public async Task<MatchedFirmwareResponse?> GetMatchedFirmwareVersionAsync(List<DeviceComponentInput> deviceComponentsJson, string pid, string version, CancellationToken cancellationToken)
    {
        // Device components are not examined; matching uses the PID and the exact version only.
        return GetMatchedFirmwareResponseByPid(pid, version);
    }

    /// <inheritdoc/>
    public async Task<FirmwareResponse?> GetMetadataRulesJsonDocumentForFirmwareVersionAsync(string pid, string firmwareVersion, CancellationToken cancellationToken)
    {
        return GetFirmwareResponseByPidAndVersion(pid, firmwareVersion);
    }

    /// <inheritdoc/>
    public async Task<RootGetMyIp?> GetMyPublicIpAsync(CancellationToken cancellationToken)
    {
        logger.LogWarning("Network communication disabled, reading public ip is not available");
        return null;
    }

    /// <inheritdoc/>
    public async Task<RegisteredDeviceModelRootObject?> RegisterDeviceAsync(string deviceId, string deviceName, string sipMailbox, string token, string tenantToken, string roomType, CancellationToken cancellationToken)
    {
        logger.LogWarning("Network communication disabled, registering device is not available");
        return null;
    }

    /// <inheritdoc/>
    public async Task<ProductCatalogResponse?> GetDeviceCatalogDataAsync(string pid, CancellationToken cancellationToken)
    {
        logger.LogWarning("Network communication disabled, reading device catalog data is not available");
        return null;
    }

    /// <inheritdoc/>
    public async Task<RegisteredEndUserDeviceForTenantModelRootObject?> RegisterEndUserDeviceForTenantAsync(string deviceId, string tenantToken, CancellationToken cancellationToken)
    {
        logger.LogWarning("Network communication disabled, registering end user device for tenant is not available");
        return null;
    }

    /// <inheritdoc/>
    public async Task<RegisteredEndUserDeviceModelRootObject?> RegisterEndUserDeviceAsync(string jwt, string deviceId, string tenantId, CancellationToken cancellationToken)
    {
        logger.LogWarning("Network communication disabled, registering end user device is not available");
        return null;
    }

    /// <inheritdoc/>
    public async Task<ClientCredentialsFromTenantTokenModelRootObject?> ClientCredentialsFromTenantTokenAsync(string tenantToken, CancellationToken cancellationToken)
    {
        logger.LogWarning("Network communication disabled, reading client credentials from tenant token is not available");
        return null;
    }

    /// <inheritdoc/>
    public async Task<ExchangePublicKeyModelRootObject?> ExchangePublicKeyAsync(string clientVector, string clientPublicKey, string userOID, string tenantToken, CancellationToken cancellationToken)
    {
        logger.LogWarning("Network communication disabled, exchanging public key is not available");
        return null;
    }

    /// <summary>
    /// Each call makes the reader rescan the catalog folder, so files added or replaced on disk are
    /// seen on the next request.
    /// </summary>
    private FirmwareResponse? GetFirmwareResponseByPid(string pid)
    {
        // Keys ignore case, so pid "0a3b" finds a folder named "0A3B"; the key is the folder name
        // as written, so a 0x-prefixed folder is only found by a pid with that prefix.
        if (localProductCatalogReader.ReadAllFirmwareAvailable().TryGetValue(pid, out LocalProductCatalogEntry? value))
        {
            logger.LogDebug("Firmware exists for pid: {Pid}", pid);
            return CreateFirmwareResponseObject(value);
        }

        logger.LogDebug("Firmware doesnt exists for pid: {Pid}", pid);
        return null;
    }

    /// <summary>
    /// Reads value.Rules without a null check and relies on the reader adding only entries with
    /// non-null rules and a non-blank firmware path.
    /// </summary>
    private static FirmwareResponse? CreateFirmwareResponseObject(LocalProductCatalogEntry value)
    {
        // One ProductBuild instance is shared by all three places below, so the archive path (a
        // local file path) and the components are identical wherever a caller reads them.
        ProductBuild productBuild = new()
        {
            Version = value.Rules.VersionOrSetId,
            ArchiveUrl = value.PathToFirmwareFile,
            Rules = new Rules
            {
                Document = new Document()
                {
                    Components = value.Rules.Components
                }
            }
        };
        // Both branches are filled, so a caller reading either one finds the same version; Id
        // fields are empty strings because the catalog entry carries no identifier.
        return new()
        {
            GetSteppedProductSoftwareByDeviceId = new()
            {
                ProductSoftware = new ProductSoftware
                {
                    Id = "",
                    ProductBuild = productBuild,
                    Version = value.Rules.VersionOrSetId
                },
                SteppedUpgradeVersionList = [value.Rules.VersionOrSetId]
            },
            HardwareProduct = new HardwareProduct
            {
                AvailableProductSoftware = new AvailableProductSoftware
                {
                    Id = "",
                    ProductBuild = productBuild,
                    Version = value.Rules.VersionOrSetId
                },
                SoftwareReleases = new SoftwareReleases
                {
                    Edges =
                    [
                        new()
                        {
                            // Exactly one edge, matching the single entry per PID.
                            Node = new()
                            {
                                Id = "",
                                Version = value.Rules.VersionOrSetId,
                                ProductBuild = productBuild
                            }
                        }
                    ]
                },
            }
        };
    }

    /// <summary>
    /// Same lookup as GetFirmwareResponseByPid plus a version check: a PID hit with a different
    /// version yields null, and neither path writes a debug log.
    /// </summary>
    private FirmwareResponse? GetFirmwareResponseByPidAndVersion(string pid, string version)
    {
        // Equality is Compare returning 0, so matching follows VersionsHelper's rules rather than
        // raw string equality.
        if (localProductCatalogReader.ReadAllFirmwareAvailable().TryGetValue(pid, out LocalProductCatalogEntry? value)
            && VersionsHelper.Compare(value.Rules.VersionOrSetId, version) == 0)
        {
            return CreateFirmwareResponseObject(value);
        }

        return null;
    }

    /// <inheritdoc/>
    public async Task<UserInvites?> GetTenantAccesorInvitationsAsync(string jwt, CancellationToken cancellationToken)
    {
        logger.LogWarning("Network communication disabled, getting to pending invites is not available");
        return null;
    }

    /// <inheritdoc/>
    public async Task<InvitationResult> AcceptTenantAccesorInvitationAsync(string jwt, string id, CancellationToken cancellationToken)
    {
        // The warning is both logged and returned as the result's message with a null payload, so
        // the caller can report why nothing happened.
        string warning = "Network communication disabled, accepting invitation is not available";
        logger.LogWarning(warning);
        return new(null, warning);
    }

    /// <inheritdoc/>
    public async Task<InvitationResult> DeclineTenantAccesorInvitationAsync(string jwt, string id, CancellationToken cancellationToken)
    {
        string warning = "Network communication disabled, declining invitation is not available";
        logger.LogWarning(warning);
        return new(null, warning);
    }

    /// <inheritdoc/>
    public Task<ProductImagesCatalogResponse?> GetProductImagesDataAsync(string pid, CancellationToken cancellationToken)
    {
        logger.LogWarning("Network communication disabled, will not get product image data");
        return Task.FromResult<ProductImagesCatalogResponse?>(null);
    }

    /// <inheritdoc/>
    public Task<GlobalSettingsResponse?> GetCloudSupportedSettingsForDeviceAsync(string pid, string firmwareVersion, CancellationToken cancellationToken)
    {
        logger.LogWarning("Network communication disabled, will not get global settings");
        return Task.FromResult<GlobalSettingsResponse?>(null);
    }

    /// <summary>
    /// On a miss this throws a plain Exception instead of returning null, so callers of
    /// GetMatchedFirmwareVersionAsync see a faulted task.
    /// </summary>
    private MatchedFirmwareResponse? GetMatchedFirmwareResponseByPid(string pid, string version)
    {
        if (localProductCatalogReader.ReadAllFirmwareAvailable().TryGetValue(pid, out LocalProductCatalogEntry? value)
            && VersionsHelper.Compare(value.Rules.VersionOrSetId, version) == 0)
        {
            logger.LogDebug("Matched firmware exists for pid: {Pid} and version: {Version}", pid, version);
            return CreateMatchedFirmwareResponseObject(value);
        }

        logger.LogDebug("Matched firwmare doesnt exists for pid: {Pid} and version: {Version}", pid, version);
        throw new Exception("Firmware doesnt exist");
    }

    /// <summary>
    /// Builds only the hardware-product branch, and its ProductBuild has no Version set, unlike
    /// CreateFirmwareResponseObject.
    /// </summary>
    private static MatchedFirmwareResponse? CreateMatchedFirmwareResponseObject(LocalProductCatalogEntry value)
    {
        ProductBuild productBuild = new()
        {
            ArchiveUrl = value.PathToFirmwareFile,
            Rules = new Rules
            {
                Document = new Document()
                {
                    Components = value.Rules.Components
                }
            }
        };
        return new()
        {
            HardwareProduct = new HardwareProduct
            {
                AvailableProductSoftware = new AvailableProductSoftware
                {
                    Id = "",
                    ProductBuild = productBuild,
                    Version = value.Rules.VersionOrSetId
                },
                SoftwareReleases = new SoftwareReleases
                {
                    Edges =
                    [
                        new()
                        {
                            Node = new()
                            {
                                Id = "",
                                Version = value.Rules.VersionOrSetId,
                                ProductBuild = productBuild
                            }
                        }
                    ]
                },
            }
        };
    }

    /// <inheritdoc/>
    public Task<AnalyticsKeyResponse> GetAnalyticsKeyAsync(string pid, CancellationToken cancellationToken)
    {
        logger.LogWarning("Network communication disabled, reading analytics key is not available");
        // The null is forced past the non-nullable return type, so callers get a completed task
        // whose result is null despite the signature.
        return Task.FromResult<AnalyticsKeyResponse>(null!);
    }

    /// <inheritdoc/>
    public void Dispose()
    {
    }
}
