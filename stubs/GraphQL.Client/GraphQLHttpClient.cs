// Stand-in for GraphQL.Client.Http's GraphQLHttpClient: posts each request to the endpoint and reads the answer;
// an HTTP error status becomes a GraphQLHttpRequestException with the body.
using GraphQL.Client.Abstractions;

namespace GraphQL.Client.Http;

public class GraphQLHttpClient(GraphQLHttpClientOptions options, IGraphQLJsonSerializer serializer, HttpClient httpClient)
    : IGraphQLClient, IDisposable
{
    public GraphQLHttpClientOptions Options { get; } = options;

    public HttpClient HttpClient { get; } = httpClient;

    public Task<GraphQLResponse<TResponse>> SendQueryAsync<TResponse>(GraphQLRequest request, CancellationToken cancellationToken = default)
        => SendAsync<TResponse>(request, cancellationToken);

    public Task<GraphQLResponse<TResponse>> SendMutationAsync<TResponse>(GraphQLRequest request, CancellationToken cancellationToken = default)
        => SendAsync<TResponse>(request, cancellationToken);

    private async Task<GraphQLResponse<TResponse>> SendAsync<TResponse>(GraphQLRequest request, CancellationToken cancellationToken)
    {
        var httpRequest = request as GraphQLHttpRequest ?? new GraphQLHttpRequest(request);
        using var message = httpRequest.ToHttpRequestMessage(Options, serializer);
        using var response = await HttpClient.SendAsync(message, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            string content = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new GraphQLHttpRequestException(response.StatusCode, response.Headers, content);
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        return await serializer.DeserializeFromUtf8StreamAsync<TResponse>(stream, cancellationToken);
    }

    /// <summary>
    /// Disposes the HttpClient it was given, unlike GraphQL.Client's GraphQLHttpClient, which
    /// disposes only an HttpClient that it created itself.
    /// </summary>
    public void Dispose() => HttpClient.Dispose();
}
