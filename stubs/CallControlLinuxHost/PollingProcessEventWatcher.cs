// Stand-in for the WMI process start and stop traces (004's WmiProcessEventWatcher) on Linux: it compares the running
// processes' names every second and reports the watched ones that appeared or went away.
using CallControl.Utilities;

namespace CallControl.CallControlApp.Linux;

public sealed class PollingProcessEventWatcher(IProcessProvider processProvider) : IProcessEventWatcher
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);
    private Timer? timer;
    private HashSet<string> watched = [];
    private HashSet<string> running = [];

    public event Action<string>? ProcessStarted;

    public event Action<string>? ProcessStopped;

    public void Start(IEnumerable<string> processNames)
    {
        Stop();
        watched = new HashSet<string>(processNames, StringComparer.OrdinalIgnoreCase);
        running = Running();
        timer = new Timer(_ => Poll(), null, Interval, Interval);
    }

    public void Stop() => Interlocked.Exchange(ref timer, null)?.Dispose();

    public void Dispose() => Stop();

    private HashSet<string> Running() =>
        new(processProvider.GetProcessesNames().Where(watched.Contains), StringComparer.OrdinalIgnoreCase);

    private void Poll()
    {
        var now = Running();
        var before = Interlocked.Exchange(ref running, now);
        foreach (var name in now.Except(before, StringComparer.OrdinalIgnoreCase))
        {
            ProcessStarted?.Invoke(name);
        }

        foreach (var name in before.Except(now, StringComparer.OrdinalIgnoreCase))
        {
            ProcessStopped?.Invoke(name);
        }
    }
}
