using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LensControlService.Utilities.Security;

/// <summary>
/// Confines file paths to a list of allowed base folders.
/// </summary>
public static class PathSafety
{
    private static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// The folders that the service's files live in when no others are configured: the machine's and the user's
    /// application data, the program's own folder and the temporary folder.
    /// </summary>
    public static IReadOnlyCollection<string> DefaultAllowedBasePaths { get; } = NormalizeAllowedBasePaths(
    [
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        AppContext.BaseDirectory,
        Path.GetTempPath(),
    ]);

    /// <summary>
    /// Makes each base path absolute, without a trailing separator, and drops empty and repeated ones.
    /// </summary>
    public static IReadOnlyCollection<string> NormalizeAllowedBasePaths(IEnumerable<string> basePaths)
    {
        return basePaths
            .Where(basePath => !string.IsNullOrWhiteSpace(basePath))
            .Select(basePath => Path.TrimEndingDirectorySeparator(Path.GetFullPath(basePath)))
            .Distinct(OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase)
            .ToList()
            .AsReadOnly();
    }

    /// <summary>
    /// Returns the full form of <paramref name="candidate"/> if it lies in one of <paramref name="allowedBasePaths"/>,
    /// else throws <see cref="UnauthorizedAccessException"/>. A candidate that is rooted but not fully qualified
    /// (such as "\folder" or "C:folder" on Windows) resolves against the current drive or folder, so it is taken only
    /// when <paramref name="allowRootedCandidates"/> is set.
    /// </summary>
    public static string EnsureSafeFullPath(string candidate, IReadOnlyCollection<string> allowedBasePaths, bool allowRootedCandidates)
    {
        if (string.IsNullOrWhiteSpace(candidate) || candidate.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            throw new UnauthorizedAccessException("The path is empty or invalid.");
        }

        if (!allowRootedCandidates && Path.IsPathRooted(candidate) && !Path.IsPathFullyQualified(candidate))
        {
            throw new UnauthorizedAccessException("The path must be fully qualified.");
        }

        string fullPath = Path.GetFullPath(candidate);
        bool allowed = allowedBasePaths.Any(basePath =>
            fullPath.Equals(basePath, PathComparison) ||
            fullPath.StartsWith(Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar, PathComparison));
        if (!allowed)
        {
            throw new UnauthorizedAccessException("The path is outside the allowed folders.");
        }

        return fullPath;
    }
}
