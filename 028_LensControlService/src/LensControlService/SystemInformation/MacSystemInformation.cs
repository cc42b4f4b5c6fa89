/*
 * Gathers a description of a macOS machine for the service. GetSystemInformation builds a
 * SystemInformationData record from the injected info helper, the key-value database, the version
 * provider, DNS and the active network interfaces, and fills fields that have no macOS source with
 * empty strings. Hardware facts are read once into an HwInfoData, which supplies the processor and
 * manufacturer fields and the comma-separated HostHardware summary. The MAC address comes from the
 * first active physical interface that reports one, and the device name prefers a DNS-resolved
 * host name over the plain machine name. Network-interface listings and the private IPv4 lookup
 * are passed on to the injected data provider.
 */
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Database;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces.Version;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using UnicastIPAddressInformation = System.Net.NetworkInformation.UnicastIPAddressInformation;

namespace LensControlService.SystemInformation
{
    /// <summary>
    /// Holds no state of its own beyond the injected collaborators, so each call reads its values
    /// again from their sources.
    /// </summary>
    public sealed class MacSystemInformation : ISystemInformation
    {
        /// <summary>
        /// Returned as the machine name when the runtime cannot supply one; GetHostName then also
        /// uses it as the DNS query.
        /// </summary>
        private const string UnknownDevice = "UnknownDevice";
        private readonly ILogger<MacSystemInformation> logger;
        private readonly INetwork network;
        private readonly IKeyValueDatabase database;
        private readonly IInfoHelper infoHelper;
        private readonly IEnvironmentProvider environmentProvider;
        private readonly IMacOSCoreFoundationInterop macOSCoreFoundationInterop;
        private readonly INetworkInterfaceDataProvider networkInterfaceDataProvider;
        private readonly IDnsWrapper dnsWrapper;
        private readonly ILensControlServiceVersion version;

        /// <summary>
        /// Initializes a new instance of the <see cref="MacSystemInformation"/>
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="network"></param>
        /// <param name="database"></param>
        /// <param name="infoHelper"></param>
        /// <param name="environmentProvider"></param>
        /// <param name="macOSCoreFoundationInterop"></param>
        /// <param name="networkInterfaceDataProvider"></param>
        /// <param name="dnsWrapper"></param>
        public MacSystemInformation(ILogger<MacSystemInformation> logger,
            INetwork network,
            IKeyValueDatabase database,
            IInfoHelper infoHelper,
            IEnvironmentProvider environmentProvider,
            IMacOSCoreFoundationInterop macOSCoreFoundationInterop,
            INetworkInterfaceDataProvider networkInterfaceDataProvider,
            IDnsWrapper dnsWrapper,
            ILensControlServiceVersion version)
        {
            this.logger = logger;
            this.network = network;
            this.database = database;
            this.infoHelper = infoHelper;
            this.environmentProvider = environmentProvider;
            this.macOSCoreFoundationInterop = macOSCoreFoundationInterop;
            this.networkInterfaceDataProvider = networkInterfaceDataProvider;
            this.dnsWrapper = dnsWrapper;
            this.version = version;
        }

