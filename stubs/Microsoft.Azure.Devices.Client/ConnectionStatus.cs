// Stand-in for the Azure IoT device SDK's connection status, its reasons and the handler that is told of changes.
namespace Microsoft.Azure.Devices.Client;

public enum ConnectionStatus
{
    Disconnected,
    Connected,
    Disconnected_Retrying,
    Disabled,
}

public enum ConnectionStatusChangeReason
{
    Connection_Ok,
    Bad_Credential,
    Communication_Error,
    Client_Close,
}

public delegate void ConnectionStatusChangesHandler(ConnectionStatus status, ConnectionStatusChangeReason reason);
