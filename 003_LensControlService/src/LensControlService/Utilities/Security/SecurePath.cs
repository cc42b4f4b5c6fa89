using System.IO;

namespace LensControlService.Utilities.Security;

/// <summary>
/// Checks names that come from devices or clients before they become part of a file path.
/// </summary>
public static class SecurePath
{
    /// <summary>
    /// True for a name that stays a single file name: not empty, not "." or "..", no separator or invalid character.
    /// </summary>
    public static bool IsSafePathComponent(string? name)
    {
        return !string.IsNullOrWhiteSpace(name)
               && name is not "." and not ".."
               && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
               && name.IndexOfAny(['/', '\\', ':']) < 0;
    }
}
