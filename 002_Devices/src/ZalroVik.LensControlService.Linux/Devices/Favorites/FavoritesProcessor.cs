/*
 * Keeps per-device camera "favorite" profiles in one list that is stored whole through the object
 * database, and pushes a profile's settings to the attached camera. Every public method loads the
 * full list, changes one device's FavoriteEntry, then saves the full list back. An entry holds the
 * profile names, a Settings list per name, the reset defaults, and the active name in Value, where
 * "None" means no active profile. UpdateFavoriteAsync and ResetFavoriteAsync also send settings
 * through IDeviceOperations. They send the tracking mode and the settings that depend on it first,
 * then switch auto mode around the other settings.
 */
using System.Collections.Concurrent;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.DeviceLibraries;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LensControlService.Utilities;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Favorites;

public sealed class FavoritesProcessor : IFavoritesProcessor
{
    private readonly IObjectDatabase database;
    /// <summary>
    /// Read once in the constructor from ConstantsOptions; every read and save of the list uses
    /// this location.
    /// </summary>
    private readonly string serviceProgramDataPath;
    /// <summary>
    /// Name under which the whole favorites list is stored; every device's entry shares this one
    /// record.
    /// </summary>
    private const string FileName = "Favorites";
    private readonly IDeviceOperations deviceOperations;
    private readonly ILogger<FavoritesProcessor> logger;

    public FavoritesProcessor(
        IObjectDatabase database,
        IOptions<ConstantsOptions> constantOptions,
        IDeviceOperations deviceOperations,
        ILogger<FavoritesProcessor> logger)
    {
        this.database = database;
        this.serviceProgramDataPath = constantOptions.Value.ServiceProgramDataPath;
        this.deviceOperations = deviceOperations;
        this.logger = logger;
    }

    public async Task<List<FavoriteEntry>> LoadFavoritesAsync(CancellationToken cancellationToken)
    {
        // A null read becomes an empty list, so callers can always search and Add without a null
        // check.
        return await database.ReadAsync<List<FavoriteEntry>>(FileName, cancellationToken, serviceProgramDataPath) ?? new List<FavoriteEntry>();
    }

    public async Task SaveFavoritesAsync(List<FavoriteEntry> favoritesList, CancellationToken cancellationToken)
    {
        // Writes the complete list each time, so callers must pass the whole loaded list and not
        // just the changed entry.
        await database.SaveAsync(favoritesList, FileName, cancellationToken, serviceProgramDataPath);
    }

    /// <summary>
    /// An existing entry is returned unchanged, and defaultSettings is then ignored. Only a missing
    /// entry is built from the defaults and saved.
    /// </summary>
    public async Task<FavoriteEntry> GetOrCreateFavoriteAsync(string deviceId, List<Setting> defaultSettings, CancellationToken cancellationToken)
    {
        var favorites = await LoadFavoritesAsync(cancellationToken);
        var favoriteEntry = favorites.FirstOrDefault(f => f.DeviceId == deviceId);

        if (favoriteEntry != null)
            return favoriteEntry;

        // Filter defaultSettings to include only specific ControlSettings
        var controlSettings = defaultSettings
            .Where(x => FavoritesConstants.ControlSettings.Contains(x.Name))
            .ToList();

        // Init settings for favorites from defaults
        List<SettingDefaultValue> initialDefaultValues = controlSettings.Select(x => new SettingDefaultValue
        {
            SettingName = x.Name,
            DefaultValue = x.Meta.DefaultValue ?? ""
        }).ToList();

        // Initialize FavoriteSettings for each possible favorite value
        List<FavoriteSettings> initialFavoriteSettings = FavoritesConstants.PossibleValues
            .Select(favoriteName => new FavoriteSettings
            {
                FavoriteName = favoriteName,
                Settings = controlSettings.Select(s => s with {}).ToList()
            })
            .ToList();

        // A new entry starts with Value "None", so the first UpdateFavoriteAsync call sends the
        // target profile in full and does not compare it with anything.
        favoriteEntry = new FavoriteEntry
        {
            DeviceId = deviceId,
            Value = "None",
            PossibleValues = FavoritesConstants.PossibleValues.ToList(),
            DefaultSettings = initialDefaultValues,
            FavoriteSettings = initialFavoriteSettings
        };

        // Appends to the freshly loaded list and saves that list, so entries for other devices are
        // written back as they were read.
        favorites.Add(favoriteEntry);
        await SaveFavoritesAsync(favorites, cancellationToken);

        return favoriteEntry;
    }

