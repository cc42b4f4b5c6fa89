/*
 * Reports which softphone processes are running and raises events when one of them starts or
 * stops.
 */
namespace CallControl.Softphones;

public interface ISoftphoneProcessWatcher : IDisposable
{
    IEnumerable<SoftphoneProcessType> GetRunningSoftphones();
    event Action<SoftphoneProcessType> SoftphoneProcessStarted;
    event Action<SoftphoneProcessType> SoftphoneProcessStopped;
}
