/*
 * Turns policy JSON from the cloud into setting-update events on the subscription bus for each
 * mapped device. The constructor loads a value-translation map from DataModel/DeviceSetting.json.
 * Process parses the policy, stores the raw payload per lens device ID and publishes telemetry
 * configuration. It then clears locked settings per device and sends each schema section through
 * PolicySettingsHelper property maps, publishing scalar, compound and Mtr updates, with audio
 * last. AddOrUpdateDevice must have mapped a lens ID to a device ID before any device-specific
 * event is sent, because unmapped IDs are skipped silently; ReapplyStoredPolicy replays a stored
 * payload for one device.
 */
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;
using LensControlService.DeviceSettingsPolicies.DataModel;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace LensControlService.DeviceSettingsPoliciesService
{
    /// <summary>
    /// All mutable state is held in ConcurrentDictionary instances; DeviceSettingsMap is only
    /// replaced in the constructor.
    /// </summary>
    public sealed class DeviceSettingsPolicyProcessor
    {
        private readonly ILogger<DeviceSettingsPolicyProcessor> logger;
        private readonly ISubscription subscription;
        /// <summary>
        /// Outer key is a device setting name, inner map goes from a policy value to the value sent
        /// to the device; GetSettingValue reads it. It is null if the file holds the JSON literal
        /// null.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentDictionary<string, string>> DeviceSettingsMap { get; set; }
        /// <summary>
        /// Uses the default case-sensitive comparer. Lookups elsewhere try only the lowercase and
        /// uppercase forms of a lens ID, so an entry is found only when it was stored in one of
        /// those two casings.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> lensDeviceIdToDeviceIdMapping = new();
        
        /// <summary>
        /// Stores the latest received policy data per device ID (as string references lens service IDs).
        /// Used to re-apply settings when a device reconnects.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> latestPolicyPerDevice = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Wait before requesting the Mtr settings list after Mtr updates are published: 10000 ms,
        /// which is 10 seconds.
        /// </summary>
        private readonly int delayTimeinMs = 10000;

        /// <summary>
        /// Reads and parses the mapping file synchronously; an exception from either step is not
        /// caught, so construction fails.
        /// </summary>
        public DeviceSettingsPolicyProcessor(ILogger<DeviceSettingsPolicyProcessor> logger, ISubscription subscription, IFileSystem fileSystem)
        {
            this.logger = logger;
            this.subscription = subscription;
            // Resolved against the application base directory, not the current working directory.
            string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataModel", "DeviceSetting.json");
            var fileContents = fileSystem.ReadAllText(filePath);
            DeviceSettingsMap = JsonSerializer.Deserialize<ConcurrentDictionary<string, ConcurrentDictionary<string, string>>>(fileContents);
            LogMapperValues();
        }

        /// <summary>
        /// Provide settings mapping values for 'Trace-level' log on initialization
        /// </summary>
        private void LogMapperValues()
        {
            // Returns early so the text is never built when trace logging is off.
            if (!logger.IsEnabled(LogLevel.Trace) || DeviceSettingsMap == null)
            {
                return;
            }

            StringBuilder logMapper = new StringBuilder();
            // The Select lambda only runs because Count enumerates the sequence. Count covers
            // settings with a non-empty inner map, e.g. {"A":{"x":"y"},"B":{}} logs one section
            // and a total of 1.
            int mappedValuesCount = DeviceSettingsMap.Where(setting => setting.Value != null && !setting.Value.IsEmpty)
                .Select(setting =>
                {
                    logMapper.AppendLine($"Mapping values for setting: \"{setting.Key}\"");
                    setting.Value.ToList().ForEach(option =>
                    {
                        logMapper.AppendLine($"Key: \"{option.Key}\", Value: \"{option.Value}\"");
                    });

                    logMapper.AppendLine();
                    return setting;
                })
                .Count();

            // Length is non-zero only if at least one setting passed the filter, so an all-empty
            // map logs nothing.
            if (logMapper.Length > 0)
            {
                logMapper.AppendLine($"End of mapping values, total settings mapped: {mappedValuesCount}");
                logger.LogTrace("{LogMapper}", logMapper);
            }
        }

        /// <summary>
        /// Overwrites any earlier device ID for the same lens ID; the key keeps the casing it was
        /// given.
        /// </summary>
        public void AddOrUpdateDevice(string lensDeviceId, string deviceId)
        {
            lensDeviceIdToDeviceIdMapping[lensDeviceId] = deviceId;
        }

        /// <summary>
        /// Re-applies the most recently stored policy data for a specific device when it reconnects.
        /// This ensures settings are restored without waiting for the next policy push from the cloud.
        /// </summary>
        /// <param name="lensDeviceId">The Lens device ID that was stored as part of the last policy.</param>
        public void ReapplyStoredPolicy(string lensDeviceId)
        {
            // Nothing is stored until a cloud-originated Process call lists this device, or after
            // ClearStoredPolicies; in both cases this is a no-op.
            if (!latestPolicyPerDevice.TryGetValue(lensDeviceId, out var storedPolicyData))
            {
                return;
            }

            logger.LogInformation("Re-applying stored policy for reconnected device {LensDeviceId}", lensDeviceId);
            // The target ID limits every per-device step to this device and stops the payload from
            // being stored again.
            Process(storedPolicyData, lensDeviceId);
        }

        /// <summary>
        /// Clear all stored device policies.
        /// </summary>
        public void ClearStoredPolicies()
        {
            latestPolicyPerDevice.Clear();
        }

        /// <summary>
        /// Entry point for cloud pushes: a null target means every device ID in the policy, and the
        /// payload is stored for each of them.
        /// </summary>
        public void Process(string policyData)
        {
            Process(policyData, null);
        }

        /// <summary>
        /// With a null target the same list instance is returned. Otherwise the result is a
        /// case-insensitive filter that can be empty when the policy does not list the device.
        /// Telemetry configuration and Mtr updates are still published in that case.
        /// </summary>
        private static List<string> SelectDeviceIds(List<string> deviceIds, string targetLensDeviceId)
        {
            return targetLensDeviceId == null
                ? deviceIds
                : deviceIds.Where(id => string.Equals(id, targetLensDeviceId, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        private void Process(string policyData, string targetLensDeviceId)
        {
            logger.LogTrace("Received PolicyData from cloud: {PolicyData}", policyData);

            // A JSON null literal gives null and ends processing; malformed JSON throws here and
            // is not caught.
            var policy = JsonSerializer.Deserialize<C10Policy>(policyData, DefaultJsonOptions.DeserializeLensCloudStringKeyValuePairs);
            if (policy == null)
            {
                return;
            }

            // Store the latest policy data per device (as it references lens service IDs)
            foreach (var deviceId in targetLensDeviceId == null ? policy.GetDeviceIds() : new List<string>())
            {
                latestPolicyPerDevice[deviceId] = policyData;
            }

            // A policy without this section is still stored, but nothing is applied.
            var polySchema = policy.Input?.Com?.Poly;
            if (polySchema == null)
            {
                return;
            }

            // Extract serialized setting property names from LockedCapabilities so we can pass them
            // through to the event/command that the device service handles.
            var lockedPolySchema = policy.LockedCapabilities?.Com?.Poly;
            // Stays null when there are no LockedCapabilities, so every update is published with
            // LockSetting false.
            List<string> lockedSettingNames = null;
            if (lockedPolySchema != null)
            {
                // Collects the property-map keys whose locked value is not blank across eight
                // sections. These keys are later compared with the raw map keys of updates, before
                // translation to device setting names.
                lockedSettingNames = new List<object>
                {
                    lockedPolySchema.VideoPolicyUpdates,
                    lockedPolySchema.AudioPolicyUpdates,
                    lockedPolySchema.CustomPolicyUpdates,
                    lockedPolySchema.GeneralSettingsPolicyUpdate,
                    lockedPolySchema.DiagnosticsPolicyUpdate,
                    lockedPolySchema.CallControlUpdates,
                    lockedPolySchema.WirelessSettingsUpdate,
                    lockedPolySchema.DisplayPolicyUpdates,
                }.Where(policy => policy != null)
                .SelectMany(policy => new PolicySettingsHelper(policy).GetPropertiesMap()?.
                    Where(kvp => !string.IsNullOrWhiteSpace(kvp.Value)).Select(kvp => kvp.Key) ?? Array.Empty<string>())
                .ToList();
            }

            // Always process telemetry settings if Management schema is present
            if (polySchema.ManagementSchema != null)
            {
                // Runs before locked settings are cleared and before any setting update from this
                // policy.
                ProcessTelemetrySettings(SelectDeviceIds(policy.GetDeviceIds(), targetLensDeviceId), polySchema.ManagementSchema);
            }

            // PolyPerimeter sits inside VideoPolicyUpdates but is processed as its own section.
            // Audio is left out here and handled at the end; PresenterTracking goes through the
            // compound path.
            var policyUpdates = new List<object>
            {
                polySchema.VideoPolicyUpdates,
                polySchema.VideoPolicyUpdates?.PolyPerimeter,
                polySchema.CustomPolicyUpdates,
                polySchema.GeneralSettingsPolicyUpdate,
                polySchema.DiagnosticsPolicyUpdate,
                polySchema.CallControlUpdates,
                polySchema.WirelessSettingsUpdate,
                polySchema.DisplayPolicyUpdates,
            };

            // The empty collection expression means no Mtr work when MtrUpdate is absent.
            var mtrPolicyUpdates = polySchema.MtrUpdate is null ? [] : new List<object>
            {
                polySchema.MtrUpdate.Mirivo,
                polySchema.MtrUpdate.AudioService,
                polySchema.MtrUpdate.CameraSnapshot
            };

            // Sections listed here are sent as one compound value rather than one event per
            // property.
            var compoundPolicyUpdates = new List<object>
            {
                polySchema.VideoPolicyUpdates?.PresenterTracking
            };

            // Computed once and shared by every section below.
            var lensDeviceIds = SelectDeviceIds(policy.GetDeviceIds(), targetLensDeviceId);
            foreach (var deviceId in lensDeviceIds)
            {
                // ClearLockedSettings for each mapped device is published before any setting
                // update from this call.
                ClearAndUpdateLockedSettings(deviceId);
            }

            foreach (var policy1 in policyUpdates)
            {
                if (policy1 == null)
                {
                    continue;
                }

                // Each non-null section is published on its own; a section with no values only
                // logs.
                ProcessPolicyUpdate(lensDeviceIds, policy1, lockedSettingNames);
            }

            foreach (var compoundPolicy in compoundPolicyUpdates)
            {
                if (compoundPolicy == null)
                {
                    continue;
                }

                ProcessCompoundPolicyUpdate(lensDeviceIds, compoundPolicy);
            }

            foreach (var mtrPolicy in mtrPolicyUpdates)
            {
                if (mtrPolicy == null)
                {
                    continue;
                }

                // Mtr updates ignore the device list. Each section also schedules its own delayed
                // fetch, so three present sections give three MtrSettingsRequested events after
                // the delay.
                ProcessMtrPolicyUpdate(mtrPolicy);
            }

            if (polySchema.AudioPolicyUpdates != null)
            {
                // Audio goes last and applies its own ANC/Transparency filtering before
                // publishing.
                ProcessAudioSettings(lensDeviceIds, polySchema.AudioPolicyUpdates, lockedSettingNames);
            }
        }

        /// <summary>
        /// Processes telemetry configuration from the Management schema.
        /// </summary>
        /// <param name="lensDeviceIds">Collection of Lens device IDs to apply settings to.</param>
        /// <param name="management">The Management schema containing reporting settings.</param>
        private void ProcessTelemetrySettings(List<string> lensDeviceIds, ManagementSchema management)
        {
            // The count can be zero; the configuration event below is still published.
            logger.LogDebug("Processing telemetry settings for {DeviceCount} devices", lensDeviceIds.Count);

            // Nullable: passed unchanged to the configuration event, but GetValueOrDefault turns
            // null into false for the per-device event.
            bool? reportsEnabled = management.ReportsEnabled;
            string reportsServer = management.ReportsServer;

            logger.LogDebug(
                "Configuring telemetry: Enabled={Enabled}, Server={Server}",
                reportsEnabled,
                reportsServer ?? "default");

            // Configure device service telemetry (non-device-specific, goes to all devices)
            subscription.Publish(new TelemetryConfigurationRequested
            {
                Enabled = reportsEnabled,
                ServerUrl = reportsServer
            });

            // Also publish Zoo entity update for telemetry consent tracking
            foreach (var deviceId in lensDeviceIds)
            {
                // DeviceId here is the lens device ID from the policy, not translated through
                // lensDeviceIdToDeviceIdMapping, so unmapped devices are included too.
                subscription.Publish(new TelemetryZooEntityUpdateRequested
                {
                    DeviceId = deviceId,
                    ReportsEnabled = reportsEnabled.GetValueOrDefault(),
                    ReportsServer = reportsServer
                });
            }
        }

        private void ProcessAudioSettings(List<string> lensDeviceIds, AudioPolicyUpdates audioPolicy, List<string> lockedSettingNames = null)
        {
            // The guard avoids building the joined string when debug logging is off.
            if (logger.IsEnabled(LogLevel.Debug))
            {
                string devicesJoined = string.Join(", ", lensDeviceIds);
                logger.LogDebug("Processing Audio settings policy for [{LensDeviceIds}]", devicesJoined);
            }

            var helper = new PolicySettingsHelper(audioPolicy);
            var settingsList = helper.GetPropertiesMap();

            // A section whose values are all blank or missing publishes nothing.
            if (settingsList == null || settingsList.All(setting => string.IsNullOrWhiteSpace(setting.Value)))
            {
                logger.LogDebug("No values were found for Audio settings policy");
                return;
            }
            
            // Workaround: In audio policy, when either ANC Mode or Transparency Mode is set to Off, it may cause issues where the other mode does not get applied correctly. This checks for audio policy with a state where one of "ANC Mode" or "Transparency Mode" is set to "Off" and the other is not "Off", we can assume that the device is trying to set one mode to "off" while setting other although "Off" value is default for Audio policy.
            if (settingsList.TryGetValue("ANC Mode", out var ancModeValue) &&
                settingsList.TryGetValue("Transparency Mode", out var transparencyModeValue))
            {
                // Example: ANC Mode "Off" with Transparency Mode "On" removes ANC Mode, so only
                // Transparency Mode is published. If both are "Off", or neither is, both keys
                // stay. Comparisons ignore case.
                logger.LogDebug("Found Anc Mode value: {AncModeValue} and Transparency Mode value: {TransparencyModeValue}", ancModeValue, transparencyModeValue);
                if (string.Equals(ancModeValue, "Off", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(transparencyModeValue, "Off", StringComparison.OrdinalIgnoreCase))
                {
                    settingsList.Remove("ANC Mode");
                    logger.LogDebug("Removed Anc Mode setting because it is 'Off' while Transparency Mode is not 'Off'");
                }
                else if (string.Equals(transparencyModeValue, "Off", StringComparison.OrdinalIgnoreCase) &&
                         !string.Equals(ancModeValue, "Off", StringComparison.OrdinalIgnoreCase))
                {
                    settingsList.Remove("Transparency Mode");
                    logger.LogDebug("Removed Transparency Mode setting because it is 'Off' while Anc Mode is not 'Off'");
                }
            }

            PublishSetSettingsEvents(lensDeviceIds, settingsList, lockedSettingNames);
        }

        /// <summary>
        /// Unlike other sections, there is no all-blank check; blank entries are filtered while
        /// publishing and the delayed fetch is always scheduled.
        /// </summary>
        private void ProcessMtrPolicyUpdate<T>(T policy)
        {
            logger.LogDebug($"Processing MtrSchema settings policy for MTR application");
            var helper = new PolicySettingsHelper(policy);
            var mtrSettingsList = helper.GetPropertiesMap();
            PublishSetMtrSettingsEvents(mtrSettingsList);
            PublishFetchMtrSettingsListRequest();
        }

        private void PublishFetchMtrSettingsListRequest()
        {
            // Fetch MTR settings list after a delay of 10 seconds to ensure that the resulted settings are applied.
            Task.Run(async () =>
            {
                await Task.Delay(delayTimeinMs);
                subscription.Publish(new MtrSettingsRequested());
            });
        }

        private void PublishSetMtrSettingsEvents(Dictionary<string, string> mtrSettingsList)
        {
            foreach (var setting in mtrSettingsList)
            {
                if (!String.IsNullOrWhiteSpace(setting.Value) && !String.IsNullOrWhiteSpace(setting.Key))
                {
                    // Value is an object: "true" or "FALSE" become booleans, and any other text
                    // stays a string. Entries with a blank key or value are skipped.
                    subscription.Publish(new MtrSettingUpdateRequested()
                    {
                        Name = setting.Key,
                        Value = bool.TryParse(setting.Value, out bool boolValue) ? boolValue : setting.Value
                    });
                }
            }
        }

        /// <summary>
        /// T is the static type of the argument; at the call in Process the list is
        /// List&lt;object&gt;, so the logged PolicyType is Object.
        /// </summary>
        private void ProcessPolicyUpdate<T>(List<string> lensDeviceIds, T policy, List<string> lockedSettingNames = null)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                string devicesJoined = string.Join(", ", lensDeviceIds);
                logger.LogDebug("Processing {PolicyType} settings policy for [{LensDeviceIds}]", typeof(T).Name, devicesJoined);
            }

            var helper = new PolicySettingsHelper(policy);
            var settingsList = helper.GetPropertiesMap();

            if (settingsList == null || settingsList.All(setting => string.IsNullOrWhiteSpace(setting.Value)))
            {
                logger.LogDebug("No values were found for {PolicyType} settings policy", typeof(T).Name);
                return;
            }
            PublishSetSettingsEvents(lensDeviceIds, settingsList, lockedSettingNames);
        }

        /// <summary>
        /// Processes compound settings (like Presenter Tracking) that need to be sent as lists
        /// of BusListSettingsValueCompound rather than individual scalar values.
        /// </summary>
        private void ProcessCompoundPolicyUpdate(List<string> lensDeviceIds, object policy)
        {
            // The runtime type is used because the argument is typed object; its class-level
            // attribute names the compound setting.
            var schemaType = policy.GetType();
            var helper = new PolicySettingsHelper(policy);
            var settingsList = helper.GetPropertiesMap();
            
            if (settingsList == null || settingsList.All(setting => string.IsNullOrWhiteSpace(setting.Value)))
            {
                logger.LogDebug("No values were found for {PolicyType} compound settings policy", schemaType.Name);
                return;
            }

            // Get the setting name from the class
            string settingName = schemaType.GetCustomAttribute<SettingNameAttribute>()?.Name;
            
            // Without a SettingName attribute on the class, the section is dropped with a warning.
            if (string.IsNullOrEmpty(settingName))
            {
                logger.LogWarning("Could not determine compound setting name for {PolicyType} - missing SettingName attribute", schemaType.Name);
                return;
            }

            // Build the list of compound values from the policy properties
            // The policy properties map to the individual settings within the compound
            var compoundValues = new List<BusListSettingsValueCompound>();
            
            // Each non-blank property is renamed to the SettingName found by searching the
            // schemas. The first schema in SchemaSettingProperties order that matches wins, and
            // properties with no name are dropped.
            foreach (var setting in settingsList.Where(kvp => !string.IsNullOrWhiteSpace(kvp.Value)))
            {
                // Find the setting name for this property
                var prop = SchemaSettingProperties<SettingNameAttribute>(setting.Key)
                    .FirstOrDefault(prop => !string.IsNullOrEmpty(prop?.Name));
                var compoundSettingName = prop?.Name;
                
                if (!string.IsNullOrEmpty(compoundSettingName))
                {
                    compoundValues.Add(new BusListSettingsValueCompound
                    {
                        Name = compoundSettingName,
                        Value = setting.Value
                    });
                }
            }

            // Reached when every non-blank property failed to resolve to a name.
            if (compoundValues.Count == 0)
            {
                logger.LogWarning("No valid values found for compound {PolicyType}", schemaType.Name);
                return;
            }

            if (logger.IsEnabled(LogLevel.Debug))
            {
                string devicesJoined = string.Join(", ", lensDeviceIds);
                logger.LogDebug("Processing compound {SettingName} settings policy for [{LensDeviceIds}]", settingName, devicesJoined);
            }

            try
            {
                foreach (var lensDeviceId in lensDeviceIds)
                {
                    // The same compoundValues list instance goes into every device's event.
                    if (lensDeviceIdToDeviceIdMapping.TryGetValue(lensDeviceId.ToLower(), out var deviceId) ||
                        lensDeviceIdToDeviceIdMapping.TryGetValue(lensDeviceId.ToUpper(), out deviceId))
                    {
                        if (logger.IsEnabled(LogLevel.Debug))
                        {
                            var valuesJson = JsonSerializer.Serialize(compoundValues);
                            logger.LogDebug("Requesting compound {SettingName} setting update with {CompoundValueCount} values for device {DeviceId}: {CompoundValues}",
                                settingName, compoundValues.Count, deviceId, valuesJson);
                        }

                        // No scalar value is sent; AutoMode is false and LockSetting keeps its
                        // default.
                        subscription.Publish(new DeviceSettingUpdateRequested()
                        {
                            DeviceId = deviceId,
                            SettingName = settingName,
                            SettingValue = null,
                            SettingValueCompound = compoundValues,
                            AutoMode = false,
                            Source = UpdateRequestSource.Policy
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the remaining devices of this section; later sections are
                // still processed.
                logger.LogError(ex, "Error while requesting compound setting update");
            }
        }

        /// <summary>
        /// The main per-device publisher: one DeviceSettingUpdateRequested per eligible setting per
        /// mapped device, with optional locking and auto-mode.
        /// </summary>
        private void PublishSetSettingsEvents(List<string> lensDeviceIds, Dictionary<string, string> settingsList, List<string> lockedSettingNames = null)
        {
            try
            {
                foreach (var lensDeviceId in lensDeviceIds)
                {
                    if (lensDeviceIdToDeviceIdMapping.TryGetValue(lensDeviceId.ToLower(), out var deviceId) ||
                        lensDeviceIdToDeviceIdMapping.TryGetValue(lensDeviceId.ToUpper(), out deviceId))
                    {
                        foreach (var setting in settingsList)
                        {
                            // HasLinkedAutoModeValue runs first, so autoValue is set even for a
                            // non-blank value. Example: Brightness "" with its linked auto key
                            // "true" is published with value null and AutoMode true.
                            if (HasLinkedAutoModeValue(setting.Key, settingsList, out bool autoValue) ||
                                !String.IsNullOrWhiteSpace(setting.Value))
                            {
                                string settingName = setting.Key;
                                // Checked against the raw key before translation, using
                                // List.Contains with ordinal, case-sensitive matching.
                                bool lockSetting = lockedSettingNames != null && lockedSettingNames.Contains(settingName);
                                var prop = SchemaSettingProperties<SettingNameAttribute>(setting.Key)
                                    .FirstOrDefault(prop => !string.IsNullOrEmpty(prop?.Name));
                                var policySettingName = prop?.Name;
                                // A key whose resolved SettingName is this marker is never
                                // published on its own; it can only reach the device as the
                                // AutoMode flag of a setting that names it.
                                if (!string.Equals(policySettingName, "__AutoModeSetting__"))
                                {
                                    if (!string.IsNullOrEmpty(policySettingName))
                                    {
                                        // Without a SettingName attribute, the raw map key is used
                                        // as the device setting name.
                                        settingName = policySettingName;
                                    }

                                    // Translation is looked up under the device setting name, not
                                    // the raw key.
                                    var settingValue = GetSettingValue(settingName, setting.Value);
                                    logger.LogDebug(
                                        "Requesting {SettingName} setting update to {SettingValue} (auto: {AutoMode}) for device {DeviceId}",
                                        settingName, settingValue, autoValue, deviceId);
                                    
                                    subscription.Publish(new DeviceSettingUpdateRequested()
                                    {
                                        DeviceId = deviceId,
                                        SettingName = settingName,
                                        SettingValue = settingValue,
                                        AutoMode = autoValue,
                                        LockSetting = lockSetting,
                                        Source = UpdateRequestSource.Policy
                                    });

                                    // Additionally publish device-reset request when Restore Defaults is requested
                                    if (settingName == "Restore Defaults")
                                    {
                                        subscription.Publish(new DeviceResetRequested()
                                        {
                                            DeviceId = deviceId
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // One failure aborts the remaining settings and devices of this section.
                logger.LogError(ex, "Error while requesting setting update");
            }
        }

        /// <summary>
        /// Example: with a map entry "X":{"On":"1"}, ("X","On") gives "1", ("X","Off") gives "Off"
        /// and ("X"," ") gives null. Inner keys use the default case-sensitive comparer, and a
        /// mapped result is returned even if it is blank.
        /// </summary>
        public string GetSettingValue(string settingName, string value)
        {
            if (DeviceSettingsMap != null && DeviceSettingsMap.TryGetValue(settingName, out var settingOptions))
            {
                if (value != null && settingOptions.TryGetValue(value, out var settingValue))
                {
                    return settingValue;
                }
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// Retrieves a specific attribute from a setting across the known policy schemas.
        /// Per schema, the property is first looked up by its SettingNameAttribute,
        /// otherwise by its property name.
        /// </summary>
        /// <param name="settingName">The given setting being filtered</param>
        /// <typeparam name="T">The attribute type to search for</typeparam>
        /// <returns>The requested attribute per schema containing the setting (null where the property lacks it)</returns>
        private static IEnumerable<T> SchemaSettingProperties<T>(string settingName) where T : Attribute
        {
            // Reflection runs on every call, with no caching. A schema contributes only if a
            // property's SettingName equals the name, or else a property has that exact name. A
            // matched property without attribute T yields null, which callers skip with
            // prop?.Name.
            return new Type[]
                {
                    typeof(CallControlUpdate),
                    typeof(VideoPolicyUpdates),
                    typeof(AudioPolicyUpdates),
                    typeof(CustomPolicyUpdates),
                    typeof(GeneralUpdateSchema),
                    typeof(WirelessSettingsSchema),
                    typeof(PolyPerimeterUpdate),
                    typeof(PresenterTrackingUpdate),
                    typeof(DisplayPolicyUpdates),
                }
                .Select(type => type.GetProperties().FirstOrDefault(p => p.GetCustomAttribute<SettingNameAttribute>()?.Name == settingName) ??
                                type.GetProperty(settingName))
                .Where(prop => prop != null)
                .Select(prop => prop.GetCustomAttributes(typeof(T), true).OfType<T>().FirstOrDefault());
        }

        private void ClearAndUpdateLockedSettings(string lensDeviceId)
        {
            // A lens ID with no mapping in either casing publishes no clear.
            if (!lensDeviceIdToDeviceIdMapping.TryGetValue(lensDeviceId.ToLower(), out var deviceId) &&
                        !lensDeviceIdToDeviceIdMapping.TryGetValue(lensDeviceId.ToUpper(), out deviceId))
            {
                return;
            }

            subscription.Publish(new ClearLockedSettings()
            {
                DeviceId = deviceId
            });
        }

        private bool HasLinkedAutoModeValue(string settingName, Dictionary<string, string> settingsList, out bool autoModeValue)
        {
            autoModeValue = false;

            // Takes the first schema match whose AutoModeSetting is non-empty; that value is the
            // key of a sibling entry in the same settings map.
            var autoModeSetting = SchemaSettingProperties<AutoModeSettingAttribute>(settingName)
                .FirstOrDefault(prop => !string.IsNullOrEmpty(prop?.AutoModeSetting))
                ?.AutoModeSetting;

            // Returns false, leaving autoModeValue false, when no link exists or the linked value
            // is missing or blank.
            if (string.IsNullOrEmpty(autoModeSetting) ||
                !settingsList.TryGetValue(autoModeSetting, out var autoModeValueString) ||
                string.IsNullOrWhiteSpace(autoModeValueString))
            {
                return false;
            }

            // Only "true" in any casing gives true. Other non-blank text such as "1" still returns
            // true, so the setting is published with AutoMode false.
            autoModeValue = string.Equals(autoModeValueString.ToLower(), "true");
            return true;
        }
    }
}
