using LensControlService.CloudConnectivity.GraphQl;
using Microsoft.Extensions.Logging;

namespace LensControlService.LensMessaging;

/// <summary>
/// Registers the application of a signed-in user, with the user's JSON Web Token, in the user's tenant.
/// </summary>
internal sealed class EndUserRegistrant(string userJwt, string tenantId, ILogger<EndUserRegistrant> logger, IGraphQlQuery graphQlQuery)
    : ApplicationDeviceRegistrant(logger, graphQlQuery)
{
    protected override async Task<string> RegisterApplicationAsync(CancellationToken cancellation)
    {
        var registration = await GraphQlQuery.RegisterEndUserDeviceAsync(userJwt, DeviceId, tenantId, cancellation);
        var deviceResponse = registration!.RegisterEndUserDevice;
        HandleAppRegistrationResponse(deviceResponse.Success, deviceResponse.Error, deviceResponse.DeviceId, deviceResponse.DeviceKey,
            deviceResponse.IdScope, deviceResponse.TenantId);
        return deviceResponse.TenantId;
    }
}
