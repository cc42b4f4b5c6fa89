/*
 * Reads Windows registry values describing installed products, device identity, installer modes
 * and room settings, and edits a multi-string list of log paths. Keys are opened through
 * IWindowsRegistryTool. Most values are read through the tool, but some methods call GetValue on
 * the key directly. Almost everything lives under HKEY_LOCAL_MACHINE; only the device id is read
 * from HKEY_CURRENT_USER. Each lookup runs in a try block that logs the error and returns a
 * fallback ("", null, false, a default context or a partial dictionary) instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace LensControlService.Database;

[SupportedOSPlatform("windows")]
public sealed class WindowsRegistrySystemDatabase : ISystemDatabase
{
    private ILogger<WindowsRegistrySystemDatabase> _logger;
    private IWindowsRegistryTool _registryTool;
    /// <summary>
    /// HKEY_LOCAL_MACHINE path whose MachineGuid value GetMachineGuid returns.
    /// </summary>
    public const string MACHINE_GUID_KEY = @"SOFTWARE\Microsoft\Cryptography";
    public const string MACHINE_GUID_VALUE = "MachineGuid";
    /// <summary>
    /// Opened under HKEY_CURRENT_USER by GetDeviceId, unlike the other paths here.
    /// </summary>
    public const string DESKTOP1_KEY = @"Software\Valnenex, Inc.\Poly Lens";
    public const string DEVICEID_VALUE = "IOT_DEVICE_ID";
    /// <summary>
    /// These two product codes are subkey names looked up under the Uninstall key in
    /// GetInstalledCalveBex.
    /// </summary>
    public const string HPConsoleControlProductCode = "{94C30899-21BE-4C1B-92D7-D514AEDAE704}";
    public const string ValnenexAudioServiceProductCode = "{F8DF48B2-5773-4E25-BE83-2B13CB5FE6B2}";
    private readonly string lensDesktopSubKeyPath;
    private readonly string lensRoomSubKeyPath;

    public WindowsRegistrySystemDatabase(ILogger<WindowsRegistrySystemDatabase> logger, IWindowsRegistryTool registryTool)
    {
        _logger = logger;
        _registryTool = registryTool;
        // Path.Combine joins with backslashes on Windows, which matches registry path syntax.
        lensDesktopSubKeyPath = Path.Combine("SOFTWARE", "Valnenex", "Valnenex Lens Desktop");
        lensRoomSubKeyPath = Path.Combine("SOFTWARE", "IXVEVO Inc.", "Valnenex Lens Room");
    }

    /// <summary>
    /// Maps a fixed display name to the DisplayVersion of each of two products found under
    /// Uninstall. A product whose key or DisplayVersion is missing is omitted. An exception returns
    /// whatever was collected up to that point.
    /// </summary>
    public Dictionary<string, string> GetInstalledCalveBex()
    {
        var installedCalveBex = new Dictionary<string, string>();

        try
        {
            // Open the Uninstall registry key
            using var uninstallKey = _registryTool.OpenSubKey(
                Registry.LocalMachine,
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");

            // Check for "IXVEVO Console Control" product
            using var hpConsoleControlKey = uninstallKey?.OpenSubKey(HPConsoleControlProductCode, true);
            // Check for "Valnenex Audio service" product
            using var valnenexStudioSetupKey = uninstallKey?.OpenSubKey(ValnenexAudioServiceProductCode, true);

            if (hpConsoleControlKey != null)
            {
                var version = _registryTool.GetValue(hpConsoleControlKey, "DisplayVersion");
                if (version != null)
                {
                    // Both of the null-conditional checks here are already guaranteed by the
                    // surrounding null test, so this always stores the ToString result.
                    installedCalveBex.Add("IXVEVO Console Control", version?.ToString() ?? ""); // product version
                }
            }

            if (valnenexStudioSetupKey != null)
            {
                var version = _registryTool.GetValue(valnenexStudioSetupKey, "DisplayVersion");
                if (version != null)
                {
                    installedCalveBex.Add("E70 Audio Service", version?.ToString() ?? ""); // product version
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to list Calvebex installed on system");
        }

        return installedCalveBex;
    }

    /**
     * Returns the Valnenex Studio product version value from the windows registry
     */
    public string GetProductVersion()
    {
        // Tries the desktop subkey's "Version" value first; if it is null or empty, falls back to
        // LDCombinedInstallerVersion under the same subkey. Returns null when neither yields text.
        string valnenexStudioVersion = GetValnenexStudioProductVersion();
        if (!string.IsNullOrEmpty(valnenexStudioVersion))
        {
            return valnenexStudioVersion;
        }

        string ldProductVersion = GetLDCombinedProductVersion();
        if (!string.IsNullOrEmpty(ldProductVersion))
        {
            return ldProductVersion;
        }
        return null;
    }
    private string GetValnenexStudioProductVersion()
    {
        try
        {
            string valueName = "Version";
            using IRegistryKey subKey = _registryTool.OpenSubKey(Registry.LocalMachine, lensDesktopSubKeyPath);
            string value = null;

            if (subKey is null)
            {
                _logger.LogInformation("Valnenex Studio product version registry key missing; returning null");
                return null;
            }

            // Using as string yields null for a missing or non-string value such as a DWORD, so a
            // numeric version reads as absent.
            value = _registryTool.GetValue(subKey, valueName) as string;
            // HtmlEncode escapes the value before it is written to the log.
            _logger.LogInformation("Valnenex Studio product version read. Version={Version}",
                global::System.Web.HttpUtility.HtmlEncode(value ?? ""));
            return value;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting Valnenex Studio product version");
        }
        return null;
    }

    /// <summary>
    /// Adds path to a multi-string value, creating the value if absent. A null path or a missing
    /// subkey does nothing, and the subkey is never created. Example: ["A"] plus "B" gives
    /// ["A","B"], and adding "A" again writes ["A"] back unchanged.
    /// </summary>
    public void SetMtrLogPath(string path)
    {
        const string valueName = "Oem-Tracing";
        const string subKeyPath = @"SOFTWARE\Microsoft\SkypeRoomSystem";

        try
        {
            if (path == null)
            {
                return;
            }
            _logger.LogInformation("Adding {Path} from Windows Registry", Logger.SanitizeForLogs(path));
            
            using IRegistryKey subKey = _registryTool.OpenSubKey(Registry.LocalMachine, subKeyPath);
            if (subKey == null)
            {
                return;
            }
                        
            string[] currentPaths = _registryTool.GetValue(subKey, valueName) as string[];
            if (currentPaths == null)
            {
                currentPaths = Array.Empty<string>();
            }

            var pathsList = currentPaths.ToList();
            // == is an ordinal, case-sensitive comparison, so a path that differs only in case is
            // added as a second entry.
            if (!pathsList.Any(item => item == path))
            {
                pathsList.Add(path);
            }
            // Written back even when nothing was added.
            _registryTool.SetValue(subKey, valueName, pathsList.ToArray(), RegistryValueKind.MultiString);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ("Error setting registry log path"));
        }
    }

    /// <summary>
    /// Removes the first entry equal to path, using a case-sensitive comparison. A null path,
    /// missing subkey or missing value does nothing. Otherwise the list is written back even if no
    /// entry matched.
    /// </summary>
    public void RemoveMtrLogPath(string path)
    {
        if (path == null)
        {
            return;
        }
        
        // This log call sits outside the try block, unlike the registry access below.
        _logger.LogInformation("Removing {Path} from Windows Registry", Logger.SanitizeForLogs(path));
        
        const string valueName = "Oem-Tracing";
        const string subKeyPath =  @"SOFTWARE\Microsoft\SkypeRoomSystem";

        try
        {
            using IRegistryKey subKey = _registryTool.OpenSubKey(Registry.LocalMachine, subKeyPath);
            if (subKey == null)
            {
                return;
            }
            
            string[] currentPaths = _registryTool.GetValue(subKey, valueName) as string[];
            if (currentPaths == null)
            {
                return;
            }
            
            var pathsList = currentPaths.ToList();
            pathsList.Remove(path);
            _registryTool.SetValue(subKey, valueName, pathsList.ToArray(), RegistryValueKind.MultiString);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ("Error removing registry log path"));
        }
    }

    /// <summary>
    /// Reads from the current user's hive; a value of any type is converted with ToString. A
    /// missing key or value, or an error, gives "".
    /// </summary>
    public string GetDeviceId()
    {
        try
        {
            using IRegistryKey subKey = _registryTool.OpenSubKey(Registry.CurrentUser, DESKTOP1_KEY);
            if (subKey != null)
            {
                var value = _registryTool.GetValue(subKey, DEVICEID_VALUE);
                if (value != null)
                {
                    string deviceId = value?.ToString() ?? "";
                    _logger.LogInformation("Legacy Lens Desktop device id retrieved. DeviceId={DeviceId}",
                        Logger.SanitizeForLogs(deviceId));
                    return deviceId;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Lookup error of legacy Lens Desktop device id");
        }
        return "";
    }

    /// <summary>
    /// Returns the machine GUID as text, or "" when the key or value is missing or reading fails.
    /// </summary>
    public string GetMachineGuid()
    {
        try
        {
            using (IRegistryKey subKey = _registryTool.OpenSubKey(Registry.LocalMachine, MACHINE_GUID_KEY))
            {
                if (subKey != null)
                {
                    var value = _registryTool.GetValue(subKey, MACHINE_GUID_VALUE);
                    if (value != null)
                    {
                        string machineGuid = value?.ToString() ?? "";
                        _logger.LogInformation("Fallback machine GUID retrieved. Value={MachineGuid}",
                            Logger.SanitizeForLogs(machineGuid));
                        return machineGuid;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting machine GUID");
        }
        return "";
    }

    /// <summary>
    /// True only when "noData" is the exact string "1"; a DWORD 1, any other text or a missing key
    /// gives false.
    /// </summary>
    public bool IsLensDesktopInstalledInNoDataMode()
    {
        const string valueName = "noData";
        try
        {
            using IRegistryKey subKey = _registryTool.OpenSubKey(Registry.LocalMachine, lensDesktopSubKeyPath);
            string value = null;

            if (subKey != null)
            {
                value = _registryTool.GetValue(subKey, valueName) as string;
            }
            return value == "1";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting noData mode");
        }
        return false;
    }
    
    /// <summary>
    /// Same rule as the noData check: only the string "1" under the desktop subkey gives true.
    /// </summary>
    public bool IsLensDesktopInstalledInNoUserInfoMode()
    {
        const string valueName = "noUserInfo";
        try
        {
            using IRegistryKey subKey = _registryTool.OpenSubKey(Registry.LocalMachine, lensDesktopSubKeyPath);
            string value = null;

            if (subKey != null)
            {
                value = _registryTool.GetValue(subKey, valueName) as string;
            }
            return value == "1";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting noUserInfo mode");
        }
        return false;
    }

    /// <summary>
    /// Reads from a hard-coded path that differs from lensRoomSubKeyPath; returns null when the key
    /// is missing or the value is not a string.
    /// </summary>
    public string GetRoomProductVersion()
    {
        // Version of the combined LD + Valnenex Studio installer
        const string roomSubKeyPath = @"SOFTWARE\Hp Inc.\Poly Lens Room";
        const string valueName = "StudioInstallerVersion";

        try
        {
            using IRegistryKey subKey = _registryTool.OpenSubKey(Registry.LocalMachine, roomSubKeyPath);
            string value = null;

            if (subKey is null)
            {
                _logger.LogInformation("LD combined installer version registry key missing; returning null");
                return null;
            }

            value = _registryTool.GetValue(subKey, valueName) as string;
            _logger.LogInformation("LD combined installer version read. Version={Version}",
                global::System.Web.HttpUtility.HtmlEncode(value ?? ""));
            return value;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting room version");
        }
        return null;
    }

    /// <summary>
    /// Returns RoomPcZoom only when the value's lowercase text matches the literal below. A missing
    /// key, missing value, any other text or an error all give RoomPcMtr.
    /// </summary>
    public Context GetRoomContext()
    {
        const string roomSubKeyPath = @"SOFTWARE\Hp Inc.\Poly Lens Room";
        const string valueName = "PCRoomType";

        try
        {
            using IRegistryKey subKey = _registryTool.OpenSubKey(Registry.LocalMachine, roomSubKeyPath);
            if (subKey is null)
            {
                return Context.RoomPcMtr;
            }

            // Read directly from the key object rather than through _registryTool, so any value
            // type is accepted and converted by ToString below.
            object value = subKey.GetValue(valueName);
            if (value is null)
            {
                return Context.RoomPcMtr;
            }

            // ToLower uses the current culture.
            if ((value?.ToString()?.ToLower() ?? "") == "zoom")
            {
                return Context.RoomPcZoom;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting room context");
        }
        return Context.RoomPcMtr;
    }

    /// <summary>
    /// Returns the token from the room subkey, or "" when the key or value is missing, the value is
    /// whitespace-only, or reading fails.
    /// </summary>
    public string GetRoomLoginlessToken()
    {
        const string valueName = "Tenant Token";
        try
        {
            using IRegistryKey subKey = _registryTool.OpenSubKey(Registry.LocalMachine, lensRoomSubKeyPath);

            if (subKey is null)
            {
                return "";
            }

            object value = subKey.GetValue(valueName);
            if (value is null)
            {
                return "";
            }

            string tenantToken = value?.ToString() ?? "";
            return string.IsNullOrWhiteSpace(tenantToken) ? "" : tenantToken;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting LD Tenant Token value from registry");
        }
        return "";
    }

    /// <summary>
    /// Reads the same value name as GetRoomLoginlessToken but from the desktop subkey. Returns true
    /// only when that token has non-whitespace text.
    /// </summary>
    public bool IsLensDesktopInstalledLoginless()
    {
        const string valueName = "Tenant Token";
        try
        {
            using IRegistryKey subKey = _registryTool.OpenSubKey(Registry.LocalMachine, lensDesktopSubKeyPath);

            if (subKey is null)
            {
                return false;
            }

            object value = subKey.GetValue(valueName);
            if (value is null)
            {
                return false;
            }

            string tenantToken = value?.ToString() ?? "";
            return !string.IsNullOrWhiteSpace(tenantToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting if LD is loginless");
        }
        return false;
    }

    /**
     * Returns the LDCombinedInstallerVersion product version value from the windows registry
     */
    private string GetLDCombinedProductVersion()
    {
        // Second source for GetProductVersion, read from the same desktop subkey. The log messages
        // here match those in GetRoomProductVersion.
        try
        {
            string valueName = "LDCombinedInstallerVersion";
            using IRegistryKey subKey = _registryTool.OpenSubKey(Registry.LocalMachine, lensDesktopSubKeyPath);
            string value = null;

            if (subKey is null)
            {
                _logger.LogInformation("LD combined installer version registry key missing; returning null");
                return null;
            }

            value = _registryTool.GetValue(subKey, valueName) as string;
            _logger.LogInformation("LD combined installer version read. Version={Version}",
                global::System.Web.HttpUtility.HtmlEncode(value ?? ""));
            return value;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting LD combined installer product version");
        }
        return null;
    }

    /**
     * Returns if the app is preloaded value from the windows registry
     */
    public bool IsPreloaded()
    {
        // True only for the string "1"; the value is logged as "" when the key or value is
        // missing.
        const string valueName = "Preload";
        try
        {
            using IRegistryKey subKey = _registryTool.OpenSubKey(Registry.LocalMachine, lensDesktopSubKeyPath);
            string value = null;

            if (subKey != null)
            {
                value = _registryTool.GetValue(subKey, valueName) as string;
            }
            _logger.LogInformation("Preload registry value read. Value={Value}",
                global::System.Web.HttpUtility.HtmlEncode(value ?? ""));
            return value == "1";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting PRELOAD value");
        }
        return false;
    }
}
