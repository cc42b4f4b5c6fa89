namespace CallControl.Plugin.AvayaOneXAgent;

/// <summary>
/// Starts and stops the AvayaOneXAgentProxy process that the plugin's pipe client talks to.
/// </summary>
public interface IProxyProcessManager : IDisposable
{
    void Start();

    void Stop();
}
