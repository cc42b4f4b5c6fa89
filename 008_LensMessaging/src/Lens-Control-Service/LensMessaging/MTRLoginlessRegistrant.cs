/*
 * Registers the application as an MTR device using a tenant token instead of a computed secret,
 * optionally sending a user display name as the host name, along with a room type. The GraphQL
 * reply is forwarded to the base class's response handling with the device id uppercased, and the
 * tenant id is returned.
 */
using LensControlService.CloudConnectivity.GraphQl;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using System.Threading;

#nullable disable
namespace LensControlService.LensMessaging
{
    internal sealed class MTRLoginlessRegistrant : ApplicationDeviceRegistrant
    {
        private readonly string tenantToken;
        private readonly string mtrUserDisplayName;
        private readonly string roomType;

        public MTRLoginlessRegistrant(
          string tenantToken,
          string mtrUserDisplayName,
          string roomType,
          ILogger<ApplicationDeviceRegistrant> logger,
          IGraphQlQuery graphQlQuery)
          : base(logger, graphQlQuery)
        {
            this.tenantToken = tenantToken;
            this.mtrUserDisplayName = mtrUserDisplayName;
            this.roomType = roomType;
        }

        protected override async Task<string> RegisterApplicationAsync(CancellationToken cancellation)
        {
            if (Logger.IsEnabled(LogLevel.Debug))
            {
                Logger.LogDebug("Trying to register MTR application: {@DeviceId} using tenant token", DeviceId);
            }

            // Null or whitespace-only display names fall back to the system name, so "  " sends
            // systemName while "Room A" sends "Room A".
            var hostName = !string.IsNullOrWhiteSpace(mtrUserDisplayName) ? mtrUserDisplayName : this.systemName;
            var registration = await GraphQlQuery.RegisterDeviceAsync(
                DeviceId,
                hostName,
                "",
                "",
                this.tenantToken,
                roomType,
                cancellation);

            var deviceResponse = registration.RegisterMTRDevice;

            // The returned device id is uppercased before it reaches the base handler; a null id
            // in the reply would throw a NullReferenceException here.
            HandleAppRegistrationResponse(
                deviceResponse.Success,
                deviceResponse.Error,
                deviceResponse.DeviceId.ToUpper(),
                deviceResponse.DeviceKey,
                deviceResponse.IdScope,
                deviceResponse.TenantId);

            return deviceResponse.TenantId;
        }
    }
}
