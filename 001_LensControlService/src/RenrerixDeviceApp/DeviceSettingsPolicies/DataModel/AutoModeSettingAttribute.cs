namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// Names the policy property that tells whether the setting of this property follows its automatic mode.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Class)]
public sealed class AutoModeSettingAttribute : Attribute
{
    public string AutoModeSetting { get; set; } = "";
}
