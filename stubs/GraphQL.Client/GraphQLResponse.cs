// Stand-in for GraphQL.Primitives' GraphQLResponse<T> and GraphQLError: the "data" and "errors" of an answer.
namespace GraphQL;

public class GraphQLResponse<T>
{
    public T Data { get; set; } = default!;

    public GraphQLError[]? Errors { get; set; }
}

public class GraphQLError
{
    public string Message { get; set; } = "";
}
