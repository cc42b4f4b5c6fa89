/*
 * The Lens cloud's GraphQL operations: firmware catalogue and stepped upgrades, device
 * registration, tenant credentials, key exchange, invitations, product data and settings. Every
 * call takes a CancellationToken and returns a nullable answer. Some calls are authorised by a jwt
 * argument, some by a tenant token, and the rest take only a pid. Calls that fail and are retried
 * raise QueryFailed with the error message.
 */
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.CloudConnectivity.GraphQl.DataModel.ClientCredentialsFromTenantTokenModel;
using LensControlService.CloudConnectivity.GraphQl.DataModel.ExchangePublicKeyModel;
using static LensControlService.CloudConnectivity.GraphQl.DataModel.RegisteredDeviceModel;
using static LensControlService.CloudConnectivity.GraphQl.DataModel.RegisteredEndUserDeviceForTenantModel;
using static LensControlService.CloudConnectivity.GraphQl.DataModel.RegisteredEndUserDeviceModel;

namespace LensControlService.CloudConnectivity.GraphQl;

/// <summary>
/// The queries of the Lens cloud's GraphQL service.
/// </summary>
public interface IGraphQlQuery
{
    /// <summary>
    /// Raised with the error's message when a query fails and is retried.
    /// </summary>
    event Action<string> QueryFailed;

    /// <summary>
    /// Reports usage for tenantId over the window from timeStart to timeEnd.
    /// </summary>
    Task<CallDurationResponse?> GetCallUsageAsync(string jwt, string tenantId, DateTime timeStart, DateTime timeEnd, CancellationToken cancellationToken);

    Task<FirmwareResponse?> GetNewestFirmwareVersionAsync(string pid, CancellationToken cancellationToken);

    /// <summary>
    /// The answer's GetSteppedProductSoftwareByDeviceId holds the next release, FoundSoftware and
    /// the versions to pass through on the way to targetVersion.
    /// </summary>
    Task<FirmwareResponse?> GetSteppedFirmwareInfoAsync(string pid, string currentVersion, string targetVersion, CancellationToken cancellationToken);

    /// <summary>
    /// The answer's MatchedVersion is read from the JSON field getSoftServeMatchedVersion.
    /// </summary>
    Task<MatchedFirmwareResponse?> GetMatchedFirmwareVersionAsync(List<DeviceComponentInput> deviceComponentsJson, string pid, string version, CancellationToken cancellationToken);

    /// <summary>
    /// The releases come in HardwareProduct.SoftwareReleases, whose PageInfo tells, by HasNextPage
    /// and EndCursor, whether more exist.
    /// </summary>
    Task<FirmwareResponse?> GetAllFirmwareVersionsAsync(string pid, CancellationToken cancellationToken);

    Task<FirmwareResponse?> GetFirmwareInfoByVersionAsync(string pid, string firmwareVersion, CancellationToken cancellationToken);

    Task<FirmwareResponse?> GetMetadataRulesJsonDocumentForFirmwareVersionAsync(string pid, string firmwareVersion, CancellationToken cancellationToken);

    Task<RootGetMyIp?> GetMyPublicIpAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Takes both a token and a tenantToken, plus the room's SIP mailbox and type.
    /// </summary>
    Task<RegisteredDeviceModelRootObject?> RegisterDeviceAsync(string deviceId, string deviceName, string sipMailbox, string token, string tenantToken, string roomType, CancellationToken cancellationToken);

    Task<ProductCatalogResponse?> GetDeviceCatalogDataAsync(string pid, CancellationToken cancellationToken);

    Task<RegisteredEndUserDeviceForTenantModelRootObject?> RegisterEndUserDeviceForTenantAsync(string deviceId, string tenantToken, CancellationToken cancellationToken);

    Task<RegisteredEndUserDeviceModelRootObject?> RegisterEndUserDeviceAsync(string jwt, string deviceId, string tenantId, CancellationToken cancellationToken);

    /// <summary>
    /// The Id and Secret returned fit LensAuth.GetJWTForClientCredentialsAsync as clientId and
    /// clientSecret. Secret is masked in structured logs.
    /// </summary>
    Task<ClientCredentialsFromTenantTokenModelRootObject?> ClientCredentialsFromTenantTokenAsync(string tenantToken, CancellationToken cancellationToken);

    /// <summary>
    /// LensEncryption sends a base64 16-byte vector and a base64 SubjectPublicKeyInfo here. Unless
    /// the answer's Success is true, it throws CryptographicException.
    /// </summary>
    Task<ExchangePublicKeyModelRootObject?> ExchangePublicKeyAsync(string clientVector, string clientPublicKey, string userOID, string tenantToken, CancellationToken cancellationToken);

    Task<UserInvites?> GetTenantAccesorInvitationsAsync(string jwt, CancellationToken cancellationToken);

    /// <summary>
    /// id names the invitation, as listed by GetTenantAccesorInvitationsAsync.
    /// </summary>
    Task<InvitationResult?> AcceptTenantAccesorInvitationAsync(string jwt, string id, CancellationToken cancellationToken);

    Task<InvitationResult?> DeclineTenantAccesorInvitationAsync(string jwt, string id, CancellationToken cancellationToken);

    Task<ProductImagesCatalogResponse?> GetProductImagesDataAsync(string pid, CancellationToken cancellationToken);

    Task<GlobalSettingsResponse?> GetCloudSupportedSettingsForDeviceAsync(string pid, string firmwareVersion, CancellationToken cancellationToken);

    /// <summary>
    /// The answer's HardwareProduct.Metadata.AnalyticsKey may be null even when the answer is not.
    /// </summary>
    Task<AnalyticsKeyResponse?> GetAnalyticsKeyAsync(string pid, CancellationToken cancellationToken);
}
