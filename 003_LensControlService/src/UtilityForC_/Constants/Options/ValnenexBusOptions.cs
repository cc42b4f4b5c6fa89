/*
 * Lists library names to exclude, read from the "ValnenexBus" section; empty by default.
 */
namespace LensControlService.Utilities.ConfigurationOptions;

public sealed class ValnenexBusOptions
{
    public const string OptionsSection = "ValnenexBus";

    public string[] ExcludeLibraries { get; set; } = [];
}
