namespace LensControlService.Interfaces;

/// <summary>
/// Makes the downloaders of web files; the Lens messaging registration offers it for the local product catalogue.
/// </summary>
public interface IWebFileDownloaderFactory;
