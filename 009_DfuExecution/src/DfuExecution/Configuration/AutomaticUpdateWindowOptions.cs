/*
 * Settings object that names its configuration section; Enabled defaults to true, the strings to
 * empty, and the other flag and the retry count to false and zero.
 */
namespace LensControlService.DfuExecution.Configuration;

public sealed class AutomaticUpdateWindowOptions
{
    public const string OptionsSection = "AutomaticUpdateWindow";

    public string StartTime { get; set; } = "";
    public string EndTime { get; set; } = "";
    public bool DisableUpdate { get; set; }
    public string CheckInterval { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public int AutomaticUpdatePolicyRetries { get; init; }
}
