/*
 * Decides whether a battery level is enough for DFU, meaning 50 or above, and whether that
 * readiness differs from a stored flag. The limits 49 and 50 are adjacent whole numbers, so every
 * level falls on exactly one side.
 */
namespace LensControlService.DfuValidation;

public static class TemporaryBatteryHelper
{
    private const long BatteryInsufficientForDFULevel = 49;
    private const long BatterySufficientForDFULevel = 50;

    /// <summary>
    /// For example, a previousValue of true with level 49 gives true, and false with level 50 gives
    /// true. Unchanged readiness, such as true at level 70, gives false.
    /// </summary>
    public static bool HasBatteryReadinessChanged(long batteryLevel, bool previousValue, string deviceId)
    {
        return BatteryNoLongerSufficient(batteryLevel, previousValue) ||
               BatterySufficientAgain(batteryLevel, previousValue);
    }

    public static bool IsSufficientLevel(long batteryLevel)
    {
        return batteryLevel >= BatterySufficientForDFULevel;
    }

    private static bool BatteryNoLongerSufficient(long batteryLevel, bool previousValue)
    {
        return batteryLevel <= BatteryInsufficientForDFULevel && previousValue;
    }

    private static bool BatterySufficientAgain(long batteryLevel, bool previousValue)
    {
        return batteryLevel >= BatterySufficientForDFULevel && previousValue == false;
    }
}
