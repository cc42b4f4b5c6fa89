/*
 * Checks the service's storage services through a started host. The key-value database keeps one
 * file per key under the service's ProgramData folder and reads enum values back by name. The
 * object database round-trips a record and refuses folders outside the allowed ones. Protected
 * storage loads secrets from a secrets.json placed next to the test binaries.
 */
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;

namespace LensControlService.Tests.Database;

public class StorageTests
{
    private sealed record Favourite
    {
        public string DeviceId { get; init; } = "";
        public List<string> Settings { get; init; } = new();
    }

    [Fact]
    public async Task TheKeyValueDatabaseSavesReadsAndDeletesValuesInTheServiceFolder()
    {
        await using var host = new StartedHost();
        var database = host.Get<IKeyValueDatabase>();

        // An absent key reads as an empty string, not null, and so does a key after Delete.
        Assert.Equal("", database.Read("TenantId"));
        database.Save("TenantId", "tenant-1");
        await database.SaveAsync("OnboardingStatus", "PinCodeReceived");
        // The key is the file name and its content is the raw value, in ServiceProgramDataPath.
        Assert.Equal("tenant-1", File.ReadAllText(Path.Combine(host.ServiceProgramDataPath, "TenantId")));
        Assert.Equal("tenant-1", await database.ReadAsync("TenantId"));
        Assert.Equal(MtrOnboarding.PinCodeReceived, database.Read<MtrOnboarding>("OnboardingStatus"));

        database.Delete("TenantId");
        Assert.Equal("", database.Read("TenantId"));
    }

    [Fact]
    public async Task TheObjectDatabaseRoundTripsAnObjectAndKeepsItsFilesInAllowedFolders()
    {
        await using var host = new StartedHost();
        var database = host.Get<IObjectDatabase>();
        var favourite = new Favourite { DeviceId = "dev-1", Settings = ["Sidetone", "Answer Ignore"] };

        // Even with a "../" prefix the file lands directly in ProgramDataPath, and the later read
        // finds it under the bare name.
        await database.SaveAsync(favourite, "../favourites.json", CancellationToken.None);
        Assert.True(File.Exists(Path.Combine(host.ProgramDataPath, "favourites.json")));
        var read = await database.ReadAsync<Favourite>("favourites.json", CancellationToken.None);
        Assert.Equal(favourite.Settings, read.Settings);
        Assert.Equal("dev-1", read.DeviceId);

        // A folder outside the allowed ones, here under /proc, is refused with
        // UnauthorizedAccessException instead of being written.
        Assert.Throws<UnauthorizedAccessException>(() => database.Save(favourite, "favourites.json", "/proc/lcs-test"));
    }

    [Fact]
    public async Task ProtectedStorageGivesTheSecretsOfTheSecretsFile()
    {
        await using var host = new StartedHost();
        var storage = host.Get<IProtectedStorage>();
        var secretsFile = Path.Combine(AppContext.BaseDirectory, "secrets.json");
        // The file is written before TransferSecretsAsync reads it and deleted in finally so later
        // tests start without it.
        File.WriteAllText(secretsFile, """{ "GraphQlSecrets": { "ClientId": "client-7", "ClientSecret": "s3cret" } }""");
        try
        {
            await storage.TransferSecretsAsync(CancellationToken.None);

            // Keys are colon-separated paths into the nested JSON, and a key that is not there
            // gives an empty string.
            Assert.Equal("s3cret", storage.GetValue("GraphQlSecrets:ClientSecret"));
            Assert.Equal("", storage.GetValue("GraphQlSecrets:Missing"));
        }
        finally
        {
            File.Delete(secretsFile);
        }
    }
}
