using System.Linq;

namespace LensControlService.Utilities.Logging;

/// <summary>
/// Removes newlines and other control characters from text that goes into a log, so that logged input cannot
/// forge log lines.
/// </summary>
public static class LogSanitizer
{
    public static string Sanitize(string value)
    {
        return string.IsNullOrEmpty(value) || !value.Any(char.IsControl)
            ? value
            : new string(value.Where(c => !char.IsControl(c)).ToArray());
    }
}
