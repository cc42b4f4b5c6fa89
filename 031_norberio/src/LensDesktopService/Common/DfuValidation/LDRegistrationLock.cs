namespace LensControlService.DfuValidation;

/// <summary>
/// Guards the Lens Desktop registration state against the handlers that read and change it.
/// </summary>
internal sealed class LDRegistrationLock;
