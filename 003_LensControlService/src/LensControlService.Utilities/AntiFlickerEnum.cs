/*
 * Anti-flicker mains frequency; values start at 1, so a zero value names no member.
 */
namespace LensControlService.Utilities;

public enum AntiFlickerEnum
{
    Af50Hz = 1,
    Af60Hz = 2
}
