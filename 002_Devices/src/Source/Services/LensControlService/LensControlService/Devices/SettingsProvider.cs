/*
 * Keeps, for one attached device, a table of setting configs keyed by setting name. A config can
 * override how a setting is read, written, listed and reported on change, and the device
 * operations are the fallback when a name has no config or its config returns null. The
 * constructor subscribes to device-wide change events, loads relationship configs from the
 * registry, then adds specialized configs, merging a specialized config into a relationship config
 * of the same name. Single reads, list reads and change events all end with status-based disabling
 * from the current device statuses and then policy-lock enablement from the locked settings
 * storage. Dispose unhooks the events and disposes each config in the table.
 */
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Device.Certificates;
using LensControlService.Devices.Helpers;
using LensControlService.Devices.Settings;
using LensControlService.Events;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LensControlService.Devices
{
    internal sealed class SettingsProvider : ISettingsProvider, IDisposable
    {
        private readonly IDeviceOperations deviceOperations;
        private readonly IGraphQlQuery graphQlQuery;
        private readonly IDeviceEvents deviceEvents;
        private readonly IAttachedDevice device;
        private readonly IDevicesDatabase devicesDatabase;
        private readonly ILockedSettingsStorage lockedSettingsStorage;
        private readonly ILogger<SettingsProvider> logger;
        private bool disposed;

        public event Action<Setting>? SettingChanged;
        internal readonly Dictionary<string, SettingConfigBase> SettingConfigs = [];
        /// <summary>
        /// Maps device-level setting names that a compound config stands in for to that config.
        /// These names are hidden and disabled on read, and their change events go to the compound
        /// config. They stay out of SettingConfigs, so list processing and Dispose touch the
        /// compound config only once.
        /// </summary>
        private readonly Dictionary<string, SettingConfigBase> physicalSettingInterceptors = [];

        // accumulated device statuses e.g. HearThrough rear mic occluded
        private HashSet<SettingStatus> deviceStatuses = [];

        public SettingsProvider(
            ILoggerFactory loggerFactory,
            IAttachedDevice device,
            IDeviceOperations deviceOperations,
            IGraphQlQuery graphQlQuery,
            IDeviceEvents deviceEvents,
            ISubscription subscription,
            ICertificatesUtilities certificatesUtilities,
            IServiceProvider serviceProvider,
            ISettingConfigRegistry settingConfigRegistry,
            IDevicesDatabase devicesDatabase)
        {
            logger = loggerFactory.CreateLogger<SettingsProvider>();

            this.deviceOperations = deviceOperations;
            this.graphQlQuery = graphQlQuery;

            this.deviceEvents = deviceEvents;
            this.device = device;
            this.devicesDatabase = devicesDatabase;
            // Resolved before the configs are built because the mute reminder compound config and
            // the policy-lock checks both read it.
            lockedSettingsStorage = serviceProvider.GetRequiredService<ILockedSettingsStorage>();

            // Every attached device's updates arrive through this event, so OnDeviceSettingChanged
            // filters by path. Dispose removes it with an equal delegate, which matches because
            // the target and method are the same.
            deviceEvents.SettingChanged += new Action<SettingChangeEventData>(OnDeviceSettingChanged);

            // The registry is disposed when this block ends, after its configs have been moved
            // into SettingConfigs, so it is not kept.
            using (settingConfigRegistry)
            {
                var relationshipDefinition = SettingRelationshipDefinitionProvider.GetDefinition();

                // Registrations are applied before ownership is transferred so the relationship
                // configs exist when they are handed over.
                settingConfigRegistry.ApplyRegistrations(relationshipDefinition.Registrations);
                // Keep lifecycle owned by this instance by avoiding retained parent/child references
                // inside config objects after ownership is transferred to SettingsProvider.
                foreach ((string parentName, SettingConfigBase child) in settingConfigRegistry.TransferOwnership(relationshipDefinition.DescendantsByParent))
                {
                    // Relationship configs must be added before the specialized configs below.
                    // AddOneSettingConfigToDictionary merges only in that order and throws in any
                    // other.
                    AddOneSettingConfigToDictionary(child);
                }

                //
                // Add setting configs to the list
                //

                AddSettingConfigsToDictionary(
                    new FirmwareVersionSettingConfig("Firmware Version", deviceOperations),
                    new DiagnosticsAudioTestSettingConfig("Audio Test"),
                    new LanguageSelectionSettingConfig(loggerFactory, "Language Selection", deviceOperations, subscription),
                    new ReadOnlySettingConfig("Quick Start URL", (d) => d.Properties.ProductQuickStartUrl),
                    new ReadOnlySettingConfig("User Guide URL", (d) => d.Properties.ProductUserGuideUrl),
                    new FactoryResetSettingConfig("Factory Reset", deviceOperations),
                    new RestoreDefaultsSettingConfig("Restore Defaults", deviceOperations),
                    new RebootSettingConfig("Reboot", deviceOperations),
                    new RestartDeviceSettingConfig("Restart Device", deviceOperations),
                    new InstallDeviceCertificateSettingConfig("Install Cert", deviceOperations, certificatesUtilities),
                    new CreateDeviceCertificateSettingConfig("CreateCSR", deviceOperations, subscription),
                    new DeleteDeviceCertificateSettingConfig("CA Delete CA Type", deviceOperations),
                    new ChangeDevicePasswordAdminSettingConfig("Change password", deviceOperations, subscription),
                    new BluetoothRemoteDeviceImageConfig("Bluetooth Remote Device Image", graphQlQuery),
                    new CameraTrackingModeSettingConfig("Camera Tracking Mode", deviceOperations),
                    new WifiSettingConfig(loggerFactory, "WiFi", deviceOperations),
                    new WlanEnableSettingConfig("WLAN Enable"),
                    new WlanCapabilitySettingConfig("WLAN Capability"),
                    new WifiAvailableSSIDInfoSettingConfig(loggerFactory, serviceProvider, "WiFi Available SSID Info", deviceOperations),
                    new AncModeSettingConfig("ANC Mode", deviceOperations),
                    new TransparencyModeSettingConfig("Transparency Mode", deviceOperations),
                    new AncTransparencyStateSettingConfig("ANC Transparency State", deviceOperations),
                    new AncModeAdvancedSettingConfig(string.Join(' ', ["ANC Mode", "Advanced"]), deviceOperations),
                    new TransparencyModeAdvancedSettingConfig(string.Join(' ', ["Transparency Mode", "Advanced"]), deviceOperations),
                    new AncModeBoolSettingConfig(string.Join(' ', ["ANC Mode", "Bool"]), deviceOperations),
                    new TransparencyModeBoolSettingConfig(string.Join(' ', ["Transparency Mode", "Bool"]), deviceOperations),
                    new CustomButtonSettingConfig("Custom Button", deviceOperations),
                    new CustomButtonProviderSettingConfig("Custom Button Provider", deviceOperations),
                    new CustomButtonBehaviorSettingConfig("Custom Button Behavior", deviceOperations),
                    new EarCushionSettingConfig("Ear Cushion Type", deviceOperations),
                    new AALAcousticIncidentReportSettingConfig(loggerFactory, "AAL Acoustic Incident Report", subscription),
                    new AntiStartleStandardSettingConfig("Anti Startle", deviceOperations),
                    new AntiStartleEnhancedSettingConfig("Anti-Startle", deviceOperations),
                    new AntiStartleCombinedSettingConfig("Anti Startle 2", deviceOperations),
                    new CustomButtonMicrosoftTeamsRunningStateSettingConfig("Custom Button Microsoft Teams Running State", deviceOperations),
                    new FavoritesSettingConfig("Favorites"),
                    new InstaDockClearSettingConfig("InstaDock Clear", deviceOperations),
                    new WriteOnlySettingConfig("Delete All Paired Devices", deviceOperations),
                    new ProvisionServerSettingConfig("Provision Server", deviceOperations),
                    new PolyPerimeterEnableSettingConfg("Valnenex Perimeter - Enable"),
                    new ConnectionIndicationSettingConfig("Connection Indication", deviceOperations),
                    new ConnectionSettingConfig("Connection", deviceOperations, loggerFactory),
                    new AntiFlickerSettingConfig("Anti-flicker (50Hz / 60Hz) solution", deviceOperations, devicesDatabase, loggerFactory),
                    new MuteReminderCompoundSettingConfig("Mute Reminder Compound", deviceOperations, lockedSettingsStorage),
                    new KeepLinkUpSettingConfig("Keep Link Up", devicesDatabase, loggerFactory));

                // Looked up by the same literal name it was registered with, so renaming either
                // one makes this indexer throw KeyNotFoundException. Both physical names share
                // this one instance.
                SettingConfigBase muteReminderCompoundSettingConfig = SettingConfigs["Mute Reminder Compound"];
                physicalSettingInterceptors["Mute Reminder"] = muteReminderCompoundSettingConfig;
                physicalSettingInterceptors["Mute Reminder Time"] = muteReminderCompoundSettingConfig;
            }
        }

        /// <summary>
        /// The config's GetAsync is tried first. With no config, or a null task or null result, the
        /// setting is read from the device. Example: "Firmware Version" comes from its config,
        /// while a name with no config comes straight from deviceOperations. Interceptor names are
        /// then hidden, and status disabling and policy lock are applied.
        /// </summary>
        public async Task<Setting> GetSettingAndUpdateMetadataAsync(string deviceId, string settingName, CancellationToken cancellationToken)
        {
            SettingConfigs.TryGetValue(settingName, out var settingConfig);
            Task<Setting?> task = settingConfig != null ? settingConfig.GetAsync(deviceId, device) : Task.FromResult<Setting?>(null);
            // Guards against GetAsync returning a null Task instead of a Task with a null result;
            // awaiting a null Task would throw.
            task ??= Task.FromResult<Setting?>(null);

            // The cancellation token reaches only the device fallback, not the config read.
            var setting = await task ?? await deviceOperations.GetSettingAsync(deviceId, settingName, cancellationToken);

            // Hides "Mute Reminder" and "Mute Reminder Time" so only the compound setting is
            // offered for them.
            if (physicalSettingInterceptors.ContainsKey(settingName))
            {
                setting.Meta.Visible = false;
                setting.Meta.Enabled = false;
            }

            // Policy lock runs last and only turns Enabled off, so a locked setting stays disabled
            // whatever the status disabler decided.
            SettingDisabler.TryUpdateEnablementAndStatuses(setting, deviceStatuses);
            ApplyPolicyLockEnablement(setting);

            return setting;
        }

        public async Task<string> CheckFirmwareUpdateAsync(string deviceId, CancellationToken cancellationToken)
        {
            return await deviceOperations.CheckFirmwareUpdateAsync(deviceId, cancellationToken);
        }

        public async Task<bool> SendFirmwareUpdateRequestAsync(string deviceId, CancellationToken cancellationToken)
        {
            return await deviceOperations.SendFirmwareUpdateRequestAsync(deviceId, cancellationToken);
        }

        public async Task<List<Setting>> GetSettingsAsync(string deviceId, bool includeCurrentSettingValues, CancellationToken cancellationToken)
        {
            var settings = await deviceOperations.GetSettingsAsync(deviceId, includeCurrentSettingValues, cancellationToken);
            // The device's list goes through the same pipeline as lists passed to
            // ApplySettingRelationshipsAsync.
            return await ApplyRelationshipPipelineAsync(settings, includeCurrentSettingValues);
        }

        public async Task<List<Setting>> ApplySettingRelationshipsAsync(List<Setting> settings)
        {
            // Callers must pass a list that already carries current values, since configs are told
            // includesCurrentValues is true.
            return await ApplyRelationshipPipelineAsync(settings, includesCurrentValues: true);
        }

        /// <summary>
        /// First the policy lock is applied. Then each config in the table gets the whole list in
        /// turn and may change it, using the primary bus id rather than any caller id. After that
        /// come status disabling and tracking-mode visibility, and last a sort by name.
        /// </summary>
        private async Task<List<Setting>> ApplyRelationshipPipelineAsync(List<Setting> settings, bool includesCurrentValues)
        {
            ApplyPolicyLockEnablement(settings);

            foreach (var settingConfig in SettingConfigs.Values)
            {
                await settingConfig.UpdateSettingListAsync(device.PrimaryConnectionBusDeviceId, device, settings, includesCurrentValues);
            }

            SettingDisabler.TryUpdateEnablementAndStatuses(settings, deviceStatuses);
            TrackingModeDependentSettingsVisibilityProcessor.TryUpdate(settings);

            // Returns a new list sorted by Name, not the list that was passed in.
            return settings
                .OrderBy(x => x.Name)
                .ToList();
        }

        /// <summary>
        /// Three tiers decide the result: the config's SetAsync, then its synchronous Set if
        /// SetAsync returned null, then a device write. Example: if SetAsync returns null and Set
        /// returns false, false is returned and the device is not written.
        /// </summary>
        public async Task<bool> SetSettingAsync(DeviceSettingRequestData data, CancellationToken cancellationToken)
        {
            SettingConfigs.TryGetValue(data.SettingName, out var settingConfig);
            bool? setResult = null;
            if (settingConfig != null)
            {
                var asyncResult = await settingConfig.SetAsync(data, device, cancellationToken);
                setResult = asyncResult ?? settingConfig.Set(data, device);
            }

            if (setResult != null)
            {
                return setResult.Value;
            }

            // The result is true once the device write completes without throwing.
            await deviceOperations.SetSettingAsync(data, cancellationToken);
            return true;
        }

        /// <summary>
        /// Handles each config's SettingChanged event and is also called for device events. Being
        /// async void, an exception it let escape would surface on the thread pool and could end
        /// the process, so every failure is logged here instead.
        /// </summary>
        public async void OnSettingChangedAsync(Setting changedSetting)
        {
            try
            {
                var setting = await InterceptOnSettingChangedAsync(changedSetting);
                SettingChanged?.Invoke(setting);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error processing setting changed event for {SettingName}", changedSetting?.Name);
            }
        }

        /// <summary>
        /// Does nothing for names without a config; device-level possible values are not updated
        /// here.
        /// </summary>
        public async Task UpdatePossibleValuesAsync(string deviceId, string settingName, List<string> possibleValues, CancellationToken cancellationToken)
        {
            SettingConfigs.TryGetValue(settingName, out var settingConfig);
            if (settingConfig != null)
            {
                await settingConfig.SetPossibleValuesAsync(possibleValues, device, cancellationToken);
            }
        }

        /// <summary>
        /// Only a non-blank name with PolicyLocked triggers work, and the status itself is not
        /// stored here. The re-read takes lock state from lockedSettingsStorage, so that storage
        /// must already reflect the change.
        /// </summary>
        public async Task AddSettingMetadataStatusAsync(string settingName, SettingStatus status, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(settingName) || status != SettingStatus.PolicyLocked)
            {
                return;
            }

            await NotifyAboutChangedSettingsAsync([settingName]);
        }

        /// <summary>
        /// Same rule as adding: only the re-read and the event are done, and whether the lock shows
        /// depends on lockedSettingsStorage at that moment.
        /// </summary>
        public async Task RemoveSettingMetadataStatusAsync(string settingName, SettingStatus status, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(settingName) || status != SettingStatus.PolicyLocked)
            {
                return;
            }

            await NotifyAboutChangedSettingsAsync([settingName]);
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in "Dispose(bool disposing)" method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeat calls no-ops.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                UnsubscribeDeviceSettingChangedEvent();
                foreach (var settingConfig in SettingConfigs.Values)
                {
                    // Each entry in the table is unhooked, merged wrappers included. A
                    // relationship config replaced by a merge was already unhooked when it was
                    // merged.
                    settingConfig.SettingChanged -= new Action<Setting>(OnSettingChangedAsync);
                    settingConfig.Dispose();
                }
            }
            disposed = true;
        }

        /// <summary>
        /// Affected names are worked out from the old and new sets before the old set is replaced.
        /// The input is copied, so later changes the caller makes to its own set do not change the
        /// statuses used here.
        /// </summary>
        public async Task UpdateStatusesForDisablingSettingsAsync(HashSet<SettingStatus> statuses)
        {
            var affectedSettings = SettingDisabler.GetSettingsAffectedByTheStatusChange(deviceStatuses, statuses);
            var newStatuses = new HashSet<SettingStatus>();
            foreach (var item in statuses)
            {
                newStatuses.Add(item);
            }

            deviceStatuses = newStatuses;
            await NotifyAboutChangedSettingsAsync(affectedSettings);
        }

        #region Private

        private void UnsubscribeDeviceSettingChangedEvent()
        {
            deviceEvents.SettingChanged -= new Action<SettingChangeEventData>(OnDeviceSettingChanged);
        }

        private void OnDeviceSettingChanged(SettingChangeEventData data)
        {
            // Accept events only for own device.
            // All incoming setting updates for all attached devices are routed to device root node.
            if (data.Path != device.PrimaryConnectionBusDeviceId)
            {
                return;
            }

            OnSettingChangedAsync(data.Setting);
            return;
        }

        private async Task<Setting> InterceptOnSettingChangedAsync(Setting changedSetting)
        {
            // A config keyed by the name wins over an interceptor. A physical mute reminder change
            // goes to the compound config, which may return a different setting, and that setting
            // is the one raised.
            if (SettingConfigs.TryGetValue(changedSetting.Name, out var settingConfig) ||
                physicalSettingInterceptors.TryGetValue(changedSetting.Name, out settingConfig))
            {
                changedSetting = await settingConfig.OnSettingChangedAsync(changedSetting, device);
            }

            SettingDisabler.TryUpdateEnablementAndStatuses(changedSetting, deviceStatuses);
            ApplyPolicyLockEnablement(changedSetting);

            return changedSetting;
        }

        private void ApplyPolicyLockEnablement(List<Setting> settings)
        {
            foreach (var setting in settings)
            {
                ApplyPolicyLockEnablement(setting);
            }
        }

        private void ApplyPolicyLockEnablement(Setting? setting)
        {
            if (setting is null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(setting.Name))
            {
                return;
            }

            if (IsSettingLockedByPolicy(setting.Name) == false)
            {
                return;
            }

            var meta = setting.Meta;

            var statuses = new List<SettingStatus>();
            // Union removes duplicates, so applying the lock repeatedly keeps a single
            // PolicyLocked entry. Example: [X] becomes [X, PolicyLocked], and [X, PolicyLocked]
            // stays unchanged.
            statuses.AddRange(setting.Meta.Statuses.Union([SettingStatus.PolicyLocked]).ToList());

            meta.Statuses = [.. statuses];
            setting.Meta.Enabled = false;
        }

        /// <summary>
        /// A setting is locked if the storage locks it for this device. The compound setting is
        /// also locked if either of the two physical settings it covers is locked.
        /// </summary>
        private bool IsSettingLockedByPolicy(string settingName)
        {
            if (lockedSettingsStorage.IsLocked(device.DeviceId, settingName))
            {
                return true;
            }

            if (settingName != "Mute Reminder Compound")
            {
                return false;
            }

            return lockedSettingsStorage.IsLocked(device.DeviceId, "Mute Reminder")
                   || lockedSettingsStorage.IsLocked(device.DeviceId, "Mute Reminder Time");
        }

        private void AddSettingConfigsToDictionary(params SettingConfigBase[] settingConfigs)
        {
            foreach (var settingConfig in settingConfigs)
            {
                AddOneSettingConfigToDictionary(settingConfig);
            }
        }

        /// <summary>
        /// A name already in the table is accepted only when the existing config is a relationship
        /// config and the incoming one is not; the two are then wrapped in a MergedSettingConfig.
        /// Two relationship configs, two specialized configs, or a specialized config followed by a
        /// relationship config all log an error and throw.
        /// </summary>
        private void AddOneSettingConfigToDictionary(SettingConfigBase settingConfig)
        {
            if (SettingConfigs.TryGetValue(settingConfig.SettingName, out var existingSettingConfig))
            {
                bool existingIsRelationshipConfig = existingSettingConfig is ParentSettingConfig or ChildSettingConfig;
                bool incomingIsRelationshipConfig = settingConfig is ParentSettingConfig or ChildSettingConfig;

                if (existingIsRelationshipConfig && !incomingIsRelationshipConfig)
                {
                    // The handler moves from the replaced config to the wrapper now in the table,
                    // because Dispose unhooks only table entries.
                    existingSettingConfig.SettingChanged -= new Action<Setting>(OnSettingChangedAsync);
                    var mergedSettingConfig = new MergedSettingConfig(settingConfig.SettingName, existingSettingConfig, settingConfig);
                    mergedSettingConfig.SettingChanged += new Action<Setting>(OnSettingChangedAsync);
                    SettingConfigs[settingConfig.SettingName] = mergedSettingConfig;
                    return;
                }

                logger.LogError(
                    "Attempted to register duplicate setting config for '{SettingName}'. Existing type: '{ExistingType}', incoming type: '{IncomingType}'.",
                    settingConfig.SettingName,
                    existingSettingConfig.GetType().Name,
                    settingConfig.GetType().Name);

                throw new InvalidOperationException(
                    $"Setting '{settingConfig.SettingName}' is already registered as '{existingSettingConfig.GetType().Name}' " +
                    $"and cannot be merged with '{settingConfig.GetType().Name}'. " +
                    $"Only relationship config first, then specialized config is supported for the same key.");
            }

            settingConfig.SettingChanged += new Action<Setting>(OnSettingChangedAsync);
            // Add cannot meet a duplicate here because the branch above returns or throws for
            // existing names.
            SettingConfigs.Add(settingConfig.SettingName, settingConfig);
        }

        /// <summary>
        /// Names are handled one at a time. Each is re-read for the primary bus id with no
        /// cancellation and then raised. An exception stops the remaining names and reaches the
        /// caller.
        /// </summary>
        private async Task NotifyAboutChangedSettingsAsync(IEnumerable<string> affectedSettingNames)
        {
            foreach (string settingName in affectedSettingNames)
            {
                Setting setting = await GetSettingAndUpdateMetadataAsync(device.PrimaryConnectionBusDeviceId, settingName, CancellationToken.None);

                SettingChanged?.Invoke(setting);
            }
        }

        #endregion Private
    }
}
