/*
 * Checks what the system information helpers report for a recorded Windows machine and a recorded
 * Mac. The Windows helper is subclassed so its WMI lookup answers from a fixed table, while the
 * Mac helper runs real processes against scripts placed first on PATH that print recorded tool
 * output. Each getter is compared with the value derived from that recording, including the
 * fallbacks.
 */
using LensControlService.Interfaces;
using LensControlService.SystemInformation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Process = LensControlService.Utilities.Wrappers.Process.Process;

namespace LensControlService.Tests.SystemInformation;

/// <summary>
/// How the system information reads the host: WMI results on Windows, system_profiler and sysctl output on macOS,
/// each recorded from a real machine.
/// </summary>
public class SystemInformationTests
{
    /// <summary>WMI as a Windows laptop answered it (class.property to value); what it lacks, WMI did not give.</summary>
    private sealed class RecordedWmi() : WindowsInfoHelper(NullLoggerFactory.Instance)
    {
        /// <summary>
        /// Keys use the same class.property form the override builds, and an absent key yields
        /// null.
        /// </summary>
        private static readonly Dictionary<string, string> Answers = new()
        {
            ["Win32_ComputerSystem.TotalPhysicalMemory"] = "17051418624",
            ["Win32_PhysicalMemory.Capacity"] = "17179869184",
            ["Win32_OperatingSystem.TotalVisibleMemorySize"] = "16651776",
            ["Win32_Processor.MaxClockSpeed"] = "3201",
            ["Win32_Processor.AddressWidth"] = "64",
            ["Win32_OperatingSystem.InstallDate"] = "20180213144542.500000+060",
        };

        protected override string? GetMoStringValue(string moClass, string value) => Answers.GetValueOrDefault($"{moClass}.{value}");
    }

    [Fact]
    public void WindowsReadsMemoryAndProcessorFromWmiAndFallsBackWhereWmiGivesNothing()
    {
        var wmi = new RecordedWmi();

        // Both TotalPhysicalMemory (17051418624 bytes) and TotalVisibleMemorySize (16651776 KB)
        // come to 16261.5 MiB, so 16262 follows from either source.
        Assert.Equal(16262, wmi.GetTotalMemoryMb());
        // 17179869184 bytes is exactly 16 GiB, shown with one decimal.
        Assert.Equal("16.0 GB", wmi.GetInstalledRamGb());
        Assert.Equal("15.9 GB", wmi.GetUsableRamGb());
        // 3201 MHz becomes 3.201 GHz, rounded to one decimal.
        Assert.Equal(3.2, wmi.GetCPUSpeedGHz());
        Assert.Equal("64", wmi.GetCPUType());
        Assert.Equal("20180213144542.500000+060", wmi.GetInstallationDate());
        // With no recorded entry, the two getters fall back differently: one to a literal text,
        // the other to an empty string.
        Assert.Equal("unknown", wmi.GetHostManufacturer());
        Assert.Equal("", wmi.GetBaseBoardProduct());
    }

    private const string SystemProfilerOutput = """
        Hardware:

            Hardware Overview:

              Model Name: MacBook Pro
              Model Identifier: MacBookPro16,1
              Processor Name: 8-Core Intel Core i9
              Processor Speed: 2.3 GHz
              Number of Processors: 1
              Total Number of Cores: 8
              Memory: 16 GB
              Serial Number (system): C02ZK1ABMD6T
              Hardware UUID: 9A1C3E57-2B4D-5F60-8172-93A4B5C6D7E8
              Activation Lock Status: Disabled
        """;

    [Fact]
    public void MacReadsTheHardwareFromSystemProfilerAndSysctl()
    {
        // system_profiler and sysctl as they answered on that Mac, first on the PATH of the processes started.
        var tools = Directory.CreateTempSubdirectory("mac-tools-").FullName;
        File.WriteAllText(Path.Combine(tools, "system_profiler.out"), SystemProfilerOutput);
        // The script ignores its arguments and prints the recorded report, so every
        // system_profiler query sees the same text.
        File.WriteAllText(Path.Combine(tools, "system_profiler"), $"#!/bin/sh\ncat '{tools}/system_profiler.out'\n");
        // The script picks its answer by its second argument, and any other key fails with exit
        // status 1.
        File.WriteAllText(Path.Combine(tools, "sysctl"), """
            #!/bin/sh
            case "$2" in
              hw.memsize) echo 17179869184 ;;
              hw.physicalcpu) echo 8 ;;
              hw.model) echo MacBookPro16,1 ;;
              *) echo "sysctl: unknown oid '$2'" >&2; exit 1 ;;
            esac
            """);
        // The scripts need the execute bit to run, and SetUnixFileMode throws on Windows.
        File.SetUnixFileMode(Path.Combine(tools, "system_profiler"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        File.SetUnixFileMode(Path.Combine(tools, "sysctl"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // The colon prepends the script directory so these scripts are found before the real
        // tools, and started processes inherit the changed variable.
        Environment.SetEnvironmentVariable("PATH", $"{tools}:{path}");
        try
        {
            var services = new ServiceCollection().AddTransient<IProcess, Process>().BuildServiceProvider();
            var mac = new MacInfoHelper(NullLoggerFactory.Instance, services, null!, null!);

            Assert.Equal("9A1C3E57-2B4D-5F60-8172-93A4B5C6D7E8", mac.GetInformationUUID());
            Assert.Equal("C02ZK1ABMD6T", mac.GetProductId());
            Assert.Equal(2.3, mac.GetCPUSpeedGHz());
            // hw.memsize of 17179869184 bytes divided by 1048576 is 16384 MiB.
            Assert.Equal(16384, mac.GetTotalMemoryMb());
            Assert.Equal(8, mac.GetCPUCount());
            Assert.Equal("MacBookPro16,1", mac.GetSystemModel());
            Assert.Equal("", mac.GetCPUClass());
        }
        finally
        {
            // PATH is process-wide, so it is restored even when an assertion fails.
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(tools, recursive: true);
        }
    }
}
