/*
 * Caps how many requests with the same id can be in flight at once, counting registrations per id
 * under a lock.
 */
namespace LensControlService.Devices;

internal sealed class MultipleRequestsLimiter
{
	public const int MaxOngoingRequests = 2; // 2 allows for the polling requests to occur in parallel

	private readonly System.Threading.Lock ongoingRequestLock = new();
	private readonly Dictionary<string, int> ongoingRequests = [];

	public bool TryRegisterRequest(string requestId)
	{
		lock (ongoingRequestLock)
		{
			int ongoingRequestsCount = ongoingRequests.GetValueOrDefault(requestId, 0);
			// With the cap at 2, a third registration for the same id fails until RequestFinished
			// is called for it.
			if (ongoingRequestsCount >= MaxOngoingRequests)
			{
				return false;
			}

			ongoingRequests[requestId] = ongoingRequestsCount + 1;
		}
		return true;
	}

	public void RequestFinished(string requestId)
	{
		lock (ongoingRequestLock)
		{
			// Unknown ids are ignored, and a count reaching zero removes the id entirely.
			if (!ongoingRequests.TryGetValue(requestId, out var ongoingRequestsCount))
			{
				return;
			}

			ongoingRequestsCount--;
			if (ongoingRequestsCount <= 0)
			{
				ongoingRequests.Remove(requestId);
			}
			else
			{
				ongoingRequests[requestId] = ongoingRequestsCount;
			}
		}
	}
}
