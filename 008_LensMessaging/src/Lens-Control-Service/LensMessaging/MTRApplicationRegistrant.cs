/*
 * Registers the application as an MTR device over GraphQL, authenticating with a token computed
 * from a shared secret that the constructor reads once from protected storage. Each registration
 * computes the token, sends it with the device id and system name, forwards the reply to the base
 * class's response handling and returns the tenant id.
 */
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;
using Microsoft.Extensions.Logging;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Threading;

#nullable disable
namespace LensControlService.LensMessaging
{
    internal sealed class MTRApplicationRegistrant : ApplicationDeviceRegistrant
    {
        private readonly string secretKey;

        public MTRApplicationRegistrant(
            ILogger<MTRApplicationRegistrant> logger,
            IEnvironmentProvider environmentProvider,
            IGraphQlQuery graphQlQuery,
            IProtectedStorage protectedStorage)
            : base(logger, graphQlQuery)
        {
            // The storage key is scoped by the environment's Lens value; the secret stays a string
            // and is decoded only when a token is computed.
            secretKey = protectedStorage.GetValue($"{environmentProvider.Lens}:SharedSecret");
        }

        protected override async Task<string> RegisterApplicationAsync(CancellationToken cancellation)
        {
            if (Logger.IsEnabled(LogLevel.Debug))
            {
                Logger.LogDebug("Trying to register MTR application: {@DeviceId}", this.DeviceId);
            }

            var registration = await GraphQlQuery.RegisterDeviceAsync(
                DeviceId,
                systemName,
                "",
                CalculateToken(),
                "",
                "",
                cancellation);

            var deviceResponse = registration.RegisterMTRDevice;

            HandleAppRegistrationResponse(
                deviceResponse.Success,
                deviceResponse.Error,
                deviceResponse.DeviceId,
                deviceResponse.DeviceKey,
                deviceResponse.IdScope,
                deviceResponse.TenantId);

            return deviceResponse.TenantId;
        }

        private string CalculateToken()
        {
            // The secret must be valid base64; otherwise FromBase64String throws a FormatException
            // out of the registration call.
            using var hmac = new HMACSHA256(Convert.FromBase64String(secretKey));

            var hashToken = hmac.ComputeHash(Encoding.UTF8.GetBytes(""));

            // An HMAC-SHA256 digest is 32 bytes, so the token is always a 44-character base64
            // string.
            return Convert.ToBase64String(hashToken);
        }
    }
}
