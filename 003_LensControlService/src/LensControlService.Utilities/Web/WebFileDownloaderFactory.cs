using LensControlService.Interfaces;

namespace LensControlService.Utilities.Web;

/// <summary>
/// The factory of web file downloaders that the Lens messaging registration offers; nothing asks it for one yet.
/// </summary>
public sealed class WebFileDownloaderFactory : IWebFileDownloaderFactory;
