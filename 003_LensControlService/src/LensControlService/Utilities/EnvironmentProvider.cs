using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;
using Microsoft.Extensions.Hosting;

namespace LensControlService.Utilities;

/// <summary>
/// The service's environment from the host, and the Lens cloud's from the key-value database ("LensEnvironment",
/// which the installer writes), Production when none is written.
/// </summary>
public sealed class EnvironmentProvider(IHostEnvironment hostEnvironment, IKeyValueDatabase database) : IEnvironmentProvider
{
    private const string DefaultLensEnvironment = "Production";

    public string Application => hostEnvironment.EnvironmentName;

    public string Lens
    {
        get
        {
            string environment = database.Read(Keys.LensEnvironment);
            return string.IsNullOrWhiteSpace(environment) ? DefaultLensEnvironment : environment;
        }
    }
}
