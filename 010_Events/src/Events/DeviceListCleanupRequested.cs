
/*
 * Event record with no members, so any two instances compare equal.
 */
namespace LensControlService.Events;

public record DeviceListCleanupRequested : IEvent;
