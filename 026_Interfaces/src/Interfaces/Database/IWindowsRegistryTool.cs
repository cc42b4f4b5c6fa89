using Microsoft.Win32;

namespace LensControlService.Interfaces.Database;

/// <summary>
/// Opens registry keys below a root key and reads and writes their values.
/// </summary>
public interface IWindowsRegistryTool
{
    IRegistryKey? OpenSubKey(RegistryKey key, string keyName);
    object? GetValue(IRegistryKey key, string keyName);
    void SetValue(IRegistryKey key, string valueName, object value, RegistryValueKind valueKind);
}
