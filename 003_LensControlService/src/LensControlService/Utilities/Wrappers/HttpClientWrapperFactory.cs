/*
 * Holds the three dependencies the HttpClient wrapper needs and builds a new wrapper with them on
 * each CreateClient call.
 */
using System.Net.Http;
using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces.Version;

namespace LensControlService.Utilities.Wrappers;

/// <inheritdoc cref="IHttpClientWrapperFactory"/>
public sealed class HttpClientWrapperFactory : IHttpClientWrapperFactory
{
    private IClientContextProvider clientContextProvider;
    private ILensControlServiceVersion lcsVersionGetter;
    private IKeyValueDatabase keyDatabase;

    /// <inheritdoc/>
    public HttpClientWrapperFactory(IClientContextProvider clientContextProvider, ILensControlServiceVersion lcsVersionGetter, IKeyValueDatabase keyDatabase)
    {
        this.clientContextProvider = clientContextProvider;
        this.lcsVersionGetter = lcsVersionGetter;
        this.keyDatabase = keyDatabase;
    }

    /// <inheritdoc/>
    public IHttpClient CreateClient(HttpClientHandler? clientHandler)
    {
        // Each call reads the pid, the versions and the stored device id afresh. The caller owns
        // the returned client and must dispose it, which also disposes any handler passed in.
        return new HttpClient(clientContextProvider, lcsVersionGetter, keyDatabase, clientHandler);
    }
}
