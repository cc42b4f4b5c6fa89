using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks for the onboarding state of the room system.
/// </summary>
public record GetMtrOnboardingStatus : JsonMessage;
