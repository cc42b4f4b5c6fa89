/*
 * Call direction: Unknown is the zero default and None is a separate member.
 */
namespace LensControlService.Utilities;

public enum CallDirection
{
    Unknown,
    Incoming,
    Outgoing,
    None
}
