/*
 * Mirrors ServiceController for one Windows service: its name, status and start mode, starting and
 * stopping it, waiting until it reaches a given status, and listing the machine's services.
 */
using System;
using System.ServiceProcess;

namespace LensControlService.Interfaces;

/// <summary>
/// A Windows service as <see cref="ServiceController"/> sees it.
/// </summary>
public interface IServiceControllerWrapper : IDisposable
{
    string ServiceName { get; }
    ServiceControllerStatus Status { get; }
    ServiceStartMode StartType { get; }
    IServiceControllerWrapper[] GetServices();
    void Start();
    void Stop();
    void WaitForStatus(ServiceControllerStatus status);
    void WaitForStatus(ServiceControllerStatus status, TimeSpan timeout);
}
