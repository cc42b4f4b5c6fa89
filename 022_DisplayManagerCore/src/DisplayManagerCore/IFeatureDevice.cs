/*
 * Exposes a device's two display-control interfaces, original and V2, along with its id and the
 * FeatureDefinition matching a feature key.
 */
using IXVEVO.ExternalDisplayControl.Interfaces;

namespace DisplayManagerCore
{
    /// <summary>
    /// Represents a DisplayControls (HID) device 
    /// </summary>
    public interface IFeatureDevice
    {
        IDisplayControls GetDisplayControls();
        IDisplayControlsV2 GetDisplayControlsV2();
        string GetDeviceId();
        FeatureDefinition GetFeatureDefinition(object feature);
    }
}
