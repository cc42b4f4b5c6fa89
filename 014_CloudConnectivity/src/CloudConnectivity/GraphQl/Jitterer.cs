using System;

namespace LensControlService.CloudConnectivity.GraphQl;

/// <summary>
/// The jitterer is a handy way to pick different random durations in something like exponential retry policy.
/// </summary>
internal static class Jitterer
{
    private static readonly Random random = new();

    /// <summary>
    /// Gets the next random value between two value.
    /// </summary>
    /// <param name="minValue"></param>
    /// <param name="maxValue"></param>
    /// <returns></returns>
    public static int Next(int minValue, int maxValue)
    {
        // minValue is inclusive and maxValue exclusive, so Next(100, 200) gives 100 to 199. A
        // maxValue below minValue throws.
        return random.Next(minValue, maxValue);
    }
}
