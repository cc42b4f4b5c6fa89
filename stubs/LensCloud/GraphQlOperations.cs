// The Lens cloud stand-in's GraphQL operations: each request is answered by the root field that its query names,
// from the data file and the request's variables; an unknown field or product gets a GraphQL error. The data file's
// addresses are paths on the stand-in, answered as URLs of the address that the request came to.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LensCloud;

public sealed partial class GraphQlOperations(CloudData data)
{
    private const int PageLimit = 50;

    private readonly ConcurrentDictionary<string, string> deviceKeys = [];

    /// <summary>The key that a registered device signs its IoT hub requests with.</summary>
    public string? DeviceKey(string deviceId) => deviceKeys.TryGetValue(deviceId, out string? key) ? key : null;

    /// <summary>The first field of the query's selection set: the operation asked for.</summary>
    public static string RootField(string query)
    {
        int selection = query.IndexOf('{');
        return selection < 0 ? "" : FieldName().Match(query, selection + 1).Groups[1].Value;
    }

    public JsonObject Answer(string query, JsonObject variables, string remoteAddress, Uri address)
    {
        string field = RootField(query);
        try
        {
            JsonNode? answer = field switch
            {
                "hardwareProduct" => HardwareProduct(query, variables, address),
                "getSteppedProductSoftwareByDeviceId" => SteppedProductSoftware(variables, address),
                "getSoftServeMatchedVersion" => MatchedVersion(variables),
                "getMyIp" => new JsonObject { ["ip"] = remoteAddress },
                "registerEndUserDeviceForTenant" => Register(Text(variables, "deviceId"), Text(variables, "tenantToken")),
                "registerMTRDevice" => Register(Text(variables, "deviceId"), Text(variables, "tenantToken")),
                "clientCredentialsFromTenantToken" => ClientCredentials(Text(variables, "tenantToken")),
                _ => throw new GraphQlError($"Cannot query field \"{field}\" on the Lens cloud stand-in"),
            };
            return new JsonObject { ["data"] = new JsonObject { [field] = answer } };
        }
        catch (GraphQlError error)
        {
            return new JsonObject { ["data"] = null, ["errors"] = new JsonArray(new JsonObject { ["message"] = error.Message }) };
        }
    }

    private JsonObject HardwareProduct(string query, JsonObject variables, Uri address)
    {
        string id = Text(variables, "id") ?? Text(variables, "hardwareProductId") ?? "";
        Product product = FindProduct(id);
        string? channel = Text(variables, "releaseChannel");
        IEnumerable<Release> releases = query.Contains("filter:")
            ? product.Releases.Where(release => release.Version == Text(variables, "version"))
            : product.Releases;
        int start = int.TryParse(Text(variables, "cursor"), out int cursor) ? cursor : 0;
        var page = releases.Skip(start).Take(PageLimit).ToList();
        bool hasNextPage = releases.Count() > start + page.Count;
        return new JsonObject
        {
            ["name"] = product.Name,
            ["metadata"] = new JsonObject
            {
                ["quickStartUrl"] = new Uri(address, product.QuickStartUrl).ToString(),
                ["userGuideUrl"] = new Uri(address, product.UserGuideUrl).ToString(),
                ["analyticsKey"] = product.AnalyticsKey,
            },
            ["productImages"] = new JsonObject
            {
                ["edges"] = new JsonArray([.. product.Images.Select(image => new JsonObject
                {
                    ["node"] = new JsonObject
                    {
                        ["url"] = new Uri(address, image.Url).ToString(),
                        ["tags"] = new JsonArray([.. image.Tags.Select(tag => new JsonObject { ["key"] = tag.Key, ["value"] = tag.Value })]),
                    },
                })]),
            },
            ["hardwareModel"] = new JsonObject
            {
                ["launchDate"] = product.LaunchDate,
                ["endOfLifeDate"] = product.EndOfLifeDate,
                ["supportedByClients"] = new JsonArray(),
            },
            ["availableProductSoftware"] = Software(Newest(product, channel), address),
            ["softwareReleases"] = new JsonObject
            {
                ["pageInfo"] = new JsonObject
                {
                    ["endCursor"] = hasNextPage ? (start + page.Count).ToString() : null,
                    ["hasNextPage"] = hasNextPage,
                },
                ["edges"] = new JsonArray([.. page.Select(release => new JsonObject { ["node"] = Software(release, address) })]),
            },
        };
    }

