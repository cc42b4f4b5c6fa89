// Stand-in for GraphQL.Primitives' GraphQLRequest: a query or mutation with its variables.
namespace GraphQL;

public class GraphQLRequest
{
    public GraphQLRequest()
    {
    }

    public GraphQLRequest(GraphQLRequest other)
    {
        Query = other.Query;
        OperationName = other.OperationName;
        Variables = other.Variables;
    }

    public string Query { get; set; } = "";

    public string? OperationName { get; set; }

    public object? Variables { get; set; }
}
