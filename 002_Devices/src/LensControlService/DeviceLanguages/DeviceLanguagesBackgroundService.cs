/*
 * Publishes the languages that a device's firmware offers. Either of two request events triggers
 * one GraphQL query for the rules document of that product and firmware version. The distinct
 * language ids of the document's components become the possible values of the language selection
 * setting, sent as an update event. A failed query is logged and publishes nothing.
 */
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.Events;
using LensControlService.Events.Events;
using LensControlService.Events.Events.DeviceLanguages;
using LensControlService.Interfaces.Settings;
using LensControlService.Utilities.Device;
using Microsoft.Extensions.Logging;

namespace LensControlService.DeviceLanguages;

/// <summary>
/// Answers <see cref="LanguagesReadRequested"/> and <see cref="LoadLanguages"/>: reads the firmware release of the
/// device's product and version (its rules document, whose components carry a language id) and publishes the
/// languages of that firmware as the possible values of the device's "Language Selection" setting.
/// </summary>
public sealed class DeviceLanguagesBackgroundService : EventHandlingBackgroundService
{
    private readonly IGraphQlQuery graphQlQuery;

    public DeviceLanguagesBackgroundService(ILogger<DeviceLanguagesBackgroundService> logger, IBus eventBus, IGraphQlQuery graphQlQuery)
        : base(logger, nameof(DeviceLanguagesBackgroundService), eventBus)
    {
        this.graphQlQuery = graphQlQuery;

        // Both events carry the same three fields and get the same handling.
        subscription.RegisterNonBlocking<LanguagesReadRequested>(requested => PublishLanguagesAsync(requested.DeviceId, requested.LensProductId, requested.FirmwareVersion));
        subscription.RegisterNonBlocking<LoadLanguages>(requested => PublishLanguagesAsync(requested.DeviceId, requested.LensProductId, requested.FirmwareVersion));
    }

    private async Task PublishLanguagesAsync(string deviceId, string lensProductId, string firmwareVersion)
    {
        try
        {
            var firmware = await graphQlQuery.GetMetadataRulesJsonDocumentForFirmwareVersionAsync(lensProductId, firmwareVersion, gracefulShutdownToken);
            // A missing part at any level of the response counts as empty, so a firmware with no
            // releases or no components gives an empty list, and that list is still published;
            // components whose language is Unknown are dropped and repeated languages are kept
            // once.
            List<string> languages = [.. (firmware?.HardwareProduct?.SoftwareReleases?.Edges ?? [])
                .SelectMany(edge => edge.Node?.ProductBuild?.Rules?.Document.Components ?? [])
                .Where(component => component.LanguageId != LanguageCode.Unknown)
                .Select(component => component.LanguageId.ToLanguageString())
                .Distinct()];
            logger.LogInformation("[{DeviceId}] Firmware {FirmwareVersion} of {LensProductId} offers the languages {Languages}", deviceId, firmwareVersion, lensProductId, languages);
            subscription.Publish(new DeviceSettingPossibleValuesUpdateRequested
            {
                DeviceId = deviceId,
                SettingName = SettingsConstants.LanguageSelectionSettingName,
                PossibleValues = languages,
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "[{DeviceId}] Could not read the languages of firmware {FirmwareVersion} of {LensProductId}", deviceId, firmwareVersion, lensProductId);
        }
    }
}
