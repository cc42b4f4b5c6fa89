using System.Threading;

namespace LensControlService.Interfaces;

/// <param name="AwaitForEventMaxLengthInSeconds">The MaxTime to wait for the requested event to occur. 
/// -1 may be passed to indicate no fixed-time timout, but just rely on a consumer releasing the waiting event.
/// </param>
public record AwaitForEventData(
	ManualResetEventSlim EventToAwait, 
	string EventName, 
	double AwaitForEventMaxLengthInSeconds,
	double AwaitForEventRetryIntervalInSeconds);
