namespace LensControlService.Utilities.ConfigurationOptions;

public sealed class ServiceOptions
{
    public const string Service = "Service";
    public string? DisplayName { get; set; }
    public string? Description { get; set; }
    public string? ConfigurationFlavor { get; set; }
    public bool IncludeAllDevices { get; set; }
    public float ServiceAfterLoginQuietPeriodSeconds { get; set; }
}
