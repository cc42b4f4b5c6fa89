using IXVEVO.ExternalDisplayControl.Interfaces;
using Serilog;

namespace DisplayManagerCore.FirmwareUpdate
{
    /// <summary>
    /// Runs a display's firmware update through the display controls library, one at a time, and reports
    /// its start and its end through <see cref="UpdateCallback"/> (serial number, started, success).
    /// </summary>
    public class FirmwareUpdateHandler : IFirmwareUpdateHandler
    {
        private readonly Dictionary<string, IDisplay> _displays;
        private int _inProgress;

        public event Action<string, bool, bool>? UpdateCallback;

        /// <param name="displays">The displays by serial number; a display is in DFU mode while it updates.</param>
        public FirmwareUpdateHandler(Dictionary<string, IDisplay> displays)
        {
            _displays = displays ?? throw new ArgumentNullException(nameof(displays));
        }

        /// <summary>
        /// Starts the update of a display to the firmware that <see cref="FirmwareUpdateMonitor"/> finds for it.
        /// </summary>
        /// <returns>True if the update started; false if none is available or another one is running.</returns>
        public bool ExecuteFirmwareUpdate(IDisplayControls displayControls, string serial)
        {
            if (displayControls == null || string.IsNullOrEmpty(serial))
            {
                return false;
            }
            if (!FirmwareUpdateMonitor.IsFirmwareUpdateAvailable(serial, out var version))
            {
                Log.Warning($"No firmware update available for display '{serial}'.");
                return false;
            }
            if (Interlocked.CompareExchange(ref _inProgress, 1, 0) != 0)
            {
                Log.Warning($"A firmware update is already in progress, display '{serial}' not updated.");
                return false;
            }

            Log.Information($"Updating firmware of display '{serial}' to {version}.");
            SetDisplayState(serial, DisplayState.DfuMode);
            UpdateCallback?.Invoke(serial, true, false);

            Task.Run(() =>
            {
                bool success = false;
                try
                {
                    success = displayControls.UpdateFirmware(serial);
                }
                catch (Exception ex)
                {
                    Log.Error($"Exception during firmware update of display '{serial}': {ex.Message}");
                }
                Log.Information($"Firmware update of display '{serial}' {(success ? "succeeded" : "failed")}.");
                SetDisplayState(serial, DisplayState.Online);
                Interlocked.Exchange(ref _inProgress, 0);
                UpdateCallback?.Invoke(serial, false, success);
            });
            return true;
        }

        public bool IsFirmwareUpdateInProgress()
        {
            return Volatile.Read(ref _inProgress) == 1;
        }

        public void Dispose()
        {
            UpdateCallback = null;
        }

        private void SetDisplayState(string serial, DisplayState state)
        {
            if (_displays.TryGetValue(serial, out var display))
            {
                display.SetState(state);
            }
        }
    }
}
