/*
 * Wraps a single WMI ManagementObject, given directly or created from a path string. It reads the
 * object's properties as strings and invokes its methods, and Dispose releases the object once.
 */
using System;
using System.Management;

using LensControlService.Interfaces;


namespace LensControlService.Utilities.Wrappers.ObjectSearcher;

/// <inheritdoc cref="IManagementObject" />
public sealed class ManagementObjectWrapper : IManagementObject
{
    private bool disposed;

    private readonly ManagementObject managementObject;

    /// <inheritdoc />
    public ManagementObjectWrapper(ManagementObject managementObject)
    {
        this.managementObject = managementObject;
    }

    /// <inheritdoc />
    public ManagementObjectWrapper(string queryString) : this(new ManagementObject(queryString))
    { }

    /// <inheritdoc />
    public string GetPropertyValue(string propertyName)
    {
        // A property whose value is null gives null, but a name the object lacks makes the indexer
        // throw.
        return managementObject[propertyName]?.ToString();
    }

    /// <inheritdoc />
    public object InvokeMethod(string methodName, object[] args)
    {
        // Out parameters of the WMI method are written back into args, and the method's return
        // value is returned as an object.
        return managementObject?.InvokeMethod(methodName, args);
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
        if (disposed)
        {
            return;
        }
        if (disposing)
        {
            managementObject?.Dispose();
        }

        disposed = true;
    }
}
