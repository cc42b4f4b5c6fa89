/*
 * Gets an access token by the OAuth client credentials grant and tells whether a token's expiry
 * lies more than a minute ahead. The environment name from environmentProvider picks both
 * configuration keys, so one instance serves whichever Lens environment is current. IsJWTValid
 * works offline: it decodes the token's payload and reads its exp claim.
 * GetJWTForClientCredentialsAsync posts the credentials and returns the access_token string of the
 * answer.
 */
using System.Net.Http.Json;
using System.Text.Json;
using LensControlService.Interfaces;
using Microsoft.Extensions.Configuration;

namespace LensControlService.CloudConnectivity.Authentication;

/// <summary>
/// Gets a JSON Web Token for client credentials from the token endpoint of the Lens environment
/// ("Lens:{environment}:AuthEndPoint", for the audience "Lens:{environment}:AuthAudience"), by the OAuth client
/// credentials grant. A token counts as valid until a minute before it expires.
/// </summary>
public sealed class LensAuth(IHttpClient httpClient, IConfiguration configuration, IEnvironmentProvider environmentProvider) : ILensAuth
{
    public Task<bool> IsJWTValid(string? jwt)
    {
        // A null token becomes an empty array. A token must have exactly three dot-separated parts
        // (header, payload and signature), so anything else is invalid.
        string[] parts = jwt?.Split('.') ?? [];
        if (parts.Length != 3)
        {
            return Task.FromResult(false);
        }

        // The payload is base64url, so '-' and '_' are mapped back to the standard base64
        // characters.
        string payload = parts[1].Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four: a length of 10 gives (4 - 2) % 4 = 2 '=' signs and becomes
        // 12, and a length of 12 gives (4 - 0) % 4 = 0.
        payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
        // A payload that is not base64 or not JSON throws FormatException or JsonException here,
        // instead of giving false.
        using var claims = JsonDocument.Parse(Convert.FromBase64String(payload));
        // A missing exp claim gives false. With exp at 12:00:30 and the time now 11:59:45, the
        // compared time is 12:00:45, so the token is already invalid.
        bool valid = claims.RootElement.TryGetProperty("exp", out var expiry)
            && DateTimeOffset.FromUnixTimeSeconds(expiry.GetInt64()) > DateTimeOffset.UtcNow.AddMinutes(1);
        return Task.FromResult(valid);
    }

    public async Task<string?> GetJWTForClientCredentialsAsync(string clientId, string clientSecret, CancellationToken cancellationToken)
    {
        string environment = environmentProvider.Lens;
        // The audience may be unset; it is then sent as a JSON null.
        string endpoint = configuration[$"Lens:{environment}:AuthEndPoint"]
            ?? throw new InvalidOperationException($"The setting Lens:{environment}:AuthEndPoint names no token endpoint");
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(new Dictionary<string, string?>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = clientId,
                ["client_secret"] = clientSecret,
                ["audience"] = configuration[$"Lens:{environment}:AuthAudience"],
            }),
        };
        using var response = await httpClient.SendAsync(request, cancellationToken);
        // A non-success status throws HttpRequestException, so the method never returns null for a
        // refused request.
        response.EnsureSuccessStatusCode();
        var token = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
        // A missing access_token property throws; a JSON null there gives null.
        return token.GetProperty("access_token").GetString();
    }
}
