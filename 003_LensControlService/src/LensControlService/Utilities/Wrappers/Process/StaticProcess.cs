/*
 * Looks up running processes by name or id through IStaticProcess and returns them wrapped in the
 * Process wrapper, so callers work against IProcess.
 */
using System;
using System.Diagnostics;
using System.Linq;

using LensControlService.Interfaces;

namespace LensControlService.Utilities.Wrappers.Process;

/// <inheritdoc cref="IStaticProcess"/>
public sealed class StaticProcess : IStaticProcess
{
    /// <inheritdoc/>
    [Obsolete("This method is obsolete, because it's not mockable in tests, please use GetMockableProcessesByName")]
    public System.Diagnostics.Process[] GetProcessesByName(string name)
    {
        return System.Diagnostics.Process.GetProcessesByName(name);
    }

    /// <inheritdoc/>
    public IProcess[] GetMockableProcessesByName(string name)
    {
        // Each wrapper owns a live Process, so the caller disposes every element. A name that
        // matches nothing gives an empty array.
        IProcess[] retVal = System.Diagnostics.Process.GetProcessesByName(name).Select(x => new Process(x)).ToArray();
        return retVal;
    }

    /// <inheritdoc/>
    public IProcess GetProcessById(int processId)
    {
        return new Process(System.Diagnostics.Process.GetProcessById(processId));
    }
}
