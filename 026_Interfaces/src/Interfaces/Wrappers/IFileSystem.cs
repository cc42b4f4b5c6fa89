/*
 * Declares the synchronous and asynchronous file and directory calls that components make through
 * this interface instead of through System.IO directly, so the implementation decides how each one
 * reaches the disk. Paths pass as plain strings. Three members hand back a Stream, and the two
 * async text calls take a cancellation token that defaults to none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Interfaces;

/// <summary>
/// The file operations that the service's components use, so that they can be confined to allowed folders and replaced in tests.
/// </summary>
public interface IFileSystem
{
    bool DirectoryExists(string path);
    bool FileExists(string path);
    void DeleteFile(string path);
    void MoveFile(string source, string destination);
    /// <summary>
    /// The returned Stream belongs to the caller, who must dispose it; the same holds for OpenRead
    /// and OpenFile.
    /// </summary>
    Stream CreateFileAndGetStream(string path);
    DirectoryInfo CreateDirectory(string path);
    string ReadAllText(string path);
    Task<string> ReadAllTextAsync(string path, CancellationToken cancellationToken = default);
    byte[] ReadAllBytes(string path);
    string[] GetFiles(string path, string searchPattern);
    string[] GetFiles(string path);
    DateTime GetLastWriteTime(string path);
    string[] ReadAllLines(string path);
    void WriteAllLines(string path, string[] lines);
    void WriteAllText(string path, string text);
    Task WriteAllTextAsync(string path, string text, CancellationToken cancellationToken = default);
    void AppendAllText(string path, string text);
    IEnumerable<string> EnumerateFiles(string path, string searchPattern);
    string GetFullPath(string path);
    void CopyFile(string sourceFileName, string destFileName, bool overwrite);
    bool IsFileEmpty(string path);
    string GetFileName(string path);
    string GetExtension(string path);
    string[] GetDirectories(string path);
    string GetDirectoryName(string path);
    void DeleteDirectory(string path);
    string Combine(string path1, string path2);
    Stream OpenRead(string path);
    bool IsDirectoryEmpty(string path);
    Stream OpenFile(string path);
    /// <summary>
    /// This overload checks a stream the caller already holds, where the other one takes a path.
    /// </summary>
    bool IsFileEmpty(Stream fs);
    bool FileExistsUserSelected(string path);
    void DeleteFileUserSelected(string path);
}
