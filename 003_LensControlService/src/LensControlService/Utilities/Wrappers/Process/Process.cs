/*
 * Wraps System.Diagnostics.Process behind IProcess, either around a new process with an empty
 * StartInfo or around an existing one. Both constructors hook the process's output and error line
 * events and re-raise them through this class's events, and Close detaches them again. Start runs
 * the process only when StartInfo.FileName passes a character allow-list. The other members
 * forward to the wrapped process.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using LensControlService.Interfaces;

namespace LensControlService.Utilities.Wrappers.Process;

/// <inheritdoc cref="IProcess"/>
public sealed class Process : IProcess
{
    /// <summary>
    /// Allows ASCII letters, digits, comma, backslash, slash, parentheses, underscore, dot, colon,
    /// space and hyphen. The * quantifier also lets an empty name match.
    /// </summary>
    private const string AllowedFileNameCharacters = @"^[a-zA-Z0-9,\\/()_.: -]*$";

    /// <inheritdoc/>
    public System.Diagnostics.Process SystemProcess { get; private set; }

    /// <inheritdoc/>
    public Process()
    {
        SystemProcess = new()
        {
            StartInfo = new()
        };
        SystemProcess.OutputDataReceived += OnOutputDataReceived;
        SystemProcess.ErrorDataReceived += OnErrorDataReceived;
    }

    /// <inheritdoc/>
    public Process(System.Diagnostics.Process process)
    {
        // The wrapper takes over the given process, and Dispose disposes it.
        SystemProcess = process;
        SystemProcess.OutputDataReceived += OnOutputDataReceived;
        SystemProcess.ErrorDataReceived += OnErrorDataReceived;
    }

    /// <inheritdoc/>
    public bool EnableRaisingEvents
    {
        get
        {
            return SystemProcess.EnableRaisingEvents;
        }
        set
        {
            SystemProcess.EnableRaisingEvents = value;
        }
    }

    /// <inheritdoc/>
    public int ExitCode
    {
        get
        {
            // Reading ExitCode before the process has exited throws InvalidOperationException.
            return SystemProcess.ExitCode;
        }
    }

    /// <inheritdoc/>
    public int PID
    {
        get
        {
            return SystemProcess.Id;
        }
    }

    /// <inheritdoc/>
    public nint MainWindowHandle
    {
        get
        {
            return SystemProcess.MainWindowHandle;
        }
    }

    /// <inheritdoc/>
    public string MainWindowTitle
    {
        get
        {
            return SystemProcess.MainWindowTitle;
        }
    }

    /// <inheritdoc/>
    public string ProcessName
    {
        get
        {
            return SystemProcess.ProcessName;
        }
    }

    /// <inheritdoc/>
    public int SessionId
    {
        get
        {
            return SystemProcess.SessionId;
        }
    }

    /// <summary>
    /// Explicit implementation, so StartInfo is reachable only through an IProcess reference.
    /// Callers fill it before calling Start.
    /// </summary>
    ProcessStartInfo IProcess.StartInfo
    {
        get
        {
            return SystemProcess.StartInfo;
        }
    }

    /// <inheritdoc/>
    public event DataReceivedEventHandler? OutputDataReceived;

    /// <inheritdoc/>
    public event DataReceivedEventHandler? ErrorDataReceived;

    /// <inheritdoc/>
    public void Kill()
    {
        SystemProcess.Kill();
    }

    private void OnOutputDataReceived(object e, DataReceivedEventArgs line)
    {
        // The sender passed on is the wrapped System.Diagnostics.Process, not this wrapper.
        OutputDataReceived?.Invoke(e, line);
    }

    private void OnErrorDataReceived(object e, DataReceivedEventArgs line)
    {
        ErrorDataReceived?.Invoke(e, line);
    }

    /// <inheritdoc/>
    public void BeginErrorReadLine()
    {
        // Error lines arrive only if StartInfo.RedirectStandardError was set and the process has
        // started. Output lines below likewise need RedirectStandardOutput.
        SystemProcess.BeginErrorReadLine();
    }

    /// <inheritdoc/>
    public void BeginOutputReadLine()
    {
        SystemProcess.BeginOutputReadLine();
    }

    /// <inheritdoc/>
    public void Close()
    {
        // Releases the process resources, then detaches the relay handlers that the constructor
        // hooked.
        SystemProcess.Close();
        SystemProcess.OutputDataReceived -= OnOutputDataReceived;
        SystemProcess.ErrorDataReceived -= OnErrorDataReceived;
    }

    /// <inheritdoc/>
    public bool Start()
    {
        // Example: C:\Tools\run (x86).exe matches and the process starts. run&stop.exe contains &
        // and makes Start return false without launching anything.
        bool fileNameMatchesAllowedCharacters = Regex.IsMatch(SystemProcess.StartInfo.FileName, AllowedFileNameCharacters);
        return fileNameMatchesAllowedCharacters ? SystemProcess.Start() : false;
    }

    /// <inheritdoc/>
    public async Task WaitForExitAsync()
    {
        await SystemProcess.WaitForExitAsync();
    }

    /// <inheritdoc/>
    public async Task WaitForExitAsync(CancellationToken cancellationToken)
    {
        await SystemProcess.WaitForExitAsync(cancellationToken);
    }

#pragma warning disable MA0128 // Inconsistent object reference. This interface implementation just needs to wrap Process, ignoring the provided object.

    /// <inheritdoc/>
    public void WaitForExit()
    {
        SystemProcess.WaitForExit();
    }

#pragma warning restore MA0128 // Inconsistent object reference. This interface implementation just needs to wrap the Process, ignoring the provided object.

    /// <inheritdoc/>
    public void Dispose()
    {
        SystemProcess?.Dispose();
        GC.SuppressFinalize(this);
    }
}
