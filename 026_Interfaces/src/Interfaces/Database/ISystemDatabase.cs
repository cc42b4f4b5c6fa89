using System.Collections.Generic;
using LensControlService.Interfaces.ClientContext;

namespace LensControlService.Interfaces.Database;

/// <summary>
/// What the operating system records about the machine and the installed products.
/// </summary>
public interface ISystemDatabase
{
    Dictionary<string, string> GetInstalledCalveBex();
    string GetProductVersion();
    void SetMtrLogPath(string path);
    void RemoveMtrLogPath(string path);
    string GetDeviceId();
    string GetMachineGuid();
    bool IsLensDesktopInstalledInNoDataMode();
    bool IsLensDesktopInstalledInNoUserInfoMode();
    string GetRoomProductVersion();
    Context GetRoomContext();
    string GetRoomLoginlessToken();
    bool IsLensDesktopInstalledLoginless();
    bool IsPreloaded();
}
