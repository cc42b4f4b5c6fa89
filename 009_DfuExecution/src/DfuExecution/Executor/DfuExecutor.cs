/*
 * Runs an external DFU executable for one device and turns its console output into events.
 * ProcessAsync stores the request in the dfuData and dfuLogId fields and logs path warnings that
 * never stop the run. It returns 1001 when the executor file is missing; otherwise it parses VID
 * and PID as hex, builds the command line with BuildExecutorArguments and awaits
 * StartDfuProcessAsync. Each stdout line reaches ParseOutputLine, which raises ProgressChanged or
 * ReplugDeviceState using the stored request, while stderr lines are gathered and logged once the
 * process exits. Because those fields belong to the instance, a second ProcessAsync started during
 * a run would change the ids that later events carry.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using LensControlService.Interfaces;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using DeviceDfuProtocol = LensControlService.Utilities.DeviceDfuProtocol;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService.DfuExecution.Executor;

internal sealed class DfuExecutor : IExecutor
{
    private ILogger<DfuExecutor> logger;
    private IFileSystem fileSystem;
    private IServiceProvider serviceProvider;
    /// <summary>
    /// Optional; when it is null, BuildExecutorArguments never adds --silentaudio.
    /// </summary>
    private IOptions<SilentAudioOptions>? silentAudioOptions;

    /// <summary>
    /// Matched case-insensitively as a substring of the executor path to decide whether
    /// --silentaudio may be added.
    /// </summary>
    private const string BtNeoDfuExecutorName = "btNeoDfu";
    /// <summary>
    /// Compared with DeviceData.Pid by exact string equality in
    /// GetSerialOrAddressArgumentForUsbDevice, together with P5PidDfuMode.
    /// </summary>
    private const string P5Pid = "9296";
    private const string P5PidDfuMode = "9297";
    
    /// <summary>
    /// Set by ProcessAsync and read by ParseOutputLine when raising events, so it must describe the
    /// run whose output is being read.
    /// </summary>
    private DfuData dfuData;
    private string dfuLogId;

    public DfuExecutor(ILogger<DfuExecutor> logger, IFileSystem fileSystem, IServiceProvider serviceProvider, IOptions<SilentAudioOptions>? silentAudioOptions = null)
    {
        this.logger = logger;
        this.fileSystem = fileSystem;
        this.serviceProvider = serviceProvider;
        this.silentAudioOptions = silentAudioOptions;
        // Empty placeholders until ProcessAsync assigns the real request.
        this.dfuData = new DfuData();
        this.dfuLogId = "";
    }

    public event ProgressChangedHandler? ProgressChanged;
    public event ReplugDeviceStateHandler? ReplugDeviceState;

    /// <summary>
    /// Returns the executor's exit code, or 1001 when the executor file is missing; the firmware
    /// path checks before that only log.
    /// </summary>
    public async Task<int> ProcessAsync(DfuData dfuData)
    {
        this.dfuData = dfuData;
        this.dfuLogId = $"{dfuData.Request.Id}";
        // Surrounding quotes are stripped because BuildExecutorArguments wraps the path in quotes
        // itself; an already quoted value would otherwise end up double-quoted.
        dfuData.FirmwarePath = dfuData.FirmwarePath.Trim('"');
        
        if (dfuData.Request.DfuType == DfuExecutionType.UserSelected)
        {
            // User-selected firmware: UI provides the full path; validate with file-system file check
            if (!fileSystem.FileExistsUserSelected(dfuData.FirmwarePath))
            {
                this.logger.LogWarning("User-selected firmware file does not exist: {FirmwarePath}", dfuData.FirmwarePath.SanitizeForLogs());
                // we don't return here, because the check is not accurate and doesn't hurt DFU
            }
        }
        else
        {
            // Normal DFU: firmware file lives in a valid Dfu package directory, check pointed folder directory only
            string dir = Path.GetDirectoryName(dfuData.FirmwarePath) ?? "";
            // A bare file name has an empty directory part, so no directory check is made for it.
            if (!string.IsNullOrWhiteSpace(dir))
            {
                if (!fileSystem.DirectoryExists(dir))
                {
                    this.logger.LogWarning("Wrong path to firmware file: {FirmwarePath}", dfuData.FirmwarePath.SanitizeForLogs());
                    // we don't return here, because the check is not accurate and doesn't hurt DFU
                }
            }
        }

        // The only check that stops the run; no process is started.
        if (!this.fileSystem.FileExists(dfuData.ExecutorPath))
        {
            this.logger.LogWarning("DFU executor does not exist: {ExecutorPath}", dfuData.ExecutorPath.SanitizeForLogs());
            return 1001;
        }

        // Vid and Pid are read as hex without a 0x prefix and later written in decimal, so Pid
        // "9296" becomes 37526 and is passed as "-p 37526". Text that doesn't parse yields -1,
        // which is still passed on.
        int usbVid = int.TryParse(dfuData.DeviceData.Vid, System.Globalization.NumberStyles.AllowHexSpecifier, null, out var vidValue) ? vidValue : -1;
        int usbPid = int.TryParse(dfuData.DeviceData.Pid, System.Globalization.NumberStyles.AllowHexSpecifier, null, out var pidValue) ? pidValue : -1;

        string arguments = BuildExecutorArguments(usbVid, usbPid, dfuData);
        ProcessResults result = await this.StartDfuProcessAsync(dfuData.ExecutorPath, arguments);
        return result.exitCode;
    }

    /// <summary>
    /// Starts the executor hidden, in its own folder, with both streams redirected. Its output goes
    /// to ParseOutputLine while it runs, and only the exit code is returned once it has exited.
    /// </summary>
    private async Task<ProcessResults> StartDfuProcessAsync(string path, string arguments)
    {
        string? executorDirectory = Path.GetDirectoryName(path);

        var errors = new List<string>();

        var process = serviceProvider.GetRequiredService<IProcess>();
        process.StartInfo.FileName = path;
        process.StartInfo.Arguments = arguments;
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        process.StartInfo.WorkingDirectory = executorDirectory;
        process.EnableRaisingEvents = true;

        // Handlers are attached before Start so they are in place when reading begins.
        process.OutputDataReceived += OnOutputDataReceived;
        // Error lines are only collected here and logged after exit, because their log level
        // depends on the exit code.
        process.ErrorDataReceived += (sender, dataReceivedEventArgs) =>
        {
            errors.Add(dataReceivedEventArgs.Data ?? "");
        };

        process.Start();
        logger.LogTrace("DFU[{DfuLogId}] FilePath: {Path}, arguments: {Arguments}", this.dfuLogId, path, arguments);
        // Asynchronous reading can only begin after Start has run.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        await process.WaitForExitAsync();
        if (errors.Count > 0)
        {
            // With a non-zero exit code the stderr lines are logged as errors; with exit code 0
            // they are only traced.
            if (process.ExitCode != 0)
            {
                foreach (string error in errors)
                {
                    this.logger.LogError("DFU[{DfuLogId}] {Error}", this.dfuLogId, error);
                }
            }
            else
            {
                foreach (string error in errors)
                {
                    this.logger.LogTrace("DFU[{DfuLogId}] {Error}", this.dfuLogId, error);
                }
            }
        }
        else
        {
            this.logger.LogTrace("DFU[{DfuLogId}] Executor exited with code: {ExitCode}", this.dfuLogId, process.ExitCode);
        }

        var result = new ProcessResults();
        result.exitCode = process.ExitCode;

        // The exit code has already been copied into the result because the process is released
        // here.
        process.Close();
        return result;
    }

    /// <summary>
    /// A null Data marks the end of the stream. Any exception from parsing is logged here so it
    /// does not escape the process's output event.
    /// </summary>
    private void OnOutputDataReceived(object e, DataReceivedEventArgs outputData)
    {
        try
        {
            string? data = outputData.Data;
            if (data is null)
            {
                return;
            }
            ParseOutputLine(data);
        }
        catch (Exception exception)
        {
            logger.LogError(exception,"DFU[{DfuLogId}] parsing received message failed", this.dfuLogId);
        }
    }

    /// <summary>
    /// Every line is traced; only two line shapes have any effect and all others are ignored.
    /// </summary>
    private void ParseOutputLine(string line)
    {
        this.logger.LogTrace("DFU[{DfuLogId}] {Line}", this.dfuLogId, line);
        // Splitting on whitespace and dropping empty entries turns "DFU Complete: 42 %" into
        // ["DFU", "Complete:", "42", "%"], so the progress is parts[2]; any other token count is
        // ignored.
        if (line.StartsWith("DFU Complete: ") && line.EndsWith(" %"))
        {
            // line that contains this DFU progress should never be parsed like "[... timestamp ...] DFU Complete: 9 %" into : ["[...","timestamp","...]","DFU","Complete:","9"," "%"]
            string[] parts = line.Split().Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
            if (parts.Length != 4)
            {
                return;
            }

            string progressString = parts[2];
            // The parsed number only validates the text; the event carries the original string
            // along with the request id and the device serial number.
            if (!int.TryParse(progressString, out int progress))
            {
                return;
            }

            ProgressChanged?.Invoke(this.dfuData.Request.Id, this.dfuData.DeviceData.SerialNumber, progressString);
            return;
        }

        if (line.StartsWith("state: "))
        {
            string[] parts = line.Split().Where(x => !String.IsNullOrWhiteSpace(x)).ToArray();
            if (parts.Length <= 1)
            {
                return;
            }

            // DFU String should never contain more then 2 words (no double space), e.g "Replug Device"
            string deviceState = string.Join(" ", parts, 1, parts.Length - 1);
            if (deviceState == "Replug Device")
            {
                this.ReplugDeviceState?.Invoke(this.dfuData.Request.Id);
            }
        }
        return;
    }

    /// <summary>
    /// Builds the executor command line in a fixed order: -v, -p unless the protocol is Dfuv1_1,
    /// optional -l, quoted -f, optional --silentaudio, a device selector, optional --force, then
    /// --ignore_crc and --ignore_version_check. Each piece ends with a space except the last.
    /// Example: VID 4660, PID 37526, no language, not recovery, and a USB device with serial ABC
    /// give -v 4660 -p 37526 -f "path" --serial ABC --ignore_crc --ignore_version_check.
    /// </summary>
    internal string BuildExecutorArguments(int usbVid, int usbPid, DfuData dfuData)
    {
        var args = new StringBuilder();

        args.Append($"-v {usbVid} ");
        var device = dfuData.DeviceData;
        if (device.DfuProtocol != DeviceDfuProtocol.Dfuv1_1)
        {
            args.Append($"-p {usbPid} ");
        }

        if (!string.IsNullOrWhiteSpace(dfuData.LanguageId))
        {
            args.Append($"-l {dfuData.LanguageId} ");
        }
        
        args.Append($"-f \"{dfuData.FirmwarePath}\" ");

        // --silentaudio is added only when the executor path contains btNeoDfu in any case and
        // silentAudioOptions has a DevicesData entry whose Pid matches the device's, ignoring
        // case. That entry must also make VersionsHelper.Compare(device firmware, entry
        // MaxVersion) return exactly -1.
        if(dfuData.ExecutorPath.ToLower().Contains(BtNeoDfuExecutorName.ToLower()) && 
            silentAudioOptions!=null && 
            silentAudioOptions.Value.DevicesData!=null && 
            silentAudioOptions.Value.DevicesData.FirstOrDefault(
                x=> x.Pid.ToLower() == device.Pid.ToLower() && 
                    VersionsHelper.Compare(device.FirmwareVersion, x.MaxVersion) == -1)!=null) 
        {
            args.Append("--silentaudio ");
        }

        
        var connection = device.DeviceConnectionTypeToHostPc;
        // The Bluetooth selector is used only when the connection type is exactly "Bluetooth" and
        // there is no USB bus id. BluetoothAddress wins over Address, and with both empty no
        // selector is added.
        if (connection == "Bluetooth"  && string.IsNullOrEmpty(device.UsbConnectionBusDeviceId))
        {
            logger.LogInformation("DeviceId{LoggerDevicedata}, using device connection: {LoggerDevicedata}, with address: {LoggerDevicedata}", device.DeviceId, connection, device.Address);
            if(!string.IsNullOrEmpty(device.BluetoothAddress))
            {
                args.Append($"--address {device.BluetoothAddress} ");
            } else if (!string.IsNullOrEmpty(device.Address))
            {
                args.Append($"--address {device.Address} ");
            }
        }
        else
        {
            // A USB bus id that differs from the primary one means a second connection path; this
            // changes only the log, since the selector still comes from
            // GetSerialOrAddressArgumentForUsbDevice.
            if(!String.IsNullOrEmpty(device.UsbConnectionBusDeviceId) && device.UsbConnectionBusDeviceId != device.PrimaryConnectionBusDeviceId)
            {
                logger.LogInformation("DeviceId: {DeviceId}, is MultiConnected, available paths: {PrimaryConnectionBusDeviceId}; {UsbConnectionBusDeviceId}, using device connection: {Protocol.Usb}, on path: {UsbConnectionBusDeviceId}", device.DeviceId, device.PrimaryConnectionBusDeviceId, device.UsbConnectionBusDeviceId, "USB", device.UsbConnectionBusDeviceId);
            }
            else
            {
                logger.LogInformation("DeviceId: {DeviceId}, using device connection: {DeviceConnectionTypeToHostPc}, on path: {PrimaryConnectionBusDeviceId}",device.DeviceId, device.DeviceConnectionTypeToHostPc, device.PrimaryConnectionBusDeviceId);
            }
            args.Append(GetSerialOrAddressArgumentForUsbDevice(dfuData.DeviceData));
        }


        // --force is added in recovery mode and always for Dfuv1_1 devices, which also get no -p.
        if (dfuData.RecoveryMode || dfuData.DeviceData.DfuProtocol == Utilities.DeviceDfuProtocol.Dfuv1_1)
        {
            args.Append("--force ");
        }
        
        args.Append("--ignore_crc ");
        args.Append("--ignore_version_check");

        return args.ToString();
    }

    /// <summary>
    /// Picks the USB selector in priority order: the address for the two P5 PIDs on Dfuv1_1, then
    /// the serial number, then the address. With neither it logs an error and returns an empty
    /// string, so the command line carries no selector.
    /// </summary>
    internal string GetSerialOrAddressArgumentForUsbDevice(DeviceData deviceData)
    {
        // Workaround for P5
        if ((deviceData.Pid == P5Pid || deviceData.Pid == P5PidDfuMode) && 
            deviceData.DfuProtocol == DeviceDfuProtocol.Dfuv1_1)
        {
            logger.LogInformation("P5 in DFU mode detected. Using address: {Address}", deviceData.Address);
            return $"--address {deviceData.Address} ";
        }

        // This is THE way to provide whole functionality
        if (!string.IsNullOrEmpty(deviceData.SerialNumber))
        {
            logger.LogInformation("Using serial number: {SerialNumber}", deviceData.SerialNumber);
            return $"--serial {deviceData.SerialNumber} ";
        }

        if (!string.IsNullOrEmpty(deviceData.Address))
        {
            logger.LogInformation("Using address: {Address}", deviceData.Address);
            return $"--address {deviceData.Address} ";
        }
        
        logger.LogError("No serial number or address available for device {DeviceId}", deviceData.DeviceId);
        return "";
    }
}
