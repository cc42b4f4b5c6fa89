// Stand-in for GraphQL.Client.Serializer.SystemTextJson: the request as {"query","operationName","variables"} with
// camel-case names, the answer read case-insensitively (an object-typed "data" stays a JsonElement).
using System.Text.Json;
using System.Text.Json.Serialization;
using GraphQL.Client.Abstractions;

namespace GraphQL.Client.Serializer.SystemTextJson;

public class SystemTextJsonSerializer : IGraphQLJsonSerializer
{
    /// <summary>
    /// These options are fixed. The library's serializer also has constructors that take or
    /// configure caller-supplied JsonSerializerOptions, and this stub offers no way to change them.
    /// </summary>
    private readonly JsonSerializerOptions options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    public string SerializeToString(GraphQLRequest request) => JsonSerializer.Serialize(
        new { query = request.Query, operationName = request.OperationName, variables = request.Variables }, options);

    public async Task<GraphQLResponse<TResponse>> DeserializeFromUtf8StreamAsync<TResponse>(Stream stream, CancellationToken cancellationToken)
        => await JsonSerializer.DeserializeAsync<GraphQLResponse<TResponse>>(stream, options, cancellationToken)
            ?? throw new JsonException("The GraphQL answer is empty");
}
