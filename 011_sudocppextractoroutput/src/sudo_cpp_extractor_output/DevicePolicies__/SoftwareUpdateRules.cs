/*
 * Holds software update rules data: release date, version, type, notes and a list of components,
 * each with type, id, version, description, maximum duration, file name and release. Strings and
 * the list start empty and the duration starts at zero, so values absent at creation are not null.
 */
namespace LensControlService.DevicePolicies;

internal record SoftwareUpdateRules
{
    public string ReleaseDate { get; init; } = "";
    public string Version { get; init; } = "";
    public string Type { get; init; } = "";
    public string ReleaseNotes { get; init; } = "";
    public List<ComponentSchema> Components { get; init; } = [];
    public record ComponentSchema
    {
        public string Type { get; init; } = "";
        public string Pid { get; init; } = "";
        public string Version { get; init; } = "";
        public string Description { get; init; } = "";
        public int MaxDuration { get; init; }
        public string Filename { get; init; } = "";
        public string Release { get; init; } = "";
    }
}
