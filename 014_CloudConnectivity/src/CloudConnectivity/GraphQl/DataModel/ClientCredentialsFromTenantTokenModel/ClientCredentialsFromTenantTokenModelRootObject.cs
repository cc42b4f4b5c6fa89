namespace LensControlService.CloudConnectivity.GraphQl.DataModel.ClientCredentialsFromTenantTokenModel;

/// <summary>
/// The cloud's answer to the client credentials mutation: the client id and secret that a tenant token gives.
/// </summary>
public sealed class ClientCredentialsFromTenantTokenModelRootObject
{
    public ClientCredentialsFromTenantToken ClientCredentialsFromTenantToken { get; set; } = new();
}
