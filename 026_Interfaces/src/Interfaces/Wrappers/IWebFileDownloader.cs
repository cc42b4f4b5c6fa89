namespace LensControlService.Interfaces;

/// <summary>
/// Downloads a file into a folder and reports its start (total size), progress (bytes received) and end.
/// </summary>
public interface IWebFileDownloader
{
    event Action<long>? Started;
    event Action<long>? ProgressChanged;
    event Action? Canceled;
    event Action<string>? Succeeded;
    event Action<string>? Failed;

    Task DownloadAsync(string url, string destinationDirectory, CancellationToken cancellationToken);
}
