/*
 * Builds the host description for Windows from several sources: the info helper (WMI-style data),
 * the registry, Environment, DNS, the key-value database, and the Win32 calls GetSystemMetrics and
 * GetSystemPowerStatus. GetSystemInformation calls most of the other methods once and packs their
 * results into a single SystemInformationData. Most helpers catch their own failures and return an
 * empty string or -1, so a single unreadable value does not stop the snapshot. GetHostName is the
 * exception: it rethrows errors other than a SocketException. Network interface data and the
 * private IPv4 address come directly from the network interface data provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces.Version;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using IDnsWrapper = LensControlService.Interfaces.IDnsWrapper;

namespace LensControlService.SystemInformation;

public sealed class WindowsSystemInformation : ISystemInformation
{
    private readonly ILogger<WindowsSystemInformation> logger;
    private readonly INetwork network;
    private readonly IKeyValueDatabase database;
    private readonly IInfoHelper infoHelper;
    private readonly INetworkInterfaceDataProvider networkInterfaceDataProvider;
    private readonly IDnsWrapper dnsWrapper;
    private readonly ILensControlServiceVersion version;

    /// <summary>
    /// The GetSystemMetrics index whose result is the maximum number of simultaneous touch contacts
    /// the display supports.
    /// </summary>
    private const int MaxTouchesIndex = 95;

    /// <summary>
    /// Win32 call that returns one system metric for the given index; GetTouchPoints uses it with
    /// MaxTouchesIndex.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int GetSystemMetrics(int nIndex);
    public WindowsSystemInformation(
        ILogger<WindowsSystemInformation> logger,
        INetwork network,
        IKeyValueDatabase database,
        IInfoHelper infoHelper,
        INetworkInterfaceDataProvider networkInterfaceDataProvider,
        IDnsWrapper dnsWrapper,
        ILensControlServiceVersion version
    )
    {
        this.logger = logger;
        this.network = network;
        this.database = database;
        this.infoHelper = infoHelper;
        this.networkInterfaceDataProvider = networkInterfaceDataProvider;
        this.dnsWrapper = dnsWrapper;
        this.version = version;
    }

    public SystemInformationData GetSystemInformation()
    {
        // The usable RAM text is read once and used twice: in UsableRam and inside InstalledRam.
        // For example, installed "A" and usable "B" give InstalledRam "A (B usable)".
        var usableRam = GetUsableRam();
        // Processor type feeds SystemType. Architecture "64-bit" with type "64" gives "64-bit
        // operating system, x64-based processor"; a blank type drops the processor part entirely.
        var processorType = infoHelper.GetCPUType();
        // Any count above zero produces the touch-support text. Zero and the -1 failure value both
        // produce the no-input text.
        var touchPoints = GetTouchPoints();
        logger.LogInformation("Gathering system information...");
        // InstalledOn parses the helper's WMI date string into a local DateTime, converts it to
        // UTC and formats it with the current culture. TimeZoneUtcOffset uses BaseUtcOffset, so
        // daylight saving is ignored. ApplicationId reads the database entry DeviceId; the ! only
        // suppresses the nullable warning, so a missing entry passes through as null.
        var data = new SystemInformationData
        {
            DeviceName = GetHostName(),
            SystemName = GetMachineName(),
            InstalledOn = ManagementDateTimeConverter
                .ToDateTime(infoHelper.GetInstallationDate())
                .ToUniversalTime()
                .ToString(),
            ProductId = infoHelper.GetProductId(),
            Edition = infoHelper.GetEdition(),
            UsableRam = usableRam,
            SystemType =
                $"{infoHelper.GetOSArchitecture()} operating system{(string.IsNullOrWhiteSpace(processorType) ? "" : $", x{processorType}-based processor")}",
            InstalledRam = $"{GetInstalledRam()} ({usableRam} usable)",
            Processor = infoHelper.GetCPUClass(),
            ProcessorType = processorType,
            OsBuild = GetOSBuild(),
            Version = GetDisplayVersion(),
            BiosSerialNumber = infoHelper.GetBiosSerialNumber(),
            ApplicationId = database.Read("DeviceId")!,
            SystemManufacturer = infoHelper.GetHostManufacturer(),
            SystemModel = infoHelper.GetSystemModel(),
            TimeZoneUtcOffset = TimeZoneInfo.Local.BaseUtcOffset.ToString(),
            MacAddress = GetMacAddress(),
            SoftwareVersion = this.version.Version,
            SoftwareBuild = this.version.Build,
            BaseBoardManufacturer = infoHelper.GetBaseBoardManufacturer(),
            BaseBoardProduct = infoHelper.GetBaseBoardProduct(),
            PenAndTouch = touchPoints > 0
                ? $"Touch support with {touchPoints} touch points"
                : "No pen or touch input is available for this display",
            HostHardware = GetHostHardware(),
            HardwareRevision = infoHelper.GetHardwareRevision(),
        };
        logger.LogInformation("System information gathered successfully.");
        return data;
    }

    /// <summary>
    /// Returns the MAC address of the first active physical interface that has a DHCP server
    /// address and a 6-byte hardware address. It is formatted as lowercase colon-separated hex,
    /// e.g. bytes 00 1A 2B 3C 4D 5E become "00:1a:2b:3c:4d:5e". If no interface qualifies, or an
    /// error occurs, it returns an empty string.
    /// </summary>
    public string GetMacAddress()
    {
        try
        {
            var interfaces = network.GetActivePhysicalInterfaces();

            if (!interfaces.Any())
                return string.Empty;

            // Only interfaces with at least one DHCP server address are considered, so statically
            // configured adapters never supply the MAC.
            foreach (
                var networkInterface in interfaces
                    .Where(n =>
                        n.GetIPProperties().DhcpServerAddresses.Any()
                    )
            )
            {
                var hardwareAddress =
                    networkInterface.GetPhysicalAddress().GetAddressBytes();

                // Skips any interface whose hardware address is not six bytes long, so one such
                // interface does not end the search.
                if (hardwareAddress.Length != 6)
                    continue;

                var first =
                    $"{hardwareAddress[0]:x2}:{hardwareAddress[1]:x2}";
                var last =
                    $"{hardwareAddress[2]:x2}:{hardwareAddress[3]:x2}:{hardwareAddress[4]:x2}:{hardwareAddress[5]:x2}";

                return $"{first}:{last}";
            }
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Failed to get MAC address");
        }

        return string.Empty;
    }

    public string GetUsableRam()
    {
        return infoHelper.GetUsableRamGb();
    }

    public string GetInstalledRam()
    {
        return infoHelper.GetInstalledRamGb();
    }

    /// <summary>
    /// Reads the Windows display version, such as a feature-update label, from the CurrentVersion
    /// registry key. It falls back to ReleaseId, and returns an empty string if neither value is
    /// present or the read fails.
    /// </summary>
    public string GetDisplayVersion()
    {
        try
        {
            var currentVersion = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion"
            );
            var displayVersion = currentVersion
                ?.GetValue("DisplayVersion")
                ?.ToString();

            if (string.IsNullOrWhiteSpace(displayVersion))
            {
                // Fallback for older Windows versions where DisplayVersion may be absent
                displayVersion = currentVersion?.GetValue("ReleaseId")?.ToString();
            }

            return string.IsNullOrWhiteSpace(displayVersion) ? "" : displayVersion;
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Failed to get Windows version");
        }

        return string.Empty;
    }

    /// <summary>
    /// Combines the OS build number from Environment.OSVersion with the registry UBR value. Build
    /// 19045 with UBR 3803 gives "19045.3803"; without UBR the result is just "19045".
    /// </summary>
    public string GetOSBuild()
    {
        try
        {
            const string keyName =
                "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion";
            var currentVersion = Registry.LocalMachine.OpenSubKey(keyName);
            var ubr = currentVersion?.GetValue("UBR")?.ToString();
            var build = Environment.OSVersion.Version.Build;
            var result = build.ToString() + (string.IsNullOrWhiteSpace(ubr) ? "" : $".{ubr}");
            return result;
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Failed to get Windows build number");
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns the maximum touch-contact count from GetSystemMetrics. If the native call throws,
    /// the error is logged and -1 is returned, which GetSystemInformation treats the same as having
    /// no touch input.
    /// </summary>
    public int GetTouchPoints()
    {
        try
        {
            return GetSystemMetrics(MaxTouchesIndex);
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Failed to get touch points");
        }

        return -1;
    }

    /// <summary>
    /// Formats a one-line hardware summary as "KEY: value" pairs joined by ", ", e.g.
    /// "MANUFACTURER: M, ARCHITECTURE: 64-bit, MEMORY_MB: 16384, …".
    /// </summary>
    public string GetHostHardware()
    {
        var cpuCount = infoHelper.GetCPUCount();
        var cpuSpeedGHz = infoHelper.GetCPUSpeedGHz();
        // CPU_SPEED_GHZ holds the per-CPU speed multiplied by the CPU count, not a single clock
        // rate. For example, 8 CPUs at 2.5 GHz are reported as 20.
        var cpuSpeed = cpuCount * cpuSpeedGHz;
        var pairs = new Dictionary<string, string>
        {
            { "MANUFACTURER", infoHelper.GetHostManufacturer() },
            { "ARCHITECTURE", infoHelper.GetOSArchitecture() },
            { "MEMORY_MB", infoHelper.GetTotalMemoryMb().ToString() },
            { "CPU_COUNT", cpuCount.ToString() },
            { "CPU_SPEED_GHZ", cpuSpeed.ToString() },
            { "CPU_CLASS", infoHelper.GetCPUClass() },
        };

        return string.Join(", ", pairs.Select(kv => kv.Key + ": " + kv.Value));
    }

    public IEnumerable<NetworkInfoInterfaceData> GetNetworkInterfaceData()
    {
        return networkInterfaceDataProvider.GetNetworkInterfaceData();
    }

    public string GetPrivateIPv4Address()
    {
        return networkInterfaceDataProvider.GetPrivateIPv4Address();
    }

    /// <summary>
    /// Resolves the machine name through DNS to get the host name. A blank DNS answer or a
    /// SocketException falls back to the machine name itself. Any other exception is logged and
    /// rethrown, which aborts GetSystemInformation.
    /// </summary>
    private string GetHostName()
    {
        var machineName = GetMachineName();
        try
        {
            var result = dnsWrapper.GetHostEntryHostName(machineName);
            return string.IsNullOrWhiteSpace(result) ? machineName : result;
        }
        catch (System.Net.Sockets.SocketException ex)
        {
            logger.LogError(
                ex,
                "HostName DNS resolution failed for {MachineName}",
                machineName
            );
            return machineName;
        }
        catch (Exception ex)
        {
            logger.LogError(
                ex,
                "Unexpected error occurred while resolving HostName for MachineName: {MachineName}",
                machineName
            );
            throw;
        }
    }

    private string GetMachineName()
    {
        try
        {
            return Environment.MachineName;
        }
        catch (InvalidOperationException ex)
        {
            logger.LogError(ex, "Unable to determine machine name");
            // Environment.MachineName throws InvalidOperationException when the name cannot be
            // obtained; that case is reported as the fixed name UnknownDevice.
            return UnknownDevice;
        }
    }

    private const string UnknownDevice = "UnknownDevice";

    /// <summary>
    /// Win32 GetSystemPowerStatus, bound under another name; it fills the PowerState instance
    /// passed in and returns whether the call succeeded.
    /// </summary>
    [DllImport("Kernel32", EntryPoint = "GetSystemPowerStatus")]
    private static extern bool GetSystemPowerStatusRef(
        WindowsSystemInformation.PowerState sps
    );

    /// <summary>
    /// Reports true only when the native call succeeds and the AC line status is Offline. Online,
    /// Unknown and a failed call all return false.
    /// </summary>
    public bool GetOnBattery()
    {
        var ps = new WindowsSystemInformation.PowerState();
        return GetSystemPowerStatusRef(ps)
            && ps.acLineStatus == WindowsSystemInformation.ACLineStatus.Offline;
    }

    private enum ACLineStatus : byte
    {
        Offline = 0,
        Online = 1,
        Unknown = byte.MaxValue, // 0xFF
    }

    /// <summary>
    /// Field order and sizes follow the native SYSTEM_POWER_STATUS structure: four bytes and then
    /// two ints. Reordering or resizing them would misalign what GetSystemPowerStatus writes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private class PowerState
    {
        public WindowsSystemInformation.ACLineStatus acLineStatus;
        public byte batteryFlag;
        public byte batteryLifePercent;
        public byte reserved1;
        public int batteryLifeTime;
        public int batteryFullLifeTime;
    }
}
