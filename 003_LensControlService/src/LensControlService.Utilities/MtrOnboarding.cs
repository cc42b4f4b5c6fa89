namespace LensControlService.Utilities;

public enum MtrOnboarding
{
    Unselected,
    PinCodeSelected,
    PinCodeReceived,
    OnboardedWithPinCode
}
