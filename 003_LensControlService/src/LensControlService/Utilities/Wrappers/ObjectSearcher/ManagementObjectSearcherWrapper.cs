/*
 * Runs a WMI query through ManagementObjectSearcher and hands each result back wrapped as
 * IManagementObject. Dispose releases the searcher once.
 */
using System;
using System.Collections.Generic;
using System.Management;

using LensControlService.Interfaces;

namespace LensControlService.Utilities.Wrappers.ObjectSearcher;

/// <inheritdoc cref="IManagementObjectSearcher" />
public sealed class ManagementObjectSearcherWrapper : IManagementObjectSearcher
{
    private bool disposed;

    private readonly ManagementObjectSearcher searcher;

    /// <inheritdoc />
    public ManagementObjectSearcherWrapper(string query)
    {
        searcher = new(query);
    }

    /// <inheritdoc />
    public IEnumerable<IManagementObject> Get()
    {
        // Get is an iterator, so the query runs only when enumeration starts and runs again for
        // each new enumeration. Each yielded wrapper owns its ManagementObject.
        var collection = searcher.Get();
        foreach (ManagementObject managementObject in collection)
        {
            yield return new ManagementObjectWrapper(managementObject);
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

#pragma warning disable MA0128 // IDisposable implementations should implement both Dispose() and Dispose(bool) to cover managed and native resources
    private void Dispose(bool disposing)
#pragma warning restore MA0128
    {
        // This guard makes repeated Dispose calls no-ops.
        if (disposed)
        {
            return;
        }
        if (disposing)
        {
            searcher?.Dispose();
        }

        disposed = true;
    }
}
