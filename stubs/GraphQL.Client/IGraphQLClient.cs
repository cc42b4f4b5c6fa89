// Stand-in for GraphQL.Client.Abstractions' IGraphQLClient.
namespace GraphQL.Client.Abstractions;

/// <summary>
/// Unlike the library's IGraphQLClient, this stub declares no subscription-stream methods; it has
/// only query and mutation sends.
/// </summary>
public interface IGraphQLClient
{
    Task<GraphQLResponse<TResponse>> SendQueryAsync<TResponse>(GraphQLRequest request, CancellationToken cancellationToken = default);

    Task<GraphQLResponse<TResponse>> SendMutationAsync<TResponse>(GraphQLRequest request, CancellationToken cancellationToken = default);
}
