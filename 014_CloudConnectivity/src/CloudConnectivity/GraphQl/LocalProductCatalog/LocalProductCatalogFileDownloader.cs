/*
 * Serves catalogue files from the local file system under the same events as a web download. A
 * file: URI is turned into its local path, then copied into the destination folder under the same
 * file name. Started, ProgressChanged and then Succeeded, Canceled or Failed tell the caller how
 * the copy went.
 */
using LensControlService.Interfaces;
using LensControlService.Utilities.Web;
using Microsoft.Extensions.Logging;

namespace LensControlService.CloudConnectivity.GraphQl.LocalProductCatalog;

/// <summary>
/// Fetches the files that the local product catalogue names by their path (or file: URI): copies them into the
/// destination folder, reporting their size, the bytes copied and the end.
/// </summary>
public sealed class LocalProductCatalogFileDownloader(ILogger<LocalProductCatalogFileDownloader> logger) : IWebFileDownloader
{
    public event Action<long>? Started;
    public event Action<long>? ProgressChanged;
    public event Action? Canceled;
    public event Action<string>? Succeeded;
    public event Action<string>? Failed;

    public async Task DownloadAsync(string url, string destinationDirectory, CancellationToken cancellationToken)
    {
        string source = Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : url;
        // An existing file of that name is overwritten by File.Create.
        string destination = Path.Combine(destinationDirectory, Path.GetFileName(source));
        try
        {
            Directory.CreateDirectory(destinationDirectory);
            await using (var input = File.OpenRead(source))
            await using (var output = File.Create(destination))
            {
                // Started gets the source's full length before any byte is copied.
                Started?.Invoke(input.Length);
                await WebFileDownloader.CopyAsync(input, output, ProgressChanged, cancellationToken);
            }

            logger.LogInformation("Copied {Source} to {Destination}", source, destination);
            // Raised only after both streams are closed, so the destination is complete on disk.
            Succeeded?.Invoke(destination);
        }
        catch (OperationCanceledException)
        {
            // The streams are already closed here, so the partly written file can be deleted.
            File.Delete(destination);
            Canceled?.Invoke();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogError(ex, "Copying {Source} failed", source);
            Failed?.Invoke(ex.Message);
        }
    }
}
