/*
 * Resolves the Mac device id lazily, preferring a cached or stored value, then a legacy id, then
 * the hardware UUID, and persists whatever it settles on.
 */
using Microsoft.Extensions.Logging;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;

namespace LensControlService.SystemInformation;

public sealed class MacDeviceIdResolver : IDeviceIdResolver
{
    ILogger<MacDeviceIdResolver> logger;
    IKeyValueDatabase keyValueDatabase;
    IMacLegacyRepository macLegacyRepository;
    IInfoHelper infoHelper;

    string deviceId;

    public MacDeviceIdResolver(ILogger<MacDeviceIdResolver> logger,
                               IKeyValueDatabase database,
                               IMacLegacyRepository macLegacyRepository,
                               IInfoHelper infoHelper)
    {
        this.logger = logger;
        this.keyValueDatabase = database;
        this.macLegacyRepository = macLegacyRepository;
        this.infoHelper = infoHelper;

        deviceId = string.Empty;
    }

    public string DeviceId
    {
        get
        {
            // A blank, whitespace or "undefined" cache falls back to the key-value database, and a
            // valid stored value is returned as is.
            if (!IsValidDeviceId(deviceId))
            {
                deviceId = keyValueDatabase.Read(nameof(DeviceId));
            }

            if (IsValidDeviceId(deviceId))
            {
                return deviceId;
            }

            // Neither the cache nor the database held a usable id, so the legacy repository is
            // tried before the info helper is asked for the hardware UUID.
            deviceId = macLegacyRepository.LegacyDeviceId;
            if (!IsValidDeviceId(deviceId))
            {
                deviceId = infoHelper.GetInformationUUID();
                logger.LogInformation("Generated DeviceId [{Deviceid}] client application", deviceId);
            }

            // Quotes are stripped only from legacy or generated ids, so "ABC" with quotes becomes
            // ABC. Saving the id makes the next call take the database path.
            deviceId = deviceId.Trim('"');
            keyValueDatabase.Save(nameof(DeviceId), deviceId);
            return deviceId;
        }
        set => deviceId = value;
    }
    private bool IsValidDeviceId(string deviceId) => !string.IsNullOrWhiteSpace(deviceId) && deviceId != "undefined";

    public Task<string> ResolveDeviceIdAsync()
    {
        return Task.FromResult(DeviceId);
    }
}
