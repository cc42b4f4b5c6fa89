/*
 * Wraps a DisplayManager built over virtual monitors and records each event it raises into a
 * locked list, because events arrive on other threads. Tests read Mark before an action, then call
 * WaitFor to find a matching event at or after that index, polling every 20 ms until a deadline.
 * Dispose runs the manager's Dispose on a worker thread and fails the test if it takes more than
 * 20 seconds.
 */
using IXVEVO.ExternalDisplayControl;

namespace DisplayManagerCore.Tests;

/// <summary>
/// A DisplayManager over virtual monitors, with the events it raised.
/// </summary>
public sealed class DisplayManagerRig : IDisposable
{
    private readonly List<CallbackEvent> _events = new();

    public DisplayManagerRig(params VirtualMonitor[] monitors)
    {
        Controls = new DisplayControlsV2(monitors);
        Manager = new DisplayManager(Controls, 100);
        Manager.EventHandler += e => { lock (_events) { _events.Add(e); } };
    }

    public DisplayControlsV2 Controls { get; }
    public DisplayManager Manager { get; }

    /// <summary>Where the events raised from now on start.</summary>
    public int Mark
    {
        get { lock (_events) { return _events.Count; } }
    }

    /// <summary>Waits for an event raised since the mark.</summary>
    public CallbackEvent WaitFor(int mark, Func<CallbackEvent, bool> match, int timeoutMs = 10000)
    {
        var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
        while (true)
        {
            lock (_events)
            {
                // Skip(mark) ignores events raised before the action, so an older match cannot
                // satisfy the wait.
                var found = _events.Skip(mark).FirstOrDefault(match);
                if (found != null)
                {
                    return found;
                }
            }
            Assert.True(DateTime.Now < deadline, "event not raised in time");
            Thread.Sleep(20);
        }
    }

    public void Dispose()
    {
        Assert.True(Task.Run(Manager.Dispose).Wait(TimeSpan.FromSeconds(20)), "DisplayManager.Dispose did not return");
    }
}
