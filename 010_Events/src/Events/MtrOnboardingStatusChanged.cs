/*
 * Immutable record of the room system's onboarding state: the status, the PIN with its expiration,
 * onboarding links, tenant and device ids, signed-in user and IoT connection state.
 */
using LensControlService.Utilities;

namespace LensControlService.Events;

/// <summary>
/// The onboarding of the room system has changed state.
/// </summary>
public record MtrOnboardingStatusChanged : IEvent
{
    public MtrOnboarding Status { get; init; }
    public string Pin { get; init; } = "";
    public string OnboardingQrUrl { get; init; } = "";
    public string? OnboardingUrl { get; init; }
    public int PinExpiration { get; init; }
    public string TenantId { get; init; } = "";
    public string MtrDeviceId { get; init; } = "";
    /// <summary>
    /// Null unless set, unlike PinExpiration.
    /// </summary>
    public DateTime? PinExpiresAt { get; init; }
    public string? UserSubject { get; init; }
    public IotConnectionState IotConnectionState { get; init; }
}
