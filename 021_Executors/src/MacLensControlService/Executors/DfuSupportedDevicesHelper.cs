/*
 * Answers which DFU executor handles a device from a list built on first use: each executor's
 * --supported-devices JSON is parsed and kept with the file's path. A device matches an entry by
 * USB or Bluetooth vendor and product id, or by lens product id. The general query takes the first
 * match in file-name order, while the stuck-device query prefers the highest protocol number and
 * then the newest file.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.Executors
{
    /// <inheritdoc/>
    /// <remarks>
    /// The executors are the programs in {Constants:NugetRootPath}/eDfu (*.exe on Windows, files without an extension
    /// elsewhere); each is asked once for its supported devices.
    /// </remarks>
    public sealed class DfuSupportedDevicesHelper : IDfuSupportedDevicesHelper
    {
        /// <summary>
        /// Each executor gets this long to answer before it is killed and skipped.
        /// </summary>
        private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(10);

        private readonly ILogger<DfuSupportedDevicesHelper> logger;
        private readonly IServiceProvider serviceProvider;
        private readonly string executorDirectory;
        /// <summary>
        /// Lazy defers running the executors until the first query and, in its default thread-safe
        /// mode, runs them only once even when several first calls arrive at the same time.
        /// </summary>
        private readonly Lazy<IReadOnlyList<(DfuExecutorDeviceSupportInfo Info, string Path)>> executors;

        public DfuSupportedDevicesHelper(ILogger<DfuSupportedDevicesHelper> logger, IServiceProvider serviceProvider, IOptions<ConstantsOptions> constantsOptions)
        {
            this.logger = logger;
            this.serviceProvider = serviceProvider;
            executorDirectory = Path.Combine(constantsOptions.Value.NugetRootPath, "eDfu");
            executors = new Lazy<IReadOnlyList<(DfuExecutorDeviceSupportInfo, string)>>(QueryExecutors);
        }

        public ExecutorData? QueryDfuExecutorFileNameForDevice(DeviceData deviceData) =>
            executors.Value.Where(e => Supports(e.Info, deviceData)).Select(e => new ExecutorData { FileName = e.Info.FileName }).FirstOrDefault();

        public ExecutorData? QueryDfuExecutorFileNameForStuckDfuDevice(DeviceData deviceData) =>
            executors.Value.Where(e => Supports(e.Info, deviceData))
                .OrderByDescending(e => ProtocolNumber(e.Info.BladerunnerDfuProtocolType))
                .ThenByDescending(e => File.GetLastWriteTimeUtc(e.Path))
                .Select(e => new ExecutorData { FileName = e.Info.FileName })
                .FirstOrDefault();

        public bool IsDeviceSupportedByExecutors(DeviceData deviceData) => executors.Value.Any(e => Supports(e.Info, deviceData));

        /// <summary>
        /// Runs an executor with the given arguments and returns what it printed, or null when it failed or timed out.
        /// </summary>
        internal static string? Run(IProcess process, string path, string arguments)
        {
            var output = new StringBuilder();
            process.StartInfo.FileName = path;
            process.StartInfo.Arguments = arguments;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.OutputDataReceived += (_, line) => output.AppendLine(line.Data);
            process.Start();
            process.BeginOutputReadLine();
            // Blocks up to QueryTimeout; on timeout the executor is killed and treated as failed,
            // and its partial output is discarded.
            if (!process.WaitForExitAsync().Wait(QueryTimeout))
            {
                process.Kill();
                return null;
            }

            process.WaitForExit();
            int exitCode = process.ExitCode;
            process.Close();
            // Output counts only with a zero exit code; any other code is treated like a timeout.
            return exitCode == 0 ? output.ToString() : null;
        }

        /// <summary>
        /// Only .exe files on Windows and extensionless files elsewhere; sorting by name fixes the
        /// order in which executors run, and so which match QueryDfuExecutorFileNameForDevice
        /// returns first.
        /// </summary>
        internal static IReadOnlyList<string> FindExecutors(string directory) =>
            Directory.Exists(directory)
                ? [.. Directory.GetFiles(directory).Where(f => Path.GetExtension(f) == (OperatingSystem.IsWindows() ? ".exe" : "")).Order()]
                : [];

        private IReadOnlyList<(DfuExecutorDeviceSupportInfo, string)> QueryExecutors()
        {
            List<(DfuExecutorDeviceSupportInfo, string)> found = [];
            foreach (string path in FindExecutors(executorDirectory))
            {
                try
                {
                    // Each executor gets its own IProcess from the service provider.
                    string? json = Run(serviceProvider.GetRequiredService<IProcess>(), path, "--supported-devices");
                    // A failed run, a null JSON answer or a parse exception all end in the warning
                    // below.
                    if (json is not null && JsonSerializer.Deserialize<DfuExecutorDeviceSupportInfo>(json) is { } info)
                    {
                        // FileName comes from the file name on disk, overwriting any value the
                        // JSON gave.
                        info.FileName = Path.GetFileName(path);
                        found.Add((info, path));
                        logger.LogInformation("DFU executor {FileName} supports {Count} devices", info.FileName, info.SupportedDevices.Count());
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Querying the devices supported by {Executor} failed", path);
                }

                logger.LogWarning("DFU executor {Executor} did not list its supported devices", path);
            }

            return found;
        }

        private static bool Supports(DfuExecutorDeviceSupportInfo info, DeviceData device)
        {
            // Ids are parsed as hex without a 0x prefix, so "05AC" gives 1452; a missing or
            // unparsable id becomes -1, and such a device can still match by lens product id.
            int vid = int.TryParse(device.Vid, NumberStyles.AllowHexSpecifier, null, out int v) ? v : -1;
            int pid = int.TryParse(device.Pid, NumberStyles.AllowHexSpecifier, null, out int p) ? p : -1;
            return info.SupportedDevices.Any(d =>
                (d.UsbId is { } usb && usb.Vid == vid && usb.Pid == pid) ||
                (d.BluetoothId is { } bluetooth && bluetooth.Vid == vid && bluetooth.Pid == pid) ||
                (!string.IsNullOrEmpty(d.LensProductId) && string.Equals(d.LensProductId, device.LensProductId, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Keeps only the digits and parses them: "v2" gives 2, "protocol10" gives 10, and a type
        /// with no digits, or with too many for an int, gives 0.
        /// </summary>
        private static int ProtocolNumber(string protocolType) =>
            int.TryParse(new string([.. protocolType.Where(char.IsDigit)]), out int number) ? number : 0;
    }
}