    /// <summary>
    /// Switches the active profile and applies it to the camera. Returns null when the device has
    /// no entry or when newValue names no FavoriteSettings; in the second case the new Value has
    /// already been saved.
    /// </summary>
    public async Task<FavoriteEntry> UpdateFavoriteAsync(
        string deviceId,
        string newValue,
        CancellationToken cancellationToken,
        ConcurrentDictionary<string, string> attachedCameraDevices,
        bool forceApply = false)
    {
        var favorites = await LoadFavoritesAsync(cancellationToken);
        var favoriteEntry = favorites.FirstOrDefault(f => f.DeviceId == deviceId);

        if (favoriteEntry == null)
            return null;

        // `with { }` makes a shallow copy, so only Value differs. favoriteEntry.Value still holds
        // the previous profile name, and the comparison below relies on that.
        var updatedEntry = favoriteEntry with { };
        updatedEntry.Value = newValue;
        favorites[favorites.IndexOf(favoriteEntry)] = updatedEntry;
        // Saved before anything is sent to the camera. Selecting "None" therefore only stores the
        // choice and leaves the camera settings as they are.
        await SaveFavoritesAsync(favorites, cancellationToken);

        if (newValue == "None")
            return updatedEntry;

        // Settings of the profile that was active before the switch. They are empty when that
        // profile has no FavoriteSettings, and then every new setting counts as changed.
        var settings = favoriteEntry.FavoriteSettings
            .FirstOrDefault(fs => fs.FavoriteName == favoriteEntry.Value)?.Settings ?? new ();

        var newFavoriteEntrySettingsForCertainValue = favoriteEntry.FavoriteSettings
            .FirstOrDefault(fs => fs.FavoriteName == newValue);

        if (newFavoriteEntrySettingsForCertainValue == null)
            return null;

        var newSettings = newFavoriteEntrySettingsForCertainValue.Settings;

        // Apply favorites. forceApply - when the favorite has just loaded, any setting should be applied normally.
        var settingsToApply = (forceApply || favoriteEntry.Value == "None")
            ? newSettings
            : GetChangedSettings(settings, newSettings);

        // A "Camera Tracking Mode" setting changes the order of sending. The tracking helpers send
        // the tracking mode and its dependent settings. Only names in IndependentSettings then
        // take the generic path, so a setting that is in neither group is not sent.
        var trackingModeSetting = settingsToApply.FirstOrDefault(s => s.Name == "Camera Tracking Mode");
        var settingsToSend = settingsToApply;

        if (trackingModeSetting != null)
        {
            await UpdateTrackingModeSettingsAsync(settingsToApply, attachedCameraDevices, deviceId, cancellationToken);

            // Special settings that not considered to be a part of a tracking mode (Camera Tracking Mode)
            settingsToSend = settingsToApply.Where(s => FavoritesConstants.IndependentSettings.Contains(s.Name)).ToList();
        }

        // Each setting is sent three times. First auto-capable ones are sent with AutoMode false,
        // then every setting is sent with AutoMode false so its value is applied, then
        // auto-capable ones are sent again with their stored AutoMode.
        await SetAutoModeSettingsAsync(settingsToSend, false, attachedCameraDevices, deviceId, cancellationToken);

        foreach (var setting in settingsToSend)
            await SetCameraSettingAsync(setting with { AutoMode = false }, attachedCameraDevices, deviceId, cancellationToken);

        await RestoreAutoModeSettingsAsync(settingsToSend, attachedCameraDevices, deviceId, cancellationToken);

        return updatedEntry;
    }

