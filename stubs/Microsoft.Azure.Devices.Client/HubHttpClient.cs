// Part of the Azure IoT SDK stand-in: HTTP requests to an IoT hub or provisioning service, signed with the device's
// shared access signature. A host with a port (a local one) is reached over HTTP, any other over HTTPS. A refused
// signature (401) becomes an UnauthorizedException.
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Azure.Devices.Client.Exceptions;

namespace Microsoft.Azure.Devices.Shared;

internal sealed class HubHttpClient(string host, Func<string, string> sign) : IDisposable
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient http = new() { BaseAddress = new Uri($"{(host.Contains(':') ? "http" : "https")}://{host}/") };

    public async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path) { Content = content };
        request.Headers.TryAddWithoutValidation("Authorization", sign($"{host}/{path}"));
        var response = await this.http.SendAsync(request, cancellationToken);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new UnauthorizedException($"{method} {path}: {await response.Content.ReadAsStringAsync(cancellationToken)}");
        }

        response.EnsureSuccessStatusCode();
        return response;
    }

    public async Task<T> SendJsonAsync<T>(HttpMethod method, string path, object body, CancellationToken cancellationToken)
    {
        using var response = await this.SendAsync(method, path, JsonContent.Create(body, options: Json), cancellationToken);
        return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken)
            ?? throw new HttpRequestException($"{method} {path} answered nothing");
    }

    public void Dispose() => this.http.Dispose();
}
