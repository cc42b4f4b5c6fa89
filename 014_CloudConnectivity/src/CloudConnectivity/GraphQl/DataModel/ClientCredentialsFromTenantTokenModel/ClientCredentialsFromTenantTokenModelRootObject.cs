namespace LensControlService.CloudConnectivity.GraphQl.DataModel.ClientCredentialsFromTenantTokenModel;

/// <summary>
/// The client credentials that the cloud issues for a tenant token.
/// </summary>
public sealed class ClientCredentialsFromTenantTokenModelRootObject
{
}
