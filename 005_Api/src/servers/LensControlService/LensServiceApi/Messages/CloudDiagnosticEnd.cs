using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The cloud connectivity diagnostic has finished.
/// </summary>
public record CloudDiagnosticEnd : JsonMessage;
