/*
 * Image download retry settings and cache lifetime; each value is zero unless configured.
 */
namespace LensControlService.Utilities.ConfigurationOptions;

public sealed class ImageDownloaderOptions
{
    public int MaxRetryDownloadImageCount { get; set; }
    public double RetryDownloadImageDelayInMinutes { get; set; }
    public double ImageCacheLifetimeInDays { get; set; }
}
