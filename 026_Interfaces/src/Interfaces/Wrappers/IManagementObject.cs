using System;

namespace LensControlService.Interfaces;

/// <summary>
/// One WMI object that a query returned.
/// </summary>
public interface IManagementObject : IDisposable
{
    string GetPropertyValue(string propertyName);
    object InvokeMethod(string methodName, object[] args);
}
