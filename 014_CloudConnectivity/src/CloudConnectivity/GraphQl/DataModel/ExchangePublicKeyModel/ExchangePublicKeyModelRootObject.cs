namespace LensControlService.CloudConnectivity.GraphQl.DataModel.ExchangePublicKeyModel;

/// <summary>
/// The cloud's side of a public key exchange.
/// </summary>
public sealed class ExchangePublicKeyModelRootObject
{
}
