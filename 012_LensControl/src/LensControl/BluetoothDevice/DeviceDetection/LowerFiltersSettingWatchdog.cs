/*
 * Keeps the HpPair entry in the LowerFilters value of the Bluetooth enumerator device's registry
 * key, and puts it back if it is removed while the driver is still installed. Start finds that
 * device key through the BTHUSB or BthMini service Enum key, subscribes a WMI
 * RegistryValueChangeEvent watcher to the value and runs one check at once; each change event runs
 * the same check. The check reads the multi-string list and, if the entry is absent, asks SetupAPI
 * whether an oem INF whose original name is hppair.inf exists before appending the entry and
 * writing the list back. One lock serializes Start, Stop and event handling.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;
using IRegistryKey = LensControlService.Interfaces.Database.IRegistryKey;

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection;

public sealed class LowerFiltersSettingWatchdog : ILowerFiltersSettingWatchdog
{
    /// <summary>
    /// Returns true if already running or after a successful start; returns false with started left
    /// unset when discovery or watcher setup throws, so a later call can try again.
    /// </summary>
    public bool Start()
    {
        lock (synchronizationMutex)
        {
            if (started)
            {
                logger.LogInformation("HpPair lower filters watchdog already started.");
                return started;
            }

            try
            {
                btEnumDevice = DiscoverBluetoothEnumDevice();

                // WQL string literals need backslashes doubled and single quotes escaped, so a key
                // path SYSTEM\CurrentControlSet\Enum\X is sent as
                // SYSTEM\\CurrentControlSet\\Enum\\X.
                var query = $"SELECT * FROM RegistryValueChangeEvent WHERE Hive='{LowerFiltersRegHive}' AND KeyPath='{btEnumDevice.Replace("\\", "\\\\").Replace("'", "\\'")}' AND ValueName='{LowerFiltersRegValue}'";
                lowerFiltersRegistryWatcher = managementEventWatcherFactory.CreateManagementEventWatcher(query);
                lowerFiltersRegistryWatcher.EventArrived += OnLowerFiltersRegistryChanged;
                lowerFiltersRegistryWatcher.Start();
            }
            catch (Exception ex)
            {
                logger.LogError("Failed to start LowerFilters value watchdog: {ExMessage}", ex.Message);
                return false;
            }

            // Checks once right away, because the watcher only reports later changes and an entry
            // already missing at start would otherwise stay missing.
            VerifyHpPairDriverSettings();

            started = true;
        }

        return started;
    }

    /// <summary>
    /// Unsubscribes before stopping so no new events reach the handler; a failing Stop is only
    /// logged and the watchdog still counts as stopped.
    /// </summary>
    public void Stop()
    {
        lock (synchronizationMutex)
        {
            if (!started)
            {
                logger.LogInformation("HpPair lower filters watchdog already stopped.");
                return;
            }

            try
            {
                if (lowerFiltersRegistryWatcher != null)
                {
                    lowerFiltersRegistryWatcher.EventArrived -= OnLowerFiltersRegistryChanged;
                    lowerFiltersRegistryWatcher.Stop();
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning("Failed to stop LowerFilters value watchdog: {ExMessage}", ex.Message);
            }

            started = false;
        }
    }

    public bool Started => started;
    
    public LowerFiltersSettingWatchdog(
        ILogger<LowerFiltersSettingWatchdog> logger,
        IInterop interop,
        IManagementEventWatcherFactory managementEventWatcherFactory,
        IWindowsRegistryTool windowsRegistryTool)
    {
        this.logger = logger;
        this.interop = interop;
        this.managementEventWatcherFactory = managementEventWatcherFactory;
        this.registryTool = windowsRegistryTool;
    }

    /// <summary>
    /// Turns a missing key into an exception so callers handle absence and access errors in one
    /// catch.
    /// </summary>
    private IRegistryKey OpenRegistrySubKey(RegistryKey key, string keyName)
    {
        var subKey = registryTool.OpenSubKey(key, keyName);
        if (subKey != null)
        {
            return subKey;
        }

        throw new Exception($"Registry sub-key {keyName} not found.");
    }

    /// <summary>
    /// Maps a missing value to an exception the same way; a caller's cast also throws if the value
    /// has another type.
    /// </summary>
    private object GetRegistryValue(IRegistryKey key, string registryValueName)
    {
        var value = registryTool.GetValue(key, registryValueName);
        if (value != null)
        {
            return value;
        }
        
        throw new Exception($"Registry value {registryValueName} not found.");
    }

    /// <summary>
    /// Tries BTHUSB first, then BthMini; the first whose value 0 holds a non-blank instance path
    /// wins, so an entry X gives SYSTEM\CurrentControlSet\Enum\X. A failure on one path is logged
    /// and the next is tried; if none succeeds it throws, and Start returns false.
    /// </summary>
    private string DiscoverBluetoothEnumDevice()
    {
        foreach (var btEnumDevRegistryPath in btEnumDevRegistryPaths)
        {
            try
            {
                var key = OpenRegistrySubKey(Registry.LocalMachine, btEnumDevRegistryPath);
                var btEnumDevEntry = (string)GetRegistryValue(key, BtEnumDevValueName);
                if (string.IsNullOrWhiteSpace(btEnumDevEntry))
                {
                    continue;
                }
                    
                logger.LogInformation(
                    "Bluetooth enumeration device: {Value}.", EnumDeviceRegPath + btEnumDevEntry);
                return EnumDeviceRegPath + btEnumDevEntry;
            }
            catch (Exception ex)
            {
                logger.LogInformation("Failed to read registry value {Btenumdevvaluename} from {Btenumdevregistrypath}: {ExMessage}", BtEnumDevValueName, btEnumDevRegistryPath, ex.Message);
            }
        }
        
        throw new Exception("Bluetooth enumeration device not found.");
    }

    /// <summary>
    /// Takes the same lock as Start and Stop so a check never runs alongside another check, a start
    /// or a stop.
    /// </summary>
    private void OnLowerFiltersRegistryChanged(object sender, ManagementEventArgs e)
    {
        lock (synchronizationMutex)
        {
            logger.LogInformation("Bluetooth device filter list changed.");
            VerifyHpPairDriverSettings();
        }
    }

    /// <summary>
    /// Only ever adds the entry, at the end of the list; other entries are left as they are.
    /// </summary>
    private void VerifyHpPairDriverSettings()
    {
        List<string> btEnumFilterList;
        
        try
        {
            // Only a failure to open the device key lands here; a missing or unreadable value
            // comes back as an empty list instead.
            btEnumFilterList =  ReadBtEnumDeviceLowerFiltersList();
        }
        catch (Exception ex)
        {
            logger.LogWarning("Failed to read LowerFilters list of enumerator device. " +
                              "Ignoring change. Message: '{ExMessage}'", ex.Message);
            return;
        }

        // Matching ignores case, so an entry written as hppair already counts as present.
        if (btEnumFilterList.Contains(HpPairFilterListEntry, StringComparer.InvariantCultureIgnoreCase))
        {
            logger.LogInformation("HpPair driver is present in LowerFilters list. Nothing to do.");
            return;
        }
        
        // Driver is not present to restore in the filters list.
        if (!IsHpPairDriverInstalled())
        {
            logger.LogInformation("Driver is not installed on the system. Ignoring removal from filters list.");
            return;
        }
        
        logger.LogInformation("Driver was removed from LowerFilters list but is still installed on the system. " +
                              "Reverting LowerFilters change.");
        
        // After an empty list from a missing value, the write stores a list holding only HpPair.
        // If the write raises another change event, that check finds the entry and returns without
        // writing, so it does not loop.
        btEnumFilterList.Add(HpPairFilterListEntry);
        WriteBtEnumDeviceLowerFiltersList(btEnumFilterList.ToArray());
    }
    
    /// <summary>
    /// Opening the key sits outside the try, so a missing device key throws to the caller, while a
    /// missing value or one that is not a string array gives an empty list.
    /// </summary>
    private List<string> ReadBtEnumDeviceLowerFiltersList()
    {
        var btEnumDeviceKey = OpenRegistrySubKey(Registry.LocalMachine, btEnumDevice);
        try
        {
            return  ((string[])GetRegistryValue(btEnumDeviceKey, LowerFiltersRegValue)).ToList();
        }
        catch (Exception ex)
        {
            logger.LogInformation("Failed to read LowerFilters list: {ExMessage}. ", ex.Message);
            return [];
        }
    }
    
    /// <summary>
    /// Writes the whole list as REG_MULTI_SZ, replacing the old value; failures are logged but not
    /// reported to the caller.
    /// </summary>
    private void WriteBtEnumDeviceLowerFiltersList(string[] filters)
    {
        try
        {
            var btEnumDeviceKey = OpenRegistrySubKey(Registry.LocalMachine, btEnumDevice);
            registryTool.SetValue(btEnumDeviceKey, LowerFiltersRegValue, filters, RegistryValueKind.MultiString);
        }
        catch (Exception ex)
        {
            logger.LogError("Failed to write LowerFilters list. HpPair may not function. Message: {ExMessage}", ex.Message);
        }
    }

    /// <summary>
    /// Returns true at the first INF whose original name equals hppair.inf ignoring case; an empty
    /// INF list, or names left empty by errors, give false.
    /// </summary>
    private bool IsHpPairDriverInstalled()
    {
        var infFilesList = GetInfFilesFromSystem();

        foreach (var infFile in infFilesList)
        {
            var infFileName = GetOriginalInfFileName(infFile);
            if (infFileName.Equals(HpPairInfFileName, StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Uses two calls: the first, with no buffer and length 0, only reports the required size in
    /// characters, which is doubled for UTF-16 bytes, so 1,500 characters need a 3,000-byte buffer.
    /// </summary>
    private string[] GetInfFilesFromSystem()
    {
        try
        {
            byte[]? infFilesBuffer = null;
            uint buffersize = 0;
            _ = interop.CallSetupGetInfFileList(
                null,
                (uint)InfStyle.INF_STYLE_WIN4,
                infFilesBuffer,
                buffersize,
                out var requiredSize
            );

            buffersize = requiredSize * (uint)Unsafe.SizeOf<char>();
            infFilesBuffer = new byte[buffersize];

            _ = interop.CallSetupGetInfFileList(
                null,
                (uint)InfStyle.INF_STYLE_WIN4,
                infFilesBuffer,
                buffersize,
                out _
            );

            // The buffer holds NUL-terminated names followed by an extra NUL, so splitting leaves
            // empty pieces that are dropped; only names containing oem are kept, as third-party
            // driver packages are stored under oemN.inf names.
            return Encoding.Unicode
                .GetString(infFilesBuffer)
                .Split('\0')
                .Where(s => !string.IsNullOrEmpty(s) && s.Contains("oem", StringComparison.CurrentCultureIgnoreCase))
                .ToArray();
        }
        catch (Win32Exception ex)
        {
            logger.LogError(
                "Failed to get Inf files list: {ErrorMessage}, 0x{ErrorCode:X}.",
                ex.Message, ex.NativeErrorCode);
            return [];
        }
    }

    /// <summary>
    /// Asks SetupQueryInfOriginalFileInformation for the name the INF had before it was copied into
    /// the INF directory under its oem name.
    /// </summary>
    private unsafe string GetOriginalInfFileName(string infFile)
    {
        try
        {
            // The first call passes an empty handle and size 0 to learn the byte size of the
            // information block; the second fills a buffer of exactly that size.
            uint buffSize = 0;
            _ = interop.CallSetupGetInfInformation(
                infFile,
                (uint)SearchControl.INFINFO_DEFAULT_SEARCH,
                Interop.UnmanagedMemoryHandle.Null,
                buffSize,
                out buffSize
            );

            // Both native buffers are disposed when the method returns, on the exception path too.
            using var infInformation = new Interop.UnmanagedMemoryHandle(
                Marshal.AllocHGlobal((int)buffSize)
            );

            _ = interop.CallSetupGetInfInformation(
                infFile,
                (uint)SearchControl.INFINFO_DEFAULT_SEARCH,
                infInformation,
                buffSize,
                out buffSize
            );

            // The struct is copied into native memory before the query because the API reads its
            // size field first; afterwards it is copied back to read the name.
            var spOriginalFileInfo = new Interop.SpOriginalFileInfo();

            using var originalFileInfo = new Interop.UnmanagedMemoryHandle(
                Marshal.AllocHGlobal((int)spOriginalFileInfo.cbSize)
            );

            Marshal.StructureToPtr(spOriginalFileInfo, originalFileInfo.DangerousGetHandle(), false);

            // Index 0 picks the first INF in the information block, and a zero pointer means no
            // alternate platform.
            _ = interop.CallSetupQueryInfOriginalFileInformation(
                infInformation,
                0,
                IntPtr.Zero,
                originalFileInfo
            );

            spOriginalFileInfo = Marshal.PtrToStructure<Interop.SpOriginalFileInfo>(originalFileInfo.DangerousGetHandle());

            return new string(spOriginalFileInfo.originalInfName);
        }
        catch (Win32Exception ex)
        {
            logger.LogError(
                "Failed to get original Inf filename for {InfFile}. Error: {ErrorMessage}, 0x{ErrorCode:X}.",
                infFile, ex.Message, ex.NativeErrorCode);
            
            // An empty name never equals hppair.inf, so an unreadable INF counts as not matching.
            return "";
        }
    }

    private static readonly string[] btEnumDevRegistryPaths = [
        "SYSTEM\\CurrentControlSet\\Services\\BTHUSB\\Enum",
        "SYSTEM\\CurrentControlSet\\Services\\BthMini\\Enum"
    ];

    private const string EnumDeviceRegPath = "SYSTEM\\CurrentControlSet\\Enum\\";
    private const string LowerFiltersRegHive = "HKEY_LOCAL_MACHINE";
    private const string LowerFiltersRegValue = "LowerFilters";
    /// <summary>
    /// Under a service's Enum key, the value named 0 holds the instance path of its first device.
    /// </summary>
    private const string BtEnumDevValueName = "0";
    private const string HpPairFilterListEntry = "HpPair";
    private const string HpPairInfFileName = "hppair.inf";

    /// <summary>
    /// Guards started, btEnumDevice and the watcher across Start, Stop and event callbacks.
    /// </summary>
    private readonly Lock synchronizationMutex = new();
    private bool started = false;

    /// <summary>
    /// Empty until discovery in Start succeeds; the read and write helpers open this key.
    /// </summary>
    private string btEnumDevice = "";

    private readonly ILogger<LowerFiltersSettingWatchdog> logger;
    private readonly IInterop interop;
    private readonly IManagementEventWatcherFactory managementEventWatcherFactory;
    private readonly IWindowsRegistryTool registryTool;

    /// <summary>
    /// Created anew by each successful Start; Stop detaches and stops it but keeps the reference.
    /// </summary>
    private IManagementEventWatcher lowerFiltersRegistryWatcher;
}
