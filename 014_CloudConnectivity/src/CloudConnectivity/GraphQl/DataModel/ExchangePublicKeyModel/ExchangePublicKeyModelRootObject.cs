namespace LensControlService.CloudConnectivity.GraphQl.DataModel.ExchangePublicKeyModel;

/// <summary>
/// The cloud's side of a public key exchange.
/// </summary>
public sealed class ExchangePublicKeyModelRootObject
{
    public ExchangePublicKey? ExchangePublicKey { get; set; }
}

/// <summary>
/// The cloud's public key and vector, when it accepted the exchange.
/// </summary>
public sealed class ExchangePublicKey
{
    public bool Success { get; set; }

    public string ServerPublicKey { get; set; } = "";

    public string ServerVector { get; set; } = "";
}
