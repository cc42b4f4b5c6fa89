/*
 * Persists device records under one data directory: an id list plus one properties file per
 * device, both written through the object database, and a per-device key/value settings file
 * written through the file system. Loading historical devices reads the id list and then each
 * device's file. When the list is missing or empty, it migrates from older layouts: first a file
 * holding an array of devices, then loose device_ files. It then writes a fresh id list so later
 * loads take the normal path. Most public methods log errors and swallow them, returning null, an
 * empty list or nothing, but LoadHistoricalDevicesAsync rethrows.
 */
using System.Collections.Immutable;
using System.Text.Json;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;
using LensControlService.Utilities.Logging;
using LensControlService.Utilities.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.Devices
{
    /// <summary>
    /// Every file it touches is named from serviceProgramDataPath plus a fixed name or the device_
    /// prefix, so all callers share one directory layout.
    /// </summary>
    internal sealed class DevicesDatabase : IDevicesDatabase
    {
        private readonly ILogger<DevicesDatabase> _logger;
        /// <summary>
        /// Used for the device id list and for writing device properties files; settings files and
        /// legacy reads go through _fileSystem directly instead.
        /// </summary>
        private readonly IObjectDatabase _database;
        private readonly IFileSystem _fileSystem;
        private readonly string serviceProgramDataPath;

        /// <summary>
        /// Shared by properties files (device_{id}), settings files
        /// (device_{id}_PERSISTED_SETTINGS) and the legacy scan pattern, so changing it orphans
        /// existing files on disk.
        /// </summary>
        private const string DevicePropertiesFileNamePrefix = "device_";
        private const string DevicesFileName = "devicesList";

        public DevicesDatabase(ILogger<DevicesDatabase> logger, IObjectDatabase database, IFileSystem fileSystem, IOptions<ConstantsOptions> constantsOptions)
        {
            _logger = logger;
            _database = database;
            _fileSystem = fileSystem;
            // Read once at construction; later changes to the options are not picked up by this
            // instance.
            serviceProgramDataPath = constantsOptions.Value.ServiceProgramDataPath;
        }

        /// <summary>
        /// Read-modify-write of the device's settings dictionary: an existing key is overwritten, a
        /// new key is added, and all other keys are kept. Failures are only logged, so the caller
        /// cannot tell whether the value was stored.
        /// </summary>
        public async Task SaveSettingAsync(string deviceId, string settingName, string settingValue, CancellationToken cancellationToken)
        {
            // Declared outside the try so the error log can report the path, which stays empty if
            // building the path itself throws.
            var filePath = "";
            try
            {
                filePath = GetSettingsFilePath(deviceId);

                var settings = new Dictionary<string, string>();

                if (_fileSystem.FileExists(filePath))
                {
                    var existingContent = await _fileSystem.ReadAllTextAsync(filePath, cancellationToken);
                    // A file containing the JSON literal null deserializes to null and is replaced
                    // by an empty dictionary, so the write still succeeds.
                    settings = JsonSerializer.Deserialize<Dictionary<string, string>>(existingContent) ?? new Dictionary<string, string>();
                }

                settings[settingName] = settingValue;
                // The whole file is rewritten, not appended to; two concurrent calls for the same
                // device can each read the old content, and the later write wins.
                var updatedContent = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
                await _fileSystem.WriteAllTextAsync(filePath, updatedContent, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save device settings to database: \"{DevicesFileName}\"", filePath);
            }
        }

        /// <summary>
        /// Returns null in three cases: no settings file, no such key, or any read or parse error.
        /// Callers cannot tell these cases apart.
        /// </summary>
        public async Task<string?> LoadSettingAsync(string deviceId, string settingName, CancellationToken cancellationToken)
        {
            var filePath = "";
            try
            {
                filePath = GetSettingsFilePath(deviceId);
                if (!_fileSystem.FileExists(filePath))
                {
                    return null;
                }

                var fileContent = await ReadAllTextFromFileAsync(filePath, cancellationToken);
                var settings = JsonSerializer.Deserialize<Dictionary<string, string>>(fileContent) ?? new Dictionary<string, string>();
                return settings.TryGetValue(settingName, out var value) ? value : null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load device settings from database: \"{DevicesFileName}\"", filePath);
                return null;
            }
        }

        /// <summary>
        /// Removes only the properties file device_{id}; the _PERSISTED_SETTINGS file for the same
        /// device is left in place. The existence check sits outside the try, so an exception from
        /// it reaches the caller.
        /// </summary>
        public async Task DeleteDeviceFileAsync(string deviceId, CancellationToken cancellationToken)
        {
            var deviceFilesPath = Path.Combine(serviceProgramDataPath, DevicePropertiesFileNamePrefix + deviceId);
            if (!_fileSystem.FileExists(deviceFilesPath))
            {
                return;
            }

            try
            {
                _fileSystem.DeleteFile(deviceFilesPath);
                _logger.LogInformation("[{DeviceId}] Deleted device file", deviceId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[{DeviceId}] Failed to delete device file", deviceId);
            }
        }

        /// <summary>
        /// Example: data path D and id cam1 give D combined with device_cam1_PERSISTED_SETTINGS.
        /// </summary>
        internal string GetSettingsFilePath(string deviceId)
        {
            return Path.Combine(serviceProgramDataPath, DevicePropertiesFileNamePrefix + deviceId + "_PERSISTED_SETTINGS");
        }

        /// <summary>
        /// Returns devices in the order of the input ids. Null or empty ids, ids whose file is
        /// missing or unreadable, and ids that fail to load are dropped, and one failure does not
        /// stop the rest.
        /// </summary>
        public async Task<List<DeviceData>> LoadDevicePropertiesAsync(List<string> deviceIds, CancellationToken cancellationToken)
        {
            if (deviceIds == null || !deviceIds.Any())
            {
                return new List<DeviceData>();
            }

            var result = new List<DeviceData>();

            foreach (var deviceId in deviceIds)
            {
                if (!string.IsNullOrEmpty(deviceId))
                {
                    try
                    {
                        var deviceData = await LoadSingleDeviceAsync(deviceId, cancellationToken);
                        if (deviceData != null)
                        {
                            result.Add(deviceData);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error loading device file for ID {DeviceId}", deviceId);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Writes the id list first, then every device file at once with Task.WhenAll. If the list
        /// save throws, no device files are written; any error is logged and not rethrown.
        /// </summary>
        public async Task SaveDevicesToDatabaseAsync(IImmutableList<DeviceData> deviceProperties, CancellationToken cancellationToken)
        {
            // The perf logger is disposed when the method returns, so the timing covers the list
            // save and all device saves.
            using var perfLogger = new PerformanceLogger(_logger, nameof(SaveDevicesToDatabaseAsync), LogLevel.Trace);
            try
            {
                _logger.LogDebug("Saving devices to database \"{DevicesFileName}\"", DevicesFileName);

                // Extract device IDs once to avoid multiple enumeration
                var deviceIds = deviceProperties.Select(x => x.DeviceId).ToList();

                // Save device IDs list
                await _database.SaveAsync<List<string>>(deviceIds, DevicesFileName, cancellationToken, serviceProgramDataPath);
                _logger.LogDebug("Saved {DevicesCount} devices to database \"{DevicesFileName}\"", deviceProperties.Count, DevicesFileName);

                // Save individual device properties
                await Task.WhenAll(deviceProperties.Select(oneDeviceProperties =>
                    _database.SaveAsync(oneDeviceProperties, DevicePropertiesFileNamePrefix + oneDeviceProperties.DeviceId, cancellationToken, serviceProgramDataPath)).ToList());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save devices to database: \"{DevicesFileName}\"", DevicesFileName);
            }
        }

        /// <summary>
        /// Rewrites the full id list from deviceProperties but writes the properties file of only
        /// the device matching deviceId, so the list stays in step while other device files keep
        /// their current content.
        /// </summary>
        public async Task SaveDeviceToDatabaseAsync(IImmutableList<DeviceData> deviceProperties, string deviceId, CancellationToken cancellationToken)
        {
            using var perfLogger = new PerformanceLogger(_logger, "SaveDeviceToDatabase", LogLevel.Trace);

            // Extract device IDs once at the start to avoid multiple enumeration
            var allDeviceIds = deviceProperties.Select(p => p.DeviceId).ToList();


            try
            {
                _logger.LogDebug("Saving one device to database \"{DevicesFileName}\"", DevicesFileName);

                // Save the complete device IDs list
                if (_logger.IsEnabled(LogLevel.Trace))
                {
                    var serialized = JsonSerializer.Serialize(allDeviceIds, DefaultJsonOptions.SerializeForLogs);
                    _logger.LogTrace("Saving device ids to file \"{DevicesFileName}\": {SerializedDeviceIds}", DevicesFileName, serialized);
                }
                // SaveDeviceIdsListAsync logs and swallows its own failures, so the device file
                // below is still saved when the list save fails.
                await SaveDeviceIdsListAsync(allDeviceIds, cancellationToken);
                _logger.LogDebug("Saved {DevicesCount} device ids to file \"{DevicesFileName}\"", allDeviceIds.Count, DevicesFileName);

                // Find the device to save
                var device = deviceProperties.FirstOrDefault(d => d.DeviceId == deviceId);
                if (device != null)
                {
                    // Save the individual device properties
                    await _database.SaveAsync(device, DevicePropertiesFileNamePrefix + deviceId, cancellationToken, serviceProgramDataPath);
                    _logger.LogDebug("Saved device properties for {DeviceId}", deviceId);
                }
                else
                {
                    _logger.LogWarning("Device data not found for {DeviceId} in provided device properties", deviceId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save device {DeviceId} to database", deviceId);
            }
        }

        /// <summary>
        /// Loads the id list, falls back to legacy migration when it is absent or empty, drops null
        /// and empty ids, then loads each device file. Unlike the other public methods, it rethrows
        /// unexpected errors after logging them.
        /// </summary>
        public async Task<List<DeviceData>> LoadHistoricalDevicesAsync(CancellationToken cancellationToken)
        {
            using var perfLogger = new PerformanceLogger(_logger, nameof(LoadHistoricalDevicesAsync), LogLevel.Trace);

            try
            {
                _logger.LogDebug("Reading historical devices from database \"{DevicesFileName}\"", DevicesFileName);

                // Load device IDs from database
                var deviceIds = await LoadDeviceIdsListAsync(cancellationToken);

                // If no device IDs found in database, try to load from legacy files
                if (deviceIds == null || !deviceIds.Any())
                {
                    _logger.LogInformation("No device IDs found in database \"{DevicesFileName}\", scanning for individual device files (backward compatibility)", DevicesFileName);
                    deviceIds = await ScanAndMigrateLegacyDevicesAsync(cancellationToken);

                    if (deviceIds.Count > 0)
                    {
                        _logger.LogInformation("Found {Count} device files using legacy format scanning", deviceIds.Count);
                    }
                }

                // Still needed after the fallback: migration returns an empty list when it finds
                // nothing, and this branch then returns an empty result.
                if (deviceIds == null || !deviceIds.Any())
                {
                    _logger.LogWarning("No device IDs found in database \"{DevicesFileName}\" or legacy files", DevicesFileName);
                    return new List<DeviceData>();
                }

                // Debug: Log raw device IDs before filtering
                if (_logger.IsEnabled(LogLevel.Debug))
                {
                    var rawIdsList = string.Join(", ", deviceIds.Select(id => $"\"{id}\""));
                    _logger.LogDebug("Raw device IDs list: [{RawDeviceIdsList}]", rawIdsList);
                }

                // Filter out null/empty device IDs
                var validDeviceIds = deviceIds.Where(id => !string.IsNullOrEmpty(id)).ToList();
                _logger.LogDebug("Found {TotalCount} device IDs, {ValidCount} valid IDs after filtering", deviceIds.Count, validDeviceIds.Count);

                if (validDeviceIds.Count == 0)
                {
                    _logger.LogWarning("No valid device IDs found in database \"{DevicesFileName}\"", DevicesFileName);
                    return new List<DeviceData>();
                }

                // Load device properties for each device ID
                var deviceProperties = await LoadDevicePropertiesAsync(validDeviceIds, cancellationToken);

                _logger.LogDebug("Loaded {Count} device properties from {ValidCount} valid device IDs", deviceProperties.Count, validDeviceIds.Count);

                return deviceProperties;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred while loading historical devices");
                throw;
            }
        }

        #region Private Methods

        /// <summary>
        /// Null here means the list could not be read; the caller handles it exactly like an empty
        /// list.
        /// </summary>
        private async Task<List<string>?> LoadDeviceIdsListAsync(CancellationToken cancellationToken)
        {
            try
            {
                return await _database.ReadAsync<List<string>>(DevicesFileName, cancellationToken, serviceProgramDataPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load device IDs list from {FileName}", DevicesFileName);
                return null;
            }
        }


        /// <summary>
        /// Failures are logged only as warnings and never rethrown, so every caller continues even
        /// when the list is not written. ToList takes a snapshot of the ids at call time.
        /// </summary>
        private async Task SaveDeviceIdsListAsync(IEnumerable<string> deviceIds, CancellationToken cancellationToken)
        {
            try
            {
                await _database.SaveAsync(deviceIds.ToList(), DevicesFileName, cancellationToken, serviceProgramDataPath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to save device IDs list to {FileName}", DevicesFileName);
            }
        }

        /// <summary>
        /// The id is checked with SecurePath.IsSafePathComponent before it is joined into a path,
        /// and ids it rejects return null without touching the file system. A missing file or a
        /// read error also returns null.
        /// </summary>
        private async Task<DeviceData?> LoadSingleDeviceAsync(string deviceId, CancellationToken cancellationToken)
        {
            if (!SecurePath.IsSafePathComponent(deviceId))
            {
                _logger.LogWarning("Skipping loading device because id contains invalid characters: {DeviceId}", deviceId);
                return null;
            }
            var filePath = DevicePropertiesFileNamePrefix + deviceId;
            var fullFilePath = Path.Combine(serviceProgramDataPath, filePath);

            if (!_fileSystem.FileExists(fullFilePath))
            {
                _logger.LogWarning("Device file does not exist: {FilePath}", fullFilePath);
                return null;
            }

            try
            {
                var fileContent = await ReadAllTextFromFileAsync(fullFilePath, cancellationToken);
                // Errors not caught inside the deserialize helpers, such as non-JSON exceptions,
                // reach the catch below and also yield null.
                return DeserializeDeviceData(fileContent, deviceId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error reading device file for ID {DeviceId}", deviceId);
                return null;
            }
        }

        /// <summary>
        /// Returns null for a missing or unreadable file. Errors are logged only at Debug because
        /// callers use this to probe optional legacy files.
        /// </summary>
        private async Task<string?> ReadFileContentAsync(string filePath, CancellationToken cancellationToken)
        {
            if (!_fileSystem.FileExists(filePath))
            {
                return null;
            }

            try
            {
                return await ReadAllTextFromFileAsync(filePath, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Error reading file {FilePath}", filePath);
                return null;
            }
        }

        /// <summary>
        /// Writes a legacy device as its own properties file, but only when no file with that name
        /// exists yet; an existing file is kept so its current content is not replaced at startup.
        /// </summary>
        private async Task SaveDeviceFileAtomicallyAsync(DeviceData device, CancellationToken cancellationToken)
        {
            if (!SecurePath.IsSafePathComponent(device.DeviceId))
            {
                _logger.LogWarning("Skipping migration for device with invalid id characters: {DeviceId}", device.DeviceId);
                return;
            }
            var devicePropertiesFileName = DevicePropertiesFileNamePrefix + device.DeviceId;
            var targetFilePath = Path.Combine(serviceProgramDataPath, devicePropertiesFileName);
            if (_fileSystem.FileExists(targetFilePath))
            {
                // no-need to save on startup to preserve user settings
                return;
            }

            // Create temporary file path
            var tempFilePath = Path.Combine(serviceProgramDataPath, $".tmp_{Guid.NewGuid():N}.json");

            try
            {
                // Save to temporary file first
                var serializedData = JsonSerializer.Serialize(device);
                await _fileSystem.WriteAllTextAsync(tempFilePath, serializedData, cancellationToken);

                // Copy the temporary file to the target without overwriting
                _fileSystem.CopyFile(tempFilePath, targetFilePath, false);

                _logger.LogInformation("Migrated legacy device {DeviceId} to new format", device.DeviceId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed migrating legacy device file for {DeviceId:l}", device.DeviceId);
                // Rethrows so that TryMigrateLegacyDeviceListFileAsync stops processing the
                // current legacy file; the finally block still removes the temp file.
                throw;
            }
            finally
            {
                // Cleanup temp file if it exists
                try
                {
                    // A cleanup failure is only logged at Debug so that it does not hide the
                    // result or the exception of the try block.
                    if (_fileSystem.FileExists(tempFilePath))
                    {
                        _fileSystem.DeleteFile(tempFilePath);
                    }
                }
                catch (Exception cleanupEx)
                {
                    _logger.LogDebug(cleanupEx, "Failed to delete temporary file during migration: {TempFile}", tempFilePath);
                }
            }
        }


        private async Task<string> ReadAllTextFromFileAsync(string filePath, CancellationToken cancellationToken)
        {
            return await _fileSystem.ReadAllTextAsync(filePath, cancellationToken);
        }

        /// <summary>
        /// Tries the single-object layout first and the legacy array layout second; null means
        /// neither layout produced a device.
        /// </summary>
        private DeviceData? DeserializeDeviceData(string jsonContent, string deviceId)
        {
            // Try to deserialize as single device object first
            var singleDevice = TryDeserializeSingleObject(jsonContent, deviceId);
            if (singleDevice != null)
            {
                return singleDevice;
            }

            // If that fails, try to deserialize as array and find the matching device
            return TryDeserializeFromArray(jsonContent, deviceId);
        }

        private DeviceData? TryDeserializeSingleObject(string jsonContent, string deviceId)
        {
            try
            {
                // JSON holding an array throws JsonException here and falls through to the array
                // attempt. The literal null yields null and also falls through.
                var result = JsonSerializer.Deserialize<DeviceData>(jsonContent);
                if (result != null)
                {
                    _logger.LogDebug("Successfully loaded device {DeviceId} using single object format", deviceId);
                    return result;
                }
            }
            catch (JsonException)
            {
                // Not a single device object, will try array format
                _logger.LogDebug("Failed to deserialize as single object, trying array format for {DeviceId}", deviceId);
            }

            return null;
        }

        /// <summary>
        /// When no entry matches, the first array entry is returned, even though its DeviceId
        /// differs from the requested id. For example, a file for id x holding devices a and b
        /// yields device a.
        /// </summary>
        private DeviceData? TryDeserializeFromArray(string jsonContent, string deviceId)
        {
            try
            {
                var devicesList = JsonSerializer.Deserialize<List<DeviceData>>(jsonContent);

                // An empty array or the literal null gives null rather than throwing when First is
                // called below.
                if (devicesList == null || devicesList.Count == 0)
                {
                    return null;
                }

                _logger.LogDebug("Successfully loaded device {DeviceId} using legacy array format with {Count} devices", deviceId, devicesList.Count);

                // Find the device with the matching ID
                var matchingDevice = devicesList.FirstOrDefault(d => d.DeviceId == deviceId);
                if (matchingDevice != null)
                {
                    _logger.LogDebug("Found matching device {DeviceId} in legacy array format", deviceId);
                    return matchingDevice;
                }
                else
                {
                    _logger.LogWarning("No exact device ID match found in legacy array format for {DeviceId}, using first device from array", deviceId);
                    return devicesList.First();
                }
            }
            catch (JsonException jsonEx)
            {
                _logger.LogError(jsonEx, "Failed to deserialize device data for {DeviceId} in any format", deviceId);
                return null;
            }
        }

        /// <summary>
        /// The validity rules live entirely in DeviceDataJsonFormatValidator; this is only a thin
        /// wrapper used by the legacy scan.
        /// </summary>
        private bool IsValidDeviceData(string jsonContent)
        {
            return DeviceDataJsonFormatValidator.IsValid(jsonContent);
        }

        /// <summary>
        /// A missing data directory yields an empty list. A legacy device-list file takes priority,
        /// and loose device_ files are scanned only when that yields no ids. Any error ends in an
        /// empty list, never an exception.
        /// </summary>
        private async Task<List<string>> ScanAndMigrateLegacyDevicesAsync(CancellationToken cancellationToken)
        {
            try
            {
                if (!_fileSystem.DirectoryExists(serviceProgramDataPath))
                {
                    _logger.LogDebug("Service program data path does not exist: {Path}", serviceProgramDataPath);
                    return new List<string>();
                }

                // First, try to migrate legacy devices file
                var deviceIds = await TryMigrateLegacyDeviceListFileAsync(cancellationToken);
                if (deviceIds.Count > 0)
                {
                    return deviceIds;
                }

                // If no legacy file found, scan for individual device files
                var foundDeviceIds = await ScanForIndividualDeviceFilesAsync(cancellationToken);
                return foundDeviceIds;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error scanning for legacy device files in {Path}", serviceProgramDataPath);
                return new List<string>();
            }
        }

        /// <summary>
        /// Tries the file devices and then the current list file name, each read as an array of
        /// full device objects. The first file that yields at least one id is migrated and
        /// returned.
        /// </summary>
        private async Task<List<string>> TryMigrateLegacyDeviceListFileAsync(CancellationToken cancellationToken)
        {
            string[] legacyDeviceListFiles = new[]
            {
                Path.Combine(serviceProgramDataPath, "devices"),
                Path.Combine(serviceProgramDataPath, DevicesFileName)
            };

            var deviceIds = new List<string>();

            foreach (var legacyFilePath in legacyDeviceListFiles)
            {
                var fileContent = await ReadFileContentAsync(legacyFilePath, cancellationToken);
                // A missing, unreadable or empty candidate is skipped without error, and the loop
                // moves on to the next path.
                if (!string.IsNullOrEmpty(fileContent))
                {
                    try
                    {
                        var devices = JsonSerializer.Deserialize<List<DeviceData>>(fileContent);
                        if (devices?.Count > 0)
                        {
                            _logger.LogInformation("Found legacy device list file with {Count} devices", devices.Count);

                            foreach (var device in devices)
                            {
                                // Devices with empty or unsafe ids are left out of both the id
                                // list and the per-device migration.
                                if (!string.IsNullOrEmpty(device.DeviceId) && SecurePath.IsSafePathComponent(device.DeviceId))
                                {
                                    deviceIds.Add(device.DeviceId);
                                    // If this throws, the catch below ends work on the current
                                    // file. Ids already added stay in deviceIds, and the loop
                                    // moves on to the next candidate file.
                                    await SaveDeviceFileAtomicallyAsync(device, cancellationToken);
                                }
                            }

                            // Migrate to new format
                            if (deviceIds.Count > 0)
                            {
                                await SaveDeviceIdsListToNewFormatAsync(deviceIds, cancellationToken);
                                // The second candidate is never read once the first one migrates
                                // successfully.
                                return deviceIds; // Return after successfully migrating the first valid file
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Error processing potential legacy file: {FilePath}", legacyFilePath);
                    }
                }
            }

            // Reached only when neither candidate yielded an id, or after a failure part way
            // through a file; in that case the ids collected before the failure are returned
            // without a list save.
            return deviceIds;
        }

        /// <summary>
        /// Collects ids from files named device_{id} whose content passes the validator, then saves
        /// them as the id list. The device files themselves are not rewritten.
        /// </summary>
        private async Task<List<string>> ScanForIndividualDeviceFilesAsync(CancellationToken cancellationToken)
        {
            var deviceIds = new List<string>();
            // Settings files (device_{id}_PERSISTED_SETTINGS) also match this pattern, so they are
            // excluded only if the validator rejects their content.
            var deviceFiles = _fileSystem.EnumerateFiles(serviceProgramDataPath, "device_*");

            foreach (var deviceFile in deviceFiles)
            {
                var fileName = _fileSystem.GetFileName(deviceFile);

                // Check if this is a device file (starts with "device_" prefix)
                if (fileName.StartsWith(DevicePropertiesFileNamePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    // Strips the prefix: the file device_cam01 gives the id cam01. An empty
                    // remainder or an unsafe id goes to the warning branch.
                    var deviceId = fileName.Substring(DevicePropertiesFileNamePrefix.Length);

                    if (!string.IsNullOrEmpty(deviceId) && SecurePath.IsSafePathComponent(deviceId))
                    {
                        if (await IsValidDeviceFileAsync(deviceFile, cancellationToken))
                        {
                            deviceIds.Add(deviceId);
                            _logger.LogDebug("Found legacy device file: {FileName} -> Device ID: {DeviceId}", fileName, deviceId);
                        }
                    }
                    else if (_logger.IsEnabled(LogLevel.Warning))
                    {
                        _logger.LogWarning("Ignoring legacy device file with unsafe id component: {FileName}", fileName);
                    }
                }
            }

            // If we found any device files, migrate them to the new format
            if (deviceIds.Count > 0)
            {
                // Saving the list means the next load finds ids in the database and skips this
                // scan.
                await SaveDeviceIdsListToNewFormatAsync(deviceIds, cancellationToken);
            }

            return deviceIds;
        }

        /// <summary>
        /// Does nothing for an empty list, so a scan that found no devices leaves no list file
        /// behind.
        /// </summary>
        private async Task SaveDeviceIdsListToNewFormatAsync(List<string> deviceIds, CancellationToken cancellationToken)
        {
            try
            {
                if (deviceIds.Count > 0)
                {
                    await SaveDeviceIdsListAsync(deviceIds, cancellationToken);
                    _logger.LogInformation("Migrated device IDs list to new format with {Count} devices", deviceIds.Count);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to migrate device IDs list to new format");
            }
        }

        /// <summary>
        /// Returns false for a missing, empty or unreadable file, for content the validator
        /// rejects, and for any exception during the check.
        /// </summary>
        private async Task<bool> IsValidDeviceFileAsync(string filePath, CancellationToken cancellationToken)
        {
            try
            {
                var fileContent = await ReadFileContentAsync(filePath, cancellationToken);
                if (string.IsNullOrEmpty(fileContent))
                {
                    return false;
                }

                // Try to parse as JSON and verify it has required device properties.
                return IsValidDeviceData(fileContent);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not validate device file: {FilePath}", filePath);
                return false;
            }
        }

        #endregion
    }
}
