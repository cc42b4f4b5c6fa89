/*
 * Holds the white-balance auto flag as a purely local boolean child of the compound white-balance
 * feature. It has no device, so its hardware read and write always fail and SetValue only updates
 * the cached value.
 */
namespace DisplayManagerCore.DisplayCamera
{
    public class DisplayCameraWhiteBalanceAuto : BoolFeatureDefinition
    {
        /// <summary>
        /// Constructor for Camera FeatureDefinition
        /// </summary>
        public DisplayCameraWhiteBalanceAuto(bool isAuto) : base(
            CameraFeatureName.CameraWhiteBalanceAuto,
            CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraWhiteBalanceAuto),
            false)
        {
            // Base initialization runs before the cached value is set from the constructor
            // argument.
            Initialize();
            SetValueLocal(isAuto);

            IsVisible = IsSupported;
        }

        /// <summary>
        /// Dispose of resources used by FeatureDefinition
        /// </summary>
        public override void Dispose()
        {
            IsSupported = false;

            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null;
            return false;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            return false;
        }

        /// <summary>
        /// Skips the hardware; the parent feature sends the combined value to the camera itself.
        /// </summary>
        public override bool SetValue(object newValue)
        {
            return SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