    /// <summary>
    /// Adds a profile named newValue by copying the settings of the active profile, then makes it
    /// active. Nothing is sent to the camera. Returns null when the active Value has no
    /// FavoriteSettings to copy from.
    /// </summary>
    public async Task<FavoriteEntry> CreateFavoriteProfileAsync(string deviceId, string newValue, CancellationToken cancellationToken)
    {
        var favorites = await LoadFavoritesAsync(cancellationToken);
        var favoriteEntry = favorites.FirstOrDefault(f => f.DeviceId == deviceId);

        if (favoriteEntry == null || string.IsNullOrEmpty(newValue))
            return null;

        var newFavoriteSettings = favoriteEntry.FavoriteSettings.FirstOrDefault(fs => fs.FavoriteName == favoriteEntry.Value)?.Settings;
        if (newFavoriteSettings == null)
            return null;

        // If newValue already exists, nothing is copied and the call only switches Value to that
        // existing profile.
        if (!favoriteEntry.PossibleValues.Contains(newValue))
        {
            favoriteEntry.PossibleValues.Add(newValue);

            // `with {}` gives each Setting its own record, so a later `with` replacement in one
            // profile does not appear in the other.
            List<Setting> newEmptyFavoriteSettings = newFavoriteSettings.Select(s => s with {}).ToList();

            favoriteEntry.FavoriteSettings.Add(new FavoriteSettings
            {
                FavoriteName = newValue,
                Settings = newEmptyFavoriteSettings
            });
        }

        // The shallow copy already shares both lists with favoriteEntry, so the changes above are
        // kept in the saved entry.
        var updatedEntry = favoriteEntry with { };
        updatedEntry.Value = newValue;
        updatedEntry.PossibleValues = favoriteEntry.PossibleValues;
        updatedEntry.FavoriteSettings = favoriteEntry.FavoriteSettings;

        favorites[favorites.IndexOf(favoriteEntry)] = updatedEntry;
        await SaveFavoritesAsync(favorites, cancellationToken);

        return updatedEntry;
    }

    /// <summary>
    /// Renames the active profile to newValue, keeping its position in PossibleValues and its
    /// settings. Returns null when there is no entry or newValue is null or empty.
    /// </summary>
    public async Task<FavoriteEntry> EditFavoriteProfileAsync(string deviceId, string newValue, CancellationToken cancellationToken)
    {
        var favorites = await LoadFavoritesAsync(cancellationToken);
        var favoriteEntry = favorites.FirstOrDefault(f => f.DeviceId == deviceId);

        if (favoriteEntry == null || string.IsNullOrEmpty(newValue))
            return null;

        int currentValueIndex = favoriteEntry.PossibleValues.IndexOf(favoriteEntry.Value);

        if (currentValueIndex != -1)
        {
            // The FavoriteSettings are found by the old name, which is still in PossibleValues at
            // currentValueIndex because PossibleValues is only changed after this step.
            var favoriteSettingsIndex = favoriteEntry.FavoriteSettings.FindIndex(x => x.FavoriteName == favoriteEntry.PossibleValues[currentValueIndex]);

            if (favoriteSettingsIndex != -1)
            {
                // FavoriteSettings is replaced through `with` and not changed in place, so only
                // the name changes and the same Settings list is kept.
                var updatedFavoriteSettings = favoriteEntry.FavoriteSettings[favoriteSettingsIndex] with { FavoriteName = newValue };
                favoriteEntry.FavoriteSettings[favoriteSettingsIndex] = updatedFavoriteSettings;
            }

            favoriteEntry.PossibleValues[currentValueIndex] = newValue;
        }
        else
        {
            // When the active Value is not a listed profile (for example "None" in a default
            // entry), newValue is only added as a name, with no FavoriteSettings behind it.
            if (!favoriteEntry.PossibleValues.Contains(newValue))
                favoriteEntry.PossibleValues.Add(newValue);
        }

        var updatedEntry = favoriteEntry with { };
        updatedEntry.Value = newValue;
        updatedEntry.PossibleValues = favoriteEntry.PossibleValues;
        updatedEntry.FavoriteSettings = favoriteEntry.FavoriteSettings;

        favorites[favorites.IndexOf(favoriteEntry)] = updatedEntry;
        await SaveFavoritesAsync(favorites, cancellationToken);

        return updatedEntry;
    }

