/*
 * Gives registry access through IRegistryKey: a raw system key is wrapped so a subkey can be
 * opened, and value reads and writes pass straight to the given key.
 */
using Microsoft.Win32;
using LensControlService.Interfaces.Database;

namespace LensControlService.Utilities.Database
{
    public sealed class WindowsRegistryTool : IWindowsRegistryTool
    {
        public IRegistryKey? OpenSubKey(Microsoft.Win32.RegistryKey key, string keyName)
        {
            // Opens the subkey writable and returns null if it is absent; the wrapper is left
            // undisposed, because disposing it would also dispose the key passed in.
            return new RegistryKey(key).OpenSubKey(keyName);
        }

        public object? GetValue(IRegistryKey key, string keyName)
        {
            return key.GetValue(keyName);
        }

        public void SetValue(IRegistryKey key, string valueName, object value, RegistryValueKind valueKind)
        {
            key.SetValue(valueName, value, valueKind);
        }
    }
}
