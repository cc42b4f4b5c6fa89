namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// One acoustic event setting.
/// </summary>
public record AERSSetting
{
    public string Name { get; init; } = "";
    public string Value { get; init; } = "";
    public string Value2 { get; init; } = "";
}
