/*
 * Bundles a version comparison outcome with its target source and comparable target string.
 */
using Microsoft.Extensions.Logging;

namespace LensControlService.DfuValidation;

public sealed record ProcessedFirmwareVersionComparisonResult(TargetFirmwareSource Source, VersionComparisonResult ComparisonResult, string ComparableTargetVersion);
