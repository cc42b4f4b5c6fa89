namespace CallControl.Devices;

/// <summary>
/// Configuration options that control which LCS devices are exposed by the device finder.
/// </summary>
public sealed class LcsDeviceFilterOptions
{
    /// <summary>
    /// Gets the configuration section name.
    /// </summary>
    public const string Section = "LcsDeviceFilter";

    /// <summary>
    /// Gets a value indicating whether LCS device provider filtering is enabled.
    /// </summary>
    public bool Enabled { get; init; }

    /// <summary>
    /// Gets the connection detail HandledBy values supported by this CallControl integration.
    /// </summary>
    public string[] SupportedHandledBy { get; init; } = EmptySupportedHandledBy;

    /// <summary>
    /// Gets an empty supported provider list for use when <see cref="Enabled"/> is <see langword="false"/>.
    /// </summary>
    public static readonly string[] EmptySupportedHandledBy = [];
}
