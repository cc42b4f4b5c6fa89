/*
 * Declares a call owned by a plugin. Type, Id and PluginId are read-only, while State and both
 * timestamps can be changed.
 */
using System;

namespace CallControl.Calls
{
    public interface ICall
    {
        CallType Type { get; }
        CallState State { get; set; }
        Guid Id { get; }
        DateTime StartTime { get; set; }
        DateTime LastActivity { get; set; }
        Guid PluginId { get; }
        CallInfo GetCallInfo();
    }
}
