// Stand-in for the hardware and OS facts that the service reads through WMI on Windows and system_profiler/sysctl on
// macOS (IInfoHelper), for running the service on Linux: it reads them from Linux's own files (/proc, the firmware's
// DMI table under /sys/class/dmi/id, /etc/os-release); what a file does not give (or gives only to root) is empty.
using System.Globalization;
using System.Runtime.InteropServices;
using LensControlService.SystemInformation;
using LensControlService.Utilities;

namespace LinuxHost;

public sealed class LinuxInfoHelper : IInfoHelper
{
    private const string Dmi = "/sys/class/dmi/id/";

    public string GetInformationUUID()
    {
        string uuid = Read(Dmi + "product_uuid");
        return uuid != "" ? uuid : Guid.TryParse(Read("/etc/machine-id"), out Guid machineId) ? machineId.ToString().ToUpperInvariant() : "";
    }

    public string GetOSArchitecture() => RuntimeInformation.OSArchitecture.ToString();

    public string GetHardwareRevision() => Environment.OSVersion.Version.ToString();

    public string GetHostManufacturer() => Read(Dmi + "sys_vendor");

    public int GetTotalMemoryMb() => (int)(MemTotalKibibytes() / 1024);

    public string GetInstalledRamGb() => Units.KibibytesToHumanReadableGibibytes(MemTotalKibibytes());

    public string GetUsableRamGb() => Units.KibibytesToHumanReadableGibibytes(MemTotalKibibytes());

    public string GetCPUType() => Environment.Is64BitOperatingSystem ? "64" : "32";

    public int GetCPUCount() => Environment.ProcessorCount;

    public string GetCPUClass() => CpuInfo("model name");

    public double GetCPUSpeedGHz() =>
        double.TryParse(CpuInfo("cpu MHz"), CultureInfo.InvariantCulture, out double mhz) ? Math.Round(mhz / 1000, 1) : 0;

    public string GetInstallationDate() => Directory.GetCreationTime(AppContext.BaseDirectory).ToUniversalTime().ToString();

    public string GetProductId() => Read("/etc/machine-id");

    public string GetEdition() => OsRelease("PRETTY_NAME");

    public string GetBiosSerialNumber() => Read(Dmi + "product_serial");

    public string GetSystemModel() => Read(Dmi + "product_name");

    public string GetBaseBoardManufacturer() => Read(Dmi + "board_vendor");

    public string GetBaseBoardProduct() => Read(Dmi + "board_name");

    private static double MemTotalKibibytes() =>
        double.TryParse(Field("/proc/meminfo", "MemTotal", ':').Split(' ')[0], CultureInfo.InvariantCulture, out double kib) ? kib : 0;

    private static string CpuInfo(string key) => Field("/proc/cpuinfo", key, ':');

    private static string OsRelease(string key) => Field("/etc/os-release", key, '=').Trim('"');

    private static string Field(string file, string key, char separator) =>
        Read(file).Split('\n').Select(line => line.Split(separator, 2))
            .FirstOrDefault(pair => pair.Length == 2 && pair[0].Trim() == key)?[1].Trim() ?? "";

    private static string Read(string file)
    {
        try
        {
            return File.ReadAllText(file).Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "";
        }
    }
}
