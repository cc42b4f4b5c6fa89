// Stand-in for GraphQL.Client.Http's GraphQLHttpRequest: a request that makes its own HTTP POST message.
using System.Text;
using GraphQL.Client.Abstractions;

namespace GraphQL.Client.Http;

public class GraphQLHttpRequest : GraphQLRequest
{
    public GraphQLHttpRequest()
    {
    }

    public GraphQLHttpRequest(GraphQLRequest other) : base(other)
    {
    }

    public virtual HttpRequestMessage ToHttpRequestMessage(GraphQLHttpClientOptions options, IGraphQLJsonSerializer serializer)
    {
        return new HttpRequestMessage(HttpMethod.Post, options.EndPoint)
        {
            Content = new StringContent(serializer.SerializeToString(this), Encoding.UTF8, options.MediaType),
        };
    }
}
