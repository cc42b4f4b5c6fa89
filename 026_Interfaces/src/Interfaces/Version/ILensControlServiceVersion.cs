namespace LensControlService.Interfaces.Version;

/// <summary>
/// The running service's own version.
/// </summary>
public interface ILensControlServiceVersion
{
    string Version { get; }
    string Build { get; }
    bool IsVersionValid { get; }
}
