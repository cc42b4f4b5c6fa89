/*
 * Wraps a Windows ServiceController behind IServiceControllerWrapper. An instance built without a
 * controller is useful only for GetServices, which enumerates the installed services and wraps
 * each one. On such an instance ServiceName is empty, Status and StartType throw, and Start, Stop
 * and WaitForStatus do nothing.
 */
using System;
using System.Linq;
using System.ServiceProcess;

using LensControlService.Interfaces;

namespace LensControlService.Utilities.Wrappers;

/// <inheritdoc cref="IServiceControllerWrapper"/>
public sealed class ServiceControllerWrapper : IServiceControllerWrapper
{
    private bool disposed;

    /// <summary>
    /// Null when the parameterless constructor was used. Every member that touches it checks for
    /// null first.
    /// </summary>
    private readonly ServiceController? baseServiceController;

    /// <inheritdoc/>
    public ServiceControllerWrapper()
    {
    }

    /// <inheritdoc/>
    public ServiceControllerWrapper(ServiceController baseServiceController)
    {
        this.baseServiceController = baseServiceController;
    }

    /// <inheritdoc/>
    public string ServiceName => baseServiceController is null
                ? ""
                : baseServiceController.ServiceName;

    /// <inheritdoc/>
    public ServiceControllerStatus Status => baseServiceController is not null
                ? baseServiceController.Status
                : throw new InvalidOperationException("No base service controller available");

    /// <inheritdoc/>
    public ServiceStartMode StartType => baseServiceController is not null
                ? baseServiceController.StartType
                : throw new InvalidOperationException("No base service controller available");

    /// <inheritdoc/>
    public IServiceControllerWrapper[] GetServices()
    {
        // Each wrapper owns its ServiceController and should be disposed by the caller. The
        // calling instance's own controller plays no part.
        IServiceControllerWrapper[] retVal = [.. ServiceController.GetServices().Select(s => new ServiceControllerWrapper(s))];
        return retVal;
    }

    /// <inheritdoc/>
    public void Start()
    {
        baseServiceController?.Start();
    }

    /// <inheritdoc/>
    public void Stop()
    {
        baseServiceController?.Stop();
    }

    /// <inheritdoc/>
    public void WaitForStatus(ServiceControllerStatus status)
    {
        baseServiceController?.WaitForStatus(status);
    }

    /// <inheritdoc/>
    public void WaitForStatus(ServiceControllerStatus status, TimeSpan timeout)
    {
        // With a timeout, the controller throws System.ServiceProcess.TimeoutException if the
        // status is not reached in time. On an instance without a controller the call returns at
        // once.
        baseServiceController?.WaitForStatus(status, timeout);
    }

    private void Dispose(bool disposing)
    {
        if (!disposed)
        {
            if (disposing)
            {
                baseServiceController?.Dispose();
            }

            disposed = true;
        }
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
