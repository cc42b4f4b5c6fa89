using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks for the time window and interval of automatic firmware updates.
/// </summary>
public record GetDfuAutomaticUpdateSettings : JsonMessage;
