/*
 * Carries the room system's onboarding state with its pin, onboarding links, tenant, device,
 * software version and IoT connection state. The pin's expiry appears twice: as the integer
 * PinExpiration and as the nullable PinExpiresAt, which stays null when the message does not set
 * it.
 */
using LensControlService.JsonMessageClient;
using LensControlService.Utilities;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The onboarding state of the room system.
/// </summary>
public record MtrOnboardingStatus : JsonMessage
{
    public MtrOnboarding Status { get; init; }
    public string Pin { get; init; } = "";
    public string OnboardingQrUrl { get; init; } = "";
    public string OnboardingUrl { get; init; } = "";
    public int PinExpiration { get; init; }
    public string TenantId { get; init; } = "";
    public string MtrDeviceId { get; init; } = "";
    public string SoftwareVersion { get; init; } = "";
    public DateTime? PinExpiresAt { get; init; }
    public string UserSubject { get; init; } = "";
    public IotConnectionState IotConnectionState { get; init; }
}
