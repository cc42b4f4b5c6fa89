/*
 * Downloads a URL into a file in the destination folder, named after the URL's last path segment.
 * It raises Started with the announced length, ProgressChanged with the running byte count after
 * each chunk, and Succeeded with the file's path. A cancellation requested through the token
 * deletes the partial file and raises Canceled. Any other cancellation deletes it and raises
 * Failed. HTTP, I/O and access errors raise Failed and leave the file in place.
 */
using LensControlService.Interfaces;
using Microsoft.Extensions.Logging;

namespace LensControlService.Utilities.Web;

/// <summary>
/// Downloads the files that the Lens cloud names by their web address (the firmware archives) through the service's
/// HTTP client into the destination folder, reporting their size, the bytes received and the end.
/// </summary>
public sealed class WebFileDownloader(ILogger<WebFileDownloader> logger, IHttpClient httpClient) : IWebFileDownloader
{
    private const int ChunkSize = 64 * 1024;

    public event Action<long>? Started;
    public event Action<long>? ProgressChanged;
    public event Action? Canceled;
    public event Action<string>? Succeeded;
    public event Action<string>? Failed;

    public async Task DownloadAsync(string url, string destinationDirectory, CancellationToken cancellationToken)
    {
        string destination = Path.Combine(destinationDirectory, Path.GetFileName(new Uri(url).LocalPath));
        try
        {
            Directory.CreateDirectory(destinationDirectory);
            using var response = await httpClient.SendAsync(new HttpRequestMessage(HttpMethod.Get, url), cancellationToken);
            response.EnsureSuccessStatusCode();
            await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var output = File.Create(destination))
            {
                // Started fires only once the destination file exists; it gets 0 when the response
                // has no Content-Length.
                Started?.Invoke(response.Content.Headers.ContentLength ?? 0);
                await CopyAsync(input, output, ProgressChanged, cancellationToken);
            }

            logger.LogInformation("Downloaded {Url} to {Destination}", url, destination);
            Succeeded?.Invoke(destination);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The filter separates a cancellation the caller asked for from one raised while the
            // token is still unset.
            File.Delete(destination);
            Canceled?.Invoke();
        }
        catch (OperationCanceledException ex)
        {
            File.Delete(destination);
            logger.LogError(ex, "Downloading {Url} failed", url);
            Failed?.Invoke(ex.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            logger.LogError(ex, "Downloading {Url} failed", url);
            Failed?.Invoke(ex.Message);
        }
    }

    /// <summary>
    /// Copies a file being fetched into its destination, reporting the bytes written after each chunk.
    /// </summary>
    internal static async Task CopyAsync(Stream input, Stream output, Action<long>? progressChanged, CancellationToken cancellationToken)
    {
        var buffer = new byte[ChunkSize];
        int read;
        // A read of 0 bytes marks the end of the response stream.
        while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            // The output's length is the running total, so after two full chunks this reports
            // 131072.
            progressChanged?.Invoke(output.Length);
        }
    }
}
