using System;
using System.Collections.Generic;

namespace LensControlService.Interfaces;

/// <summary>
/// A WMI query.
/// </summary>
public interface IManagementObjectSearcher : IDisposable
{
    IEnumerable<IManagementObject> Get();
}
