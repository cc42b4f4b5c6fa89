/*
 * Reads values that an earlier Mac application stored, one file per key, under a folder taken from
 * configuration. Every failure is reduced to an empty string, so callers never see an exception
 * and treat "" as "no value".
 */
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.Utilities;

/// <summary>
/// Reads what the earlier Mac application kept, one file per key, in its Application Support folder
/// (Constants:MacOSLibraryApplicationSupportLegacyPath).
/// </summary>
public sealed class MacLegacyRepository : IMacLegacyRepository
{
    private readonly ILogger<MacLegacyRepository> logger;
    private readonly string legacyPath;

    public MacLegacyRepository(ILogger<MacLegacyRepository> logger, IOptions<ConstantsOptions> constants)
    {
        this.logger = logger;
        legacyPath = constants.Value.MacOSLibraryApplicationSupportLegacyPath;
    }

    public string LegacyDeviceId => Read("DeviceId");

    /// <summary>
    /// Builds the file path from the configured folder and the key, so a key of "DeviceId" reads
    /// the file named DeviceId in that folder.
    /// </summary>
    private string Read(string key)
    {
        // When the folder setting is blank, Read returns an empty string without touching the
        // disk.
        if (string.IsNullOrWhiteSpace(legacyPath))
        {
            return string.Empty;
        }

        try
        {
            string file = Path.Combine(legacyPath, key);
            // Trimming whitespace first lets the quotes be stripped afterwards, so file content of
            // "abc123" inside quotes followed by a newline becomes abc123. A missing file also
            // yields "".
            return File.Exists(file) ? File.ReadAllText(file).Trim().Trim('"') : string.Empty;
        }
        catch (Exception ex)
        {
            // Any read failure, such as missing permissions, is logged as a warning and turned
            // into an empty string.
            logger.LogWarning(ex, "Could not read the legacy {Key}", key);
            return string.Empty;
        }
    }
}
