/*
 * Gathers Mac hardware and OS details by running command-line tools (system_profiler, sysctl,
 * sw_vers) and parsing their text output, plus a CoreFoundation call for the install date. Most
 * getters run their command through RunProcessSync, which blocks on StartProcessAsync, then pick a
 * line with FilterOutput or a regex and convert it. Each of those getters catches its own
 * exceptions, logs them, and returns an empty string or zero instead of throwing. Several
 * properties have no Mac source and return empty strings.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using LensControlService.Interfaces;

namespace LensControlService.SystemInformation;

public sealed class MacInfoHelper : IInfoHelper
{
    private readonly ILogger<MacInfoHelper> logger;
    private readonly IServiceProvider serviceProvider;
    private readonly IEnvironmentProvider environmentProvider;
    private readonly IMacOSCoreFoundationInterop macOSCoreFoundationInterop;

    /// <summary>
    /// Anchored and matched case-insensitively in FilterOutput, so indentation before "Hardware
    /// UUID:" is allowed.
    /// </summary>
    const string HardwareUUIDRegex = @"^\s*Hardware UUID:";
    const string AppleManufacturer = "Apple Inc.";
    const string ZERO = "0";

    public MacInfoHelper(ILoggerFactory loggerFactory,
                         IServiceProvider serviceProvider,
                         IEnvironmentProvider environmentProvider,
                         IMacOSCoreFoundationInterop macOSCoreFoundationInterop)
    {
        logger = loggerFactory.CreateLogger<MacInfoHelper>();
        this.serviceProvider = serviceProvider;
        this.environmentProvider = environmentProvider;
        this.macOSCoreFoundationInterop = macOSCoreFoundationInterop;
    }

    string FilterOutput(string output, string pattern)
    {
        // Splitting on both CR and LF with empty entries dropped makes CRLF and LF output behave
        // alike. The first line the pattern matches case-insensitively is returned, or an empty
        // string when none matches.
        string[] splitStrings = output.Split(['\n','\r'], StringSplitOptions.RemoveEmptyEntries);
        Regex regex = new(pattern, RegexOptions.IgnoreCase);
        return splitStrings.FirstOrDefault((string line) => regex.IsMatch(line)) ?? ""; // Return an empty string if no matching line is found
    }

    public string GetInformationUUID()
    {
        try
        {
            string rawOutput = RunProcessSync("system_profiler", "SPHardwareDataType");
            string hardwareUuidOutput = FilterOutput(rawOutput, HardwareUUIDRegex);
            if (!string.IsNullOrEmpty(hardwareUuidOutput))
            {
                // Takes the text after the first colon and trims it, so "Hardware UUID: ABC-123"
                // yields "ABC-123".
                return hardwareUuidOutput.Split(':')[1].Trim();
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get Hardware UUID from system_profiler");
        }

        return "";
    }

    string RunProcessSync(string command, string arguments = "")
    {
        // Runs the async process helper on the thread pool and blocks the caller until all output
        // is collected, which gives the synchronous getters a plain string.
        return Task.Run(() => StartProcessAsync(command, arguments)).GetAwaiter().GetResult();
    }

    public async Task<string> StartProcessAsync(string command, string arguments = "")
    {
        StringBuilder errors = new StringBuilder();
        StringBuilder output = new StringBuilder();

        // An IProcess is requested from the container on each call, and its start info must be set
        // before Start.
        IProcess process = serviceProvider.GetRequiredService<IProcess>();

        process.StartInfo.FileName = command;
        process.StartInfo.Arguments = arguments;
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        process.EnableRaisingEvents = true;

        // Handlers are attached before Start so no line is missed. Stderr chunks are concatenated
        // without separators, while each stdout line gets a newline that FilterOutput later splits
        // on.
        process.ErrorDataReceived += (sender, dataReceivedEventArgs) => { errors.Append(dataReceivedEventArgs.Data); };
        process.OutputDataReceived += (sender, dataReceivedEventArgs) => { output.AppendLine(dataReceivedEventArgs.Data); };

        process.Start();
        logger.LogTrace("Load process information");
        // Asynchronous line reading depends on the redirection flags set above and can begin only
        // after Start.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        await process.WaitForExitAsync();

        // Stderr text is logged as an error only when the exit code is non-zero; otherwise it is
        // just traced. The collected stdout is returned either way.
        if (errors.Length > 0)
        {
            if (process.ExitCode != 0)
            {
                logger.LogError("Failed to get process {Errors}", errors);
            }
            else
            {
                logger.LogTrace("Failed to get process {Errors}", errors);
            }
        }
        else
        {
            logger.LogTrace("Executor exited with code: {ProcessExitcode}", process.ExitCode);
        }

        process.Close();

        return output.ToString();
    }

    public string GetOSArchitecture()
    {
        return RuntimeInformation.OSArchitecture.ToString();
    }

    public string GetHostManufacturer()
    {
        return AppleManufacturer;
    }

    public int GetTotalMemoryMb()
    {
        try
        {
            // sysctl prints the byte count, and dividing by 1048576 gives MiB with the cast
            // truncating, so 17179869184 bytes gives 16384.
            return (int)(Convert.ToDouble(RunProcessSync("sysctl", "-n hw.memsize")) / 1048576);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get total memory from sysctl");
        }

        return 0;
    }

    public int GetCPUCount()
    {
        try
        {
            string rawOutput = RunProcessSync("sysctl", "-n hw.physicalcpu");
            // Takes the first run of digits, or 0 when the output has none.
            var match = Regex.Match(rawOutput, @"\d+");
            return Convert.ToInt32(match.Success ? match.Value : ZERO);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get cpu count from sysctl");
        }

        return 0;
    }

    public string GetCPUClass()
    {
        try
        {
            return RunProcessSync("sysctl", "-n machdep.cpu.brand_string").Trim();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get cpu class from sysctl");
        }

        return "";
    }

    public double GetCPUSpeedGHz()
    {
        try
        {
            string rawOutput = RunProcessSync("system_profiler", "SPHardwareDataType");
            string cpuSpeedOutput = FilterOutput(rawOutput, @"Processor Speed"); //📟 Take the first matching line
            // The unescaped dot matches any character, so "Processor Speed: 2.3 GHz" yields 2.3. A
            // missing line leaves an empty string, no match, and 0.
            var match = Regex.Match(cpuSpeedOutput, @"\d+.\d+");
            return Convert.ToDouble(match.Success ? match.Value : ZERO);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get cpu speed from system_profiler");
        }

        return 0d;
    }

    public string GetInstallationDate()
    {
        try
        {
            // Converted to UTC, then formatted in the current culture's default date format. A
            // failure is logged as a warning and yields an empty string.
            var installDate = macOSCoreFoundationInterop.GetAppInstallDate().ToUniversalTime();
            return installDate.ToString();
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to get app install date from main bundle");
            return "";
        }
    }

    public string GetProductId()
    {
        try
        {
            string rawOutput = RunProcessSync("system_profiler", "SPHardwareDataType");
            // Only a line with a non-space value after the colon counts, so "Serial Number
            // (system): C02X" yields "C02X".
            string serialOutput = FilterOutput(rawOutput, @"Serial Number.*:\s*(\S+)"); //📟 Take the first matching line
            if (!string.IsNullOrEmpty(serialOutput))
            {
                return serialOutput.Split(':')[1].Trim();
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get product id from system_profiler");
        }

        return "";
    }

    public string GetSystemModel()
    {
        try
        {
            return RunProcessSync("sysctl", "-n hw.model").Trim();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get system model from sysctl");
        }

        return "";
    }

    // The system information on Mac leaves these empty.
    public string GetInstalledRamGb() => string.Empty;

    public string GetUsableRamGb() => string.Empty;

    public string GetCPUType() => string.Empty;

    public string GetEdition() => string.Empty;

    public string GetBiosSerialNumber() => string.Empty;

    public string GetBaseBoardManufacturer() => string.Empty;

    public string GetBaseBoardProduct() => string.Empty;

    public string GetHardwareRevision()
    {
        try
        {
            // sw_vers -productVersion prints the macOS version, so this reports the OS version
            // rather than a hardware revision.
            return RunProcessSync("sw_vers", "-productVersion").Trim();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get hardware revision from sw_vers");
        }
        return "";
    }
}
