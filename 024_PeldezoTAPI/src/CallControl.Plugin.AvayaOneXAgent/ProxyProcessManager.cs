using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace CallControl.Plugin.AvayaOneXAgent;

/// <summary>
/// Manages the lifecycle of the AvayaOneXAgentProxy process, including automatic
/// restart with exponential backoff when the proxy exits unexpectedly.
/// </summary>
public class ProxyProcessManager : IProxyProcessManager
{
    /// <summary>
    /// Maximum number of consecutive restart attempts before giving up.
    /// Prevents infinite restart loops (e.g. if the .NET runtime is broken on this machine).
    /// </summary>
    private const int MaxProxyRestartAttempts = 5;

    /// <summary>
    /// If the proxy survives longer than this before crashing, treat it as a new
    /// independent failure and reset the restart counter.
    /// </summary>
    private const int ProxyStableRunSeconds = 30;

    private readonly ILogger<ProxyProcessManager> logger;
    private readonly object proxyLock = new();
    private Process? proxyProcess;
    /// <summary>
    /// This is the zero-based backoff index. It counts restarts since the last Start, Stop or
    /// stable run, and grows only when a delayed restart actually fires.
    /// </summary>
    private int proxyRestartCount;
    private DateTime proxyStartTime;
    private CancellationTokenSource? restartCts;
    /// <summary>
    /// This is an int rather than a bool so Interlocked.Exchange can make Dispose run once; 1 means
    /// disposed.
    /// </summary>
    private int disposed;
    /// <summary>
    /// It starts completed so Stop and Dispose can Wait on it even if no restart was ever
    /// scheduled.
    /// </summary>
    private Task restartTask = Task.CompletedTask;
    private readonly string logsDirectory;

    public ProxyProcessManager(ILoggerFactory loggerFactory, string logsDirectory)
    {
        logger = loggerFactory.CreateLogger<ProxyProcessManager>();
        this.logsDirectory = logsDirectory;
    }

    public void Start()
    {
        lock (proxyLock)
        {
            // A manual Start gives the proxy a fresh retry budget, whatever crashes came before.
            proxyRestartCount = 0;
            StartProcessLocked();
        }
    }

    public void Stop()
    {
        Task restartTask;

        lock (proxyLock)
        {
            CancelPendingRestartLocked();
            restartTask = this.restartTask;
        }

        // Wait outside the lock so that the delay task can complete without deadlocking
        // if it is waiting to re-acquire proxyLock after its delay elapses.
        restartTask.Wait();

        // This runs only after the pending restart has been cancelled or has finished. A restart
        // that fired just before the cancel has already started its process, and that process is
        // killed here as well.
        StopProcessLocked();
    }

    /// <summary>
    /// Resolves the path to the proxy executable that should be launched.
    /// Subclasses may override this to point the manager at a different executable
    /// (e.g. a test stub), without altering any of the lifecycle or restart logic.
    /// </summary>
    /// <returns>The absolute path of the executable to start.</returns>
    protected virtual string GetProxyExePath()
    {
        var baseDir = AppContext.BaseDirectory;
        // The path is relative to the host's base directory, e.g.
        // <base>\AvayaOneXAgentProxy\AvayaOneXAgentProxy.exe.
        return Path.Combine(baseDir, "AvayaOneXAgentProxy", "AvayaOneXAgentProxy.exe");
    }

    /// <summary>
    /// Builds the <see cref="ProcessStartInfo"/> used to launch the proxy.
    /// The default applies <c>--parent-pid</c>, <c>--logs-dir</c> and the hidden-window flags.
    /// Override to customise or stub process startup in tests.
    /// </summary>
    /// <param name="exePath">The executable path returned by <see cref="GetProxyExePath"/>.</param>
    /// <returns>A <see cref="ProcessStartInfo"/> ready to pass to <see cref="Process.Start(ProcessStartInfo)"/>.</returns>
    protected virtual ProcessStartInfo CreateProcessStartInfo(string exePath)
    {
        // A null logsDirectory is passed as an empty argument rather than left out, so each flag
        // keeps its value in the next position. ArgumentList quotes each entry itself.
        return new ProcessStartInfo
        {
            FileName = exePath,
            ArgumentList = { "--parent-pid", Environment.ProcessId.ToString(), "--logs-dir", logsDirectory ?? string.Empty },
            UseShellExecute = false,
            CreateNoWindow = true
        };
    }

