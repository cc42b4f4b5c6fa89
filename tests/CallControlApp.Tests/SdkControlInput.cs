using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CallControlApp.Tests;

/// <summary>
/// The Call Control SDK stand-in's control input, where the tests press the headsets' buttons: a FIFO of this test
/// run, which the stand-in reads from the process environment when the first softphone handle is created. The
/// Bluetooth headset 00:25:B5:A1:C3:E7 runs the Replicant protocol there.
/// </summary>
internal static class SdkControlInput
{
    /// <summary>
    /// The process id in the name keeps concurrent test runs on separate FIFOs.
    /// </summary>
    private static readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"call_control_sdk_test_{Environment.ProcessId}");

    /// <summary>
    /// A module initializer runs before any test in this assembly, so the variables are set before
    /// the first softphone handle reads them.
    /// </summary>
    [ModuleInitializer]
    internal static void PointTheStandInHere()
    {
        // setenv, not Environment.SetEnvironmentVariable, so native code sees the values. An
        // overwrite of 1 replaces any inherited value.
        setenv("CALL_CONTROL_SDK_INPUT", Path, 1);
        setenv("CALL_CONTROL_SDK_REPLICANT", "00:25:B5:A1:C3:E7", 1);
        // File.Delete does nothing if the file is already gone.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => File.Delete(Path);
    }

    /// <summary>
    /// Each press opens the FIFO, writes one line ended by "\n", and closes it.
    /// </summary>
    public static void Press(string line)
    {
        using var input = new FileStream(Path, FileMode.Open, FileAccess.Write);
        input.Write(System.Text.Encoding.UTF8.GetBytes(line + "\n"));
    }

    [DllImport("libc", CharSet = CharSet.Ansi)]
    private static extern int setenv(string name, string value, int overwrite);
}
