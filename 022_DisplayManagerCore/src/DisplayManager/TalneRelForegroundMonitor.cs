using System.Runtime.InteropServices;
using Serilog;

namespace DisplayManagerCore
{
    /// <summary>
    /// Watches which application is in the foreground, on the "ForegroundWatcher" thread, until disposed.
    /// It follows the foreground window on Windows; elsewhere there is none to follow and it only waits.
    /// </summary>
    public sealed class TalneRelForegroundMonitor : IDisposable
    {
        private const int PollIntervalMs = 1000;
        private readonly ManualResetEventSlim _stop = new(false);
        private uint _foregroundProcessId;

        public void Run()
        {
            bool hasForegroundWindow = Environment.OSVersion.Platform == PlatformID.Win32NT;
            while (!_stop.Wait(PollIntervalMs))
            {
                if (!hasForegroundWindow)
                {
                    continue;
                }
                GetWindowThreadProcessId(GetForegroundWindow(), out uint processId);
                if (processId != 0 && processId != _foregroundProcessId)
                {
                    _foregroundProcessId = processId;
                    Log.Debug("Foreground application changed to process {ProcessId}.", processId);
                }
            }
        }

        public void Dispose()
        {
            _stop.Set();
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    }
}
