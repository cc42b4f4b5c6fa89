/*
 * Immutable record for one component entry; its string fields default to empty rather than null
 * when not set.
 */
using LensControlService.Utilities.Device;

namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

public record Component
{
    public string Type { get; init; } = "";

    public string Version { get; init; } = "";

    public LanguageCode LanguageId { get; init; }

    public string Description { get; init; } = "";
}
