namespace LensControlService.Utilities.ConfigurationOptions;

using System.Collections.Generic;

/// <summary>
/// Options that control the pre/post-login network diagnostic probes so that downstream
/// operational tooling can tune individual timeouts (and the per-endpoint diagnostic
/// budgets that bound end-to-end serial diagnostics) without needing a service redeploy.
/// </summary>
public sealed class CloudNetworkAvailabilityOptions
{
    /// <summary>
    /// The colon nests CloudNetwork inside Lens; in "__" form the key is
    /// Lens__CloudNetwork__PerRequestTimeoutSeconds. Units are mixed: the double timeouts are
    /// seconds and may be fractional, while the int values are milliseconds, e.g. 5_000 is 5 s. The
    /// slow thresholds sit well below the timeouts, so a 300 ms resolution is flagged slow long
    /// before it times out at 5_000.
    /// </summary>
    public const string Section = "Lens:CloudNetwork";

    /// <summary>
    /// Maximum seconds to spend probing whether Lens is reachable before login.
    /// </summary>
    public double PerRequestTimeoutSeconds { get; set; } = 5;

    /// <summary>
    /// Additional host:port endpoints probed by the comprehensive diagnostic struct-log path, regardless of the active Lens environment.
    /// </summary>
    public IEnumerable<string> AdditionalDiagnosticEndpoints { get; set; } = [];

    /// <summary>
    /// Maximum seconds for the post-login cloud diagnostic probe invoked by
    /// <see cref="ICloudService.CollectCloudDiagnostic"/>, applied as a CancellationTokenSource deadline.
    /// </summary>
    public double CloudDiagnosticOnCollectionTimeoutSeconds { get; set; } = 15;

    /// <summary>
    /// Per-endpoint timeout (in milliseconds) for individual DNS resolution attempts during
    /// the comprehensive diagnostic struct-log path.
    /// </summary>
    public int DiagnosticResolutionTimeoutMs { get; set; } = 5_000;

    /// <summary>
    /// Per-endpoint timeout (in milliseconds) for individual HTTP probes during the
    /// comprehensive diagnostic struct-log path. Counted against the wall clock budget of
    /// the entire diagnostic, not of the overall support log collection.
    /// </summary>
    public int DiagnosticRequestTimeoutMs { get; set; } = 10_000;

    /// <summary>
    /// Threshold above which a DNS resolution is considered suspiciously slow and is
    /// elevated to Warning severity in the comprehensive diagnostic.
    /// </summary>
    public int SlowResolutionThresholdMs { get; set; } = 250;

    /// <summary>
    /// Threshold above which an HTTP probe is considered suspiciously slow and is elevated
    /// to Warning severity in the comprehensive diagnostic.
    /// </summary>
    public int SlowRequestThresholdMs { get; set; } = 1_500;
}
