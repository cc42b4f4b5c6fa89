using System;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Interfaces;

/// <summary>
/// Waits, replaceable in tests.
/// </summary>
public interface ITaskHelper
{
    Task Delay(TimeSpan delay, CancellationToken cancellationToken);
}
