/*
 * Contract with one cancellable async method that returns no result.
 */
namespace LensControlService.DfuExecution;

public interface ISoftwareComponentUpdater
{
    Task TryUpdateAllSoftwareComponentsAsync(CancellationToken cancellationToken);
}
