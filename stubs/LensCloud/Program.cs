// Stand-in for the Lens cloud, so that the Lens Control Service's cloud jobs run on this machine: on 127.0.0.1 it
// answers the GraphQL operations that the service sends (POST /graphql) from a data file of products, firmware
// releases and tenants, and the health check that the service probes to tell whether the cloud can be reached.
using System.Text.Json;
using System.Text.Json.Nodes;
using LensCloud;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["Urls"] ?? "http://127.0.0.1:5080");
var data = CloudData.Load(builder.Configuration["Data"] ?? Path.Combine(AppContext.BaseDirectory, "cloud.json"));
var operations = new GraphQlOperations(data);

var app = builder.Build();
app.MapMethods("/healthcheck", ["GET", "HEAD"], () => Results.Ok());
app.MapPost("/graphql", async (HttpContext context) =>
{
    var request = await JsonSerializer.DeserializeAsync<JsonObject>(context.Request.Body);
    string query = request?["query"]?.GetValue<string>() ?? "";
    var variables = request?["variables"] as JsonObject ?? [];
    app.Logger.LogInformation("GraphQL {Operation} with {Variables}", GraphQlOperations.RootField(query), variables.ToJsonString());
    return Results.Text(operations.Answer(query, variables, context.Connection.RemoteIpAddress?.ToString() ?? "").ToJsonString(), "application/json");
});
app.Run();
