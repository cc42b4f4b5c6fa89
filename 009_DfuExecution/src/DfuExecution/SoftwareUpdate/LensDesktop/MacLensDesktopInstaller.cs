/*
 * Installs a desktop application on macOS from a DMG image. InstallAsync mounts the image
 * read-only with hdiutil, and MountPointRegex picks the volume name out of hdiutil's output.
 * InstallPkg opens the first .pkg found under /Volumes/<name> in the visible system installer.
 * UnmountDmg then detaches the volume in a finally block, whether or not the install succeeded.
 * The three steps are protected virtual so a subclass can replace the external commands, and all
 * of them go through ProcessExecutor.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.RegularExpressions;
using LensControlService.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LensControlService.DfuExecution.SoftwareUpdate.LensDesktop;

public class MacLensDesktopInstaller(IServiceProvider serviceProvider, IStaticProcess staticProcess) : ILensDesktopInstaller
{

    /// <summary>
    /// The logger and the file system are resolved from the service provider rather than taken as
    /// constructor parameters.
    /// </summary>
    private ILogger<MacLensDesktopInstaller> logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<MacLensDesktopInstaller>();

    private readonly IServiceProvider serviceProvider = serviceProvider;
    private readonly IStaticProcess staticProcess = staticProcess;
    private readonly IFileSystem fileSystem = serviceProvider.GetRequiredService<IFileSystem>();

    /// <summary>
    /// Matches one of two fixed volume names followed by a version of three or four dot-separated
    /// numbers, such as name 1.2.3; group 1 is the whole volume name.
    /// </summary>
    private const string MountPointRegex = @"((?:Lens Desktop|Valnenex Studio) \d+(?:\.\d+){2,3})";
    private const string VOLS = @"/Volumes/";

    /// <summary>
    /// Returns true only when the package opener exits with code 0; a failed mount returns false
    /// before there is anything to unmount.
    /// </summary>
    public async Task<bool> InstallAsync(string installable, PostInstallConfig config, CancellationToken gracefulShutdownToken)
    {
        logger.LogInformation("Preparing to install {Installable}", installable);
        var mountResult = await MountDmg(installable, gracefulShutdownToken);
        if (mountResult.exitCode != 0)
        {
            logger.LogError("DMG mount failed with exit code {MountresultExitcode}: {MountresultStderror}", mountResult.exitCode, mountResult.stdError);
            return false;
        }
        
        // The mount point is only the volume name, not a full path, and it is empty when no output
        // line matched the regex.
        string mountPoint = mountResult.result;
        logger.LogDebug("Install target DMG mount point: {Mountpoint}", mountPoint);
        try
        {
            var installResult = await InstallPkg(mountPoint, string.Empty, gracefulShutdownToken);
            if (installResult.exitCode != 0)
            {
                // Stderr is preferred for the message; stdout is used when stderr is blank.
                var message = string.IsNullOrWhiteSpace(installResult.stdError) ? installResult.stdOutput : installResult.stdError;
                logger.LogError("Install of PKG failed with exit code {InstallresultExitcode}: {Message}", installResult.exitCode, message);
                return false;
            }

            return true;
        }
        finally
        {
            // A failed unmount is only logged and does not change the result.
            var unmountResult = await UnmountDmg(mountPoint, gracefulShutdownToken);
            if (unmountResult.exitCode != 0)
            {
                logger.LogError("Attempt to unmount installable volume failed with exit code {UnmountresultExitcode}: {UnmountresultStderror}", unmountResult.exitCode, unmountResult.stdError);
            }
        }
    }

    [ExcludeFromCodeCoverage]
    protected virtual async Task<ProcessResults> MountDmg(string dmgPath, CancellationToken gracefulShutdownToken) => await ProcessExecutor("hdiutil", $"attach \"{dmgPath}\" -nobrowse -readonly", gracefulShutdownToken, true);

    [ExcludeFromCodeCoverage]
    protected virtual async Task<ProcessResults> InstallPkg(string mountPoint, string quietArgs, CancellationToken gracefulShutdownToken)
    {
        string volumePath = Path.Combine(VOLS, mountPoint);

        // When there is no .pkg, the method returns exit code 1 with a message and starts no
        // process.
        string? pkgFile = fileSystem.EnumerateFiles(volumePath, "*.pkg").FirstOrDefault();
        if (pkgFile is null)
        {
            logger.LogError("No .pkg file found in the mounted volume: {Volumepath}", volumePath);
            return new ProcessResults
            {
                exitCode = 1,
                stdError = $"No .pkg file found in the mounted volume: {volumePath}"
            };
        }
        logger.LogInformation("Found pkg file: {Pkgfile}. Starting installation...", pkgFile);

        // Runs visually through shell execute, so no output is captured; the call returns after
        // the installer windows close or shutdown is requested.
        return await ProcessExecutor("open", $"\"{pkgFile}\"", gracefulShutdownToken, isVisual: true);
    }

    [ExcludeFromCodeCoverage]
    protected virtual async Task<ProcessResults> UnmountDmg(string mountPoint, CancellationToken gracefulShutdownToken)
    {
        // Only names matching MountPointRegex are detached; an empty or unexpected name gets exit
        // code 1 without running hdiutil.
        if (string.IsNullOrEmpty(mountPoint) || !Regex.IsMatch(mountPoint, MountPointRegex))
        {
            logger.LogWarning("No valid mount point for detach");
            return new ProcessResults
            {
                exitCode = 1,
                stdError = $"No valid mount point for detach: {mountPoint}"
            };
        }

        logger.LogDebug("Unmounting DMG from {Mountpoint}", mountPoint);
        return await ProcessExecutor("hdiutil", $"detach \"/Volumes/{mountPoint}\"", gracefulShutdownToken, isVisual: false);
    }

    [ExcludeFromCodeCoverage]
    private async Task<ProcessResults> ProcessExecutor(string fileName, string arguments, CancellationToken gracefulShutdownToken, bool isMountPoint = false, bool isVisual = false)
    {
        var result = new StringBuilder();
        var errors = new StringBuilder();
        var output = new StringBuilder();

        var process = serviceProvider.GetRequiredService<IProcess>();
        process.StartInfo.FileName = fileName;
        process.StartInfo.Arguments = arguments;

        process.StartInfo.UseShellExecute = isVisual;
        process.StartInfo.RedirectStandardOutput = !isVisual;
        process.StartInfo.RedirectStandardError = !isVisual;

        process.OutputDataReceived += (sender, outputData) =>
        {
            try
            {
                string? data = outputData.Data;
                if (data is null)
                {
                    return;
                }

                output.AppendLine(data);
                // An attach line containing /Volumes/, such as "/dev/disk4s1 ... /Volumes/name
                // 1.2.3", contributes "name 1.2.3"; several matching lines would be concatenated.
                if (isMountPoint && data.Contains(VOLS))
                {
                    Match match = Regex.Match(data, MountPointRegex);
                    if (match.Success)
                    {
                        result.Append(match.Groups[1].Value);
                    }
                }
            }
            catch (Exception e)
            {
                // Parsing failures are recorded as error text instead of escaping the event.
                errors.AppendLine(e.Message);
            }
        };

        process.ErrorDataReceived += (_, dataReceivedEventArgs) =>
            errors.AppendLine(dataReceivedEventArgs.Data);

        try
        {
            process.Start();

            if(!isVisual)
            {
                process.BeginErrorReadLine();

                process.BeginOutputReadLine();

                await process.WaitForExitAsync();
            }
            else
            {
                await process.WaitForExitAsync();
                // Polls every 3 seconds until no process named Installer is left. Cancellation
                // ends only this poll, since the wait for the process itself gets no token.
                while (staticProcess.GetMockableProcessesByName("Installer").Length != 0)
                {
                    logger.LogDebug("Awaiting user installer process to close...");
                    try
                    {
                        await Task.Delay(3000, gracefulShutdownToken);
                    }
                    catch (TaskCanceledException) { break; }
                }
            }
            

            // ExitCode is read here, before the finally block closes the process.
            return new ProcessResults
            {
                exitCode = process.ExitCode,
                stdOutput = output.ToString(),
                stdError = errors.ToString(),
                result = result.ToString()
            };
        }
        finally
        {
            // Runs even when Start or a wait throws.
            process.Close();
        }
    }


}
