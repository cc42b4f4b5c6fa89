/*
 * Tells whether an update request came from a user or from a policy.
 */
namespace LensControlService.Events;

public enum UpdateRequestSource
{
    User,
    Policy,
}
