using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json.Serialization;
using GraphQL;
using GraphQL.Client.Abstractions;
using GraphQL.Client.Http;

namespace LensControlService.CloudConnectivity.GraphQl;

/// <summary>
/// Represents a GraphQLHttpRequest that carries an authorization header.
/// </summary>
internal class GraphQLHttpRequestWithAuthSupport : GraphQLHttpRequest
{
    /// <summary>
    /// Gets and sets the AuthenticationHeaderValue.
    /// </summary>
    public AuthenticationHeaderValue? Authentication { get; set; }

    /// <summary>
    /// Creates the HTTP request message and sets its authorization header.
    /// </summary>
    /// <param name="options"></param>
    /// <param name="serializer"></param>
    /// <returns></returns>
    public override HttpRequestMessage ToHttpRequestMessage(GraphQLHttpClientOptions options, IGraphQLJsonSerializer serializer)
    {
        // The base builds the message and serializes the body, and only the Authorization header
        // is set on top. A null Authentication sends the request with no Authorization header.
        HttpRequestMessage message = base.ToHttpRequestMessage(options, serializer);
        message.Headers.Authorization = Authentication;
        return message;
    }
}
