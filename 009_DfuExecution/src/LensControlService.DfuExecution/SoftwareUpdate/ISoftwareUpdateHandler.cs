/*
 * Contract that runs a component update at a version, with a download timeout in minutes and a
 * shutdown token.
 */
namespace LensControlService.DfuExecution.SoftwareUpdate;

public interface ISoftwareUpdateHandler
{
    Task ExecuteSoftwareUpdateAsync(string component, string version, int timeoutInMinutesForDownload, CancellationToken gracefulShutdownToken);
}
