/*
 * Classifies a feature's value kind, with fixed numbers from Int 0 to Unknown 5.
 */
namespace DisplayManagerCore
{
    public enum DisplayFeatureType
    {
        Int = 0,
        Enum = 1,
        Bool = 2,
        String = 3,
        Compound = 4,
        Unknown = 5
    }
}
