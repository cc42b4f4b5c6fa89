using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks for the softphones list.
/// </summary>
public record GetSoftphonesList : JsonMessage;
