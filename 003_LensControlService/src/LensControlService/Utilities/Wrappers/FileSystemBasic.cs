/*
 * Maps each file operation one to one onto File, Directory and Path, so errors such as missing
 * files or denied access reach the caller as the usual System.IO exceptions. Returned streams
 * belong to the caller, who must dispose of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using LensControlService.Interfaces;

namespace LensControlService.Utilities.Wrappers
{
    /// <summary>
    /// <see cref="IFileSystem"/> straight over System.IO, with no checks of its own; <see cref="SecureFileSystem"/> wraps it.
    /// </summary>
    public sealed class FileSystemBasic : IFileSystem
    {
        public bool DirectoryExists(string path) => Directory.Exists(path);

        public bool FileExists(string path) => File.Exists(path);

        public void DeleteFile(string path) => File.Delete(path);

        /// <summary>
        /// Replaces any existing destination instead of throwing.
        /// </summary>
        public void MoveFile(string source, string destination) => File.Move(source, destination, overwrite: true);

        /// <summary>
        /// Truncates an existing file to zero length; the returned stream is open for reading and
        /// writing.
        /// </summary>
        public Stream CreateFileAndGetStream(string path) => File.Create(path);

        public DirectoryInfo CreateDirectory(string path) => Directory.CreateDirectory(path);

        public string ReadAllText(string path) => File.ReadAllText(path);

        public Task<string> ReadAllTextAsync(string path, CancellationToken cancellationToken = default) => File.ReadAllTextAsync(path, cancellationToken);

        public byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);

        public string[] GetFiles(string path, string searchPattern) => Directory.GetFiles(path, searchPattern);

        public string[] GetFiles(string path) => Directory.GetFiles(path);

        public DateTime GetLastWriteTime(string path) => File.GetLastWriteTime(path);

        public string[] ReadAllLines(string path) => File.ReadAllLines(path);

        public void WriteAllLines(string path, string[] lines) => File.WriteAllLines(path, lines);

        public void WriteAllText(string path, string text) => File.WriteAllText(path, text);

        public Task WriteAllTextAsync(string path, string text, CancellationToken cancellationToken = default) => File.WriteAllTextAsync(path, text, cancellationToken);

        public void AppendAllText(string path, string text) => File.AppendAllText(path, text);

        public IEnumerable<string> EnumerateFiles(string path, string searchPattern) => Directory.EnumerateFiles(path, searchPattern);

        public string GetFullPath(string path) => Path.GetFullPath(path);

        public void CopyFile(string sourceFileName, string destFileName, bool overwrite) => File.Copy(sourceFileName, destFileName, overwrite);

        /// <summary>
        /// Throws FileNotFoundException when the file does not exist, rather than returning false.
        /// </summary>
        public bool IsFileEmpty(string path) => new FileInfo(path).Length == 0;

        public string GetFileName(string path) => Path.GetFileName(path);

        public string GetExtension(string path) => Path.GetExtension(path);

        public string[] GetDirectories(string path) => Directory.GetDirectories(path);

        /// <summary>
        /// Path.GetDirectoryName gives null for a root such as "C:\", and that null becomes an
        /// empty string here.
        /// </summary>
        public string GetDirectoryName(string path) => Path.GetDirectoryName(path) ?? "";

        /// <summary>
        /// Removes the folder together with all files and subfolders inside it.
        /// </summary>
        public void DeleteDirectory(string path) => Directory.Delete(path, recursive: true);

        /// <summary>
        /// When path2 is rooted, Path.Combine returns path2 and drops path1.
        /// </summary>
        public string Combine(string path1, string path2) => Path.Combine(path1, path2);

        public Stream OpenRead(string path) => File.OpenRead(path);

        /// <summary>
        /// Counts files and subfolders alike, and stops at the first entry found.
        /// </summary>
        public bool IsDirectoryEmpty(string path) => !Directory.EnumerateFileSystemEntries(path).Any();

        /// <summary>
        /// Creates the file when it is missing and keeps any existing content; the position starts
        /// at the beginning.
        /// </summary>
        public Stream OpenFile(string path) => File.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite);

        /// <summary>
        /// Works on any stream that has a length; a stream that cannot seek throws
        /// NotSupportedException.
        /// </summary>
        public bool IsFileEmpty(Stream fs) => fs.Length == 0;

        public bool FileExistsUserSelected(string path) => File.Exists(path);

        public void DeleteFileUserSelected(string path) => File.Delete(path);
    }
}
