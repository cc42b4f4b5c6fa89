using IXVEVO.ExternalDisplayControl.Interfaces;

namespace DisplayManagerCore.FirmwareUpdate
{
    /// <summary>
    /// Defines an interface for handling firmware updates.
    /// </summary>
    public interface IFirmwareUpdateHandler : IDisposable
    {
        /// <summary>
        /// Remove handlers before disposing, because the event keeps a reference to each
        /// subscriber's delegate target.
        /// </summary>
        event Action<string, bool, bool> UpdateCallback;

        /// <summary>
        /// Executes a firmware update on the specified display controls.
        /// </summary>
        /// <param name="displayControls">The display controls.</param>
        /// <returns>True if the firmware update is executed successfully, false otherwise.</returns>
        bool ExecuteFirmwareUpdate(IDisplayControls displayControls, string serial);

        /// <summary>
        /// Lets a caller learn whether an update is running without waiting for UpdateCallback.
        /// </summary>
        bool IsFirmwareUpdateInProgress();
    }
}
