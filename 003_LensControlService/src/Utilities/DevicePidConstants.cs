namespace LensControlService.Utilities;

public static class DevicePidConstants
{
    /// <summary>
    /// PIDs are held as decimal strings; "0" stands for an empty PID.
    /// </summary>
    public const string EmptyPid = "0";

    // dual driver midwood
    public const string Vfocus2Pid = "354";
    public const string V4320Pid = "364";
    // tube midwood
    public const string Vsurround8Pid = "380";

    // earbud pid
    public const string Vfree60Pid = "53254";
}
