namespace LensControlService.DfuValidation;

/// <summary>
/// Empty and Error mean the comparison produced no ordering.
/// </summary>
public enum VersionComparisonResult
{
    Higher,
    Equal,
    Lower,
    Empty,
    Error
}
