/*
 * Numbered error codes grouped by thousands: 1000s for onboarding, 2000s for cloud messaging,
 * 3000s for firmware update and 4000s for reads and requests.
 */
namespace LensControlService.Utilities;

public enum ErrorCode
{
    Unknown = -1,
    MtrOnboardingFailed = 1000,
    MtrOnboardingResetFailed = 1001,
    MtrOnboardedMessageHandlerFailed = 1002,
    MtrOnboardedMethodSelectedHandlerFailed = 1003,
    MtrOnboardingStatusReadingFailed = 1004,
    MtrOnboardingStatusChangingFailed = 1005,
    SendingLensMessageFailed = 2000,
    SendingInitMessageFailed = 2001,
    RegisteringApplicationDeviceFailed = 2002,
    InitializingDeviceClientFailed = 2003,
    DisconnectedFromLensCloud = 2004,
    PreparingForDfuFailed = 3001,
    ReadingFromGraphQlTimeout = 4001,
    ReadingRulesJsonDocumentForFirmwareVersionFromGraphQlFailed = 4002,
    ExceptionThrownDuringGraphQlRequest = 4003,
    SettingValueReadFailed = 4004,
    /// <summary>
    /// This member has no explicit value, so DeviceNotFound continues from 4004 as 4005 and
    /// FailedToGetSetting becomes 4006.
    /// </summary>
    DeviceNotFound,
    FailedToGetSetting
}
