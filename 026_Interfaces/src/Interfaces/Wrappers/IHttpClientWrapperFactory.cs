using System.Net.Http;

namespace LensControlService.Interfaces;

/// <summary>
/// Creates <see cref="IHttpClient"/>s, optionally over a handler of the caller's.
/// </summary>
public interface IHttpClientWrapperFactory
{
    IHttpClient CreateClient(HttpClientHandler? clientHandler);
}
