using System.Text.RegularExpressions;

namespace LensControlService.Utilities;

/// <summary>
/// Firmware and software versions as dotted numbers ("1.10.0"), optionally written with a leading "v".
/// </summary>
public static partial class VersionsHelper
{
    /// <summary>
    /// -1, 0 or 1 as <paramref name="first"/> is lower than, equal to or higher than <paramref name="second"/>,
    /// number by number; a missing number counts as 0, and so does an empty version.
    /// </summary>
    /// <exception cref="ArgumentException">A version is not dotted numbers.</exception>
    public static int Compare(string? first, string? second)
    {
        long[] a = Parse(first);
        long[] b = Parse(second);
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            long left = i < a.Length ? a[i] : 0;
            long right = i < b.Length ? b[i] : 0;
            if (left != right)
            {
                return left < right ? -1 : 1;
            }
        }

        return 0;
    }

    public static string TrimPrecedingLetterVFromVersionString(this string? version)
    {
        string trimmed = (version ?? "").Trim();
        return trimmed.StartsWith('v') || trimmed.StartsWith('V') ? trimmed[1..] : trimmed;
    }

    public static bool IsValidVersionFormat(string? version) =>
        DottedNumbers().IsMatch(version.TrimPrecedingLetterVFromVersionString());

    /// <summary>
    /// True for an empty version and for one whose numbers are all 0.
    /// </summary>
    public static bool IsEmptyOrZero(string? version) =>
        string.IsNullOrWhiteSpace(version) || (IsValidVersionFormat(version) && Parse(version).All(number => number == 0));

    /// <summary>
    /// True for a version that the cloud's catalogue can hold: dotted numbers, not all 0.
    /// </summary>
    public static bool IsCloudCompatibleVersion(string? version) => IsValidVersionFormat(version) && !IsEmptyOrZero(version);

    private static long[] Parse(string? version)
    {
        string trimmed = version.TrimPrecedingLetterVFromVersionString();
        if (trimmed.Length == 0)
        {
            return [0];
        }

        if (!DottedNumbers().IsMatch(trimmed))
        {
            throw new ArgumentException($"\"{version}\" is not a version of dotted numbers.", nameof(version));
        }

        return trimmed.Split('.').Select(long.Parse).ToArray();
    }

    [GeneratedRegex(@"^\d+(\.\d+)*$")]
    private static partial Regex DottedNumbers();
}