    /// <summary>
    /// Records one setting change in the active profile and sends nothing to the camera. Quietly
    /// does nothing when the device has no entry.
    /// </summary>
    public async Task SaveFavoriteSettingAsync(string deviceId, string settingName, string settingValue, bool autoMode, CancellationToken cancellationToken)
    {
        var favorites = await LoadFavoritesAsync(cancellationToken);
        var favoriteEntry = SelectFavoriteEntryByDeviceId(deviceId, favorites);

        if (favoriteEntry == null)
            return;

        var favoriteSettings = GetCurrentFavoriteSettings(favoriteEntry);

        // The active profile has no FavoriteSettings yet. An empty one is created under the
        // current Value so the setting has a list to go into.
        if (favoriteSettings == null)
        {
            favoriteSettings = new FavoriteSettings
            {
                FavoriteName = favoriteEntry.Value,
                Settings = []
            };

            favoriteEntry.FavoriteSettings.Add(favoriteSettings);
        }

        var settingToUpdate = FindSettingByName(favoriteSettings, settingName);

        if (settingToUpdate == null)
        {
            // UpdateSettingValue only rewrites a typed field that is already set. Unless the new
            // Setting starts with one, it comes back unchanged and Value keeps the raw string.
            var newSetting = UpdateSettingValue(new Setting{ Name = settingName, Value = settingValue, AutoMode = autoMode }, settingValue);
            favoriteSettings.Settings.Add(newSetting);
        }
        else
        {
            // The type is taken from the stored setting. For example, an int setting given "7"
            // stores 7, while "abc" fails to parse and leaves the old value in place; AutoMode is
            // overwritten either way.
            var updatedSetting = UpdateSettingValue(settingToUpdate, settingValue);
            updatedSetting = updatedSetting with {AutoMode = autoMode};

            // IndexOf uses record equality. The setting was found as the first one with this name,
            // so any equal element is that same one.
            var settingIndex = favoriteSettings.Settings.IndexOf(settingToUpdate);

            if (settingIndex != -1)
            {
                favoriteSettings.Settings[settingIndex] = updatedSetting;
            }
        }

        // Puts back the same object. The changes above were made in place in lists that the loaded
        // entry already owns.
        favorites[favorites.IndexOf(favoriteEntry)] = favoriteEntry;

        await SaveFavoritesAsync(favorites, cancellationToken);
    }

    private FavoriteEntry SelectFavoriteEntryByDeviceId(string deviceId, List<FavoriteEntry> favorites)
    {
        return favorites.FirstOrDefault(f => f.DeviceId == deviceId);
    }

    private static FavoriteSettings GetCurrentFavoriteSettings(FavoriteEntry favoriteEntry)
    {
        return favoriteEntry.FavoriteSettings.FirstOrDefault(fs => fs.FavoriteName == favoriteEntry.Value);
    }

    private static Setting FindSettingByName(FavoriteSettings favoriteSettings, string settingName)
    {
        return favoriteSettings.Settings.FirstOrDefault(s => s.Name == settingName);
    }

    /// <summary>
    /// Picks the value type from the first typed field that is set, checked in this order: bool,
    /// int, non-empty enum, non-empty string. It updates that field and Value together. A value
    /// that does not parse, or a setting with no typed field, is returned unchanged.
    /// </summary>
    private static Setting UpdateSettingValue(Setting settingToUpdate, string settingValue)
    {
        if (settingToUpdate.ValueBool != null)
        {
            if (bool.TryParse(settingValue, out var boolValue))
            {
                return settingToUpdate with { ValueBool = boolValue, Value = boolValue };
            }
        }
        else if (settingToUpdate.ValueInt != null)
        {
            if (int.TryParse(settingValue, out var intValue))
            {
                return settingToUpdate with { ValueInt = intValue, Value = intValue };
            }
        }
        else if (!string.IsNullOrEmpty(settingToUpdate.ValueEnum))
        {
            // Enum values are not checked against any allowed set. Any string is accepted as
            // given.
            return settingToUpdate with { ValueEnum = settingValue, Value = settingValue };
        }
        else if (!string.IsNullOrEmpty(settingToUpdate.ValueString))
        {
            return settingToUpdate with {ValueString = settingValue, Value = settingValue};
        }

        return settingToUpdate;
    }

