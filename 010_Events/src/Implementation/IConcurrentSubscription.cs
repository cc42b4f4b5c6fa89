/*
 * A disposable subscription with a settable owner name and a read-only key, whose TryPush is
 * handed an event with its source subscription and returns a bool.
 */
using System;

namespace LensControlService.Events.Implementation;

public interface IConcurrentSubscription : ISubscription, IDisposable
{
  public string OwnerName { get; set; }
  public string Key { get; }
  public bool TryPush(IConcurrentSubscription source, IEvent incomingEvent);
}
