/*
 * Base for per-setting handlers on an attached device, whose virtual read, write and change hooks
 * do nothing, return null or pass the input through unless a subclass overrides them. The async
 * forms of UpdateSettingList and OnSettingChanged call their synchronous counterparts, so
 * overriding either form is enough. The child-setting helpers read the named child settings from
 * the device and set each child's enabled or visible flag from the parent's value. They then raise
 * SettingChanged for each child shortly afterwards on a background continuation.
 */
using LensControlService.ValnenexDeviceApi;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;

namespace LensControlService.Devices;

internal abstract class SettingConfigBase(string settingName) : IDisposable
{
    public string SettingName { get; init; } = settingName;
    /// <summary>
    /// Raised once per changed setting; handlers run on whichever thread calls
    /// InvokeSettingChanged, including the delayed continuation in InvokeSettingsChanged.
    /// </summary>
    public event Action<Setting>? SettingChanged;

    public virtual Task<Setting?> GetAsync(string deviceId, IAttachedDevice device) =>
        Task.FromResult<Setting?>(null);

    public virtual void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        // no-op
    }

    public virtual Task UpdateSettingListAsync(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        UpdateSettingList(deviceId, device, existingSettings, includesCurrentValues);
        return Task.CompletedTask;
    }

    public virtual Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken) =>
        Task.FromResult<bool?>(null);
    
    public virtual bool? Set(DeviceSettingRequestData? data, IAttachedDevice device) =>
        null;
    
    public virtual Setting OnSettingChanged(Setting changedSetting, IAttachedDevice device) =>
        changedSetting;

    public virtual Task<Setting> OnSettingChangedAsync(Setting changedSetting, IAttachedDevice device) =>
        Task.FromResult(OnSettingChanged(changedSetting, device));

    public virtual Task SetPossibleValuesAsync(List<string> possibleVales, IAttachedDevice device,
        CancellationToken cancellationToken)
    {
        return Task.FromResult<Setting?>(null);
    }

    protected void InvokeSettingChanged(Setting setting)
    {
        SettingChanged?.Invoke(setting);
    }

    protected void InvokeSettingsChanged(List<Setting> settings)
    {
        // The task is discarded, so callers return before the events fire and do not see
        // exceptions thrown by handlers.
        _ = Task
            .Delay(5) // done to delay UI update to avoid UI issues, because currently FE will set child values to False before settings change event fires
            .ContinueWith(_ =>
            {
                settings.ForEach(s => InvokeSettingChanged(s));
            });
    }

    /// <summary>
    /// Here the enabled flag follows the parent's boolean value directly; the overload with a
    /// predicate lets the caller derive it, e.g. enabling children only for one particular parent
    /// value.
    /// </summary>
    public async Task<Setting> ChangeChildSettingsEnablementAsync(Setting parentSetting, IAttachedDevice device, List<string> childSettingsNames) =>
        await ForEachChildSettingAsync(parentSetting, device, childSettingsNames,
            SetSettingEnabled);

    public async Task<Setting> ChangeChildSettingsEnablementAsync(Setting parentSetting, IAttachedDevice device,
        List<string> childSettingsNames, Func<Setting, bool> isChildSettingEnabledBasedOnParent) =>
            await ForEachChildSettingAsync(parentSetting, device, childSettingsNames,
                SetSettingEnabled, isChildSettingEnabledBasedOnParent);


    /// <summary>
    /// Same as the enablement helpers, but these set Meta.Visible instead of Meta.Enabled.
    /// </summary>
    public async Task<Setting> ChangeChildSettingsVisibilityAsync(Setting parentSetting, IAttachedDevice device, List<string> childSettingsNames) =>
        await ForEachChildSettingAsync(parentSetting, device, childSettingsNames,
            SetSettingVisible);

    public async Task<Setting> ChangeChildSettingsVisibilityAsync(Setting parentSetting, IAttachedDevice device,
        List<string> childSettingsNames, Func<Setting, bool> isChildSettingVisibleBasedOnParent) =>
            await ForEachChildSettingAsync(parentSetting, device, childSettingsNames,
                SetSettingVisible, isChildSettingVisibleBasedOnParent);

    protected static async Task SetSettingAsync(IDeviceOperations deviceOperations,
        DeviceSettingRequestData data, CancellationToken cancellationToken)
    {
        await deviceOperations.SetSettingAsync(data, cancellationToken);
    }
    
    private void SetSettingEnabled(Setting setting, bool enabled)
    {
        setting.Meta.Enabled = enabled;
    }
    
    private void SetSettingVisible(Setting setting, bool visible)
    {
        setting.Meta.Visible = visible;
    }

    /// <summary>
    /// The parent is returned unchanged in every case; only the children's metadata is modified.
    /// </summary>
    private async Task<Setting> ForEachChildSettingAsync(Setting parentSetting, IAttachedDevice device,
        List<string> childSettingsNames, Action<Setting, bool> assignAction)
    {
        if (parentSetting.Value is null)
        {
            return parentSetting;
        }

        // The value's text must parse as a boolean, such as True or "false"; a value like 1 or
        // "On" leaves the children untouched.
        if (!bool.TryParse(parentSetting.Value.ToString(), out var enabled))
        {
            return parentSetting;
        }

        // Children that cannot be read are already filtered out, so only readable ones are updated
        // and announced.
        var childSettings = await ReadSettingsAsync(device, childSettingsNames);

        if (childSettings == null || childSettings.Count == 0)
        {
            return parentSetting;
        }

        childSettings.ForEach(childSetting =>
        {
            assignAction
                .Invoke(childSetting, enabled);
        });

        InvokeSettingsChanged(childSettings);

        return parentSetting;
    }

    private async Task<Setting> ForEachChildSettingAsync(Setting parentSetting, IAttachedDevice device,
        List<string> childSettingsNames, Action<Setting, bool> assignAction, Func<Setting, bool> isChildSettingEnabledBasedOnParent)
    { 
        // Unlike the parsing overload, any non-null parent value reaches the predicate, which
        // decides the flag.
        if (parentSetting.Value is null)
        {
            return parentSetting;
        }

        var enabled = isChildSettingEnabledBasedOnParent.Invoke(parentSetting);
        var childSettings = await ReadSettingsAsync(device, childSettingsNames);

        if (childSettings == null || childSettings.Count == 0)
        {
            return parentSetting;
        }

        childSettings.ForEach(childSetting =>
        {
            assignAction
                .Invoke(childSetting, enabled);
        });

        InvokeSettingsChanged(childSettings);

        return parentSetting;
    }

    protected static async Task<List<Setting>?> ReadSettingsAsync(IAttachedDevice device, List<string> settingsNames)
    {
        // All reads start at once. A read that fails as unsupported, or with the listed
        // request-failure message, yields an empty Setting instead of throwing.
        var settingsTasks = settingsNames.Select(async settingName =>
        {
            try
            {
                return await device
                    .GetSettingAsync(settingName, CancellationToken.None);
            }
            catch (Exception e) when (e is SettingNotSupportedException ||
                                      e.Message.Contains(
                                          "One or more errors occurred. (Could not get setting, operation unsuccessful, Request Failed",
                                          StringComparison.Ordinal) || e.InnerException is SettingNotSupportedException){}
            return new Setting();
        }).ToArray();

        try
        {
            // Empty placeholders are dropped, so three names with one unsupported setting give two
            // settings.
            return (await Task.WhenAll(settingsTasks)).Where(setting => !setting.Empty).ToList();
        }
        catch (Exception)
        {
            // Any other exception from a single read lands here; results of reads that completed
            // are still kept, while faulted reads are skipped.
            var settings = new List<Setting>();
            foreach (var task in settingsTasks)
            {
                if (task.Status == TaskStatus.RanToCompletion && !task.Result.Empty)
                {
                    settings.Add(task.Result);
                }
            }
            return settings;
        }
    }

    /// <summary>
    /// Unlike ReadSettingsAsync, the failures this method absorbs return a Setting carrying only
    /// the name, and the caller's token is passed through to the device.
    /// </summary>
    protected static async Task<Setting> ReadSettingAsync(IAttachedDevice device, string settingName,
        CancellationToken cancellationToken)
    {
        try
        {
            return await device
                .GetSettingAsync(settingName, cancellationToken);
        }
        catch (SettingNotSupportedException)
        {
            return new Setting { Name = settingName };
        }
        catch (Exception e) when (e.Message.Contains(
                                      "One or more errors occurred. (Could not get setting, operation unsuccessful, Request Failed",
                                      StringComparison.Ordinal) || e.InnerException is SettingNotSupportedException){}
        return new Setting { Name = settingName };
    }

    /// <summary>
    /// Calls the overridable Dispose(bool) so that subclasses can release their resources; the base
    /// class holds none.
    /// </summary>
    public virtual void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
    }
}
