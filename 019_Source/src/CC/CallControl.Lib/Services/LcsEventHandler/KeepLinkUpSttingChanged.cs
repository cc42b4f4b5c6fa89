/*
 * Record carrying a device id and its new keep-link-up setting value.
 */
namespace CallControl.Services.LcsEventHandler;

public sealed record KeepLinkUpSettingChanged(string DeviceId, string Value);
