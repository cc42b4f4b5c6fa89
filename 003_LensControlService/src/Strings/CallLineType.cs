/*
 * Kinds of line a call runs on; Unknown is the zero default.
 */
namespace LensControlService.Utilities;

public enum CallLineType
{
    Unknown,
    VOIP,
    Mobile,
    PSTN,
    Personal,
    Public
}
