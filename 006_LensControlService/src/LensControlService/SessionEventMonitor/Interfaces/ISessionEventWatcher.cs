/*
 * Declares four parameterless notifications that a session watcher raises for login, logout, lock
 * and unlock.
 */
using System;

namespace LensControlService.SessionEventMonitor.Interfaces;

public interface ISessionEventWatcher
{
    event EventHandler SessionLogin;
    event EventHandler SessionLogout;
    event EventHandler SessionLock;
    event EventHandler SessionUnlock;
}
