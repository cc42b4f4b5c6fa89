using Destructurama.Attributed;

namespace LensControlService.CloudConnectivity.GraphQl.DataModel.ClientCredentialsFromTenantTokenModel;

/// <summary>
/// A client id and its secret.
/// </summary>
public sealed class ClientCredentialsFromTenantToken
{
    public string Id { get; set; } = "";

    [LogMasked]
    public string Secret { get; set; } = "";
}
