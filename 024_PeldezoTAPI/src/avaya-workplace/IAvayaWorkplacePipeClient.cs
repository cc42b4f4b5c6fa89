namespace CallControl.Plugin.AvayaWorkplace;

/// <summary>
/// The plugin's connection to the Avaya Workplace client SDK: JSON messages over its pipe.
/// </summary>
public interface IAvayaWorkplacePipeClient : IDisposable
{
  event Action<bool>? OnPipeConnected;
  event Action<string>? OnMessageReceived;

  void Start();
  void Stop();
  bool SendMessage(string jsonMessage);
}
