using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Interfaces;

/// <summary>
/// The service's HTTP client: it sends the service's User-Agent and keeps external requests on HTTPS.
/// </summary>
public interface IHttpClient : IDisposable
{
    List<ProductInfoHeaderValue> UserAgentHeaders();
    Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation);
    Task<Stream> GetStreamAsync(string uri, CancellationToken cancellation);
}