        /// <inheritdoc/>
        public string GetDisplayVersion()
        {
            return string.Empty;
        }
        /// <inheritdoc/>
        public string GetInstalledRam()
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public string GetOSBuild()
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public string GetMacAddress()
        {
            try
            {
                // A failure while enumerating interfaces, rather than while reading one, falls to
                // the outer catch, which logs a warning and returns an empty string.
                IEnumerable<NetworkInterface> networkInterfaces = network.GetActivePhysicalInterfaces();

                if (!networkInterfaces.Any())
                {
                    return string.Empty;
                }

                // Interfaces are tried in the order the network abstraction returns them; one that
                // throws is logged and skipped, so a single faulty adapter does not end the
                // search.
                foreach (NetworkInterface networkInterface in networkInterfaces)
                {
                    try
                    {
                        PhysicalAddress physicalAddress = networkInterface.GetPhysicalAddress();

                        // An interface without a hardware address gives an empty ToString and is
                        // passed over rather than formatted.
                        if (physicalAddress is not null && !string.IsNullOrEmpty(physicalAddress.ToString()))
                        {
                            byte[] addressBytes = physicalAddress.GetAddressBytes();
                            // Formats the first six bytes as lowercase two-digit hex joined by
                            // colons, e.g. bytes 0A 1B 2C 3D 4E 5F become "0a:1b:2c:3d:4e:5f".
                            return $"{addressBytes[0]:x2}:{addressBytes[1]:x2}:{addressBytes[2]:x2}:{addressBytes[3]:x2}:{addressBytes[4]:x2}:{addressBytes[5]:x2}";
                        }
                    }
                    catch (PlatformNotSupportedException ex)
                    {
                        logger.LogError(ex, "Platform not supported for {NetworkInterfaceName}: {Message}", networkInterface.Name, ex.Message);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Error retrieving MAC address for {NetworkInterfaceName}: {Message}", networkInterface.Name, ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to get MAC address");
            }

            // Reached when no interface produced a usable address or when the enumeration itself
            // failed.
            return string.Empty;
        }

        private string GetAppInstallDate()
        {
            return infoHelper.GetInstallationDate();
        }

        /// <inheritdoc/>
        public SystemInformationData GetSystemInformation()
        {
            // Read once up front so that Processor, SystemManufacturer and HostHardware all come
            // from the same reading.
            HwInfoData hwInfoData = GetHardwareInfoData(infoHelper);
            return new()
            {
                DeviceName = GetHostName(),
                SystemName = GetMachineName(),
                InstalledOn = GetAppInstallDate(),
                ProductId = infoHelper.GetProductId(),
                Edition = string.Empty,
                UsableRam = string.Empty,
                SystemType = string.Empty,
                InstalledRam = infoHelper.GetTotalMemoryMb().ToString(),
                Processor = hwInfoData.CpuClass,
                ProcessorType = string.Empty,
                OsBuild = string.Empty,
                // On Mac, Version is the hardware revision
                Version = infoHelper.GetHardwareRevision(),
                BiosSerialNumber = string.Empty,
                ApplicationId = database.Read("DeviceId"),
                SystemManufacturer = hwInfoData.Manufacturer,
                SystemModel = infoHelper.GetSystemModel(),
                TimeZoneUtcOffset = TimeZoneInfo.Local.BaseUtcOffset.ToString(),
                MacAddress = this.GetMacAddress(),
                SoftwareVersion = version.Version,
                SoftwareBuild = version.Build,
                BaseBoardManufacturer = string.Empty,
                BaseBoardProduct = string.Empty,
                PenAndTouch = "No pen or touch input is available for this display",
                HostHardware = GetHostHardware(hwInfoData),
                HardwareRevision = infoHelper.GetHardwareRevision()
            };
        }

        /// <inheritdoc/>
        public bool GetOnBattery()
        {
            throw new NotImplementedException();
        }

        /// <inheritdoc/>
        public int GetTouchPoints()
        {
            return 0;
        }

        /// <inheritdoc/>
        public string GetUsableRam()
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public string GetHostHardware(HwInfoData osInfoData)
        {
            // On Mac, use ", " separator (with space) and include MANUFACTURER as the first entry.
            Dictionary<string, string> hardwareInfo = new()
            {
                { "MANUFACTURER", osInfoData.Manufacturer },
                { "ARCHITECTURE", osInfoData.Architecture },
                { "MEMORY_MB", osInfoData.TotalMemoryMb },
                { "CPU_COUNT", osInfoData.CpuCount },
                { "CPU_SPEED_GHZ", osInfoData.CpuSpeedGhz },
                { "CPU_CLASS", osInfoData.CpuClass },
            };
            // Produces "KEY: value" pairs joined by a comma and a space, e.g. "MANUFACTURER: M,
            // ARCHITECTURE: A, MEMORY_MB: 16384, ..."; a null value leaves nothing after its
            // colon.
            return string.Join(", ", hardwareInfo.Select(kv => $"{kv.Key}: {kv.Value}"));
        }

        /// <summary>
        /// Collects the hardware readings from the info helper into the summary record used by
        /// GetSystemInformation and GetHostHardware.
        /// </summary>
        private HwInfoData GetHardwareInfoData(IInfoHelper infoHelper)
        {
            int processors = infoHelper.GetCPUCount();
            double cpuClassificationNumber = infoHelper.GetCPUSpeedGHz();
            // Multiplies the CPU count by the per-CPU speed reading; 8 CPUs at 3.2 give a summary
            // of "25.6".
            double cpuSpeedGHz = processors * cpuClassificationNumber;
            // A zero product, from either a zero count or a zero speed, is reported as "Dynamic"
            // instead of "0".
            string cpuSpeedSummary = cpuSpeedGHz == 0 ? "Dynamic" : cpuSpeedGHz.ToString();

            return new()
            {
                Manufacturer = infoHelper.GetHostManufacturer(),
                Architecture = infoHelper.GetOSArchitecture(),
                TotalMemoryMb = infoHelper.GetTotalMemoryMb().ToString(),
                CpuCount = processors.ToString(),
                CpuSpeedGhz = cpuSpeedSummary,
                CpuClass = infoHelper.GetCPUClass(),
            };
        }

        /// <summary>
        /// GetNetworkInterfaceData
        /// </summary>
        /// <returns></returns>
        public IEnumerable<NetworkInfoInterfaceData> GetNetworkInterfaceData()
        {
            return this.networkInterfaceDataProvider.GetNetworkInterfaceData();
        }

        /// <summary>
        /// GetPrivateIPv4Address - gets the private IP v4 address
        /// </summary>
        /// <returns></returns>
        public string GetPrivateIPv4Address()
        {
            return networkInterfaceDataProvider.GetPrivateIPv4Address();
        }

        /// <summary>
        /// GetHostName - gets the machinename and try to get the FQDN 
        /// </summary>
        /// <returns></returns>
        private string GetHostName()
        {
            // Fetched first so the same name serves as both the DNS query and the fallback.
            string machinename = this.GetMachineName();

            try
            {
                string hostname = dnsWrapper.GetHostEntryHostName(machinename);
                // A blank DNS answer falls back to the plain machine name.
                return string.IsNullOrWhiteSpace(hostname) ? machinename : hostname;
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                // Only socket errors are caught here; other exceptions from the DNS wrapper
                // propagate out of GetSystemInformation.
                logger.LogError(ex, "DeviceName DNS resolution failed for {Machinename}", machinename);
                return machinename;
            }
        }

        private string GetMachineName()
        {
            try
            {
                // Environment.MachineName throws InvalidOperationException when the name cannot be
                // obtained, and that case yields UnknownDevice.
                return Environment.MachineName;
            }
            catch (InvalidOperationException ex)
            {
                logger.LogError(ex, "Unable to determine machine name");
                return UnknownDevice;
            }
        }
    }
}
