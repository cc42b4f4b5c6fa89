using LensControlService.ValnenexDeviceApi;
using Microsoft.Extensions.Logging;
using LensControlService.Events;
using LensControlService.Devices.Device;
using LensControlService.Utilities.Device;
using LensControlService.LensServiceApi.Messages;
using DeviceLibraries = LensControlService.DeviceLibraries;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Setting configuration handler for device language selection settings.
/// </summary>
/// <remarks>
/// This class specifically handles language selection settings for devices,
/// managing how language settings are retrieved and updated based on device firmware version and
/// device capabilities. It extends the base SettingConfigBase class.
/// </remarks>
internal sealed class LanguageSelectionSettingConfig : SettingConfigBase
{
	private readonly DeviceLibraries.IDeviceOperations deviceOperations;
	private readonly ILogger<LanguageSelectionSettingConfig> logger;
	private readonly ISubscription subscription;
	/// <summary>
	/// Cloud firmware version cached by GetAsync and OnSettingChangedAsync. It stays null until one
	/// of them resolves a non-empty version, and Set sends it as the DFU firmware version.
	/// </summary>
	private string? currentFirmwareVersion;
	/// <summary>
	/// Stays empty until SetPossibleValuesAsync runs. While it is empty, Set rejects every language
	/// and GetLanguages offers only the current value.
	/// </summary>
	private IEnumerable<LanguageCode> possibleLanguages = [];

	/// <summary>
	/// Initializes a new instance of the LanguageSelectionSettingConfig class.
	/// </summary>
	/// <param name="loggerFactory">The logger factory to use for this instance.</param>
	/// <param name="settingName">The name of the setting this configuration handles.</param>
	/// <param name="deviceOperations">The device operations interface for communicating with the device.</param>
	/// <param name="subscription">The event subscription for publishing language-related events.</param>
	internal LanguageSelectionSettingConfig(ILoggerFactory loggerFactory, string settingName, DeviceLibraries.IDeviceOperations deviceOperations, ISubscription subscription) : base(settingName)
	{
		logger = loggerFactory.CreateLogger<LanguageSelectionSettingConfig>();
		this.deviceOperations = deviceOperations;
		this.subscription = subscription;
	}

	/// <summary>
	/// Retrieves the language selection setting for the specified device with appropriate meta values.
	/// </summary>
	/// <remarks>
	/// When the firmware version differs from the cached value, publishes a <c>LanguagesReadRequested</c>
	/// event requesting a refresh of the possible language list. Falls back to <c>device.FirmwareVersion</c>
	/// if the device does not support the Firmware Version setting.
	/// </remarks>
	/// <param name="deviceId">The device identifier used in setting lookup operations</param>
	/// <param name="device">The device instance to retrieve the setting from</param>
	/// <returns>The language selection setting with meta values, or null if the setting is not supported</returns>
	public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
	{
		Setting? existingLanguageSetting;
		try
		{
			// Returning null on SettingNotSupportedException lets the caller skip this setting
			// instead of failing the whole read.
			existingLanguageSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, SettingName, CancellationToken.None);
		}
		catch (DeviceLibraries.SettingNotSupportedException)
		{
			logger.LogInformation("Language Selection setting not supported for device {DeviceId}, skipping", device.PrimaryConnectionBusDeviceId);
			return null;
		}

		// A missing setting returns before any firmware lookup, so no LanguagesReadRequested event
		// is published.
		if (existingLanguageSetting is null)
		{
			return null;
		}

		// Once a version is cached, GetAsync no longer queries the device for it. Only
		// OnSettingChangedAsync rereads the firmware version every time.
		var cloudFirmwareVersion = currentFirmwareVersion;

		if (string.IsNullOrEmpty(cloudFirmwareVersion))
		{
			try
			{
				// Read by bus device id through deviceOperations, unlike OnSettingChangedAsync,
				// which asks the device itself.
				cloudFirmwareVersion = (await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Firmware Version", CancellationToken.None))?.ValueString;
			}
			catch (DeviceLibraries.SettingNotSupportedException)
			{
				logger.LogInformation("Firmware Version setting not supported for device {DeviceId}, falling back to device property: {FirmwareVersion}", device.PrimaryConnectionBusDeviceId, device.FirmwareVersion);
				cloudFirmwareVersion = device.FirmwareVersion;
			}
		}

		// Resolve the firmware version to the one used on the cloud portal.
		cloudFirmwareVersion = FuzzyCloudFirmwareMatcher.ResolveCloudFirmwareVersion(
			cloudFirmwareVersion, device.FirmwareComponentsVersions.SetId, logger, device.PrimaryConnectionBusDeviceId);

		// Publishes only when the resolved version differs from the cache, so repeated reads on
		// the same firmware raise the event once. An empty result leaves the cache unchanged.
		if (!string.IsNullOrEmpty(cloudFirmwareVersion) && cloudFirmwareVersion != currentFirmwareVersion)
		{
			// The cache is updated before publishing, so a later GetAsync sees the new version and
			// does not publish again.
			currentFirmwareVersion = cloudFirmwareVersion;

			subscription.Publish(new Events.Events.DeviceLanguages.LanguagesReadRequested()
			{
				DeviceId = device.DeviceId,
				FirmwareVersion = cloudFirmwareVersion,
				LensProductId = device.LensProductId,
				PrimaryConnectionBusDeviceId = device.PrimaryConnectionBusDeviceId,
				IsLanguageChangeForbidden = device.IsLanguageChangeForbidden,
				CurrentValue = (existingLanguageSetting.Value?.ToString() ?? "").ToLanguageCode()
			});
		}

		// Meta is replaced rather than merged. Enabled is the inverse of
		// IsLanguageChangeForbidden.
		return existingLanguageSetting with
		{
			Meta = new BusListSettingsMetadata
			{
				PossibleValues = GetLanguages(existingLanguageSetting),
				Enabled = !device.IsLanguageChangeForbidden,
				Type = "enum"
			}
		};
	}

