/*
 * Keeps, per device, the settings that are locked and the values they are locked to, in nested
 * concurrent dictionaries. Setting a lock adds or overwrites an entry, and removing a device's
 * last lock drops the device entirely. Reads return copied snapshots rather than the live
 * dictionaries.
 */
using System.Collections.Concurrent;
using LensControlService.Events;

namespace LensControlService.Devices;

public sealed class LockedSettingsStorage : ILockedSettingsStorage
{
	/// <summary>
	/// Both device ids and setting names match case-insensitively, so "Mute Reminder" and "mute
	/// reminder" are the same key.
	/// </summary>
	private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, LockedSetting>> lockedSettingsByDevice = new(StringComparer.OrdinalIgnoreCase);

	public IReadOnlyCollection<LockedSetting> GetLockedSettings(string deviceId)
	{
		if (string.IsNullOrWhiteSpace(deviceId))
		{
			return Array.Empty<LockedSetting>();
		}

		return lockedSettingsByDevice.TryGetValue(deviceId, out var lockedSettingsBySetting)
			? [.. lockedSettingsBySetting.Values]
			: [];
	}

	public void SetLockedSetting(string deviceId, string settingName, object? value)
	{
		if (string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(settingName))
		{
			return;
		}

		// The inner dictionary is created on a device's first lock, and a repeated setting name
		// replaces the earlier value.
		var lockedSettingsBySetting = lockedSettingsByDevice.GetOrAdd(deviceId, _ => new ConcurrentDictionary<string, LockedSetting>(StringComparer.OrdinalIgnoreCase));
		lockedSettingsBySetting[settingName] = new LockedSetting(settingName, value);
	}

	public bool RemoveLockedSetting(string deviceId, string settingName)
	{
		if (string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(settingName))
		{
			return false;
		}

		if (!lockedSettingsByDevice.TryGetValue(deviceId, out var lockedSettingsBySetting))
		{
			return false;
		}

		bool removed = lockedSettingsBySetting.TryRemove(settingName, out _);
		// Empty device entries are removed, so GetLockedSettings and IsLocked then see the device
		// as having no locks.
		if (removed && lockedSettingsBySetting.IsEmpty)
		{
			lockedSettingsByDevice.TryRemove(deviceId, out _);
		}

		return removed;
	}
    
    /// <summary>
    /// True when either of the two mute reminder settings is locked.
    /// </summary>
    public bool IsMuteReminderCompoundLocked(string deviceId) =>
        IsLocked(deviceId, "Mute Reminder") ||
        IsLocked(deviceId, "Mute Reminder Time");

    public bool IsLocked(string deviceId, string settingName)
	{
		if (string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(settingName))
		{
			return false;
		}

		return lockedSettingsByDevice.TryGetValue(deviceId, out var lockedSettingsBySetting) &&
			   lockedSettingsBySetting.ContainsKey(settingName);
	}

	public IReadOnlyCollection<LockedSetting> ClearDevice(string deviceId)
	{
		if (string.IsNullOrWhiteSpace(deviceId))
		{
			return Array.Empty<LockedSetting>();
		}

		// Returns the removed settings, or an empty collection when the device had none.
		return lockedSettingsByDevice.TryRemove(deviceId, out var lockedSettingsBySetting)
			? [.. lockedSettingsBySetting.Values]
			: [];
	}

	public void ClearAll()
	{
		lockedSettingsByDevice.Clear();
	}
}
