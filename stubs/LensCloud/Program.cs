// Stand-in for the Lens cloud, so that the Lens Control Service's cloud jobs run on this machine: on 127.0.0.1 it
// answers the GraphQL operations that the service sends (POST /graphql) from a data file of products, firmware
// releases and tenants, the health check that the service probes to tell whether the cloud can be reached, and the
// IoT hub, provisioning and blob requests of registered devices (IotHub), gives a tenant's client credentials a
// JSON Web Token (POST /oauth/token) and serves each firmware release's archive (GET /firmware/<file>).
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
    var address = new Uri($"{context.Request.Scheme}://{context.Request.Host}");
    return Results.Text(operations.Answer(query, variables, context.Connection.RemoteIpAddress?.ToString() ?? "", address).ToJsonString(), "application/json");
});
app.MapGet("/firmware/{file}", (string file) =>
    data.Products.SelectMany(product => product.Releases).FirstOrDefault(release => release.ArchiveUrl == $"/firmware/{file}") is { } release
        ? Results.File(release.Archive(), "application/zip", file)
        : Results.NotFound());
app.MapPost("/oauth/token", async (HttpContext context) =>
{
    var request = await JsonSerializer.DeserializeAsync<JsonObject>(context.Request.Body) ?? [];
    string? clientId = request["client_id"]?.GetValue<string>();
    var tenant = data.Tenants.FirstOrDefault(tenant => tenant.ClientId == clientId && tenant.ClientSecret == request["client_secret"]?.GetValue<string>());
    app.Logger.LogInformation("Token for {ClientId}: {Outcome}", clientId, tenant is null ? "refused" : "granted");
    return tenant is null
        ? Results.Json(new { error = "access_denied" }, statusCode: StatusCodes.Status401Unauthorized)
        : Results.Json(new { access_token = Jwt.Create(tenant, request["audience"]?.GetValue<string>(), TimeSpan.FromHours(1)), token_type = "Bearer", expires_in = 3600 });
});
new IotHub(operations, app.Services.GetRequiredService<ILogger<IotHub>>()).Map(app);
app.Run();
