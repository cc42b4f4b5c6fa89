/*
 * Mirrors the System.Diagnostics.Process members the service uses: starting a process from
 * StartInfo, reading its output and exit code, and waiting for it or killing it.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Interfaces;

/// <summary>
/// A process that the service starts or watches.
/// </summary>
public interface IProcess : IDisposable
{
    ProcessStartInfo StartInfo { get; }
    bool EnableRaisingEvents { get; set; }
    int ExitCode { get; }
    int PID { get; }
    nint MainWindowHandle { get; }
    string MainWindowTitle { get; }
    string ProcessName { get; }
    int SessionId { get; }
    event DataReceivedEventHandler? OutputDataReceived;
    event DataReceivedEventHandler? ErrorDataReceived;
    void Kill();
    /// <summary>
    /// As on Process, these calls need Start to have run with redirection set in StartInfo; each
    /// line then arrives through the matching DataReceived event.
    /// </summary>
    void BeginErrorReadLine();
    void BeginOutputReadLine();
    void Close();
    bool Start();
    Task WaitForExitAsync();
    Task WaitForExitAsync(CancellationToken cancellationToken);
    void WaitForExit();
}
