using System.Text.Json;
using LensControlService.Utilities;
using LensControlService.Utilities.Retry;
using LensControlService.Utilities.Security;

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
    public void PathSafetyKeepsPathsInsideTheAllowedFolders()
    {
        var allowed = PathSafety.NormalizeAllowedBasePaths(["/srv/lcs/", "/srv/lcs"]);
        Assert.Single(allowed);

        Assert.Equal("/srv/lcs/data/a.json", PathSafety.EnsureSafeFullPath("/srv/lcs/data/../data/a.json", allowed, false));
        Assert.Throws<UnauthorizedAccessException>(() => PathSafety.EnsureSafeFullPath("/srv/lcs/../etc/passwd", allowed, false));
        Assert.Throws<UnauthorizedAccessException>(() => PathSafety.EnsureSafeFullPath("/srv/lcs-other/a.json", allowed, true));
        Assert.Throws<UnauthorizedAccessException>(() => PathSafety.EnsureSafeFullPath(" ", allowed, true));
    }

    [Fact]
    public void TheRetryPlanGrowsByTheExponentUpToTheCapAndEndsWithTheWindow()
    {
        var planner = new ExponentialRetryWindowPlanner(2, 3, 20, TimeSpan.FromSeconds(60));

        var delays = planner.GetPlan().Select(attempt => attempt.DelayBeforeAttempt.TotalSeconds).ToList();

        Assert.Equal([2, 6, 18, 20], delays);
        Assert.Equal(4, planner.ComputeRetryCountWithinWindow());
        Assert.Throws<ArgumentOutOfRangeException>(() => new ExponentialRetryWindowPlanner(0, 2, 10, null));
    }

    [Fact]
    public void JsonOptionsWriteEnumsByNameAndReadLensCloudScalarsAsStrings()
    {
        var written = JsonSerializer.Serialize(new MultiComponentState { LeftEarbud = DeviceState.Online }, DefaultJsonOptions.Serialize);
        Assert.Contains("\"leftEarbud\":\"Online\"", written);
        Assert.Equal(DeviceState.Online, JsonSerializer.Deserialize<MultiComponentState>(written, DefaultJsonOptions.Deserialize)!.LeftEarbud);

        var policy = JsonSerializer.Deserialize<Policy>("""{ "volume": 7, "muted": true, "name": "Room 1" }""",
            DefaultJsonOptions.DeserializeLensCloudStringKeyValuePairs)!;
        Assert.Equal(("7", "true", "Room 1"), (policy.Volume, policy.Muted, policy.Name));
    }
}
