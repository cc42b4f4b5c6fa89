using System;
using Microsoft.Win32;

namespace LensControlService.Interfaces.Database;

/// <summary>
/// An open key of the Windows registry.
/// </summary>
public interface IRegistryKey : IDisposable
{
    IRegistryKey? OpenSubKey(string name, bool writable = true);
    object? GetValue(string keyName);
    void SetValue(string valueName, object value, RegistryValueKind valueKind);
    IRegistryKey? GetSubKey(Func<IRegistryKey, bool> predicate);
}
