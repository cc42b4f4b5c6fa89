/*
 * Answers hardware and OS questions on Windows by querying WMI classes through System.Management,
 * and uses the runtime and Environment for architecture and processor count. Most getters call
 * GetMoStringValue, which returns the first non-null value of one property or null. They coalesce
 * a null to "unknown", an empty string or "0" before converting. GetMoSumValue adds a property
 * across all instances and is used for installed RAM spread over several memory modules.
 */
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using LensControlService.Utilities;

namespace LensControlService.SystemInformation;

public class WindowsInfoHelper : IInfoHelper
{
    private readonly ILogger<WindowsInfoHelper> logger;

    // Moclasses
    const string BaseBoardClass = "Win32_BaseBoard";
    const string BiosClass = "Win32_BIOS";
    const string ComputerSystemClass = "Win32_ComputerSystem";
    const string ComputerSystemProduct = "Win32_ComputerSystemProduct";
    const string OperatingSystemClass = "Win32_OperatingSystem";
    const string PhysicalMemoryClass = "Win32_PhysicalMemory";
    const string ProcessorClass = "Win32_Processor";
    // Fields
    const string AddressWidth = "AddressWidth";
    const string Capacity = "Capacity";
    const string Caption = "Caption";
    const string InstallDate = "InstallDate";
    const string Manufacturer = "Manufacturer";
    const string MaxClockSpeed = "MaxClockSpeed";
    const string Model = "Model";
    const string Name = "Name";
    const string OSArchitecture = "OSArchitecture";
    const string Product = "Product";
    const string SerialNumber = "SerialNumber";
    const string TotalPhysicalMemory = "TotalPhysicalMemory";
    const string TotalVisibleMemorySize = "TotalVisibleMemorySize";
    const string UUID = "UUID";
    const string Version = "Version";
    // Values
    const string UNKNOWN = "unknown";
    const string ZERO = "0";


    public WindowsInfoHelper(ILoggerFactory loggerFactory)
    {
        logger = loggerFactory.CreateLogger<WindowsInfoHelper>();
    }

    public string GetInformationUUID()
    {
        return GetMoStringValue(ComputerSystemProduct, UUID);
    }

    public string GetOSArchitecture()
    {
        return RuntimeInformation.OSArchitecture.ToString();
    }

    public string GetHardwareRevision()
    {
        // operating system version
        return GetMoStringValue(OperatingSystemClass, Version) ?? UNKNOWN;
    }

    public string GetHostManufacturer()
    {
        // e.g. Dell Inc.
        return GetMoStringValue(ComputerSystemClass, Manufacturer) ?? UNKNOWN;
    }

    public int GetTotalMemoryMb()
    {
        // from ComputerSystem.TotalPhysicalMemory
        return Convert.ToInt32(Convert.ToDouble(GetMoStringValue(ComputerSystemClass, TotalPhysicalMemory) ?? ZERO) / 1048576);
    }
    
    public string GetInstalledRamGb()
    {
        // Win32_PhysicalMemory.Capacity is announced in bytes
        return Units.BytesToHumanReadableGibibytes(GetMoSumValue(PhysicalMemoryClass, Capacity));
    }

    private double GetMoSumValue(string moClass, string value)
    {
        try
        {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'ManagementObjectSearcher' is unsupported on: 'ios', 'maccatalyst', 'tvos'
            using ManagementObjectSearcher searcher = new("select " + value + " from " + moClass);

            double sum = 0;
            // Sums every instance with a non-null value, so two modules of 8589934592 bytes give
            // 17179869184.
            foreach (ManagementObject queryObj in searcher.Get())
            {
                if (queryObj[value] != null)
                {
                    sum += Convert.ToDouble(queryObj[value]);
                }
            }
#pragma warning restore
            return sum;
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Failed to get {Value} from {Moclass}", value, moClass);
        }

        // Reached only after an exception. Any partial sum is discarded and the first instance's
        // value is used instead, or 0 when that query fails too.
        return Convert.ToDouble(GetMoStringValue(moClass, value) ?? ZERO);
    }

    public string GetUsableRamGb()
    {
        // Win32_OperatingSystem.TotalVisibleMemorySize is announced in Kibibytes
        return Units.KibibytesToHumanReadableGibibytes(Convert.ToDouble(GetMoStringValue(OperatingSystemClass, TotalVisibleMemorySize) ?? ZERO));
    }

    public string GetCPUType()
    {
        // e.g. 64
        return GetMoStringValue(ProcessorClass, AddressWidth) ?? "";
    }

    public int GetCPUCount()
    {
        // from Environment.ProcessorCount
        return Environment.ProcessorCount;
    }

    public string GetCPUClass()
    {
        // e.g. Intel(R) Core(TM) i5-4210M CPU @ 2.60GHz
        return GetMoStringValue(ProcessorClass, Name) ?? UNKNOWN;
    }

    public double GetCPUSpeedGHz()
    {
        // e.g. 3201 MHz
        return Math.Round(Convert.ToInt32(GetMoStringValue(ProcessorClass, MaxClockSpeed) ?? ZERO) / 1000.0, 1);
    }

    public string GetInstallationDate()
    {
        // e.g. 20180213144542.500000+060
        return GetMoStringValue(OperatingSystemClass, InstallDate) ?? "";
    }

    public string GetProductId()
    {
        // Reads SerialNumber from Win32_OperatingSystem, not from the BIOS, which
        // GetBiosSerialNumber covers.
        return GetMoStringValue(OperatingSystemClass, SerialNumber) ?? "";
    }

    public string GetEdition()
    {
        // e.g. Microsoft Windows 10 Professional
        return GetMoStringValue(OperatingSystemClass, Caption) ?? "";
    }

    public string GetBiosSerialNumber()
    {
        return GetMoStringValue(BiosClass, SerialNumber) ?? "";
    }

    public string GetSystemModel()
    {
        // e.g Lenovo Lenovo ThinkPad
        return GetMoStringValue(ComputerSystemClass, Model) ?? "";
    }

    public string GetBaseBoardManufacturer()
    {
        // e.g. LENOVO
        return GetMoStringValue(BaseBoardClass, Manufacturer) ?? "";
    }

    public string GetBaseBoardProduct()
    {
        // e.g 20CDCTO1WW
        return GetMoStringValue(BaseBoardClass, Product) ?? "";
    }

    /// <summary>
    /// Virtual so that a subclass can supply values without WMI. It returns the first instance
    /// whose property is non-null, as a string, and returns null when no instance has it or the
    /// query throws, after logging a warning.
    /// </summary>
    protected virtual string? GetMoStringValue(string moClass, string value)
    {
        try
        {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'ManagementObjectSearcher' is unsupported on: 'ios', 'maccatalyst', 'tvos'
            using ManagementObjectSearcher searcher = new("select " + value + " from " + moClass);

            foreach (ManagementObject queryObj in searcher.Get())
            {
                if (queryObj[value] != null)
                {
                    // Returns at the first non-null instance, so on machines with several
                    // processors or boards only the first one is reported.
                    return queryObj[value]?.ToString() ?? "";
                }
            }
#pragma warning restore
        }
        catch (Exception e)
        {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'ManagementObjectSearcher' is unsupported on: 'ios', 'maccatalyst', 'tvos'
            logger.LogWarning(e, "Failed to get {Value} from {Moclass}", value, moClass);
#pragma warning restore
        }

        return null;
    }
}
