using System.Reflection;
using LensControlService.Interfaces.Version;

namespace LensControlService.Utilities;

/// <summary>
/// The running service's version, from the file version of the program that was started.
/// </summary>
public sealed class LensControlServiceVersion : ILensControlServiceVersion
{
    public LensControlServiceVersion()
    {
        string? fileVersion = (Assembly.GetEntryAssembly() ?? typeof(LensControlServiceVersion).Assembly)
            .GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
        // System.Version is written out in full because the Version property hides the type name
        // inside this class.
        IsVersionValid = System.Version.TryParse(fileVersion, out var version) && version > new System.Version(0, 0, 0, 0);
        Version = IsVersionValid ? version!.ToString() : "";
        Build = IsVersionValid ? version!.Build.ToString() : "";
    }

    public string Version { get; }

    public string Build { get; }

    public bool IsVersionValid { get; }
}
