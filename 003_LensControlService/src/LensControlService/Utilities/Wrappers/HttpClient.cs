/*
 * Wraps System.Net.Http.HttpClient with a fixed User-Agent and request checks. The constructor
 * reads the client pid, the service and product versions and a stored device id, and uses
 * placeholder values wherever one is blank, invalid or unreadable. It then adds one User-Agent
 * string built from them. SendAsync refuses URIs that carry credentials and refuses plain HTTP to
 * any host other than loopback; it then sends, and rewraps non-cancellation failures so that only
 * the scheme and host appear in the message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces.Version;

namespace LensControlService.Utilities.Wrappers;

/// <inheritdoc cref="IHttpClient"/>
public sealed class HttpClient : IHttpClient
{
    /// <inheritdoc/>
    public List<ProductInfoHeaderValue> UserAgentHeaders() => [.. client.DefaultRequestHeaders.UserAgent];

    /// <summary>
    /// Owned by this wrapper and disposed with it. When a handler is passed in, the
    /// HttpClient(handler) constructor disposes that handler along with the client.
    /// </summary>
    private readonly System.Net.Http.HttpClient client;

    private const string ServiceName = "LCS";

    /// <summary>
    /// Placeholder for any part of the User-Agent that is blank, invalid or cannot be read.
    /// </summary>
    private const string Unknown = "unknown";

    /// <summary>
    /// Product token used when the client context has no pid.
    /// </summary>
    private const string DefaultPid = "Vanilla";

    private bool disposed;

    /// <summary>
    /// When targeting external hosts HTTPS is enforced. Under no circumstance should HTTP request details
    /// be logged to prevent sensitive data exposure (CWE-201).
    /// </summary>
    /// <inheritdoc/>
    public HttpClient(IClientContextProvider clientContextProvider, ILensControlServiceVersion lcsVersionGetter, IKeyValueDatabase keyDatabase, HttpClientHandler? clientHandler)
    {
        client = clientHandler is not null
            ? new System.Net.Http.HttpClient(clientHandler)
            : new();

        string pid = GetClientPidOrDefault(clientContextProvider);
        string version = GetVersionOrDefault(lcsVersionGetter);
        string productVersion = GetProductInstallerVersionOrDefault(clientContextProvider, lcsVersionGetter);
        string deviceId;
        try
        {
            // A read failure of any kind is treated like a missing entry, so the key-value store
            // cannot make the constructor fail.
            var recordedDeviceId = keyDatabase.Read("DeviceId");
            deviceId = string.IsNullOrWhiteSpace(recordedDeviceId) ? Unknown : recordedDeviceId;
        }
        catch
        {
            deviceId = Unknown;
        }
        try
        {
            // Example: version 1.2.3, no pid, product version 4.5 and no device id give "LCS/1.2.3
            // Vanilla/4.5 (unknown)". If the built string cannot be parsed, ParseAdd throws and
            // only the LCS/version token is added.
            client.DefaultRequestHeaders.UserAgent.ParseAdd(GetAppUserAgent(version, pid, productVersion, deviceId));
        }
        catch
        {
            client.DefaultRequestHeaders.UserAgent.ParseAdd($"LCS/{version}");
        }
    }

    /// <inheritdoc/>
    public HttpClient(IClientContextProvider clientContextProvider, ILensControlServiceVersion lcsVersionGetter, IKeyValueDatabase keyDatabase)
        : this(clientContextProvider, lcsVersionGetter, keyDatabase, null)
    { }

    private string GetClientPidOrDefault(IClientContextProvider clientContextProvider)
    {
        if (string.IsNullOrWhiteSpace(clientContextProvider.Pid))
        {
            return DefaultPid;
        }

        return clientContextProvider.Pid;
    }

    private string GetVersionOrDefault(ILensControlServiceVersion version)
    {
        string retVal = version.Version;
        if (!version.IsVersionValid)
        {
            retVal = Unknown;
        }

        return retVal;
    }

    /// <summary>
    /// An invalid service version makes the product version unknown too, even when the context
    /// supplies one.
    /// </summary>
    private string GetProductInstallerVersionOrDefault(IClientContextProvider clientContextProvider, ILensControlServiceVersion version)
    {
        if (!version.IsVersionValid)
        {
            return Unknown;
        }

        if (string.IsNullOrWhiteSpace(clientContextProvider.ProductVersion))
        {
            return Unknown;
        }

        return clientContextProvider.ProductVersion;
    }

    private string GetAppUserAgent(string lcsVersion, string pid, string productInstallerVersion, string deviceId)
    {
        string retVal = $"{ServiceName}/{lcsVersion} {pid}/{productInstallerVersion} ({deviceId})";
        return retVal;
    }

    /// <inheritdoc cref="IHttpClient.SendAsync(HttpRequestMessage, CancellationToken)"/>
    public async System.Threading.Tasks.Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
    {
        if (request.RequestUri is null)
        {
            throw new ArgumentException("HttpRequestMessage must have a RequestUri.", nameof(request));
        }

        // Validate URI safety
        if (!string.IsNullOrEmpty(request.RequestUri.UserInfo))
        {
            throw new InvalidOperationException("User info (credentials) in request URI is not allowed to prevent sensitive data exposure (CWE-201).");
        }

        // Enforce HTTPS for all URLs; HTTP is only accepted for localhost (e.g., DeviceAuthClient callback)
        if (request.RequestUri.Scheme == Uri.UriSchemeHttp && !IsLocalhost(request.RequestUri.Host))
        {
            throw new InvalidOperationException($"Attempted to send HTTP request to non-localhost host '{request.RequestUri.Host}'. HTTPS is required for external requests to prevent sensitive data exposure (CWE-201).");
        }

        try
        {
            // Cancellation exceptions, TaskCanceledException included, pass through unchanged. Any
            // other failure is rethrown below with only the scheme and host, and the original is
            // kept as the inner exception.
            return await client.SendAsync(request, cancellation);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // IMPORTANT: Request context is intentionally omitted to prevent exposure of sensitive parameters
            // per CWE-201 (Exposure of Sensitive Data Through SendAsync Request). Do not modify.
            string scheme = request.RequestUri?.Scheme ?? Unknown;
            string host = request.RequestUri?.Host ?? Unknown;
            throw new InvalidOperationException($"HTTP request to {scheme}://{host} failed. See inner exception for details. " +
                $"Note: Request details omitted to prevent sensitive data exposure (CWE-201).", ex);
        }
    }

    private static bool IsLocalhost(string host)
    {
        return host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || host.Equals("127.0.0.1", StringComparison.Ordinal)
            || host.Equals("::1", StringComparison.Ordinal)
            || host.Equals("[::1]", StringComparison.Ordinal);
    }

    /// <inheritdoc cref="IHttpClient.GetStreamAsync(string, CancellationToken)"/>
    public async Task<Stream> GetStreamAsync(string uri, CancellationToken cancellation)
    {
        return await client.GetStreamAsync(uri, cancellation);
    }

    private void Dispose(bool disposing)
    {
        // The flag makes a second Dispose call a no-op.
        if (!disposed)
        {
            if (disposing)
            {
                client.Dispose();
            }

            disposed = true;
        }
    }

    /// <inheritdoc cref="IHttpClient.Dispose"/>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
