/*
 * Registers this application as an end-user device for a tenant by sending the device id and a
 * tenant token over GraphQL, then passes the returned credentials to the base class's response
 * handling and reports the tenant id.
 */
using LensControlService.CloudConnectivity.GraphQl;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;

#nullable disable
namespace LensControlService.LensMessaging
{
    internal sealed class LoginlessRegistrant : ApplicationDeviceRegistrant
    {
        private string tenantToken;

        public LoginlessRegistrant(string tenantToken,
          ILogger<LoginlessRegistrant> logger,
          IGraphQlQuery graphQlQuery)
          : base(logger, graphQlQuery)
        {
            this.tenantToken = tenantToken;
        }

        protected override async Task<string> RegisterApplicationAsync(CancellationToken cancellation)
        {
            // Checking the level first skips the logging call entirely when debug output is
            // disabled.
            if (Logger.IsEnabled(LogLevel.Debug))
            {
                Logger.LogDebug("Trying to register loginless application {DeviceId}", this.DeviceId);
            }

            var registration = await GraphQlQuery.RegisterEndUserDeviceForTenantAsync(DeviceId, tenantToken, cancellation);

            var deviceResponse = registration.RegisterEndUserDeviceForTenant;

            // The reply is handed to the base handler before the tenant id is returned; its
            // success flag, error and credential fields pass through unchanged.
            HandleAppRegistrationResponse(
                deviceResponse.Success,
                deviceResponse.Error,
                deviceResponse.DeviceId,
                deviceResponse.DeviceKey,
                deviceResponse.IdScope,
                deviceResponse.TenantId);

            return deviceResponse.TenantId;
        }
    }
}
