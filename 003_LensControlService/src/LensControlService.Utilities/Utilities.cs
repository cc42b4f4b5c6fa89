namespace LensControlService.Utilities;

/// <summary>
/// Small comparisons that records and arrays do not do by themselves.
/// </summary>
public static class Utilities
{
    /// <summary>
    /// True when both jagged arrays are null, or hold equal items in the same places.
    /// </summary>
    public static bool NullableJaggedArrayEquals<T>(T[][]? first, T[][]? second)
    {
        if (first is null || second is null)
        {
            return first is null && second is null;
        }

        return first.Length == second.Length
               && first.Zip(second).All(rows => rows.First is null || rows.Second is null
                   ? rows.First is null && rows.Second is null
                   : rows.First.SequenceEqual(rows.Second));
    }
}
