/*
 * Supplies fixed client identity values for the desktop app on macOS, and takes only the product
 * version from the system database. Every other property keeps its initializer value unless an
 * object initializer sets it.
 */
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Database;

namespace LensControlService.Utilities.ClientContext;

public sealed class MacClientContextProvider : IClientContextProvider
{
    public MacClientContextProvider(ISystemDatabase systemDatabase)
    {
        var productVersion = systemDatabase.GetProductVersion();
        // A null or empty version leaves the empty-string default in place.
        if (!string.IsNullOrEmpty(productVersion))
            ProductVersion = productVersion;
    }

    public Context Context { get; init; } = Context.LensDesktopMac;

    public string ProxyAgent { get; init; } = "com.valnenex.lens.proxy.agent.lens.base";

    public string AppName { get; init; } = "OZ_APP";

    public string Pid { get; init; } = "lens-desktop-mac";

    public string Family { get; init; } = "Lens App Family";

    public string ProductVersion { get; init; } = "";

    public bool IsRoom { get; init; } = false;

    public bool IsLensDesktop { get; init; } = true;

    public bool IncludeAllDevices { get; init; }
}
