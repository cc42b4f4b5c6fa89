using static DisplayManagerCore.Defines.FeatureNameDefines;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Switches the AI noise cancellation of the display's microphones on or off.
    /// </summary>
    public class AINoiseCancellation : VcpBoolFeatureDefinition
    {
        public AINoiseCancellation(IFeatureDevice device)
            : base(device, Defines.FeatureName.AINoiseCancellation, GetVCPMasterFunction(Defines.FeatureName.AINoiseCancellation))
        {
        }
    }
}
