/*
 * Holds an optional pipe name, null unless the "Mtr" section sets it.
 */
namespace LensControlService.Utilities.ConfigurationOptions;

public sealed class MtrOptions
{
    public const string Mtr = "Mtr";
    public string? PipeName { get; set; } = null;
}
