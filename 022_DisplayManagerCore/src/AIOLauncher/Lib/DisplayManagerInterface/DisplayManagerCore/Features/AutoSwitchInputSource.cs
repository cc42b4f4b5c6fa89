using static DisplayManagerCore.Defines.FeatureNameDefines;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Lets the display switch on its own to the input where a source is plugged in.
    /// </summary>
    public class AutoSwitchInputSource : VcpBoolFeatureDefinition
    {
        public AutoSwitchInputSource(IFeatureDevice device)
            : base(device, Defines.FeatureName.AutoSwitchInputSource, GetVCPMasterFunction(Defines.FeatureName.AutoSwitchInputSource))
        {
        }
    }
}
