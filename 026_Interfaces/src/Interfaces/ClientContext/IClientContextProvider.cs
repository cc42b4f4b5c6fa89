namespace LensControlService.Interfaces.ClientContext;

/// <summary>
/// What the service knows of the product it runs for: its context and how it names itself to the cloud.
/// </summary>
public interface IClientContextProvider
{
    Context Context { get; }
    bool IsRoom { get; }
    bool IsLensDesktop { get; }
    bool IncludeAllDevices { get; }
    string ProxyAgent { get; }
    string AppName { get; }
    string Pid { get; }
    string Family { get; }
    string ProductVersion { get; }
}