    /// <summary>
    /// Deletes the active profile's name and settings and makes "None" active. Nothing is sent to
    /// the camera.
    /// </summary>
    public async Task<FavoriteEntry> RemoveFavoriteProfileAsync(string deviceId, CancellationToken cancellationToken)
    {
        var favorites = await LoadFavoritesAsync(cancellationToken);
        var favoriteEntry = favorites.FirstOrDefault(f => f.DeviceId == deviceId);

        if (favoriteEntry == null)
            return null;

        favoriteEntry.PossibleValues.Remove(favoriteEntry.Value);
        // When the active profile has no FavoriteSettings, FirstOrDefault returns null and nothing
        // matches it to remove.
        favoriteEntry.FavoriteSettings.Remove(favoriteEntry.FavoriteSettings.FirstOrDefault(x => x.FavoriteName == favoriteEntry.Value));

        var updatedEntry = favoriteEntry with { };
        updatedEntry.Value = "None";
        updatedEntry.PossibleValues = favoriteEntry.PossibleValues;

        favorites[favorites.IndexOf(favoriteEntry)] = updatedEntry;
        await SaveFavoritesAsync(favorites, cancellationToken);

        return updatedEntry;
    }

    /// <summary>
    /// Sets the active profile's settings that have a DefaultSettings entry back to their defaults,
    /// sends them to the camera, then saves. Returns null when there is no entry or no active
    /// FavoriteSettings. The active Value stays the same.
    /// </summary>
    public async Task<FavoriteEntry> ResetFavoriteAsync(string deviceId, CancellationToken cancellationToken, ConcurrentDictionary<string, string> attachedCameraDevices)
    {
        var favorites = await LoadFavoritesAsync(cancellationToken);
        var favoriteEntry = favorites.FirstOrDefault(f => f.DeviceId == deviceId);

        if (favoriteEntry == null)
            return null;

        var favoriteSettings = GetCurrentFavoriteSettings(favoriteEntry);

        if (favoriteSettings == null)
            return null;

        // Iterate through the default settings and update the corresponding settings in FavoriteSettings
        var resetSettings = new List<Setting>();

        foreach (var defaultSetting in favoriteEntry.DefaultSettings)
        {
            var setting = favoriteSettings.Settings.FirstOrDefault(s => s.Name == defaultSetting.SettingName);
            if (setting != null)
            {
                // The default goes through the same typed parsing as a user edit, so a default
                // that does not parse leaves that setting as it was.
                var updatedSetting = UpdateSettingValue(setting, defaultSetting.DefaultValue?.ToString() ?? "");
                var index = favoriteSettings.Settings.IndexOf(setting);
                favoriteSettings.Settings[index] = updatedSetting;
                resetSettings.Add(updatedSetting);
            }
        }

        var trackingModeSetting = resetSettings.FirstOrDefault(s => s.Name == "Camera Tracking Mode");

        if (trackingModeSetting != null)
        {
            await UpdateTrackingModeSettingsAsync(resetSettings, attachedCameraDevices, deviceId, cancellationToken);

            // Special settings that is not considered to be a part of a tracking mode (Camera Tracking Mode)
            var independentSettingsToApply = resetSettings.Where(s => FavoritesConstants.IndependentSettings.Contains(s.Name)).ToList();
            // Unlike UpdateFavoriteAsync, the generic path here ends by switching auto mode on for
            // every auto-capable setting, instead of restoring each setting's stored AutoMode.
            await ProcessSettingsAsync(independentSettingsToApply, attachedCameraDevices, deviceId, cancellationToken);
        }
        else
        {
            await ProcessSettingsAsync(resetSettings, attachedCameraDevices, deviceId, cancellationToken);
        }

        // Saved only after all sends, so an exception while sending leaves the stored profile as
        // it was.
        favorites[favorites.IndexOf(favoriteEntry)] = favoriteEntry;
        await SaveFavoritesAsync(favorites, cancellationToken);

        return favoriteEntry;
    }

