/*
 * Declares a disposable monitor over a set of applications. It receives the set, starts and stops
 * watching, and launches or stops apps one at a time or all together. It raises an event when an
 * app starts or stops.
 */
using LensControlService.Utilities.ClientContext;

namespace LensControlService.Utilities.ProcessWatcher;

public interface IAppMonitor : IDisposable
{
    event Action<AppDetails> EvtAppStarted;
    event Action<AppDetails> EvtAppStopped;

    void Initialize(IReadOnlyCollection<AppDetails> appDetailsCollection);

    void RemoveMonitoredApplication(string filename);

    void StartMonitoring();

    void Stop();

    void StartApplications();

    void StartApplication(string filename);

    void StopApplications();

    void StopApplication(string filename);
}
