namespace LensControlService.Database;

public sealed class ProgramDataDatabaseOptions
{
    /// <summary>
    /// Resolves to "ProgramDataDatabase". RetryCount counts total attempts, so zero or less runs
    /// nothing.
    /// </summary>
    public const string Section = nameof(ProgramDataDatabase);

    /// <summary>
    /// The number of retry attempts to perform when an operation fails.
    /// </summary>
    public int RetryCount { get; set; } = 10;

    /// <summary>
    /// The time interval between retry attempts in milliseconds.
    /// </summary>
    public int RetryIntervalMilliseconds { get; set; } = 500;
}
