#nullable enable

using Microsoft.Win32;
using System;
using System.IO;
using LensControlService.Interfaces.Database;

namespace LensControlService.Utilities.Database
{
    /// <summary>
    /// Wraps a Microsoft.Win32.RegistryKey and owns it: disposing this wrapper disposes the wrapped
    /// key.
    /// </summary>
    public sealed class RegistryKey : IRegistryKey, IDisposable
    {
        /// <param name="registryKey">
        ///   Registry Key represents an element in the registry tree,
        ///   and the underlining Registry Key object provides methods and properties to manipulate the elements.
        /// </param>
        public RegistryKey(Microsoft.Win32.RegistryKey registryKey)
        {
            SystemRegistryKey = registryKey;
        }

        /// <summary>
        /// Gets the registry key
        /// </summary>
        /// <value>Registry key</value>
        public Microsoft.Win32.RegistryKey SystemRegistryKey { get; private set; }

        /// <param name="name">
        ///   Name or path of the subkey to create or open. If this parameter is a zero-length
        ///   string, then this invokes the BaseRegistryKey GetSubKey(string) instance method
        ///   of the RegistryKey instance that was used to obtain the instance invoked by
        ///   this method.
        /// </param>
        /// <param name="writable">
        ///   true if you need write access to the key; otherwise, false.
        /// </param>
        /// <exception cref="T:System.Security.SecurityException">
        ///   The user does not have the permissions required to open the parent key. The security
        ///   exception takes precedence over the local machine remote exception.
        /// </exception>
        public IRegistryKey? OpenSubKey(string name, bool writable = true)
        {
            // A subkey that does not exist gives null instead of an exception. writable defaults
            // to true, so callers get write access unless they pass false.
            if (SystemRegistryKey.OpenSubKey(name, writable) is not {} key)
            {
                return null;
            }

            // Each returned wrapper holds its own newly opened handle, and the caller must dispose
            // it.
            IRegistryKey newKey = new RegistryKey(key);
            return newKey;
        }

        /// <param name="keyName">Name of value to retrieve.</param>
        public object? GetValue(string keyName)
        {
            return SystemRegistryKey.GetValue(keyName);
        }

        /// <param name="valueName">
        ///   Name of the value to store.
        /// </param>
        /// <param name="value">Data to store.</param>
        /// <param name="valueKind">
        ///   Type of data to store.
        /// </param>
        /// <exception cref="T:System.ArgumentException">
        ///   value is not compatible with valueKind. -or-value contains more than
        ///   1 MB of data. -or-valueKind is Binary or Unknown, and value is Int32 or other
        ///   non-string type.
        /// </exception>
        /// <exception cref="T:System.IO.IOException">
        ///   The System.Object that contains valueName is marked for deletion.
        /// </exception>
        /// <exception cref="T:System.InvalidOperationException">
        ///   The key is closed (closed keys cannot be accessed). -or-This RegistryKey instance
        ///   represents a key from the HKEY_PERFORMANCE_DATA hive and the data is not in the
        ///   required format. -or-This RegistryKey instance represents a key from the HKEY_PERFORMANCE_DATA
        ///   hive but the SetValue(String, Object, RegistryValueKind) method was not used.
        /// </exception>
        /// <exception cref="T:System.Security.SecurityException">
        ///   The user does not have the permissions required to create or modify registry keys.
        /// </exception>
        /// <exception cref="T:System.UnauthorizedAccessException">
        ///   The RegistryKey is read-only and cannot be modified; for example, it is a hive
        ///   that was opened as read-only.
        /// </exception>
        public void SetValue(string valueName, object value, RegistryValueKind valueKind)
        {
            SystemRegistryKey.SetValue(valueName, value, valueKind);
        }

        /// <inheritdoc />
        /// <exception cref="T:System.Security.SecurityException">
        ///   The user does not have the permissions required to open the parent key. The security
        ///   exception takes precedence over the local machine remote exception.
        /// </exception>
        public IRegistryKey? GetSubKey(Func<IRegistryKey, bool> predicate)
        {
            // Returns the first subkey the predicate accepts, in GetSubKeyNames order. Returns
            // null when there are no subkeys or none match.
            foreach (var subKeyName in SystemRegistryKey.GetSubKeyNames())
            {
                // Opened with the default write access and disposed at the end of every iteration,
                // whether or not the predicate matches.
                using var subKey = OpenSubKey(subKeyName);
                if (predicate(subKey!))
                {
                    // Reopened because the handle tested above is disposed when this iteration
                    // ends. The caller owns this second handle.
                    return OpenSubKey(subKeyName);
                }
            }
            return null;
        }

        public void Dispose()
        {
            // Only this key's handle is released. Subkey wrappers obtained from it hold separate
            // handles and stay open.
            SystemRegistryKey?.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
