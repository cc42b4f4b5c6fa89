namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// The text value of a LAMA property.
/// </summary>
public record PropertyData : PropertyData<string>;
