/*
 * Gives the names of running processes, or wraps the processes with a given name as IProcess
 * objects that the caller must dispose.
 */
using System.Diagnostics;

namespace CallControl.Utilities;

/// <summary>
/// The processes running on this machine, by name.
/// </summary>
public sealed class ProcessProvider : IProcessProvider
{
	public IEnumerable<string> GetProcessesNames()
	{
		Process[] processes = Process.GetProcesses();
		try
		{
			// ToArray reads every name before the finally block disposes the processes.
			return processes.Select(process => process.ProcessName).ToArray();
		}
		finally
		{
			foreach (Process process in processes)
			{
				process.Dispose();
			}
		}
	}

	public IEnumerable<IProcess> GetProcessesByName(string processName)
	{
		return Process.GetProcessesByName(processName).Select(process => new SystemProcess(process)).ToArray();
	}

	private sealed class SystemProcess(Process process) : IProcess
	{
		public int Id => process.Id;

		public string ProcessName => process.ProcessName;

		public void Dispose() => process.Dispose();
	}
}
