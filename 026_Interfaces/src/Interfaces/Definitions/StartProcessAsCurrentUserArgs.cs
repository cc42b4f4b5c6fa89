using System.Diagnostics;

namespace LensControlService.Interfaces;

/// <summary>
/// Arguments for starting an application as the current logged-on user.
/// </summary>
public struct StartProcessAsCurrentUserArgs
{
    /// <summary>
    /// The command line to execute (full path to executable).
    /// </summary>
    public string ProcessCommandLine { get; set; }
    
    /// <summary>
    /// The working directory for the process. If null or empty, uses the executable's directory.
    /// </summary>
    public string? ProcessWorkingDirectory { get; set; }
    
    /// <summary>
    /// Optional command-line parameters/arguments. Each element is a separate argument.
    /// </summary>
    public string[] Parameters { get; set; }
    
    /// <summary>
    /// Outputs the created process. Can be null if process creation fails.
    /// </summary>
    public Process? UserProcess { get; set; }
}
