namespace LensControlService.Utilities.Logging;

/// <summary>
/// Logging helpers for values that come from outside the service.
/// </summary>
public static class Logger
{
    /// <summary>
    /// The value without newlines and control characters (see <see cref="LogSanitizer"/>); null becomes empty.
    /// </summary>
    public static string SanitizeForLogs(this string? value)
    {
        return LogSanitizer.Sanitize(value ?? "");
    }

    /// <summary>
    /// The text on one line: each line break and the indentation after it are dropped (for logging JSON).
    /// </summary>
    public static string RemoveFormatting(this string? value)
    {
        return string.Concat((value ?? "").Split('\n').Select(line => line.Trim('\r').TrimStart()));
    }
}
