using IXVEVO.ExternalDisplayControl.Enumerations;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Lets the display set its brightness from its ambient light sensor. Setting the brightness switches it off.
    /// </summary>
    public class AutoBrightness : VcpBoolFeatureDefinition
    {
        public AutoBrightness(IFeatureDevice device)
            : base(device, Defines.FeatureName.AutoBrightness, VCPMasterFunction.AutoBrightness)
        {
        }
    }
}
