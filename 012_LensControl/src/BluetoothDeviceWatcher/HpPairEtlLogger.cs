/*
 * Runs an Event Tracing for Windows session that writes events from the provider with the fixed
 * control GUID into a timestamped .etl file under a configured directory. The constructor builds
 * the directory, file path and session properties once. Start prunes older log files, starts the
 * session and enables the provider at Informational level, and Stop disables the provider and
 * stops the session. Native calls go through IInterop, and failed status codes are logged rather
 * than thrown.
 */
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using LensControlService.Interfaces.Configuration;
using LensControlService.BluetoothDeviceWatcher.DeviceDetection;
using LensControlService.Interfaces;
using System.IO;

namespace LensControlService.BluetoothDeviceWatcher;

public sealed class HpPairEtlLogger : IEtlLogger
{
    public const string HpPairDriverTraceSessionName = "HpPair Event Trace Session";
    public const string HpPairDriverLogNamePrefix = "HpPairDriver_";
    public const uint HpPairDriverLogFileSizeInMb = 16;
    public const uint HpPairDriverTraceLogBufferSizeInKb = 4;
    public const uint HpPairDriverLogFlushTimerInSec = 10;
    /// <summary>
    /// Pruning runs in Start before the session starts, so this cap applies to the files already on
    /// disk at that moment.
    /// </summary>
    public const int HpPairDriverMaxLogFilesToKeep = 5;
    public const byte HpPairDriverLogLevel = (byte)(Interop.EventTraceLevel.Informational);

    /// <summary>
    /// Win32 ERROR_MORE_DATA; Stop accepts it alongside zero as a successful stop.
    /// </summary>
    private const ulong ErrorMoreData = 234;

    public static readonly Guid HpPairTraceControlId = new Guid("B0093F2C-94ED-4D1F-B8C6-D8A88A1A9E4A");

    private readonly ILogger<HpPairEtlLogger> logger;
    private readonly IInterop interop;
    private readonly IFileSystem fileSystem;
    private readonly string hpPairDriverLogsProgramDataPath;
    private readonly string traceSessionName = HpPairDriverTraceSessionName;
    /// <summary>
    /// Built once in the constructor and passed by reference to both the start call and the stop
    /// call.
    /// </summary>
    private Interop.EventTraceProperties traceProperties;
    private string logFile = "";
    /// <summary>
    /// Zero until Start calls CallStartTrace, which writes it; the enable, disable and stop calls
    /// all use it.
    /// </summary>
    private ulong session;

    public HpPairEtlLogger(ILogger<HpPairEtlLogger> logger,
        IOptions<ConstantsOptions> constantsOptions,
        IInterop interop, IFileSystem fileSystem)
    {
        this.logger = logger;
        this.interop = interop;
        this.fileSystem = fileSystem;

        this.hpPairDriverLogsProgramDataPath = constantsOptions.Value.HpPairDriverLogsProgramDataPath;

        try
        {
            // HpPairDriver_2024-03-31_10-45-45.etl
            this.fileSystem.CreateDirectory(this.hpPairDriverLogsProgramDataPath);
            // Zero-padded, fixed-width UTC fields make name order match creation order, which
            // PruneLogFiles relies on.
            string currentLogFile = $"{HpPairDriverLogNamePrefix}{DateTime.UtcNow.ToString("yyyy-MM-dd_HH-mm-ss")}.etl";
            this.logFile = Path.Combine(this.hpPairDriverLogsProgramDataPath, currentLogFile);
            this.traceProperties = Interop.EventTraceProperties.Create(this.logFile, this.traceSessionName);

            this.traceProperties.bufferSize = HpPairDriverTraceLogBufferSizeInKb;
            this.traceProperties.logFileMode = (uint)(Interop.EventTraceConstants.kTraceLogFileMask | Interop.EventTraceConstants.kTraceLogPcMask);
            this.traceProperties.flushTimer = HpPairDriverLogFlushTimerInSec;
            this.traceProperties.maximumFileSize = HpPairDriverLogFileSizeInMb;
            this.traceProperties.wnode.clientContext = (uint)Interop.EventTraceClockType.RTC;
        }
        catch (Exception e)
        {
            this.logger.LogError(e, "Error setting up ETL log directory and/or log files");
        }
    }

