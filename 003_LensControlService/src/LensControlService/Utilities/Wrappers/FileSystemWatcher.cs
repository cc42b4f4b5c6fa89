/*
 * Wraps System.IO.FileSystemWatcher behind IFileSystemWatcher. The constructor builds the inner
 * watcher and hooks its Created, Changed and Error events, which this class re-raises through its
 * own events with the original arguments. The settings properties read and write the inner watcher
 * directly. Dispose unhooks the same three handlers before disposing the inner watcher.
 */
using System;

using LensControlService.Interfaces;

namespace LensControlService.Utilities.Wrappers;

/// <inheritdoc cref="IFileSystemWatcher"/>
public sealed class FileSystemWatcher : IFileSystemWatcher
{
    /// <inheritdoc/>
    public FileSystemWatcher()
    {
        // The inner watcher starts with no Path, so Path must be set before EnableRaisingEvents is
        // turned on.
        Watcher = new();
        Watcher.Created += OnCreated;
        Watcher.Changed += OnChanged;
        Watcher.Error += OnError;
    }

    /// <inheritdoc/>
    public System.IO.FileSystemWatcher Watcher { get; private set; }

    /// <inheritdoc/>
    public bool EnableRaisingEvents
    {
        get => Watcher.EnableRaisingEvents;
        set => Watcher.EnableRaisingEvents = value;
    }

    /// <inheritdoc/>
    public string Path
    {
        get => Watcher.Path;
        set => Watcher.Path = value;
    }

    /// <inheritdoc/>
    public System.IO.NotifyFilters NotifyFilter
    {
        get => Watcher.NotifyFilter;
        set => Watcher.NotifyFilter = value;
    }

    /// <inheritdoc/>
    public string Filter
    {
        get => Watcher.Filter;
        set => Watcher.Filter = value;
    }

    /// <inheritdoc/>
    public event System.IO.FileSystemEventHandler? Created;

    /// <inheritdoc/>
    public event System.IO.FileSystemEventHandler? Changed;

    /// <inheritdoc/>
    public event System.IO.ErrorEventHandler? Error;

    /// <summary>
    /// The original sender, the inner watcher, is passed on, not this wrapper.
    /// </summary>
    private void OnCreated(object sender, System.IO.FileSystemEventArgs args) => Created?.Invoke(sender, args);

    private void OnChanged(object sender, System.IO.FileSystemEventArgs args) => Changed?.Invoke(sender, args);

    private void OnError(object sender, System.IO.ErrorEventArgs args) => Error?.Invoke(sender, args);

    /// <inheritdoc cref="IFileSystemWatcher.Dispose"/>
    public void Dispose()
    {
        // Unhooking first means no late event from the inner watcher reaches this wrapper's
        // listeners.
        Watcher.Created -= OnCreated;
        Watcher.Changed -= OnChanged;
        Watcher.Error -= OnError;

        Watcher?.Dispose();
        GC.SuppressFinalize(this);
    }
}
