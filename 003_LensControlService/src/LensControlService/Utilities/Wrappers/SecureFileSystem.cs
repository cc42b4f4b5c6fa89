/*
 * Guards an inner IFileSystem with a path allow-list. The constructor resolves the allowed base
 * directories once, from the options or else from PathSafety's defaults, and fails when none
 * remain. Most path-taking methods then send their path through PathSafety.EnsureSafeFullPath with
 * that list and pass only the returned path to the inner file system. Search patterns are checked
 * separately for traversal and separators. The user-selected variants pass allowRootedCandidates:
 * true, and the path-string helpers forward their input unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

using LensControlService.Interfaces;
using LensControlService.Utilities.Security;

using Microsoft.Extensions.Options;

namespace LensControlService.Utilities.Wrappers
{
    /// <inheritdoc cref="LensControlService.Interfaces.IFileSystem"/>
    public class SecureFileSystem : IFileSystem
    {
        /// <summary>
        /// Normalized once in the constructor and never changed, so every check in an instance uses
        /// the same list.
        /// </summary>
        private readonly IReadOnlyCollection<string> allowedBasePaths;
        /// <summary>
        /// Inner file system that performs the operations. It receives only paths returned by
        /// EnsureSafeFullPath, except in GetFileName, GetExtension, GetDirectoryName and the Stream
        /// overload of IsFileEmpty.
        /// </summary>
        private readonly IFileSystem fileSystem;

        /// <summary>
        /// Initializes a new instance of the <see cref="SecureFileSystem"/> class.
        /// </summary>
        public SecureFileSystem()
            : this(null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SecureFileSystem"/> class.
        /// </summary>
        /// <param name="options">The file system security options.</param>
        public SecureFileSystem(IOptions<FileSystemSecurityOptions>? options)
            : this(options, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SecureFileSystem"/> class.
        /// </summary>
        /// <param name="options">The file system security options.</param>
        /// <param name="fileSystem">The wrapped file system implementation.</param>
        protected SecureFileSystem(IOptions<FileSystemSecurityOptions>? options, IFileSystem? fileSystem)
        {
            // Resolving first means a bad configuration throws here, before any operation can run.
            allowedBasePaths = InitializeAllowedBasePaths(options);
            // Both public constructors pass null here, so they always get a FileSystemBasic
            // instance.
            this.fileSystem = fileSystem ?? new FileSystemBasic();
        }

        /// <inheritdoc cref="LensControlService.Interfaces.IFileSystem.DirectoryExists"/>
        public bool DirectoryExists(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                // A blank path answers false without reaching the allow-list check.
                return false;
            }

            string safePath = NormalizePath(path);
            return fileSystem.DirectoryExists(safePath);
        }

        /// <inheritdoc cref="LensControlService.Interfaces.IFileSystem.FileExists"/>
        public bool FileExists(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            string safePath = NormalizePath(path);
            return fileSystem.FileExists(safePath);
        }

        /// <inheritdoc cref="LensControlService.Interfaces.IFileSystem.DeleteFile"/>
        public void DeleteFile(string path)
        {
            string safePath = NormalizePath(path);
            // Nothing is deleted unless the path passes the check first.
            fileSystem.DeleteFile(safePath);
        }

        /// <inheritdoc cref="LensControlService.Interfaces.IFileSystem.MoveFile"/>
        public void MoveFile(string source, string destination)
        {
            // Both paths are checked before the inner call, so a rejected destination stops the
            // move before the source is touched.
            string safeSource = NormalizePath(source);
            string safeDestination = NormalizePath(destination);

            fileSystem.MoveFile(safeSource, safeDestination);
        }

        /// <inheritdoc cref="LensControlService.Interfaces.IFileSystem.CreateFileAndGetStream"/>
        public Stream CreateFileAndGetStream(string path)
        {
            string safePath = NormalizePath(path);
            // The caller owns the returned stream and must dispose it.
            return fileSystem.CreateFileAndGetStream(safePath);
        }

        /// <inheritdoc cref="LensControlService.Interfaces.IFileSystem.CreateDirectory"/>
        public DirectoryInfo CreateDirectory(string path)
        {
            string safePath = NormalizePath(path);
            return fileSystem.CreateDirectory(safePath);
        }

        /// <inheritdoc cref="LensControlService.Interfaces.IFileSystem.ReadAllText"/>
        public string ReadAllText(string path)
        {
            string safePath = NormalizePath(path);
            // IO, access and security failures are all reported as UnauthorizedAccessException
            // naming the caller's path, with the original kept as the inner exception. Other
            // exceptions pass through.
            try
            {
                return fileSystem.ReadAllText(safePath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
            {
                throw new UnauthorizedAccessException($"Access to '{path}' is denied or invalid.", exception);
            }
        }

        /// <inheritdoc cref="IFileSystem.ReadAllTextAsync(string, CancellationToken)"/>
        public Task<string> ReadAllTextAsync(string path, CancellationToken cancellationToken = default)
        {
            string safePath = NormalizePath(path);
            // The check runs synchronously, so anything it throws comes from this call itself, not
            // from the returned task.
            return fileSystem.ReadAllTextAsync(safePath, cancellationToken);
        }

        /// <inheritdoc cref="LensControlService.Interfaces.IFileSystem.ReadAllBytes"/>
        public byte[] ReadAllBytes(string path)
        {
            string safePath = NormalizePath(path);
            return fileSystem.ReadAllBytes(safePath);
        }

        /// <inheritdoc cref="LensControlService.Interfaces.IFileSystem.GetFiles(string, string)"/>
        public string[] GetFiles(string path, string searchPattern)
        {
            // The pattern is validated before the path, so an unsafe pattern fails even when the
            // path would be allowed.
            ValidateSearchPattern(searchPattern);

            string safePath = NormalizePath(path);
            return fileSystem.GetFiles(safePath, searchPattern);
        }

        /// <inheritdoc cref="LensControlService.Interfaces.IFileSystem.GetFiles(string)"/>
        public string[] GetFiles(string path)
        {
            string safePath = NormalizePath(path);
            return fileSystem.GetFiles(safePath);
        }

        /// <inheritdoc cref="LensControlService.Interfaces.IFileSystem.GetLastWriteTime"/>
        public DateTime GetLastWriteTime(string path)
        {
            string safePath = NormalizePath(path);
            return fileSystem.GetLastWriteTime(safePath);
        }

        /// <inheritdoc cref="LensControlService.Interfaces.IFileSystem.ReadAllLines"/>
        public string[] ReadAllLines(string path)
        {
            string safePath = NormalizePath(path);
            return fileSystem.ReadAllLines(safePath);
        }

        /// <inheritdoc cref="LensControlService.Interfaces.IFileSystem.WriteAllLines"/>
        public void WriteAllLines(string path, string[] lines)
        {
            string safePath = NormalizePath(path);
            fileSystem.WriteAllLines(safePath, lines);
        }

        /// <inheritdoc cref="LensControlService.Interfaces.IFileSystem.WriteAllText"/>
        public void WriteAllText(string path, string text)
        {
            string safePath = NormalizePath(path);
            fileSystem.WriteAllText(safePath, text);
        }

        /// <inheritdoc cref="IFileSystem.WriteAllTextAsync"/>
        public Task WriteAllTextAsync(string path, string text, CancellationToken cancellationToken = default)
        {
            // As in ReadAllTextAsync, the path check runs before the write task exists.
            string safePath = NormalizePath(path);
            return fileSystem.WriteAllTextAsync(safePath, text, cancellationToken);
        }

        /// <inheritdoc cref="LensControlService.Interfaces.IFileSystem.AppendAllText"/>
        public void AppendAllText(string path, string text)
        {
            string safePath = NormalizePath(path);
            fileSystem.AppendAllText(safePath, text);
        }

        /// <inheritdoc cref="LensControlService.Interfaces.IFileSystem.EnumerateFiles(string, string)"/>
        public IEnumerable<string> EnumerateFiles(string path, string searchPattern)
        {
            ValidateSearchPattern(searchPattern);

            string safePath = NormalizePath(path);
            // The inner enumeration may be lazy, but the pattern and the path are checked now, at
            // call time.
            return fileSystem.EnumerateFiles(safePath, searchPattern);
        }

        /// <inheritdoc cref="LensControlService.Interfaces.IFileSystem.GetFullPath"/>
        public string GetFullPath(string path)
        {
            // Returns the same checked path the other methods use, which is exactly what the inner
            // file system would receive.
            return NormalizePath(path);
        }

        /// <inheritdoc cref="LensControlService.Interfaces.IFileSystem.CopyFile"/>
        public void CopyFile(string sourceFileName, string destFileName, bool overwrite)
        {
            // As in MoveFile, both names are checked before copying, and overwrite is passed
            // through as given.
            string safeSource = NormalizePath(sourceFileName);
            string safeDestination = NormalizePath(destFileName);

            fileSystem.CopyFile(safeSource, safeDestination, overwrite);
        }

        /// <inheritdoc cref="LensControlService.Interfaces.IFileSystem.IsFileEmpty(string)"/>
        public bool IsFileEmpty(string path)
        {
            string safePath = NormalizePath(path);
            return fileSystem.IsFileEmpty(safePath);
        }

        /// <inheritdoc cref="IFileSystem.GetFileName"/>
        public string GetFileName(string path)
        {
            // The path goes to the inner file system unchanged, without the allow-list check.
            // GetExtension and GetDirectoryName below do the same.
            return fileSystem.GetFileName(path);
        }

        /// <inheritdoc cref="IFileSystem.GetExtension"/>
        public string GetExtension(string path)
        {
            return fileSystem.GetExtension(path);
        }

        /// <inheritdoc cref="LensControlService.Interfaces.IFileSystem.GetDirectories"/>
        public string[] GetDirectories(string path)
        {
            string safePath = NormalizePath(path);
            return fileSystem.GetDirectories(safePath);
        }

        /// <inheritdoc cref="IFileSystem.GetDirectoryName"/>
        public string GetDirectoryName(string path)
        {
            return fileSystem.GetDirectoryName(path);
        }

        /// <inheritdoc cref="LensControlService.Interfaces.IFileSystem.DeleteDirectory"/>
        public void DeleteDirectory(string path)
        {
            string safePath = NormalizePath(path);
            // Only the top path is checked here; whether the removal is recursive is up to the
            // inner file system.
            fileSystem.DeleteDirectory(safePath);
        }

        /// <inheritdoc cref="LensControlService.Interfaces.IFileSystem.Combine"/>
        public string Combine(string path1, string path2)
        {
            // Only path1 is checked here; path2 is judged as part of the combined result.
            string safePath1 = NormalizePath(path1);

            if (string.IsNullOrWhiteSpace(path2))
            {
                // A blank second part returns the checked first part as it is.
                return safePath1;
            }

            if (Path.IsPathRooted(path2))
            {
                // Path.Combine would let a rooted second part replace path1 entirely, so a rooted
                // path2 is refused outright.
                throw new UnauthorizedAccessException("The relative path component cannot be rooted.");
            }

            string combined = Path.Combine(safePath1, path2);
            return LensControlService.Utilities.Security.PathSafety.EnsureSafeFullPath(combined, allowedBasePaths, allowRootedCandidates: false);
        }

        /// <inheritdoc cref="LensControlService.Interfaces.IFileSystem.OpenRead"/>
        public Stream OpenRead(string path)
        {
            string safePath = NormalizePath(path);
            return fileSystem.OpenRead(safePath);
        }

        /// <inheritdoc cref="LensControlService.Interfaces.IFileSystem.IsDirectoryEmpty"/>
        public bool IsDirectoryEmpty(string path)
        {
            string safePath = NormalizePath(path);
            return fileSystem.IsDirectoryEmpty(safePath);
        }

        /// <inheritdoc cref="LensControlService.Interfaces.IFileSystem.OpenFile"/>
        public Stream OpenFile(string path)
        {
            string safePath = NormalizePath(path);
            return fileSystem.OpenFile(safePath);
        }

        /// <inheritdoc cref="LensControlService.Interfaces.IFileSystem.IsFileEmpty(Stream)"/>
        public bool IsFileEmpty(Stream fs)
        {
            // A stream has no path, so it goes to the inner file system without any check.
            return fileSystem.IsFileEmpty(fs);
        }

        /// <summary>
        /// Validates that the specified file exists and is allowed for use, accepting rooted paths within the allowed base directories.
        /// </summary>
        /// <returns><see langword="true"/> if the specified file exists and is allowed for use; otherwise, <see langword="false"/>.</returns>
        public bool FileExistsUserSelected(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            // Differs from FileExists only in passing allowRootedCandidates: true to
            // EnsureSafeFullPath. DeleteFileUserSelected below does the same for DeleteFile.
            string safePath = LensControlService.Utilities.Security.PathSafety.EnsureSafeFullPath(path, allowedBasePaths, allowRootedCandidates: true);

            return fileSystem.FileExists(safePath);
        }

        /// <inheritdoc cref="LensControlService.Interfaces.IFileSystem.DeleteFileUserSelected(string)"/>
        public void DeleteFileUserSelected(string path)
        {
            string safePath = LensControlService.Utilities.Security.PathSafety.EnsureSafeFullPath(path, allowedBasePaths, allowRootedCandidates: true);
            fileSystem.DeleteFile(safePath);
        }

        private static IReadOnlyCollection<string> InitializeAllowedBasePaths(IOptions<FileSystemSecurityOptions>? options)
        {
            // The options are used only when present and non-empty. A null options object, a null
            // Value or an empty list all fall back to PathSafety.DefaultAllowedBasePaths, which
            // are normalized as well.
            IReadOnlyCollection<string> resolved = options?.Value is { AllowedBasePaths.Count: > 0 } value
                ? LensControlService.Utilities.Security.PathSafety.NormalizeAllowedBasePaths(value.AllowedBasePaths)
                : LensControlService.Utilities.Security.PathSafety.NormalizeAllowedBasePaths(LensControlService.Utilities.Security.PathSafety.DefaultAllowedBasePaths);

            if (resolved.Count == 0)
            {
                // Raised when normalization leaves the list empty, so no instance exists without
                // at least one base directory.
                throw new InvalidOperationException("SecureFileSystem requires at least one configured allowed base path.");
            }

            return resolved;
        }

        private string NormalizePath(string path)
        {
            // The shared check for most operations runs EnsureSafeFullPath against this instance's
            // list with allowRootedCandidates: false. The path it returns is the one that gets
            // used.
            return LensControlService.Utilities.Security.PathSafety.EnsureSafeFullPath(path, allowedBasePaths, allowRootedCandidates: false);
        }

        private static void ValidateSearchPattern(string searchPattern)
        {
            if (searchPattern is null)
            {
                // A null pattern is an argument error, not a match-all.
                throw new ArgumentNullException(nameof(searchPattern));
            }

            // Rejects .. anywhere in the pattern, such as "..\*.txt" or even "a..b", while "*.log"
            // passes.
            if (searchPattern.Contains("..", StringComparison.Ordinal))
            {
                throw new ArgumentException("Search pattern cannot contain parent directory traversal.", nameof(searchPattern));
            }

            if (searchPattern.IndexOf(Path.DirectorySeparatorChar) >= 0 ||
                searchPattern.IndexOf(Path.AltDirectorySeparatorChar) >= 0 ||
                searchPattern.IndexOf('\\') >= 0)
            {
                throw new ArgumentException("Search pattern cannot contain directory separators.", nameof(searchPattern));
            }
        }

        private bool IsWithinAllowedBaseDirectories(string canonicalPath)
        {
            foreach (string baseDirectory in allowedBasePaths)
            {
                if (IsPathWithinBaseDirectory(canonicalPath, baseDirectory))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsPathWithinBaseDirectory(string canonicalCandidatePath, string baseDirectory)
        {
            if (string.IsNullOrWhiteSpace(baseDirectory))
            {
                return false;
            }

            string canonicalBasePath = Path.GetFullPath(baseDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            string normalizedCandidate = canonicalCandidatePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            if (normalizedCandidate.Length < canonicalBasePath.Length)
            {
                return false;
            }

            if (!normalizedCandidate.StartsWith(canonicalBasePath, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Ensure that the base path is a full directory name prefix (and not just a substring match)
            if (normalizedCandidate.Length == canonicalBasePath.Length)
            {
                return true;
            }

            char nextChar = normalizedCandidate[canonicalBasePath.Length];
            return nextChar == Path.DirectorySeparatorChar || nextChar == Path.AltDirectorySeparatorChar;
        }
    }
}