    /// <summary>
    /// Sends the tracking mode before its dependents. For example, "Presenter" then sends Tracking
    /// Speed and Frame Size. These settings keep their stored AutoMode and do not get the auto-mode
    /// switching used on the generic path.
    /// </summary>
    private async Task UpdateTrackingModeSettingsAsync(List<Setting> favoriteSettings, ConcurrentDictionary<string, string> attachedCameraDevices, string deviceId, CancellationToken cancellationToken)
    {
        if (favoriteSettings == null || !favoriteSettings.Any())
            return;

        var trackingModeSetting = favoriteSettings.FirstOrDefault(s => s.Name == "Camera Tracking Mode");
        var maximumZoomSetting = favoriteSettings.FirstOrDefault(s => s.Name == "Maximum Zoom");
        var trackingSpeedSetting = favoriteSettings.FirstOrDefault(s => s.Name == "Tracking Speed");
        var frameSizeSetting = favoriteSettings.FirstOrDefault(s => s.Name == "Frame Size");
        var cameraMovementSetting = favoriteSettings.FirstOrDefault(s => s.Name == "Camera Movement");

        await SendTrackingModeSettingAsync(trackingModeSetting, attachedCameraDevices, deviceId, cancellationToken);

        // A missing mode, or Off, Conversation or People Framing, stops after the mode itself. A
        // mode that none of the checks below match also sends nothing more.
        if (ShouldSkipDependentSettings(trackingModeSetting))
            return;

        if (IsGroupOrSpeakerFraming(trackingModeSetting))
        {
            await HandleGroupOrSpeakerFramingAsync(
                maximumZoomSetting, trackingSpeedSetting, frameSizeSetting, cameraMovementSetting,
                attachedCameraDevices, deviceId, cancellationToken);
        }
        else if (IsPresenter(trackingModeSetting))
        {
            await HandlePresenterFramingAsync(
                trackingSpeedSetting, frameSizeSetting,
                attachedCameraDevices, deviceId, cancellationToken);
        }
    }

    private async Task SendTrackingModeSettingAsync(
        Setting trackingModeSetting,
        ConcurrentDictionary<string, string> attachedCameraDevices,
        string deviceId,
        CancellationToken cancellationToken)
    {
        if (trackingModeSetting != null)
        {
            await SetCameraSettingAsync(trackingModeSetting, attachedCameraDevices, deviceId, cancellationToken);
        }
    }

    /// <summary>
    /// Compares the string form of Value, so a value that is not a string must produce exactly
    /// these names to match.
    /// </summary>
    private bool ShouldSkipDependentSettings(Setting trackingModeSetting)
    {
        return trackingModeSetting == null ||
               trackingModeSetting.Value == null ||
               trackingModeSetting.Value.ToString() == "Off" ||
               trackingModeSetting.Value.ToString() == "Conversation" ||
               trackingModeSetting.Value.ToString() == "People Framing";
    }

    private bool IsGroupOrSpeakerFraming(Setting trackingModeSetting)
    {
        string? mode = trackingModeSetting?.Value?.ToString();
        return mode == "Group Framing" || mode == "Speaker Framing";
    }

    private bool IsPresenter(Setting trackingModeSetting)
    {
        return trackingModeSetting?.Value?.ToString() == "Presenter";
    }

    /// <summary>
    /// Sends whichever of the four Group/Speaker Framing settings the profile has, in a fixed
    /// order, and skips missing ones.
    /// </summary>
    private async Task HandleGroupOrSpeakerFramingAsync(
        Setting maximumZoomSetting,
        Setting trackingSpeedSetting,
        Setting frameSizeSetting,
        Setting cameraMovementSetting,
        ConcurrentDictionary<string, string> attachedCameraDevices,
        string deviceId,
        CancellationToken cancellationToken)
    {
        if (maximumZoomSetting != null)
        {
            await SetCameraSettingAsync(maximumZoomSetting, attachedCameraDevices, deviceId, cancellationToken);
        }

        if (trackingSpeedSetting != null)
        {
            await SetCameraSettingAsync(trackingSpeedSetting, attachedCameraDevices, deviceId, cancellationToken);
        }

        if (frameSizeSetting != null)
        {
            await SetCameraSettingAsync(frameSizeSetting, attachedCameraDevices, deviceId, cancellationToken);
        }

        if (cameraMovementSetting != null)
        {
            await SetCameraSettingAsync(cameraMovementSetting, attachedCameraDevices, deviceId, cancellationToken);
        }
    }

    private async Task HandlePresenterFramingAsync(
        Setting trackingSpeedSetting,
        Setting frameSizeSetting,
        ConcurrentDictionary<string, string> attachedCameraDevices,
        string deviceId,
        CancellationToken cancellationToken)
    {
        if (trackingSpeedSetting != null)
        {
            await SetCameraSettingAsync(trackingSpeedSetting , attachedCameraDevices, deviceId, cancellationToken);
        }

        if (frameSizeSetting != null)
        {
            await SetCameraSettingAsync(frameSizeSetting, attachedCameraDevices, deviceId, cancellationToken);
        }
    }

