using System.Collections.Concurrent;

namespace LensControlService.CloudConnectivity.GraphQl.LocalProductCatalog;

/// <summary>
/// Reads the local product catalogue: a folder per product id holding its firmware archive and rules.
/// </summary>
public interface ILocalProductCatalogReader
{
    ConcurrentDictionary<string, LocalProductCatalogEntry> ReadAllFirmwareAvailable();
}
