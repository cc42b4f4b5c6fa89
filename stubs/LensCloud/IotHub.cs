// The Lens cloud stand-in's IoT hub, provisioning service and blob storage, over HTTP on the same address as its
// GraphQL endpoint. Devices registered by GraphQL sign each request with their key (a shared access signature); the
// hub keeps the messages they send and their reported twin properties, hands them the cloud-to-device messages queued
// for them (one at a time, until completed), and gives file uploads a blob address that takes the bytes. Its control
// endpoints (/iothub/...) list what devices sent and uploaded and queue messages for them.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace LensCloud;

public sealed class IotHub(GraphQlOperations operations, ILogger<IotHub> logger)
{
    private readonly ConcurrentDictionary<string, DeviceState> devices = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, string> uploadTokens = new();
    private readonly ConcurrentDictionary<string, byte[]> blobs = new();
    private readonly ConcurrentDictionary<string, byte[]> stagedBlocks = new();

    public void Map(WebApplication app)
    {
        app.MapPut("/{idScope}/registrations/{registrationId}/register", (HttpContext context, string idScope, string registrationId) =>
            this.Authorized(context, registrationId, () =>
            {
                logger.LogInformation("Provisioning {DeviceId} in {IdScope} to {Hub}", registrationId, idScope, context.Request.Host.Value);
                return Results.Json(new { registrationId, deviceId = registrationId, assignedHub = context.Request.Host.Value, status = "assigned" });
            }));
        app.MapPost("/devices/{deviceId}/messages/events", async (HttpContext context, string deviceId) =>
        {
            string body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            return this.Authorized(context, deviceId, () =>
            {
                var message = JsonNode.Parse(body);
                this.Device(deviceId).Sent.Enqueue(message);
                logger.LogInformation("Message from {DeviceId}: {Kind}", deviceId, Kind(message));
                return Results.NoContent();
            });
        });
        app.MapGet("/devices/{deviceId}/messages/devicebound", (HttpContext context, string deviceId) =>
            this.AuthorizedAsync(context, deviceId, async () =>
            {
                var device = this.Device(deviceId);
                await device.Available.WaitAsync(TimeSpan.FromSeconds(10), context.RequestAborted).ContinueWith(_ => { }, TaskScheduler.Default);
                if (!device.Queued.TryPeek(out var queued))
                {
                    return Results.NoContent();
                }

                context.Response.Headers.ETag = $"\"{queued.LockToken}\"";
                return Results.Text(queued.Body, "application/json");
            }));
        app.MapDelete("/devices/{deviceId}/messages/devicebound/{lockToken}", (HttpContext context, string deviceId, string lockToken) =>
            this.Authorized(context, deviceId, () =>
            {
                var device = this.Device(deviceId);
                if (!device.Queued.TryPeek(out var queued) || queued.LockToken != lockToken || !device.Queued.TryDequeue(out _))
                {
                    return Results.StatusCode(StatusCodes.Status412PreconditionFailed);
                }

                logger.LogInformation("{DeviceId} completed the message {LockToken}", deviceId, lockToken);
                return Results.NoContent();
            }));
        app.MapMethods("/twins/{deviceId}/properties/reported", ["PATCH"], async (HttpContext context, string deviceId) =>
        {
            var patch = await JsonNode.ParseAsync(context.Request.Body) as JsonObject ?? [];
            return this.Authorized(context, deviceId, () =>
            {
                var twin = this.Device(deviceId).Twin;
                lock (twin)
                {
                    foreach (var (name, value) in patch)
                    {
                        twin[name] = value?.DeepClone();
                    }
                }

                logger.LogInformation("Twin of {DeviceId}: {Twin}", deviceId, twin.ToJsonString());
                return Results.NoContent();
            });
        });
        app.MapPost("/devices/{deviceId}/files", async (HttpContext context, string deviceId) =>
        {
            var request = await JsonNode.ParseAsync(context.Request.Body);
            return this.Authorized(context, deviceId, () =>
            {
                string correlationId = Guid.NewGuid().ToString("N");
                string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                string blobName = $"{deviceId}/{request?["blobName"]?.GetValue<string>()}";
                this.uploadTokens[$"logs/{blobName}"] = token;
                return Results.Json(new { correlationId, hostName = $"{context.Request.Host.Value}/blob", containerName = "logs", blobName, sasToken = $"?sig={token}" });
            });
        });
        app.MapPost("/devices/{deviceId}/files/notifications", async (HttpContext context, string deviceId) =>
        {
            var notification = await JsonNode.ParseAsync(context.Request.Body);
            return this.Authorized(context, deviceId, () =>
            {
                logger.LogInformation("Upload of {DeviceId} ended: {Notification}", deviceId, notification?.ToJsonString());
                return Results.NoContent();
            });
        });
        app.MapPut("/blob/{container}/{**name}", this.PutBlobAsync);

        app.MapGet("/iothub/devices/{deviceId}/messages", (string deviceId) => Results.Json(this.Device(deviceId).Sent));
        app.MapGet("/iothub/devices/{deviceId}/twin", (string deviceId) => Results.Text(this.Device(deviceId).Twin.ToJsonString(), "application/json"));
        app.MapPost("/iothub/devices/{deviceId}/messages", async (HttpContext context, string deviceId) =>
        {
            string body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            var device = this.Device(deviceId);
            device.Queued.Enqueue((Guid.NewGuid().ToString("N"), body));
            device.Available.Release();
            logger.LogInformation("Queued for {DeviceId}: {Body}", deviceId, body);
            return Results.Accepted();
        });
        app.MapGet("/iothub/blobs", () => Results.Json(this.blobs.ToDictionary(blob => blob.Key, blob => blob.Value.Length)));
    }

