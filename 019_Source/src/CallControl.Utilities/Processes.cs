/*
 * Abstractions for listing processes, looking them up by name, and watching for them to start or
 * stop.
 */
namespace CallControl.Utilities;

public interface IProcessProvider
{
	IEnumerable<string> GetProcessesNames();
	IEnumerable<IProcess> GetProcessesByName(string processName);
}

public interface IProcess : IDisposable
{
	int Id { get; }
	string ProcessName { get; }
}

public interface IProcessEventWatcher : IDisposable
{
	event Action<string> ProcessStarted;
	event Action<string> ProcessStopped;
	/// <summary>
	/// Watching covers only the names passed here, and the events report a process by its name.
	/// </summary>
	void Start(IEnumerable<string> processNames);
	void Stop();
}