	/// <summary>
	/// Updates the setting list with a specific meta value configuration for language settings.
	/// </summary>
	/// <remarks>
	/// UpdateSettingList handles the transformation of language settings after they've been read,
	/// adding appropriate meta values based on firmware version and current value.
	/// </remarks>
	/// <param name="deviceId">The device identifier associated with the settings</param>
	/// <param name="device">The device instance being updated</param>
	/// <param name="existingSettings">Collection of settings to be updated with meta values</param>
	/// <param name="includesCurrentValues">Indicates whether the existing settings already contain current values</param>
	public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
	{
		// Only the first setting with this name is rebuilt.
		var setting = existingSettings.FirstOrDefault(s => s.Name == SettingName);
		if (setting == null)
		{
			return;
		}

		// The record is replaced by removing it and adding a copy, which moves the setting to the
		// end of the list.
		existingSettings.Remove(setting);
		existingSettings.Add(setting with
		{
			Meta = new BusListSettingsMetadata
			{
				PossibleValues = GetLanguages(setting),
				Enabled = !device.IsLanguageChangeForbidden,
				Type = "enum"
			}
		});
	}

	/// <summary>
	/// Sets the current value of the language selection setting.
	/// </summary>
	/// <remarks>
	/// This method does not write the value to the device directly. When the requested language is one
	/// of the possible languages, it schedules an on-demand firmware update carrying that language.
	/// </remarks>
	/// <param name="data">The setting request data, containing the required language value</param>
	/// <param name="device">The device instance where the setting will be applied</param>
	/// <returns>True if the language update was scheduled; otherwise false</returns>
	public override bool? Set(DeviceLibraries.DeviceSettingRequestData data, IAttachedDevice device)
	{
		// A null value is rejected without publishing anything.
		if (data.SettingValue is null)
		{
			return false;
		}

		var languageCode = (data.SettingValue?.ToString() ?? "").ToLanguageCode();
		// Unknown codes and codes outside the last list passed to SetPossibleValuesAsync are
		// rejected.
		if (languageCode == LanguageCode.Unknown || !possibleLanguages.Contains(languageCode))
		{
			return false;
		}

		// The language is never written directly. It is applied through an on-demand DFU carrying
		// the language id and the cached firmware version.
		subscription.Publish(new ScheduleDfuRequested
		{
			Id = Guid.NewGuid(),
			DeviceId = device.DeviceId,
			DfuType = DfuExecutionType.OnDemand,
			FirmwareVersion = currentFirmwareVersion!,
			IsTimeToExecuteDfu = true,
			LanguageId = ((int)languageCode).ToString()
		});

		// True means the DFU was scheduled, not that the device already uses the language.
		return true;
	}

