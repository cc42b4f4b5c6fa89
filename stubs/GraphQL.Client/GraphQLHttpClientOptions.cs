// Stand-in for GraphQL.Client.Http's GraphQLHttpClientOptions: where requests go.
namespace GraphQL.Client.Http;

public class GraphQLHttpClientOptions
{
    public Uri? EndPoint { get; set; }

    public string MediaType { get; set; } = "application/json";
}
