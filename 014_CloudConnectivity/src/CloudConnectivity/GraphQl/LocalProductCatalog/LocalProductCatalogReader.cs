/*
 * Scans the configured product catalog folder and turns each PID subfolder that holds both a
 * firmware archive and a rules file into a catalog entry. Only subfolders with hex names,
 * optionally prefixed with 0x, are kept, and every call rebuilds the map from disk without
 * caching.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.Interfaces;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.CloudConnectivity.GraphQl.LocalProductCatalog;

/// <inheritdoc/>
public sealed class LocalProductCatalogReader : ILocalProductCatalogReader
{
    private ILogger<LocalProductCatalogReader> logger;
    private IFileSystem fileSystem;
    private readonly string localProductCatalogPath;

    /// <summary>
    /// Constructor for the LocalProductCatalogReader.
    /// </summary>
    public LocalProductCatalogReader(ILogger<LocalProductCatalogReader> logger, IFileSystem fileSystem, IOptions<LensOptions> lensOptions)
    {
        this.logger = logger;
        this.fileSystem = fileSystem;
        localProductCatalogPath = lensOptions.Value.ProductCatalogPath;
    }

    /// <inheritdoc/>
    public ConcurrentDictionary<string, LocalProductCatalogEntry> ReadAllFirmwareAvailable()
    {
        // Keys ignore case; on a case-sensitive file system where both "0a3b" and "0A3B" exist,
        // the first one listed wins through TryAdd.
        ConcurrentDictionary<string, LocalProductCatalogEntry> catalogData = new(StringComparer.OrdinalIgnoreCase);
        System.Collections.Generic.IReadOnlyList<string> pidDirectories = fileSystem.GetDirectories(localProductCatalogPath);

        if (!pidDirectories.Any())
        {
            logger.LogWarning("No PID folder available for path {Localproductcatalogpath}", localProductCatalogPath);
            return catalogData;
        }

        // Accepts names like "0A3B" or "0x0a3b"; names such as "readme" or a bare "0x" are dropped
        // before any file is read.
        Regex hexRegex = new("^(0x[a-fA-F0-9]+|[a-fA-F0-9]+)$");
        pidDirectories = [.. pidDirectories.Where(x => hexRegex.IsMatch(fileSystem.GetFileName(x)))];

        foreach (string? pidDirectory in pidDirectories)
        {
            System.Collections.Generic.IReadOnlyList<string> directoryFilePaths = fileSystem.GetFiles(Path.Combine(localProductCatalogPath, pidDirectory));
            if (directoryFilePaths.Any())
            {
                LocalProductCatalogEntry entry = new();
                foreach (string? path in directoryFilePaths)
                {
                    string fileName = fileSystem.GetFileName(path);
                    // File names are compared case-sensitively, so "DFU.zip" is not recognized;
                    // any other files in the folder are skipped.
                    if (fileName == LocalProductCatalogFileNames.Firmware)
                    {
                        entry.PathToFirmwareFile = path;
                    }
                    else if (fileName == LocalProductCatalogFileNames.RulesJson)
                    {
                        // A malformed rules.json makes JsonSerializer throw, which ends the whole
                        // scan; a file holding just null leaves Rules null, and the folder is
                        // skipped below.
                        RulesJson? rules = JsonSerializer.Deserialize<RulesJson?>(fileSystem.ReadAllText(path), DefaultJsonOptions.Deserialize);
                        entry.Rules = rules;
                    }
                }

                // Dropping entries that lack either file guarantees consumers a non-null Rules and
                // a firmware path.
                if (!string.IsNullOrWhiteSpace(entry.PathToFirmwareFile) && entry.Rules is not null)
                {
                    _ = catalogData.TryAdd(fileSystem.GetFileName(pidDirectory), entry);
                }
            }
        }

        return catalogData;
    }
}
