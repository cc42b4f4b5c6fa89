/*
 * Holds the telemetry forwarding settings in use and pushes them to the forwarder. At startup,
 * InitializeFromSavedConfiguration replaces the configured defaults with the saved JSON when there
 * is any, then configures the forwarder. After that, each device policy that has a management
 * section overwrites the settings, saves them to the key-value database and reconfigures the
 * forwarder, so the policy's choice outlives a restart. The two getters return whatever settings
 * were applied last.
 */
using System.Text.Json;
using LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;
using LensControlService.Events;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.LensMessaging.TelemetryForwarder;

/// <summary>
/// Keeps the telemetry forwarding settings: from the settings ("TelemetryForwarder") until a device policy's
/// management schema sets them, which is then kept in the key-value database ("TelemetryConfiguration").
/// </summary>
public sealed class TelemetryConfigurationService(
    ILogger<TelemetryConfigurationService> logger,
    ITelemetryForwarder telemetryForwarder,
    IKeyValueDatabase keyValueDatabase,
    IOptions<TelemetryForwarderOptions> options) : ITelemetryConfigurationService
{
    private const string DatabaseKey = "TelemetryConfiguration";

    /// <summary>
    /// Starts as the options from configuration; it is replaced by a new object on load or on a
    /// policy, never changed in place.
    /// </summary>
    private TelemetryForwarderOptions current = options.Value;

    public void InitializeFromSavedConfiguration()
    {
        string saved = keyValueDatabase.Read(DatabaseKey);
        if (!string.IsNullOrWhiteSpace(saved))
        {
            // A saved value that deserializes to null keeps the current settings; malformed JSON
            // throws out of Deserialize.
            this.current = JsonSerializer.Deserialize<TelemetryForwarderOptions>(saved) ?? this.current;
        }

        telemetryForwarder.Configure(this.current.Enabled, this.current.ServerUrl);
    }

    public void ProcessTelemetrySettings(DevicePolicyUpdateReceived policy)
    {
        // Any missing level along the null-conditional chain yields null, and a policy without a
        // management section changes nothing.
        var management = JsonSerializer.Deserialize<C10Policy>(policy.Policy, DefaultJsonOptions.DeserializeLensCloudStringKeyValuePairs)
            ?.Input?.Com.Poly?.ManagementSchema;
        if (management is null)
        {
            return;
        }

        // A missing enabled flag keeps the previous value, but a missing server clears the URL.
        // For example, a policy with only ReportsEnabled true leaves forwarding on with an empty
        // server, and the forwarder then sends nothing.
        this.current = new TelemetryForwarderOptions
        {
            Enabled = management.ReportsEnabled?.Data?.Value ?? this.current.Enabled,
            ServerUrl = management.ReportsServer?.Data?.Value ?? "",
        };
        logger.LogInformation("Telemetry settings from a device policy: enabled {Enabled}, server {Server}", this.current.Enabled, this.current.ServerUrl);
        // Saved before the forwarder is configured, so the next start loads the same settings.
        keyValueDatabase.Save(DatabaseKey, JsonSerializer.Serialize(this.current));
        telemetryForwarder.Configure(this.current.Enabled, this.current.ServerUrl);
    }

    public bool GetCurrentTelemetryEnabled() => this.current.Enabled;

    public string GetCurrentTelemetryServer() => this.current.ServerUrl;
}
