/*
 * Holds the manual white-balance level as a local integer child of the compound white-balance
 * feature, with its range taken from the camera's reported minimum and maximum. It never talks to
 * hardware, so reads and writes to the display always fail.
 */
namespace DisplayManagerCore.DisplayCamera
{
    public class DisplayCameraWhiteBalanceManual : IntFeatureDefinition
    {
        /// <summary>
        /// Constructor for Camera FeatureDefinition
        /// </summary>
        public DisplayCameraWhiteBalanceManual(int value, int minValue, int maxValue) : base(
            CameraFeatureName.CameraWhiteBalanceManual,
            CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraWhiteBalanceManual),
            minValue,
            maxValue)
        {
            Initialize();
            // The parent passes Minimum here while auto mode is on, and the camera's current value
            // otherwise.
            SetValueLocal(value);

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
        /// Updates the local value only; the parent does the camera write.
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
