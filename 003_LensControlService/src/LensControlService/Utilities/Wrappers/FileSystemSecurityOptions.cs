using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using LensControlService.Utilities.Security;

namespace LensControlService.Utilities.Wrappers;

/// <summary>
/// Configures the allow-list used by <see cref="SecureFileSystem"/> for filesystem operations.
/// </summary>
public sealed class FileSystemSecurityOptions
{
    private IReadOnlyList<string> allowedBasePaths = [];

    /// <summary>
    /// Gets the absolute directories that filesystem operations are permitted to target.
    /// </summary>
    public IReadOnlyList<string> AllowedBasePaths
    {
        get => allowedBasePaths;
        // A null or empty list becomes an empty list. A non-empty one is copied into a new
        // read-only collection, so later changes to the caller's list do not show up here.
        init => allowedBasePaths = value is { } && value.Any()
            ? new ReadOnlyCollection<string>([.. value])
            : [];
    }

    /// <summary>
    /// If nothing is configured, the defaults are returned as they are, without going through
    /// NormalizeAllowedBasePaths.
    /// </summary>
    internal IReadOnlyCollection<string> ResolveAllowedBasePaths() =>
        AllowedBasePaths.Any()
        ? LensControlService.Utilities.Security.PathSafety.NormalizeAllowedBasePaths(AllowedBasePaths)
        : LensControlService.Utilities.Security.PathSafety.DefaultAllowedBasePaths;
}