    public void Start()
    {
        this.PruneLogFiles();

        uint status = interop.CallStartTrace(out this.session, this.traceSessionName, ref this.traceProperties);
        // A session with the same name that is already running is left alone, and the provider is
        // not enabled on it from here.
        if (status == Interop.ERROR_ALREADY_EXISTS)
        {
            this.logger.LogWarning("There is a trace session: '{TraceSessionName}' already in progress",
                this.traceSessionName);
            return;
        }

        if (status != Interop.ERROR_SUCCESS)
        {
            Win32Exception e = new(interop.CallGetLastPInvokeError());
            this.logger.LogError(
                "Failed to start trace: {Message} ({Result:X8})",
                e.Message,
                e.HResult);
            return;
        }

        // Enable flag 1 turns the provider on; Stop sends 0 with the same GUID and level.
        ulong enableTraceStatus =
            interop.CallEnableTrace(this.session, HpPairTraceControlId, 1,
                HpPairDriverLogLevel);
        if (enableTraceStatus != 0)
        {
            Win32Exception e = new(interop.CallGetLastPInvokeError());
            this.logger.LogError("Failed to enable trace logging: {Message} ({Hresult:X8})",
                e.Message, e.HResult);
            // Stops the just-started session so it does not keep running with the provider
            // disabled.
            Stop();
        }
    }

    public void Stop()
    {
        ulong enableStatus =
            interop.CallEnableTrace(this.session, HpPairTraceControlId, 0, HpPairDriverLogLevel);
        if (enableStatus != 0)
        {
            Win32Exception e = new(interop.CallGetLastPInvokeError());
            this.logger.LogWarning("Failed to disable trace logging: {Message} ({Hresult:X8})",
                e.Message, e.HResult);
        }

        ulong res =
            interop.CallControlTrace(this.session, this.traceSessionName, ref this.traceProperties,
                (uint)(Interop.EventTraceControl.Stop));
        // Zero and ERROR_MORE_DATA count as stopped; any other code is logged as an error.
        if (res != 0ul && res != ErrorMoreData)
        {
            Win32Exception e = new(interop.CallGetLastPInvokeError());
            this.logger.LogError("Failed to stop trace log session: {Message} ({Result:X8})",
                e.Message, e.HResult);
            return;
        }
    }

    /// <summary>
    /// Keeps the newest files by name. For example, with seven matching files the sort and reverse
    /// put the newest first, so indices 5 and 6, the two oldest, are deleted. A failed delete is
    /// logged and the loop goes on; a failed listing is logged and nothing is deleted.
    /// </summary>
    public void PruneLogFiles()
    {
        try
        {
            string[] entries = this.fileSystem.GetFiles(this.hpPairDriverLogsProgramDataPath,
                $"{HpPairDriverLogNamePrefix}*");
            int numberOfFiles = entries.Length;
            if (numberOfFiles > HpPairDriverMaxLogFilesToKeep)
            {
                Array.Sort(entries); // alphanumeric sort
                Array.Reverse(entries);

                for (int i = HpPairDriverMaxLogFilesToKeep; i < numberOfFiles; ++i)
                {
                    this.logger.LogDebug("Deleting: {Entry}", entries[i]);
                    try
                    {
                        this.fileSystem.DeleteFile(entries[i]);
                    }
                    catch (Exception ex)
                    {
                        this.logger.LogError(ex, "Failed to delete file: '{Entry}'", entries[i]);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "Failed to prune files from: '{HpPairDriverLogsProgramDataPath}'",
                this.hpPairDriverLogsProgramDataPath);
        }
    }
}
