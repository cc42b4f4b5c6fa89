/*
 * Works out which product flavor is running on Windows and exposes the client identity values for
 * it. The constructor checks for marker settings files next to the executable and picks one
 * Context. It then maps that Context through four switches to proxy agent, app name, pid and
 * family strings. Finally it sets the room and desktop flags, reads the product version from the
 * system database and logs the result.
 */
using System.Runtime.InteropServices;
using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.Utilities.ClientContext;

public sealed class WindowsClientContextProvider : IClientContextProvider
{
    public WindowsClientContextProvider(ISystemDatabase systemDatabase, IFileSystem fileSystem, ILogger<WindowsClientContextProvider> logger,
        IOptions<ServiceOptions> serviceOptions)
    {
        // Only whether these files exist is checked here; this class never reads their contents.
        var lensDesktopFlavorFile = Path.Combine(AppContext.BaseDirectory, "appsettings-LensDesktop-flavor.json");
        var lensRoomFlavorFile = Path.Combine(AppContext.BaseDirectory, "appsettings-LensRoom-flavor.json");
        var standAloneDfuFlavorFile = Path.Combine(AppContext.BaseDirectory, "appsettings-StandaloneDFU-flavor.json");
        var valnenexStudioFlavorFile = Path.Combine(AppContext.BaseDirectory, "appsettings-ValnenexStudio-flavor.json");

        var isLensDesktop = fileSystem.FileExists(lensDesktopFlavorFile);
        var isLensRoom = fileSystem.FileExists(lensRoomFlavorFile);
        var isStandAloneDfu = fileSystem.FileExists(standAloneDfuFlavorFile);
        var isValnenexStudio = fileSystem.FileExists(valnenexStudioFlavorFile);
    
        // Taken straight from configuration, whichever flavor file is found.
        IncludeAllDevices = serviceOptions.Value.IncludeAllDevices;

        // The order of the branches sets precedence. If both the room and desktop files exist, the
        // room branch wins. With no marker file at all, the context falls back to LensWebApp. For
        // a room, the database picks the exact context.
        if (isLensRoom)
            Context = systemDatabase.GetRoomContext();
        else if (isLensDesktop || isValnenexStudio)
            Context = Context.LensDesktopWindows;
        else if (isStandAloneDfu)
            Context = Context.StandaloneDFUWindows;
        else
            Context = Context.LensWebApp;

        // Contexts with no arm here, such as LensWebApp or StandaloneDFUWindows, get an empty
        // string. The next three switches do the same, as they do for any room context the
        // database returns other than the two listed.
        ProxyAgent = Context switch
        {
            Context.RoomPcMtr => "com.valnenex.lens.proxy.agent.lens.mtr",
            Context.RoomPcZoom => "com.valnenex.lens.proxy.agent.lens.zoom",
            Context.LensDesktopWindows => "com.valnenex.lens.proxy.agent.lens.base",
            Context.LensDesktopMac => "com.valnenex.lens.proxy.agent.lens.base",
            _ => ""
        };

        AppName = Context switch
        {
            Context.RoomPcMtr => "MTR_APP",
            Context.RoomPcZoom => "ZOOM_APP",
            Context.LensDesktopWindows => "OZ_APP",
            Context.LensDesktopMac => "OZ_APP",
            _ => ""
        };

        // For the Windows desktop the process architecture is checked, not the machine's, so an
        // x64 process emulated on an Arm64 machine still gets the non-arm pid.
        Pid = Context switch
        {
            Context.RoomPcMtr => "MTR",
            Context.RoomPcZoom => "Zoom",
            Context.LensDesktopWindows => RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "lens-desktop-windows-arm" : "lens-desktop-windows",
            Context.LensDesktopMac => "lens-desktop-mac",
            _ => ""
        };

        Family = Context switch
        {
            Context.RoomPcMtr => "Room PC Family",
            Context.RoomPcZoom => "Room PC Family",
            Context.LensDesktopWindows => "Lens App Family",
            Context.LensDesktopMac => "Lens App Family",
            _ => ""
        };

        // Both flags come from the final Context, so a room file whose database context is neither
        // room value leaves IsRoom false.
        IsRoom = Context is Context.RoomPcMtr or Context.RoomPcZoom;
        IsLensDesktop = Context is Context.LensDesktopWindows or Context.LensDesktopMac;
        // Rooms read a separate version entry, and a null from either call becomes an empty
        // string.
        ProductVersion = !IsRoom ? systemDatabase.GetProductVersion() ?? "" : systemDatabase.GetRoomProductVersion() ?? "";

        logger.LogInformation(
            "Context: {Context}, ProxyAgent: {ProxyAgent}, AppName: {AppName}, Product Version: {ProductVersion}, Pid: {Pid}, Family: {Family}, IsRoom: {IsRoom}, IncludeAllDevices: {IncludeAllDevices}",
            Context, ProxyAgent, AppName, ProductVersion, Pid, Family, IsRoom, IncludeAllDevices);
    }

    public Context Context { get; init; }

    public bool IsRoom { get; init; }

    public bool IsLensDesktop { get; init; }

    public bool IncludeAllDevices { get; init; }

    public string ProxyAgent { get; init; } = "";

    public string AppName { get; init; } = "";

    public string Pid { get; init; } = "";

    public string Family { get; init; } = "";

    public string ProductVersion { get; init; } = "";
}
