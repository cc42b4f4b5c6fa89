using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel
{
    /// <summary>
    /// Schema containing a bunch of props that affect
    /// system settings.
    /// </summary>
    public record MtrSchema
    {
        /// <summary>
        /// Each section is left out of the written JSON when null, so a message built with only
        /// some sections set carries only those keys. On reading, a missing key leaves the section
        /// null.
        /// </summary>
        [JsonPropertyName("mirivo")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public MirivoSchema? Mirivo { get; init; }

        [JsonPropertyName("audio_service")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public AudioServiceSchema? AudioService { get; init; }

        [JsonPropertyName("console_control_service")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ConsoleControlServiceSchema? ConsoleControlService { get; init; }

        [JsonPropertyName("camera_snapshot")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public CameraSnapshotSchema? CameraSnapshot { get; init; }
    }

    /// <summary>
    /// Part of the MtrSchema, contains props for room control plugin services
    /// and settings.
    /// </summary>
    public record MirivoSchema
    {
        /// <summary>
        /// The JSON key and the SettingName are independent: here "enabled" maps to
        /// "RoomControlPlugin", and renaming the C# property changes neither.
        /// </summary>
        [JsonPropertyName("enabled")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [SettingName(Name = "RoomControlPlugin")]
        public BaseBoolProperty? Enabled { get; init; }

        [JsonPropertyName("version")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [SettingName(Name = "MIRIVOInstalledVersion")]
        public BaseStringProperty? Version { get; init; }
    }

    /// <summary>
    /// Part of the MtrSchema, contains props for audio service settings.
    /// </summary>
    public record AudioServiceSchema
    {
        [JsonPropertyName("enabled")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [SettingName(Name = "AudioServiceEnabled")]
        public BaseBoolProperty? Enabled { get; init; }

        [JsonPropertyName("version")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [SettingName(Name = "AudioServiceVersion")]
        public BaseStringProperty? Version { get; init; }
    }

    /// <summary>
    /// Part of the MtrSchema, contains props for the console control service.
    /// </summary>
    public record ConsoleControlServiceSchema
    {
        /// <summary>
        /// Only a version is carried for this service; it has no enabled flag.
        /// </summary>
        [JsonPropertyName("version")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [SettingName(Name = "ConsoleControlServiceVersion")]
        public BaseStringProperty? Version { get; set; }
    }

    /// <summary>
    /// Part of the MtrSchema, contains props for camera snapshot settings.
    /// </summary>
    public record CameraSnapshotSchema
    {
        /// <summary>
        /// The C# name CameraSnapshotEnabled plays no part in the wire format; only "enabled" and
        /// "SnapshotEnabled" do.
        /// </summary>
        [JsonPropertyName("enabled")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [SettingName(Name = "SnapshotEnabled")]
        public BaseBoolProperty? CameraSnapshotEnabled { get; init; }
    }

}