    /// <summary>
    /// A blob upload as Azure Blob Storage takes it: the whole blob, or blocks (comp=block) then their list
    /// (comp=blocklist), each with the SAS token that the hub gave for the blob.
    /// </summary>
    private async Task<IResult> PutBlobAsync(HttpContext context, string container, string name)
    {
        string blob = $"{container}/{name}";
        // Only the sig value is checked, and only against the token handed out for this blob;
        // Azure Storage also checks a SAS token's expiry and permissions.
        if (!this.uploadTokens.TryGetValue(blob, out string? token) || context.Request.Query["sig"] != token)
        {
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        }

        using var content = new MemoryStream();
        await context.Request.Body.CopyToAsync(content);
        switch (context.Request.Query["comp"].ToString())
        {
            case "block":
                this.stagedBlocks[$"{blob}#{context.Request.Query["blockid"]}"] = content.ToArray();
                break;
            case "blocklist":
                var blockIds = System.Xml.Linq.XElement.Parse(Encoding.UTF8.GetString(content.ToArray())).Elements().Select(element => element.Value);
                // A listed block that was never staged adds no bytes here, whereas Azure Blob
                // Storage rejects such a Put Block List with an InvalidBlockList error.
                this.blobs[blob] = blockIds.SelectMany(id => this.stagedBlocks.TryRemove($"{blob}#{id}", out var block) ? block : []).ToArray();
                logger.LogInformation("Blob {Blob} stored, {Length} bytes", blob, this.blobs[blob].Length);
                break;
            default:
                this.blobs[blob] = content.ToArray();
                logger.LogInformation("Blob {Blob} stored, {Length} bytes", blob, content.Length);
                break;
        }

        context.Response.Headers.ETag = $"\"{Guid.NewGuid():N}\"";
        context.Response.Headers.LastModified = DateTimeOffset.UtcNow.ToString("R");
        return Results.StatusCode(StatusCodes.Status201Created);
    }

    private static string Kind(JsonNode? message) => message is JsonObject fields
        ? fields["payload"]?["value"]?["eventType"]?.GetValue<string>() ?? fields["name"]?.GetValue<string>() ?? ""
        : message?.ToJsonString() ?? "";

    private DeviceState Device(string deviceId) => this.devices.GetOrAdd(deviceId, _ => new DeviceState());

    private IResult Authorized(HttpContext context, string deviceId, Func<IResult> answer) =>
        this.IsSignedByDevice(context, deviceId) ? answer() : Results.Text("Invalid shared access signature", statusCode: StatusCodes.Status401Unauthorized);

    private async Task<IResult> AuthorizedAsync(HttpContext context, string deviceId, Func<Task<IResult>> answer) =>
        this.IsSignedByDevice(context, deviceId) ? await answer() : Results.Text("Invalid shared access signature", statusCode: StatusCodes.Status401Unauthorized);

    /// <summary>
    /// Whether the request's "SharedAccessSignature sr=..&amp;sig=..&amp;se=.." is the HMAC-SHA256, with the device's key,
    /// of the resource and expiry, and has not expired.
    /// </summary>
    private bool IsSignedByDevice(HttpContext context, string deviceId)
    {
        string? key = operations.DeviceKey(deviceId);
        string header = context.Request.Headers.Authorization.ToString();
        if (key is null || !header.StartsWith("SharedAccessSignature ", StringComparison.Ordinal))
        {
            return false;
        }

        var fields = header["SharedAccessSignature ".Length..].Split('&').Select(field => field.Split('=', 2))
            .Where(pair => pair.Length == 2).ToDictionary(pair => pair[0], pair => WebUtility.UrlDecode(pair[1]));
        if (!fields.TryGetValue("sr", out string? resource) || !fields.TryGetValue("sig", out string? signature)
            || !fields.TryGetValue("se", out string? expiry) || !long.TryParse(expiry, out long expirySeconds)
            || DateTimeOffset.FromUnixTimeSeconds(expirySeconds) < DateTimeOffset.UtcNow)
        {
            return false;
        }

        using var hmac = new HMACSHA256(Convert.FromBase64String(key));
        string expected = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes($"{WebUtility.UrlEncode(resource)}\n{expiry}")));
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(signature));
    }

    private sealed class DeviceState
    {
        public ConcurrentQueue<JsonNode?> Sent { get; } = new();

        public ConcurrentQueue<(string LockToken, string Body)> Queued { get; } = new();

        public SemaphoreSlim Available { get; } = new(0);

        public JsonObject Twin { get; } = [];
    }
}
