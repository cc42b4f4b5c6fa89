// Stand-in for GraphQL.Client.Http's GraphQLHttpRequestException: the server answered with an HTTP error.
using System.Net;
using System.Net.Http.Headers;

namespace GraphQL.Client.Http;

public class GraphQLHttpRequestException(HttpStatusCode statusCode, HttpResponseHeaders responseHeaders, string? content)
    : Exception($"The HTTP request failed with status code {statusCode}")
{
    public HttpStatusCode StatusCode { get; } = statusCode;

    public HttpResponseHeaders ResponseHeaders { get; } = responseHeaders;

    public string? Content { get; } = content;
}
