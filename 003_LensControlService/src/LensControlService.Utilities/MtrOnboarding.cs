/*
 * Onboarding steps, from Unselected through pin code selection to joined and online states.
 */
namespace LensControlService.Utilities;

public enum MtrOnboarding
{
    Unselected,
    PinCodeSelected,
    PinCodeReceived,
    OnboardedWithPinCode,
    AadJoined,
    MtrOnlineStatus_Online
}