    /// <summary>
    /// Calculates the delay before the next restart attempt.
    /// The default implements exponential backoff (1 s, 2 s, 4 s, 8 s, 16 s, capped at 30 s).
    /// </summary>
    /// <param name="restartCount">The zero-based restart attempt count.</param>
    /// <returns>Delay in milliseconds before the next restart is attempted.</returns>
    protected virtual int GetRestartDelayMs(int restartCount)
    {
        // Attempts 0 to 4 give 1000, 2000, 4000, 8000 and 16000 ms. Attempt 5 would give 32000,
        // which is capped to 30000. Math.Min also keeps large counts from overflowing the int
        // cast.
        return (int)Math.Min(1000 * Math.Pow(2, restartCount), 30_000);
    }

    /// <summary>
    /// Called immediately after the proxy process has been successfully started,
    /// while <see cref="proxyLock"/> is held. The default implementation does nothing.
    /// Tests can override this to capture the process handle without relying on reflection.
    /// </summary>
    /// <param name="process">The process that was just started.</param>
    protected virtual void OnProcessStarted(Process process) { }

    /// <summary>Starts the proxy process. Must be called while holding <see cref="proxyLock"/>.</summary>
    private void StartProcessLocked()
    {
        // Guard against handle leaks: overwriting proxyProcess without disposing the previous
        // instance would leave its wait handle open. This can happen when the delay-task
        // continuation (StartProcessLocked) and Initialize/Stop race to restart the process.
        if (proxyProcess is not null)
        {
            // Returning leaves the existing process and its Exited handler in place.
            logger.LogWarning("StartProcessLocked() called while proxyProcess is still set (PID={Pid}); skipping to avoid handle leak",
                proxyProcess.Id);
            return;
        }

        var exePath = GetProxyExePath();
        // A missing executable is logged but not retried. No Exited event can follow, so the
        // restart chain ends here.
        if (!File.Exists(exePath))
        {
            logger.LogError("AvayaOneXAgentProxy not found at '{Path}'", exePath);
            return;
        }

        var startInfo = CreateProcessStartInfo(exePath);

        var process = Process.Start(startInfo);
        if (process is null)
        {
            logger.LogError("Failed to start AvayaOneXAgentProxy process");
            return;
        }

        // Monitor unexpected exits so we can restart automatically.
        process.EnableRaisingEvents = true;
        process.Exited += OnProxyExited;
        proxyProcess = process;
        // This UTC start time feeds the uptime check that decides whether a crash resets the retry
        // budget.
        proxyStartTime = DateTime.UtcNow;
        logger.LogInformation(
            "Started AvayaOneXAgentProxy (PID={ProxyPid}, ParentPID={ParentPid}, Attempt={Attempt})",
            process.Id, Environment.ProcessId, proxyRestartCount);

        OnProcessStarted(process);
    }

