/*
 * Checks a set of display serial numbers for newer firmware on a timer, first one minute after
 * Initialize and then every hour. Each serial's available version is reported once through the
 * callback given to Initialize. All state is static and guarded by a single lock, while the
 * library calls and the callback run outside it on copies taken under the lock. Without Initialize
 * there are no display controls, so every check finds nothing. Disable stops checks from reporting
 * but keeps the timer, and Dispose clears everything.
 */
using IXVEVO.ExternalDisplayControl.Interfaces;
using Serilog;

namespace DisplayManagerCore.FirmwareUpdate
{
    /// <summary>
    /// Watches the displays for newer firmware offered through the display controls library, and reports
    /// each newly available version once.
    /// </summary>
    public static class FirmwareUpdateMonitor
    {
        private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);

        private static readonly object _lock = new();
        private static readonly HashSet<string> _serials = new();
        /// <summary>
        /// The last version reported for each serial; a serial is reported again only when its
        /// available version changes, and RemoveSerial forgets it.
        /// </summary>
        private static readonly Dictionary<string, string> _reportedVersions = new();
        private static IDisplayControls? _displayControls;
        private static Action<string, string>? _updateAvailable;
        private static Timer? _timer;
        private static bool _enabled;

        /// <param name="displayControls">The display controls library.</param>
        /// <param name="updateAvailable">Called with the serial number and the version of a newly available update.</param>
        public static void Initialize(IDisplayControls displayControls, Action<string, string> updateAvailable)
        {
            lock (_lock)
            {
                _displayControls = displayControls;
                _updateAvailable = updateAvailable;
                _enabled = true;
                // Calling Initialize again replaces the earlier timer, so only one timer runs, and
                // it also re-enables the checks.
                _timer?.Dispose();
                _timer = new Timer(_ => CheckAll(), null, FirstCheckDelay, CheckInterval);
            }
        }

        public static void AddSerial(string serial)
        {
            lock (_lock)
            {
                _serials.Add(serial);
            }
        }

        public static void RemoveSerial(string serial)
        {
            lock (_lock)
            {
                _serials.Remove(serial);
                _reportedVersions.Remove(serial);
            }
        }

        /// <summary>
        /// Resumes the checks, and checks now.
        /// </summary>
        public static void Enable()
        {
            lock (_lock)
            {
                _enabled = true;
            }
            // The check is queued to the thread pool, so Enable returns without waiting for the
            // display queries; it runs outside the lock.
            ThreadPool.QueueUserWorkItem(_ => CheckAll());
        }

        public static void Disable()
        {
            lock (_lock)
            {
                _enabled = false;
            }
        }

        public static void Dispose()
        {
            lock (_lock)
            {
                // After Dispose the serial set is empty and the controls are null, so Enable alone
                // finds nothing until Initialize and AddSerial run again.
                _timer?.Dispose();
                _timer = null;
                _serials.Clear();
                _reportedVersions.Clear();
                _displayControls = null;
                _updateAvailable = null;
                _enabled = false;
            }
        }

        /// <summary>
        /// Asks the display controls library whether newer firmware than the installed one is available.
        /// </summary>
        public static bool IsFirmwareUpdateAvailable(string serial, out string version)
        {
            version = string.Empty;
            IDisplayControls? displayControls;
            // Only the reference is read under the lock; the library calls run outside it, so a
            // slow display query does not block AddSerial or RemoveSerial.
            lock (_lock)
            {
                displayControls = _displayControls;
            }
            // Both versions must be read. For example, available "1.2.0" and installed "1.10.0"
            // parse as versions, and because 1.2 is not greater than 1.10, no update is offered.
            if (displayControls == null ||
                !displayControls.GetAvailableFirmwareVersion(serial, out var available) ||
                !displayControls.GetFirmwareVersion(serial, out var installed) ||
                !IsNewer(available, installed))
            {
                return false;
            }
            version = available;
            return true;
        }

        private static void CheckAll()
        {
            List<string> serials;
            Action<string, string>? updateAvailable;
            lock (_lock)
            {
                if (!_enabled)
                {
                    return;
                }
                // Copied under the lock, so serials added or removed during the loop do not change
                // the enumeration.
                serials = _serials.ToList();
                updateAvailable = _updateAvailable;
            }

            foreach (var serial in serials)
            {
                try
                {
                    if (!IsFirmwareUpdateAvailable(serial, out var version))
                    {
                        continue;
                    }
                    lock (_lock)
                    {
                        // Rechecked under the lock because the serial may have been removed while
                        // the library was queried. If reported is "2.1" and available is "2.1",
                        // the serial is skipped; if available is "2.2", it is reported.
                        if (!_serials.Contains(serial) || (_reportedVersions.TryGetValue(serial, out var reported) && reported == version))
                        {
                            continue;
                        }
                        _reportedVersions[serial] = version;
                    }
                    // Called outside the lock with the callback copied earlier, so the callback
                    // can call AddSerial or RemoveSerial without blocking.
                    updateAvailable?.Invoke(serial, version);
                }
                catch (Exception ex)
                {
                    // An exception for one display is logged, and the remaining serials are still
                    // checked.
                    Log.Error($"Exception while checking firmware of display '{serial}': {ex.Message}");
                }
            }
        }

        private static bool IsNewer(string available, string installed)
        {
            if (Version.TryParse(available, out var availableVersion) && Version.TryParse(installed, out var installedVersion))
            {
                return availableVersion > installedVersion;
            }
            // When either string is not a Version of two to four numeric parts, any
            // case-insensitive difference counts as newer; for example, "A03" against "A02"
            // returns true.
            return !string.Equals(available, installed, StringComparison.OrdinalIgnoreCase);
        }
    }
}
