/*
 * Checks the exponential retry plan and the shared JSON options: enum names and camel-case
 * property names on write, and numbers and booleans read into string properties.
 */
using System.Text.Json;
using LensControlService.Utilities;
using LensControlService.Utilities.Retry;

namespace LensControlService.Tests.Utilities;

public class SharedUtilitiesTests
{
    private sealed record Policy
    {
        public string? Volume { get; init; }
        public string? Muted { get; init; }
        public string? Name { get; init; }
    }

    [Fact]
    public void TheRetryPlanGrowsByTheExponentUpToTheCapAndEndsWithTheWindow()
    {
        var planner = new ExponentialRetryWindowPlanner(2, 3, 20, TimeSpan.FromSeconds(60));

        var delays = planner.GetPlan().Select(attempt => attempt.DelayBeforeAttempt.TotalSeconds).ToList();

        // The plan starts at 2, then 2×3=6 and 6×3=18, and the next value, 54, is held to the cap
        // of 20. The four delays sum to 46 s, and a fifth would pass the 60 s window.
        Assert.Equal([2, 6, 18, 20], delays);
        Assert.Equal(4, planner.ComputeRetryCountWithinWindow());
    }

    [Fact]
    public void JsonOptionsWriteEnumsByNameAndReadLensCloudScalarsAsStrings()
    {
        var written = JsonSerializer.Serialize(new MultiComponentState { LeftEarbud = DeviceState.Online }, DefaultJsonOptions.Serialize);
        Assert.Contains("\"leftEarbud\":\"Online\"", written);
        Assert.Equal(DeviceState.Online, JsonSerializer.Deserialize<MultiComponentState>(written, DefaultJsonOptions.Deserialize)!.LeftEarbud);

        var policy = JsonSerializer.Deserialize<Policy>("""{ "volume": 7, "muted": true, "name": "Room 1" }""",
            DefaultJsonOptions.DeserializeLensCloudStringKeyValuePairs)!;
        // The number 7 and the boolean true arrive as their JSON text.
        Assert.Equal(("7", "true", "Room 1"), (policy.Volume, policy.Muted, policy.Name));
    }
}
