// The Lens cloud stand-in's data: the hardware products with their catalogue entries and firmware releases, and the
// tenants that devices register with, read from a JSON file (cloud.json).
using System.IO.Compression;
using System.Text.Json;

namespace LensCloud;

public sealed record CloudData(List<Product> Products, List<Tenant> Tenants)
{
    public static CloudData Load(string path) => JsonSerializer.Deserialize<CloudData>(
        File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
        ?? throw new InvalidDataException($"{path} holds no cloud data");
}

/// <summary>A hardware product by its Lens product id, with its releases from the oldest to the newest.</summary>
public sealed record Product(
    string Id,
    string Name,
    string QuickStartUrl,
    string UserGuideUrl,
    string? AnalyticsKey,
    string? LaunchDate,
    string? EndOfLifeDate,
    List<ProductImage> Images,
    List<Release> Releases);

public sealed record ProductImage(string Url, Dictionary<string, string> Tags);

/// <summary>
/// A firmware release; one with a channel is offered only on that release channel, a stepping release must be
/// installed on the way to any newer one.
/// </summary>
public sealed record Release(
    string Id,
    string Version,
    string ArchiveUrl,
    string ReleaseNotes,
    string? Channel,
    bool Stepping,
    List<ReleaseComponent> Components)
{
    /// <summary>
    /// The release's firmware archive, a package that the firmware updater stand-in takes: manifest.json, stored,
    /// with the release's version, its components' versions and its languages (the language components' ids).
    /// </summary>
    public byte[] Archive()
    {
        using var archive = new MemoryStream();
        using (var zip = new ZipArchive(archive, ZipArchiveMode.Create))
        using (var manifest = zip.CreateEntry("manifest.json", CompressionLevel.NoCompression).Open())
        {
            JsonSerializer.Serialize(manifest, new
            {
                version = Version,
                components = Components.Where(component => component.LanguageId == 0).ToDictionary(component => component.Type, component => component.Version),
                languages = Components.Where(component => component.LanguageId != 0).Select(component => component.LanguageId.ToString()),
            });
        }

        return archive.ToArray();
    }
}

/// <summary>A component of a release; a language component (its language's Windows language id) is no device component.</summary>
public sealed record ReleaseComponent(string Type, string Version, string? Description, int LanguageId = 0);

/// <summary>A tenant, its token (which devices register with) and its client credentials.</summary>
public sealed record Tenant(string Id, string Name, string Token, string ClientId, string ClientSecret);
