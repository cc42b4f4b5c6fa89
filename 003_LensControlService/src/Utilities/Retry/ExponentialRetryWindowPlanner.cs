using System;
using System.Collections.Generic;

namespace LensControlService.Utilities.Retry;

/// <summary>
/// Plans exponential backoff retry attempts bounded by a maximum elapsed window.
/// </summary>
/// <param name="baseDelaySeconds">Base delay in seconds for the first retry.</param>
/// <param name="exponent">Exponent applied against <paramref name="baseDelaySeconds"/> for each subsequent retry.</param>
/// <param name="capSeconds">Maximum retry delay cap in seconds.</param>
/// <param name="window">Maximum total retry duration window.</param>
public sealed class ExponentialRetryWindowPlanner(
    double baseDelaySeconds,
    double exponent,
    double capSeconds,
    TimeSpan? window)
{
    private readonly double baseDelaySeconds = baseDelaySeconds > 0
        ? baseDelaySeconds
        : throw new ArgumentOutOfRangeException(nameof(baseDelaySeconds));

    private readonly double exponent = exponent > 0
        ? exponent
        : throw new ArgumentOutOfRangeException(nameof(exponent));

    private readonly double capSeconds = capSeconds > 0
        ? capSeconds
        : throw new ArgumentOutOfRangeException(nameof(capSeconds));

    /// <summary>
    /// A zero or negative window means no window, and GetPlan then never ends on its own.
    /// </summary>
    private readonly TimeSpan? window = window <= TimeSpan.Zero ? null : window;

    /// <summary>
    /// Generates planned retry attempts.
    /// </summary>
    /// <returns>A sequence of retry attempt plans honoring cap and optional window.</returns>
    public IEnumerable<AttemptPlan> GetPlan()
    {
        var cumulative = 0.0;
        var attempt = 0;
        var uncappedDelay = baseDelaySeconds;

        while (true)
        {
            attempt++;

            // Example with base 2, exponent 2, cap 10: the delays are 2, 4, 8, 10, 10, and so on.
            var delay = uncappedDelay > capSeconds ? capSeconds : uncappedDelay;

            // The plan stops before the first attempt that would pass the window. With a 30 s
            // window and the example above: 2+4+8+10 = 24, and the next 10 would reach 34, so 4
            // attempts are planned.
            if (window.HasValue && cumulative + delay > window.Value.TotalSeconds)
            {
                yield break;
            }

            cumulative += delay;

            yield return new AttemptPlan(
                attempt,
                TimeSpan.FromSeconds(delay),
                cumulative);

            // Once the cap is reached, the delay stays there with no further multiplication.
            if (uncappedDelay >= capSeconds)
            {
                uncappedDelay = capSeconds;
                continue;
            }

            // Guard against double overflow before multiplying.
            if (uncappedDelay > double.MaxValue / exponent)
            {
                uncappedDelay = capSeconds;
            }
            else
            {
                uncappedDelay *= exponent;
            }
        }
    }

    /// <summary>
    /// Computes how many retries are planned before the configured window is exhausted.
    /// </summary>
    /// <returns>Total retry attempts planned within the configured window.</returns>
    public int ComputeRetryCountWithinWindow()
    {
        // Without a window the plan is endless and counting it would never finish.
        if (!window.HasValue)
        {
            throw new InvalidOperationException("A positive retry window is required to count planned retries.");
        }

        var count = 0;
        foreach (var _ in GetPlan())
        {
            count++;
        }

        return count;
    }

    /// <summary>
    /// Represents a planned retry attempt in an exponential backoff sequence.
    /// </summary>
    /// <param name="AttemptNumber">One-based retry attempt number.</param>
    /// <param name="DelayBeforeAttempt">Delay to wait immediately before this retry.</param>
    /// <param name="CumulativeDelaySeconds">Cumulative delay elapsed after this retry delay is applied.</param>
    public sealed record AttemptPlan(
        int AttemptNumber,
        TimeSpan DelayBeforeAttempt,
        double CumulativeDelaySeconds);
}