    /// <summary>
    /// The release to install next on the way from the current version to the target (the newest release of the
    /// channel when no target is named): the first stepping release between them, else the target itself.
    /// </summary>
    private JsonObject SteppedProductSoftware(JsonObject variables, Uri address)
    {
        Product product = FindProduct(Text(variables, "pid") ?? "");
        string? current = Text(variables, "currentVersion");
        string? targetVersion = Text(variables, "targetVersion");
        bool isExplicitTarget = !string.IsNullOrEmpty(targetVersion);
        Release? target = isExplicitTarget
            ? product.Releases.FirstOrDefault(release => release.Version == targetVersion)
            : Newest(product, Text(variables, "releaseChannel"));
        if (target is not null && Compare(target.Version, current) <= 0)
        {
            target = null;
        }

        var steps = target is null
            ? []
            : product.Releases.Where(release => release.Stepping
                && Compare(release.Version, current) > 0 && Compare(release.Version, target.Version) < 0).ToList();
        if (target is not null)
        {
            steps.Add(target);
        }

        return new JsonObject
        {
            ["productSoftware"] = Software(steps.FirstOrDefault(), address),
            ["steppedUpgradeVersionList"] = new JsonArray([.. steps.Select(release => JsonValue.Create(release.Version))]),
            ["isExplicitTarget"] = isExplicitTarget,
            ["foundSoftware"] = target is not null,
        };
    }

    /// <summary>
    /// The version of the release whose components all have the device's versions, else of the release named by
    /// the device's version, else none.
    /// </summary>
    private JsonValue? MatchedVersion(JsonObject variables)
    {
        Product product = FindProduct(Text(variables, "pid") ?? "");
        var components = (variables["deviceComponents"]?["components"] as JsonArray ?? [])
            .Select(component => (Name: Text(component, "name"), Version: Text(component, "version")))
            .ToList();
        Release? matched = components.Count == 0 ? null : product.Releases.LastOrDefault(release => release.Components.Count > 0
            && release.Components.All(component => component.LanguageId != 0 || components.Contains((component.Type, component.Version))));
        matched ??= product.Releases.FirstOrDefault(release => release.Version == Text(variables, "version"));
        return matched is null ? null : JsonValue.Create(matched.Version);
    }

    private JsonObject Register(string? deviceId, string? tenantToken)
    {
        Tenant? tenant = data.Tenants.FirstOrDefault(tenant => tenant.Token == tenantToken);
        if (tenant is null || string.IsNullOrEmpty(deviceId))
        {
            return new JsonObject { ["success"] = false, ["error"] = tenant is null ? "Invalid tenant token" : "No device id" };
        }

        if (!deviceKeys.TryGetValue(deviceId, out string? deviceKey))
        {
            deviceKeys[deviceId] = deviceKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        }

        return new JsonObject
        {
            ["success"] = true,
            ["error"] = null,
            ["deviceId"] = deviceId,
            ["deviceKey"] = deviceKey,
            ["idScope"] = tenant.Id,
            ["tenantId"] = tenant.Id,
        };
    }

    private JsonObject ClientCredentials(string? tenantToken)
    {
        Tenant tenant = data.Tenants.FirstOrDefault(tenant => tenant.Token == tenantToken)
            ?? throw new GraphQlError("Unauthorized: invalid tenant token");
        return new JsonObject { ["id"] = tenant.ClientId, ["secret"] = tenant.ClientSecret };
    }

    private Product FindProduct(string id) => data.Products.FirstOrDefault(product => product.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
        ?? throw new GraphQlError($"Hardware product \"{id}\" not found");

    private static Release? Newest(Product product, string? channel)
        => product.Releases.LastOrDefault(release => release.Channel == channel);

    private static JsonObject? Software(Release? release, Uri address) => release is null ? null : new JsonObject
    {
        ["id"] = release.Id,
        ["version"] = release.Version,
        ["productBuild"] = new JsonObject
        {
            ["version"] = release.Version,
            ["archiveUrl"] = new Uri(address, release.ArchiveUrl).ToString(),
            ["url"] = new Uri(address, release.ArchiveUrl).ToString(),
            ["rules"] = new JsonObject
            {
                ["releaseNotes"] = new Uri(address, release.ReleaseNotes).ToString(),
                ["document"] = new JsonObject
                {
                    ["components"] = new JsonArray([.. release.Components.Select(component => new JsonObject
                    {
                        ["type"] = component.Type,
                        ["version"] = component.Version,
                        ["description"] = component.Description ?? "",
                        ["languageId"] = component.LanguageId,
                    })]),
                },
            },
        },
    };

    private static int Compare(string version, string? other)
        => Version.TryParse(version, out var left) && Version.TryParse(other, out var right)
            ? left.CompareTo(right)
            : string.CompareOrdinal(version, other);

    private static string? Text(JsonNode? node, string name) => node?[name] is JsonValue value && value.TryGetValue(out string? text) ? text : null;

    [GeneratedRegex(@"\G\s*(\w+)")]
    private static partial Regex FieldName();

    private sealed class GraphQlError(string message) : Exception(message);
}
