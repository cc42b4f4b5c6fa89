/*
 * Outcomes of a pairing attempt, with Paired as the zero default.
 */
namespace LensControlService.Utilities;

public enum PairingResultStatus
{
    Paired,
    AlreadyPaired,
    NotPaired,
    PairingCanceled,
    Failed
}
