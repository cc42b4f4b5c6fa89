/*
 * Answers the system-database questions on macOS by running command-line tools and reading their
 * output. Preference values come from running defaults read on one domain, and the machine GUID is
 * taken from ioreg output with a regex. Every read goes through Run, which returns the trimmed
 * standard output, or an empty string when the process does not start, exits nonzero or throws.
 * The room members return empty values or do nothing.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Database;
using Microsoft.Extensions.Logging;

namespace LensControlService.Database.System;

/// <summary>
/// <see cref="ISystemDatabase"/> on macOS: the values that the Lens Desktop installer writes to the registry on
/// Windows are read from its preferences domain, and the machine GUID is the platform UUID.
/// Rooms and Microsoft Teams Rooms exist only on Windows.
/// </summary>
public sealed partial class MacSystemDatabase : ISystemDatabase
{
    /// <summary>
    /// Every preference read passes this domain to defaults read.
    /// </summary>
    private const string PreferencesDomain = "com.valnenex.lens";
    private readonly ILogger<MacSystemDatabase> logger;

    public MacSystemDatabase(ILogger<MacSystemDatabase> logger)
    {
        this.logger = logger;
    }

    public Dictionary<string, string> GetInstalledCalveBex() => new();

    public string GetProductVersion() => ReadPreference("DisplayVersion");

    public void SetMtrLogPath(string path)
    {
    }

    public void RemoveMtrLogPath(string path)
    {
    }

    public string GetDeviceId() => ReadPreference("IOT_DEVICE_ID");

    /// <summary>
    /// Yields an empty string when the regex finds no match, and that includes the empty output of
    /// a failed run.
    /// </summary>
    public string GetMachineGuid()
    {
        // ioreg lists the platform expert device's properties, and the group captures the quoted
        // text after IOPlatformUUID.
        var match = PlatformUuid().Match(Run("/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice"));
        return match.Success ? match.Groups[1].Value : "";
    }

    /// <summary>
    /// Only the exact text "1" counts as on; a missing key reads as empty and so gives false. The
    /// same holds for noUserInfo and Preload.
    /// </summary>
    public bool IsLensDesktopInstalledInNoDataMode() => ReadPreference("noData") == "1";

    public bool IsLensDesktopInstalledInNoUserInfoMode() => ReadPreference("noUserInfo") == "1";

    public string GetRoomProductVersion() => "";

    public Context GetRoomContext() => Context.LensDesktopMac;

    public string GetRoomLoginlessToken() => "";

    /// <summary>
    /// Counts as loginless when the Tenant Token preference holds any text other than whitespace.
    /// </summary>
    public bool IsLensDesktopInstalledLoginless() => !string.IsNullOrWhiteSpace(ReadPreference("Tenant Token"));

    public bool IsPreloaded() => ReadPreference("Preload") == "1";

    /// <summary>
    /// Quotes the key so that names with spaces, such as Tenant Token, reach defaults as a single
    /// argument.
    /// </summary>
    private string ReadPreference(string name) => Run("/usr/bin/defaults", $"read {PreferencesDomain} \"{name}\"");

    private string Run(string program, string arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(program, arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            });
            if (process is null)
            {
                return "";
            }

            // Reads standard output to its end before waiting, so the child cannot stall on a full
            // output pipe.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // With a nonzero exit, whatever was printed is dropped and the result is an empty
            // string.
            return process.ExitCode == 0 ? output.Trim() : "";
        }
        catch (global::System.Exception ex)
        {
            // Logs the failure and returns an empty string, so callers see the same result as for
            // a missing value.
            logger.LogError(ex, "Error running {Program}", program);
            return "";
        }
    }

    [GeneratedRegex("\"IOPlatformUUID\" = \"([^\"]+)\"")]
    private static partial Regex PlatformUuid();
}