    /// <summary>
    /// Only settings whose Meta marks auto as supported are sent. The copy carries the setting's
    /// current value along with the forced AutoMode.
    /// </summary>
    private async Task SetAutoModeSettingsAsync(List<Setting> settings, bool enableAutoMode, ConcurrentDictionary<string, string> attachedCameraDevices, string deviceId, CancellationToken cancellationToken)
    {
        foreach (var setting in settings)
        {
            if (setting.Meta is { IsAutoSupported: true })
            {
                var autoModeSetting = setting with { AutoMode = enableAutoMode };
                await SetCameraSettingAsync(autoModeSetting, attachedCameraDevices, deviceId, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Sends the setting exactly as stored, so its own AutoMode is applied again after the value
    /// was set with auto off.
    /// </summary>
    private async Task RestoreAutoModeSettingsAsync(List<Setting> settings, ConcurrentDictionary<string, string> attachedCameraDevices, string deviceId, CancellationToken cancellationToken)
    {
        foreach (var setting in settings)
        {
            if (setting.Meta is { IsAutoSupported: true })
            {
                await SetCameraSettingAsync(setting, attachedCameraDevices, deviceId, cancellationToken);
            }
        }
    }

    /// <summary>
    /// The camera path is looked up before the try, so a deviceId that is not in
    /// attachedCameraDevices throws KeyNotFoundException to the caller instead of being logged.
    /// </summary>
    private async Task SetCameraSettingAsync(Setting? setting, ConcurrentDictionary<string, string> attachedCameraDevices, string deviceId, CancellationToken cancellationToken)
    {
        if (setting == null) return;

        DeviceSettingRequestData deviceSettingRequestData = new DeviceSettingRequestData
        {
            DeviceType = DeviceType.Camera,
            SettingName = setting.Name,
            AutoMode = setting.AutoMode,
            SettingValue = setting.Value,
            SettingValueCompound = setting.ValueCompound,
            Path = attachedCameraDevices[deviceId]
        };

        try
        {
            await deviceOperations.SetSettingAsync(deviceSettingRequestData, cancellationToken);
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Failed to set camera setting {SettingName} for device {DeviceId}", setting.Name, deviceId);
        }
    }

    /// <summary>
    /// Keeps each new setting that has no same-named current setting, or that differs by record
    /// equality. Settings that exist only in the current list are not returned and so are not
    /// reset.
    /// </summary>
    private static List<Setting> GetChangedSettings(List<Setting> currentSettings, List<Setting> newSettings)
    {
        var changedSettings = new List<Setting>();

        foreach (var newSetting in newSettings)
        {
            var currentSetting = currentSettings.FirstOrDefault(s => s.Name == newSetting.Name);

            if (currentSetting == null || !currentSetting.Equals(newSetting))
            {
                changedSettings.Add(newSetting);
            }
        }

        return changedSettings;
    }

    /// <summary>
    /// Turns auto off for auto-capable settings, sends every setting as stored, then turns auto on
    /// for all auto-capable ones. A setting stored with AutoMode false ends up in auto mode if auto
    /// is supported.
    /// </summary>
    private async Task ProcessSettingsAsync(List<Setting> settings, ConcurrentDictionary<string, string> attachedCameraDevices, string deviceId, CancellationToken cancellationToken)
    {
        await SetAutoModeSettingsAsync(settings, false, attachedCameraDevices, deviceId, cancellationToken);

        foreach (var setting in settings)
            await SetCameraSettingAsync(setting, attachedCameraDevices, deviceId, cancellationToken);

        await SetAutoModeSettingsAsync(settings, true, attachedCameraDevices, deviceId, cancellationToken);
    }

    /// <summary>
    /// Removes the device's whole entry with all its profiles. Saving and logging happen only when
    /// an entry exists, so an unknown deviceId is a no-op.
    /// </summary>
    public async Task DeleteFavoriteAsync(string deviceId, CancellationToken cancellationToken)
    {
        var favorites = await LoadFavoritesAsync(cancellationToken);

        var entryToRemove = favorites.FirstOrDefault(f => f.DeviceId == deviceId);

        if (entryToRemove != null)
        {
            favorites.Remove(entryToRemove);
            await SaveFavoritesAsync(favorites, cancellationToken);

            logger.LogInformation("Deleted favorites for device {DeviceId}", deviceId);
        }
    }
}
