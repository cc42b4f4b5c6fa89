using System.IO.Compression;
using System.Text.Json;
using LensControlService.Events;
using LensControlService.Events.Devices.Settings;
using LensControlService.Interfaces;

// The firmware updater stand-in records new firmware in the device file of the PolyBus stand-in (clockwork/devices.json
// of the test's output), which the hosts of the other tests read too: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LensControlService.Tests.Dfu;

/// <summary>
/// The service started over the PolyBus stand-in, whose device file the updater stand-in changes (it is restored at
/// the end), and the local product catalogue of stubs/, which holds firmware 1.5.2 for the Blackwire headset (1.4.0),
/// unless the test's settings point it at the Lens cloud.
/// </summary>
internal sealed class FirmwareUpdateHost(StartedHost host, string headsetId) : IAsyncDisposable
{
    public StartedHost Host => host;

    public string HeadsetId => headsetId;

    public static async Task<FirmwareUpdateHost> StartAsync(params string[] args)
    {
        // Restores the device file first, so firmware recorded by an earlier test does not carry
        // over.
        File.WriteAllText(DevicesFile, DevicesFileContent);
        // The test's arguments come last, so they override these defaults.
        var started = new StartedHost([$"--Lens:ProductCatalogPath={Catalog}", "--Lens:DisableCloudConnectivity=true", "--Dfu:SilentUpdateInitialDelayInSeconds=0", .. args]);
        await started.StartAsync(typeof(DeviceAttached), typeof(DfuStatusChanged), typeof(DeviceDFUStatusResponse), typeof(DeviceRequestedToBeReplugged), typeof(ScheduleDfuRequested),
            typeof(DeviceSettingUpdated));
        var headset = await started.WaitFor<DeviceAttached>(e => e.Properties.ProductName == "Poly Blackwire 8225");
        return new FirmwareUpdateHost(started, headset.Properties.DeviceId);
    }

    /// <summary>
    /// Found by walking up from the output directory.
    /// </summary>
    public static string Catalog { get; } = FindCatalog(AppContext.BaseDirectory);

    private static string DevicesFile { get; } = Path.Combine(AppContext.BaseDirectory, "clockwork", "devices.json");

    /// <summary>
    /// The pristine device file, read once and used for every restore.
    /// </summary>
    private static string DevicesFileContent { get; } = File.ReadAllText(Path.Combine(Catalog, "..", "PolyBus", "devices.json"));

    /// <summary>A firmware package as the updater stand-in reads it: manifest.json, stored.</summary>
    public static string Package(object manifest)
    {
        // A fresh temporary directory per package keeps packages from overwriting each other.
        string path = Path.Combine(Directory.CreateTempSubdirectory("lcs-firmware-").FullName, "dfu.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // The entry writer is disposed before the archive, so the manifest is flushed before the
        // zip is finalised.
        using var entry = new StreamWriter(zip.CreateEntry("manifest.json", CompressionLevel.NoCompression).Open());
        entry.Write(JsonSerializer.Serialize(manifest));
        return path;
    }

    public async ValueTask DisposeAsync()
    {
        // An update that still runs would change the device file after it is restored.
        await WaitUntilNoDfuRunsAsync();
        // The host is disposed before the restore, so it cannot write the file afterwards.
        await host.DisposeAsync();
        File.WriteAllText(DevicesFile, DevicesFileContent);
    }

    /// <summary>Waits until no firmware update blocks the next one.</summary>
    public async Task WaitUntilNoDfuRunsAsync()
    {
        // Polls every 20 ms and fails after 20 s.
        for (var deadline = DateTime.UtcNow.AddSeconds(20); host.Get<IDeviceBlockingState>().IsDeviceDfuInProgress; await Task.Delay(20))
        {
            Assert.True(DateTime.UtcNow < deadline, "a firmware update kept running");
        }
    }

    /// <summary>
    /// TrimEnd matters: for a path ending in a separator, GetDirectoryName returns that same
    /// directory, and the recursion would never end.
    /// </summary>
    private static string FindCatalog(string directory) =>
        Path.Exists(Path.Combine(directory, "stubs", "ProductCatalog"))
            ? Path.Combine(directory, "stubs", "ProductCatalog")
            : FindCatalog(Path.GetDirectoryName(directory.TrimEnd(Path.DirectorySeparatorChar))!);
}
