namespace LensControlService.Interfaces;

/// <summary>
/// The environments that the service runs in: its own (Development, Production, ...) and the Lens cloud's, whose
/// name picks the cloud's addresses in the configuration ("Lens:{Lens}:GraphQlEndPoint", ...).
/// </summary>
public interface IEnvironmentProvider
{
    string Application { get; }

    string Lens { get; }
}
