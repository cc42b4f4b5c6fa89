namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// Names the device setting that a property (or a whole schema) of the cloud's entity schema stands for.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Class)]
public sealed class SettingNameAttribute : Attribute
{
    public string Name { get; set; } = "";
}
