// Stand-in for Microsoft.Azure.Devices.Client.Exceptions.UnauthorizedException: the hub refused the device's credentials.
namespace Microsoft.Azure.Devices.Client.Exceptions;

public sealed class UnauthorizedException(string message) : Exception(message)
{
    public bool IsTransient => false;
}
