/*
 * Holds configuration values in one options class whose section name is the Constants string
 * below. Almost all members are instance string properties with empty-string defaults, so any
 * value left unset reads as an empty string rather than null. Two members are not per-instance:
 * the TC10 PID is a compile-time constant, and the ignore-list is a static, settable array shared
 * by every instance. The comment above each property gives the matching Constants member name.
 */
namespace LensControlService.Interfaces.Configuration;

/// <summary>
/// Sealed, with only the implicit parameterless constructor, so instances are created with new and
/// filled through the public setters.
/// </summary>
public sealed class ConstantsOptions
{
    /// <summary>
    /// Because it is const, the section name is read as ConstantsOptions.Section without an
    /// instance and is inlined into every assembly that uses it, so changing it requires rebuilding
    /// those callers.
    /// </summary>
    public const string Section = "Constants";

    /// <summary>
    /// The same "TC10-pc" literal is repeated as the first element of PidsToIgnoreImplicitPolicy
    /// rather than referenced from here, so editing one leaves the other unchanged.
    /// </summary>
    public const string TC10LensPid = "TC10-pc";

    /// <summary>
    /// Defaults to an empty string. Path.Combine ignores an empty first segment, so
    /// Path.Combine(ValnenexParentFolder, "logs") yields "logs" until a value is set.
    /// </summary>
    public string ValnenexParentFolder { get; set; } = "";

    // Constants.PidsToIgnoreImplicitPolicy
    public static string[] PidsToIgnoreImplicitPolicy { get; set; } =
        new[] { "TC10-pc", "MTR", "IXVEVO Console Control", "E70 Audio Service", "TC10" };

    // Constants.MacOsLibraryApplicationSupportPath
    public string MacOsLibraryApplicationSupportPath { get; set; } = "";

    // Constants.MacOSVolumeMountPath
    public string MacOSVolumeMountPath { get; set; } = "";

    // Constants.MacOSLibraryApplicationSupportLegacyPath
    public string MacOSLibraryApplicationSupportLegacyPath { get; set; } = "";

    // Constants.ProgramFilesValnenexPath
    public string ProgramFilesValnenexPath { get; set; } = "";

    // Constants.ProgramDataPath
    public string ProgramDataPath { get; set; } = "";

    // Constants.LocalDataPath
    public string LocalDataPath { get; set; } = "";

    // Constants.ServiceProgramDataPath
    public string ServiceProgramDataPath { get; set; } = "";

    // Constants.DfuProgramDataPath
    public string DfuProgramDataPath { get; set; } = "";

    // Constants.AudioServiceProgramDataPath
    public string AudioServiceProgramDataPath { get; set; } = "";

    // Constants.ProgramdataLogsPath
    public string ProgramdataLogsPath { get; set; } = "";

    // Constants.ProgramFilesValnenexNotificationsPath
    public string ProgramFilesValnenexNotificationsPath { get; set; } = "";

    // Constants.ProgramFilesValnenexLensDesktopPath
    public string ProgramFilesValnenexLensDesktopPath { get; set; } = "";

    // Constants.ProgramFilesValnenexStudioPath
    public string ProgramFilesValnenexStudioPath { get; set; } = "";

    // Constants.ProgramFilesValnenexLcsPath
    public string ProgramFilesValnenexLcsPath { get; set; } = "";

    // Constants.HpPairAppUserDataDir
    public string HpPairAppUserDataDir { get; set; } = "";

    // Constants.ValnenexLensRoomLogsProgramDataPath
    public string ValnenexLensRoomLogsProgramDataPath { get; set; } = "";

    // Constants.HpPairLogsProgramDataPath
    public string HpPairLogsProgramDataPath { get; set; } = "";

    // Constants.HpPairDriverLogsProgramDataPath
    public string HpPairDriverLogsProgramDataPath { get; set; } = "";

    // Constants.DevicesDataLogsPath
    public string DevicesDataLogsPath { get; set; } = "";

    // Constants.ServiceLogsProgramDataPath
    public string ServiceLogsProgramDataPath { get; set; } = "";

    // Constants.ClockworkLogsProgramDataPath
    public string ClockworkLogsProgramDataPath { get; set; } = "";

    // Constants.ProgramFilesValnenexHpPairPath
    public string ProgramFilesValnenexHpPairPath { get; set; } = "";
    
    // Constants.OobeClientLogsPath
    public string OobeClientLogsPath { get; set; } = "";

    // Constants.SkypeUserTeamsRoomInstallPath
    public string SkypeUserTeamsRoomInstallPath { get; set; } = "";

    // Constants.NugetRootPath
    public string NugetRootPath { get; set; } = "";

    // Constants.InstallerLogsTempPath
    public string InstallerLogsTempPath { get; set; } = "";

    // Constants.NightlyInstallerLogsPath
    public string NightlyInstallerLogsPath { get; set; } = "";

    // Constants.AdminInstallerLogsPath
    public string AdminInstallerLogsPath { get; set; } = "";

    // Constants.UpgradeCodeLCS
    public string UpgradeCodeLCS { get; set; } = "";

    // Constants.UpgradeCodeRoom
    public string UpgradeCodeRoom { get; set; } = "";

    // Constants.UpgradeCodeCombined
    public string UpgradeCodeCombined { get; set; } = "";

    // Constants.MIRIVOLogPath
    public string MIRIVOLogPath { get; set; } = "";

    // Constants.TC10LogPath
    public string TC10LogPath { get; set; } = "";
}
