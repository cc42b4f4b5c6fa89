/*
 * Command and arguments from the "Shutdown" section; both are null when not configured.
 */
namespace LensControlService.Utilities.ConfigurationOptions;

public sealed class ShutdownOptions
{
    public const string Shutdown = "Shutdown";
    public string? Command { get; set; }
    public string? Arguments { get; set; }
}
