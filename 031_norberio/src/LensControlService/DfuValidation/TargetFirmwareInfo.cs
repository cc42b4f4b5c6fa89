using LensControlService.Utilities;

namespace LensControlService.DfuValidation;

/// <summary>
/// Target firmware information used for DFU validation and downloads.
/// </summary>
public sealed record TargetFirmwareInfo(
    // ReSharper disable InconsistentNaming
    TargetFirmwareSource Source,
    string ImmediateTargetVersion,
    string FinalTargetVersion,
    string ReleaseNoteUrl,
    string ArchiveUrl,
    IList<string> SteppedVersionsList,
    bool? UseLatest);
