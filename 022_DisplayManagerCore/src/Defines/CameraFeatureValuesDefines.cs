/*
 * Converts camera field-of-view values to and from their text form, for the CameraFOV feature
 * only. Lookups go through two hand-kept dictionaries, one for each direction, which must list the
 * same three pairs to round-trip.
 */
using DisplayManagerCore.DisplayCamera;
using IXVEVO.ExternalDisplayControl.Enumerations;

namespace DisplayManagerCore
{
    public class CameraFeatureValuesDefines
    {
        public static class FOVTypeValues
        {
            public static Dictionary<FOVType, string> FOVTypeToString = new Dictionary<FOVType, string>(){
                { FOVType.Wide, "Wide" },
                { FOVType.Narrow, "Narrow" },
                { FOVType.Medium, "Medium" }
            };
            public static Dictionary<string, FOVType> StringToFOVType = new Dictionary<string, FOVType>(){
                { "Wide", FOVType.Wide },
                { "Narrow", FOVType.Narrow },
                { "Medium", FOVType.Medium }
            };
        }

        public static FOVType GetFOVType(CameraFeatureName feature, string value)
        {
            // Wide is the result for any feature other than CameraFOV. For an unmatched string,
            // TryGetValue overwrites the variable with default(FOVType), not Wide.
            FOVType fovTypeValue = FOVType.Wide;
            if (feature == CameraFeatureName.CameraFOV)
            {
                FOVTypeValues.StringToFOVType.TryGetValue(value, out fovTypeValue);
            }
            return fovTypeValue;
        }

        public static bool GetFOVTypeString(CameraFeatureName feature, FOVType value, out string? strValue)
        {
            if (feature == CameraFeatureName.CameraFOV)
            {
                // Returns true whenever the feature is CameraFOV, even if the value has no entry;
                // in that case TryGetValue leaves strValue null.
                FOVTypeValues.FOVTypeToString.TryGetValue(value, out strValue);
                return true;
            }
            strValue = "Unknown";
            return false;
        }
    }
}
