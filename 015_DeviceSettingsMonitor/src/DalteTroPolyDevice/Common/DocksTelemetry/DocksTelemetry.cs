/*
 * Records that System.Text.Json fills from JSON snapshot text. GetSnapshotDataValue holds a
 * payload, and the payload holds a list of per-port connection items.
 * GetPcmSnapshotDataValueEventData is a separate item shape that neither record references. Every
 * property is required, so a JSON object missing any of them makes deserialization throw a
 * JsonException instead of leaving a default value.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LensControlService.DeviceSettingsMonitor.DocksTelemetry;

/// <summary>
/// LensControl's GetSnapshotDataValue, similar to the snapshot string LensControl retrieves from docks_telemetry
/// </summary>
[SuppressMessage("?", "NSubstitute confuses the Roslyn analyzer", Justification = "Roslyn or NSubstitute bug")]
internal sealed record GetSnapshotDataValue
{
    /// <summary>
    /// The JSON key contains a space, so it can only bind through this explicit name; a fractional
    /// or out-of-range number fails to bind to int.
    /// </summary>
    [JsonPropertyName("Event Time")] public required int EventTime { get; init; }

    [JsonPropertyName("Event Version")] public required string EventVersion { get; init; }

    [JsonPropertyName("Payload")] public required GetSnapshotDataValuePayload Payload { get; init; }
}

[SuppressMessage("Microsoft.Performance", "IDE1006:PropertyNamesAreCaseInsensitive", Justification = "Public property")]
[SuppressMessage("?", "NSubstitute confuses the Roslyn analyzer", Justification = "Roslyn or NSubstitute bug")]
internal sealed record GetSnapshotDataValuePayload
{
    /// <summary>
    /// An empty JSON array gives an empty list, while a null or missing key fails on the required
    /// property.
    /// </summary>
    [JsonPropertyName("Event Data")] public required List<GetSnapshotDataValueEventDataItem> EventData { get; init; }

    /// <summary>
    /// Unlike the spaced outer keys, this key is camelCase, so each property needs its own explicit
    /// name; for example, "SecondsInterval" with a capital S would not bind under default options.
    /// </summary>
    [JsonPropertyName("secondsInterval")] public required int SecondsInterval { get; init; }
}

[SuppressMessage("?", "NSubstitute confuses the Roslyn analyzer", Justification = "Roslyn or NSubstitute bug")]
internal sealed record GetSnapshotDataValueEventDataItem
{
    /// <summary>
    /// Default options accept only JSON true or false here; a quoted "true" makes deserialization
    /// throw.
    /// </summary>
    [JsonPropertyName("finalConnectionState")]
    public required bool FinalConnectionState { get; init; }

    [JsonPropertyName("initialConnectionState")]
    public required bool InitialConnectionState { get; init; }

    [JsonPropertyName("lastConnectedTime")]
    public required int LastConnectedTime { get; init; }

    [JsonPropertyName("lastDisconnectedTime")]
    public required int LastDisconnectedTime { get; init; }

    [JsonPropertyName("numberOfConnect")] public required int NumberOfConnect { get; init; }

    [JsonPropertyName("numberOfDisconnect")]
    public required int NumberOfDisconnect { get; init; }

    /// <summary>
    /// Port binds only from a JSON string; with default options, a bare number such as 3 throws
    /// rather than converting.
    /// </summary>
    [JsonPropertyName("port")] public required string Port { get; init; }

    [JsonPropertyName("totalSecondsConnected")]
    public required int TotalSecondsConnected { get; init; }

    [JsonPropertyName("totalSecondsDisconnected")]
    public required int TotalSecondsDisconnected { get; init; }
}

/// <summary>
/// GetPcmSnapshotDataValue schema for each individual event item.
/// </summary>
[SuppressMessage("?", "NSubstitute confuses the Roslyn analyzer", Justification = "Roslyn or NSubstitute bug")]
internal sealed record GetPcmSnapshotDataValueEventData
{
    /// <summary>
    /// All counters are int, so a value such as 2.5 or one above int.MaxValue fails the whole item.
    /// </summary>
    [JsonPropertyName("avgDockPower")] public required int AvgDockPower { get; init; }

    [JsonPropertyName("avgPowerToHost")] public required int AvgPowerToHost { get; init; }

    [JsonPropertyName("dockBootTime")] public required int DockBootTime { get; init; }

    [JsonPropertyName("maxPowerConsumedByDock")]
    public required int MaxPowerConsumedByDock { get; init; }

    [JsonPropertyName("noOfHostConnections")]
    public required int NoOfHostConnections { get; init; }

    [JsonPropertyName("noOfHostDisconnections")]
    public required int NoOfHostDisconnections { get; init; }

    [JsonPropertyName("startOfHourTime")] public required int StartOfHourTime { get; init; }

    [JsonPropertyName("totalTimeHostConnected")]
    public required int TotalTimeHostConnected { get; init; }

    [JsonPropertyName("totalTimeHostNotConnected")]
    public required int TotalTimeHostNotConnected { get; init; }
}
