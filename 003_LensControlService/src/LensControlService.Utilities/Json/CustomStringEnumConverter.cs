using System.Text.Json.Serialization;

namespace LensControlService.Utilities.Json;

/// <summary>
/// Writes and reads an enum property by its member's name.
/// </summary>
public sealed class CustomStringEnumConverter : JsonStringEnumConverter;
