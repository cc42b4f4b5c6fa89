/*
 * Contract that takes a postpone-changed policy and a cancellation token and returns a bool.
 */
using LensControlService.Events;

namespace LensControlService.DfuExecution.ServiceUpdate;

public interface ILensControlServiceUpdater
{
    Task<bool> TryUpdateServiceAsync(PoliciesUpdatePostponeChanged scheduledServicePolicy, CancellationToken cancellationToken);
}
