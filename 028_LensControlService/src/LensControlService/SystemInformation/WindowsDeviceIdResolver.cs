/*
 * Resolves the Windows device id once and caches it, with a lock so that concurrent first reads do
 * not resolve it twice. The order is the stored key-value entry, then the system database's id for
 * the desktop client, then the hardware UUID from the info helper. The machine GUID replaces a
 * UUID found in InoperativeIds. Any value resolved beyond the stored entry is saved back so later
 * runs read it directly.
 */
using Microsoft.Extensions.Logging;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces.ClientContext;

namespace LensControlService.SystemInformation;

public sealed class WindowsDeviceIdResolver : IDeviceIdResolver
{
    // Inoperative device IDs
    public readonly static List<string> InoperativeIds = ["FEFEFEFE-FEFE-FEFE-FEFE-FEFEFEFEFEFE", "03000200-0400-0500-0006-000700080009"];

    private readonly ILogger<WindowsDeviceIdResolver> logger;
    private readonly ISystemDatabase systemDatabase;
    private readonly IKeyValueDatabase database;
    private readonly IInfoHelper infoHelper;
    /// <summary>
    /// Captured once at construction from the client context, it decides whether the system
    /// database's id is tried.
    /// </summary>
    private readonly bool isLensDesktop;
    private string deviceId;
    private readonly Lock deviceIdLock;

    public WindowsDeviceIdResolver(ILogger<WindowsDeviceIdResolver> logger,
                                   ISystemDatabase systemDatabase,
                                   IKeyValueDatabase database,
                                   IInfoHelper infoHelper,
                                   IClientContextProvider clientContextProvider)
    {
        this.logger = logger;
        this.systemDatabase = systemDatabase;
        this.database = database;
        this.infoHelper = infoHelper;
        isLensDesktop = clientContextProvider.IsLensDesktop;

        deviceId = string.Empty;
        deviceIdLock = new Lock();
    }

    public string DeviceId
    { 
        get
        {
            // This is the unlocked fast path once the id is cached. The check repeats inside the
            // lock because another thread may have resolved the id while this one waited.
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                using (deviceIdLock.EnterScope())
                {
                    logger.LogInformation("DeviceId not initialized and will now be resolved");

                    if (string.IsNullOrWhiteSpace(deviceId))
                    {
                        deviceId = database.Read(nameof(DeviceId));
                    }

                    if (!string.IsNullOrWhiteSpace(deviceId))
                    {
                        // A stored id is returned without being saved again.
                        return deviceId;
                    }
                    
                    if (isLensDesktop)
                    {
                        deviceId = systemDatabase.GetDeviceId();
                    }
                    
                    if (string.IsNullOrWhiteSpace(deviceId))
                    {
                        deviceId = infoHelper.GetInformationUUID();
                        
                        // If the generated device ID is one of the known inoperative IDs, fallback to using MachineGUID
                        if (InoperativeIds.Contains(deviceId))
                        {
                            logger.LogWarning("Inoperative generated DeviceId [{Deviceid}], so fallback to MachineGUID", deviceId);
                            deviceId = systemDatabase.GetMachineGuid();
                        }
                        
                        logger.LogInformation("Generated DeviceId [{DeviceId}] client application", deviceId);
                    }
                        
                    
                    // Saved whatever its source, so the next resolution returns at the database
                    // step.
                    database.Save(nameof(DeviceId), deviceId);
                }
            }
    
            return deviceId;
        }
        set => deviceId = value;
    }
    public Task<string> ResolveDeviceIdAsync()
    {
        return Task.FromResult(DeviceId);
    }
}