	/// <summary>
	/// Called when the language setting changes, handles updating the language list.
	/// </summary>
	/// <remarks>
	/// OnSettingChangedAsync handles actions that need to happen when a setting's value changes.
	/// For language settings, it determines if a new firmware version is being used and publishes
	/// an event to load appropriate languages for that firmware version.
	/// </remarks>
	/// <param name="changedSetting">The setting that was changed</param>
	/// <param name="device">The device on which the setting change occurred</param>
	/// <returns>The updated setting with possible changes to meta values</returns>
	public override async Task<Setting> OnSettingChangedAsync(Setting changedSetting, IAttachedDevice device)
	{
		// Get the Current Firmware Version Could be different from device.FirmwareVersion
		string? cloudFirmwareVersion;
		// Always queries the device here, so a firmware change after a language change is detected
		// even when a version is already cached.
		try
		{
			cloudFirmwareVersion = (await device.GetSettingAsync("Firmware Version", CancellationToken.None))?.ValueString;
		}
		catch (DeviceLibraries.SettingNotSupportedException)
		{
			logger.LogInformation("Firmware Version setting not supported for device {DeviceId}, falling back to device property: {FirmwareVersion}", device.PrimaryConnectionBusDeviceId, device.FirmwareVersion);
			cloudFirmwareVersion = device.FirmwareVersion;
		}

		// Resolve the firmware version to the one used on the cloud portal (see GetAsync for details).
		cloudFirmwareVersion = FuzzyCloudFirmwareMatcher.ResolveCloudFirmwareVersion(
			cloudFirmwareVersion, device.FirmwareComponentsVersions.SetId, logger, device.PrimaryConnectionBusDeviceId);

		// Same change check as GetAsync, but this path publishes LoadLanguages instead of
		// LanguagesReadRequested.
		if (!string.IsNullOrEmpty(cloudFirmwareVersion) && currentFirmwareVersion != cloudFirmwareVersion)
		{
			//Track the current firmware version for future reference
			currentFirmwareVersion = cloudFirmwareVersion;

			subscription.Publish(new Events.Events.DeviceLanguages.LoadLanguages()
			{
				DeviceId = device.DeviceId,
				FirmwareVersion = currentFirmwareVersion,
				IsLanguageChangeForbidden = device.IsLanguageChangeForbidden,
				LensProductId = device.LensProductId,
				PrimaryConnectionBusDeviceId = device.PrimaryConnectionBusDeviceId,
				CurrentValue = (changedSetting.Value?.ToString() ?? "").ToLanguageCode()
			});
		}

		// Language settings still need to check if meta data about the setting needs to be added, even if what we're 
		// concerned about could deviate from the current value, such as special states affecting enabled status.
		return changedSetting with
		{
			Meta = new BusListSettingsMetadata
			{
				PossibleValues = possibleLanguages.Select(languageCode => languageCode.ToLanguageString()).ToList(),
				Enabled = !device.IsLanguageChangeForbidden,
				Type = "enum"
			}
		};
	}

	/// <summary>
	/// Updates the possible values of the language selection setting asynchronously and applies language updates.
	/// </summary>
	/// <param name="possibleValues">The possible values to set.</param>
	/// <param name="device">The device on which the setting is to be updated.</param>
	/// <param name="cancellationToken">A cancellation token to cancel the operation if needed.</param>
	public override async Task SetPossibleValuesAsync(List<string> possibleValues, IAttachedDevice device, CancellationToken cancellationToken)
	{
        // A null device leaves possibleLanguages unchanged.
        if (device == null)
		{
			return;
		}
        // A null list clears possibleLanguages.
        possibleValues ??= new List<string>();
		// Blank entries and values that map to LanguageCode.Unknown are dropped. The spread builds
		// a fixed list, so later Contains calls do not re-run the conversion.
		possibleLanguages = [.. possibleValues.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.ToLanguageCode()).Where(l => l != LanguageCode.Unknown)];

		// PrimaryConnectionBusDeviceId may not be set yet for devices that are still being discovered.
		if (string.IsNullOrEmpty(device.PrimaryConnectionBusDeviceId))
		{
			// possibleLanguages is already stored by this point, so Set can validate requests even
			// though nothing is written to the device.
			logger.LogWarning("Cannot apply language setting for device {DeviceId}: PrimaryConnectionBusDeviceId is not yet available", device.DeviceId);
			return;
		}

		// If the device returns no setting, nothing is written.
		Setting? setting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, SettingName, cancellationToken);
		if (setting == null)
		{
			return;
		}

		// The request carries the value just read, so the device is sent its own current language
		// again.
		var languageSettingRequest = new DeviceLibraries.DeviceSettingRequestData
		{
			DeviceType = device.DeviceType,
			Path = device.PrimaryConnectionBusDeviceId,
			SettingName = SettingName,
			SettingValue = setting.Value
		};

		await deviceOperations.SetSettingAsync(languageSettingRequest, cancellationToken);
	}

	/// <summary>
	/// Gets the appropriate language list based on the current firmware version.
	/// </summary>
	/// <remarks>
	/// Returns possible language from possibleLanguage list, or the current language if
	/// it is not among the possible languages.
	/// </remarks>
	/// <param name="currentValue">The current language setting value from the device</param>
	/// <returns>A list of language strings appropriate for the current firmware version</returns>
	private List<string> GetLanguages(Setting currentValue)
	{
		// Returns the full list only when the current value is one of the possible languages.
		if (currentValue.Value is not null)
		{
			if (possibleLanguages.Contains((currentValue.Value.ToString() ?? "").ToLanguageCode()))
			{
				return possibleLanguages.Select(p => p.ToLanguageString()).ToList();
			}
		}

		// Otherwise returns only the current value, so the enum still contains what the device
		// reports. For example, with no possible languages and a current value, the result has one
		// entry. With no value, the result is empty.
		var languageString = currentValue.Value?.ToString();
		return string.IsNullOrEmpty(languageString) ? [] : new List<string>([languageString]);
	}
}