    private void OnProxyExited(object? sender, EventArgs e)
    {
        // After Dispose, exits are ignored so no restart is scheduled; Dispose stops the process
        // itself.
        if (Volatile.Read(ref disposed) == 1)
            return;

        int exitCode;
        int capturedPid;
        double uptime;

        lock (proxyLock)
        {
            if (proxyProcess is null)
            {
                logger.LogInformation("OnProxyExited() called but proxyProcess is already null - already cleaned up by Stop");
                return;
            }

            // Exit code and PID are read before Dispose, because the Process object cannot report
            // them afterwards.
            exitCode = proxyProcess.ExitCode;
            capturedPid = proxyProcess.Id;
            uptime = (DateTime.UtcNow - proxyStartTime).TotalSeconds;
            proxyProcess.Exited -= OnProxyExited;
            proxyProcess.Dispose();
            proxyProcess = null;
        }

        // Exit code 0 counts as a deliberate shutdown and ends the restart chain.
        if (exitCode == 0)
        {
            logger.LogInformation(
                "AvayaOneXAgentProxy (PID={Pid}) exited cleanly after {Uptime:F1}s — no restart needed",
                capturedPid, uptime);
            return;
        }

        int attempt;
        lock (proxyLock)
        {
            // If the proxy ran long enough to be considered a successful session,
            // reset the counter so that each independent crash gets the full retry budget.
            if (uptime >= ProxyStableRunSeconds)
            {
                proxyRestartCount = 0;
                logger.LogWarning(
                    "AvayaOneXAgentProxy (PID={Pid}) crashed after a stable run ({Uptime:F1}s, ExitCode={ExitCode}), resetting restart counter",
                    capturedPid, uptime, exitCode);
            }
            else
            {
                logger.LogWarning(
                    "AvayaOneXAgentProxy (PID={Pid}) crashed after {Uptime:F1}s with ExitCode={ExitCode}",
                    capturedPid, uptime, exitCode);
            }

            if (proxyRestartCount >= MaxProxyRestartAttempts)
            {
                logger.LogError(
                    "AvayaOneXAgentProxy has crashed {Count} consecutive times; giving up on restart",
                    proxyRestartCount);
                return;
            }

            attempt = proxyRestartCount;
        }

        var delayMs = GetRestartDelayMs(attempt);
        logger.LogInformation("Restarting AvayaOneXAgentProxy in {Delay}ms (attempt {Attempt}/{Max})", delayMs, attempt + 1, MaxProxyRestartAttempts);

        // Use ContinueWith for a more deterministic continuation than fire-and-forget async void.
        var cts = new CancellationTokenSource();
        // The continuation takes proxyLock itself. Stop and Dispose therefore Wait on this task
        // outside the lock, because waiting under it would deadlock.
        var restartTask = Task
            .Delay(delayMs, cts.Token)
            .ContinueWith(delayTask =>
            {
                if (delayTask.IsCanceled)
                    return; // Stop or Dispose cancelled the restart

                lock (proxyLock)
                {
                    if (Volatile.Read(ref disposed) == 1)
                        return;

                    // The count is incremented only when a restart fires, so a cancelled restart
                    // does not use up budget.
                    proxyRestartCount++;
                    StartProcessLocked();
                }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);

        lock (proxyLock)
        {
            // Any earlier pending restart is cancelled before this one is stored, so at most one
            // restart is tracked.
            CancelPendingRestartLocked();
            restartCts = cts;
            this.restartTask = restartTask;
        }
    }

    /// <summary>Cancels any scheduled restart task. Must be called while holding <see cref="proxyLock"/>.</summary>
    private void CancelPendingRestartLocked()
    {
        // After Cancel, the delay task ends as cancelled and its continuation returns without
        // starting a process.
        restartCts?.Cancel();
        restartCts?.Dispose();
        restartCts = null;
    }

    private void StopProcessLocked()
    {
        lock (proxyLock)
        {
            if (proxyProcess is null)
            {
                logger.LogInformation("StopProcessLocked() called but proxyProcess is already null - nothing to stop");
                return;
            }

            try
            {
                // Detach before exiting so the expected Kill doesn't trigger a restart.
                proxyProcess.Exited -= OnProxyExited;

                if (!proxyProcess.HasExited)
                {
                    // entireProcessTree also ends any child processes the proxy started.
                    proxyProcess.Kill(entireProcessTree: true);

                    // Bounded wait: avoid blocking the calling thread indefinitely if the process hangs.
                    if (!proxyProcess.WaitForExit(ProxyKillTimeoutMilliseconds))
                    {
                        logger.LogWarning(
                            "AvayaOneXAgentProxy (PID={ProxyPid}) did not exit within {Timeout}ms after Kill",
                            proxyProcess.Id, ProxyKillTimeoutMilliseconds);
                    }

                    logger.LogInformation("Stopped AvayaOneXAgentProxy (PID={ProxyPid})", proxyProcess.Id);
                }
                else
                {
                    logger.LogInformation("AvayaOneXAgentProxy (PID={ProxyPid}) had already exited before Stop", proxyProcess.Id);
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Error stopping AvayaOneXAgentProxy process");
            }
            finally
            {
                // The counter and start time are reset even if Kill or WaitForExit throws, so the
                // next Start begins clean.
                proxyProcess.Dispose();
                proxyProcess = null;
                proxyRestartCount = 0;
                proxyStartTime = default;
            }
        }
    }

    private const int ProxyKillTimeoutMilliseconds = 5000;

    public void Dispose()
    {
        // disposed is set before the restart is cancelled. A continuation already waiting on
        // proxyLock then sees it and returns without starting a process.
        if (Interlocked.Exchange(ref disposed, 1) == 1)
            return;

        Task restartTask;

        lock (proxyLock)
        {
            CancelPendingRestartLocked();
            restartTask = this.restartTask;
        }

        // Wait outside the lock so the delay task can complete without deadlocking.
        restartTask.Wait();

        StopProcessLocked();
        GC.SuppressFinalize(this);
    }
}
