using static DisplayManagerCore.Defines.FeatureNameDefines;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Lets the display go to sleep on its own when none of its inputs has a signal.
    /// </summary>
    public class AutoSleep : VcpBoolFeatureDefinition
    {
        public AutoSleep(IFeatureDevice device)
            : base(device, Defines.FeatureName.AutoSleep, GetVCPMasterFunction(Defines.FeatureName.AutoSleep))
        {
        }
    }
}
