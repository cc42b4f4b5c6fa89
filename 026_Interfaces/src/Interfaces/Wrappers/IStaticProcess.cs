namespace LensControlService.Interfaces;

/// <summary>
/// The static lookups of <see cref="System.Diagnostics.Process"/>.
/// </summary>
public interface IStaticProcess
{
    System.Diagnostics.Process[] GetProcessesByName(string name);
    IProcess[] GetMockableProcessesByName(string name);
    IProcess GetProcessById(int processId);
}
