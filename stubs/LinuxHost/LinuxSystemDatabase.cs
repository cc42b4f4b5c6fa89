// Stand-in for the Windows registry and the macOS preferences behind ISystemDatabase, for running the service on
// Linux: the values that installers write there come from the "SystemDatabase" configuration section, and the
// machine id is Linux's own (/etc/machine-id).
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Database;
using Microsoft.Extensions.Configuration;

namespace LinuxHost;

public sealed class LinuxSystemDatabase(IConfiguration configuration) : ISystemDatabase
{
    private const string MachineIdFile = "/etc/machine-id";
    private readonly IConfigurationSection values = configuration.GetSection("SystemDatabase");
    private readonly List<string> mtrLogPaths = new();

    public Dictionary<string, string> GetInstalledCalveBex() =>
        values.GetSection("InstalledProducts").GetChildren().ToDictionary(product => product.Key, product => product.Value ?? "");

    public string GetProductVersion() => values["ProductVersion"] ?? "";

    public void SetMtrLogPath(string path)
    {
        lock (mtrLogPaths)
        {
            if (!mtrLogPaths.Contains(path))
            {
                mtrLogPaths.Add(path);
            }
        }
    }

    public void RemoveMtrLogPath(string path)
    {
        lock (mtrLogPaths)
        {
            mtrLogPaths.Remove(path);
        }
    }

    public string GetDeviceId() => values["DeviceId"] ?? "";

    public string GetMachineGuid() => File.Exists(MachineIdFile) ? File.ReadAllText(MachineIdFile).Trim() : "";

    public bool IsLensDesktopInstalledInNoDataMode() => values["NoData"] == "1";

    public bool IsLensDesktopInstalledInNoUserInfoMode() => values["NoUserInfo"] == "1";

    public string GetRoomProductVersion() => values["RoomProductVersion"] ?? "";

    public Context GetRoomContext() =>
        string.Equals(values["RoomType"], "zoom", StringComparison.OrdinalIgnoreCase) ? Context.RoomPcZoom : Context.RoomPcMtr;

    public string GetRoomLoginlessToken() => values["RoomTenantToken"] ?? "";

    public bool IsLensDesktopInstalledLoginless() => !string.IsNullOrWhiteSpace(values["TenantToken"]);

    public bool IsPreloaded() => values["Preload"] == "1";
}
