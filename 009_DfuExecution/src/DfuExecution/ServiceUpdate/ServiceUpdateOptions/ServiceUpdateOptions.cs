/*
 * A single switch; when it is false, its default, TryUpdateServiceAsync returns false at once.
 */
namespace LensControlService.DfuExecution.ServiceUpdate.ServiceUpdateOptions;

public sealed class ServiceAutomaticUpdateOptions
{
    public bool EnableAutomaticUpdate { get; set; }
}
