using System;

namespace LensControlService.Utilities.ConfigurationOptions;

/// <summary>
/// Properties with no initializer are 0 when configuration omits them. Only the last three have
/// built-in defaults.
/// </summary>
public sealed class DfuOptions
{
    /// <summary>
    /// Time interval for retrying checking for a newer DFU
    /// </summary>
    [Obsolete("This property is obsolete, mechanism using this property is no longer used")]
    public double AutomaticNewerDFUCheckRetryIntervalInSeconds { get; set; }

    /// <summary>
    /// Maximum time to wait before checking for a newer DFU
    /// </summary>
    [Obsolete("This property is obsolete, mechanism using this property is no longer used")]
    public double AutomaticNewerDFUCheckAllowedForceIntervalInSeconds { get; set; }

    /// <summary>
    /// Minimum time to wait before checking for a newer DFU
    /// </summary>
    [Obsolete("This property is obsolete, mechanism using this property is no longer used")]
    public double AutomaticNewerDFUCheckMinimumIntervalInSeconds { get; set; }
    
    /// <summary>
    /// This and the intervals below have no fallback, so an omitted key means a zero-length
    /// interval.
    /// </summary>
    public double DisableValnenexServicesRetryTimeIntervalInSeconds { get; set; }
    
    public double WaitForDeviceSettingDataUpdateInSeconds { get; set; }
    
    /// <summary>
    /// The postpone values are in hours, unlike the seconds around them, e.g. 0.5 is 30 minutes.
    /// </summary>
    public double PostponeDfuInHours { get; set; }
    
    public double PostponeSoftwareUpdateInHours { get; set; }
    
    public double AwaitForPoliciesMaxLengthInSeconds { get; set; }

    public double AwaitForPoliciesRetryIntervalInSeconds { get; set; }

    /// <summary>
    /// Defaults to 30 seconds when not configured, unlike the zero defaults above.
    /// </summary>
    public double SilentUpdateInitialDelayInSeconds { get; set; } = 30;

    /// <summary>
    /// Maximum number of times to retry the DFU if detection of a stuck DFU is successful
    /// </summary>
    public int MaxStuckDfuRecoveryRetryAttempts { get; set; } = 3;

    /// <summary>
    /// Maximum duration in seconds for the BackgroundDfuService to wait for the sensitive DFU check to complete.
    /// This timeout ensures that BackgroundDfuService (which has a CancellationTokenSource with timeout of 10 seconds set)
    /// completes within its own timeout and doesn't exceed the overall WEB_UPDATE scheduled task timeout of 30 seconds.
    /// </summary>
    public double SensitiveDfuCheckMaxWaitTimeInSeconds { get; set; } = 3;
}
