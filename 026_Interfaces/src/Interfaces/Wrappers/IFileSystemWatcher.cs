/*
 * Mirrors the System.IO.FileSystemWatcher properties and events that components use, and the
 * watcher's owner is responsible for disposing it.
 */
using System;
using System.IO;

namespace LensControlService.Interfaces;

/// <summary>
/// Watches a folder for file changes.
/// </summary>
public interface IFileSystemWatcher : IDisposable
{
    bool EnableRaisingEvents { get; set; }
    string Path { get; set; }
    NotifyFilters NotifyFilter { get; set; }
    string Filter { get; set; }
    event FileSystemEventHandler? Created;
    event FileSystemEventHandler? Changed;
    event ErrorEventHandler? Error;
}
