/*
 * Parses a free-form ear cushion string into EarCushionType. Spaces and underscores are removed
 * and the result is uppercased, so "over_ear" and "Over Ear" both become "OVEREAR".
 */
using LensControlService.Interfaces;

namespace LensControlService.Utilities.Device;

public static class EarCushionTypeExtensions
{
    public const string EAR_CUSHION_TYPE_ON_EAR = "ONEAR";
    public const string EAR_CUSHION_TYPE_OVER_EAR = "OVEREAR";
    public const string EAR_CUSHION_TYPE_NONE = "NONE";

    public const string TAG_KEY_EAR_CUSHION_TYPE = "EAR_CUSHION_TYPE";

    public static EarCushionType? ToEarCushionType(this string value)
    {
        // Blank input gives None, as does any unrecognised value, so the method never returns
        // null.
        if (string.IsNullOrWhiteSpace(value))
        {
            return EarCushionType.None;
        }

        var format = value.Replace(" ", string.Empty).Replace("_", string.Empty).ToUpperInvariant();

        return format switch
        {
            EAR_CUSHION_TYPE_ON_EAR => EarCushionType.OnEar,
            EAR_CUSHION_TYPE_OVER_EAR => EarCushionType.OverEar,
            EAR_CUSHION_TYPE_NONE => EarCushionType.None,
            _ => EarCushionType.None
        };
    }
}
