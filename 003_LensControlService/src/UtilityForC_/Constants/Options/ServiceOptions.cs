namespace LensControlService.Utilities.ConfigurationOptions;

/// <summary>
/// Holds two section-name constants, Service and ServiceConfigSection. Each binding fills only the
/// properties present in its own section, and the rest keep their defaults.
/// </summary>
public sealed class ServiceOptions
{
    public const string Service = "Service";
    public string? DisplayName { get; set; }
    public string? Description { get; set; }
    public string? ConfigurationFlavor { get; set; }
    public bool IncludeAllDevices { get; set; }
    /// <summary>
    /// A float, so fractional seconds such as 2.5 are accepted.
    /// </summary>
    public float ServiceAfterLoginQuietPeriodSeconds { get; set; }

    // Merged from LensControlService.Utilities/ConfigurationOptions/ServiceOptions.cs, which stays out of the build.
    public const string ServiceConfigSection = "ServiceOptions";

    /// <summary>
    /// Needs to be set or loaded with the rest webserver.
    /// THIS IS ONLY VALID for the specified use case of not authenticated HTTPServer with no need for CORS.
    /// </summary>
    public string? RestWebDomain { get; set; }
    public string? FlavorBindAddress { get; set; }
    public string? UpdateServerAddress { get; set; }
    /// <summary>
    /// False unless configured, like the other bool settings here except VerifyHttpSsl, which is
    /// explicitly false.
    /// </summary>
    public bool ContactCloud { get; set; }
    public string? StartMode { get; set; }

    /// <summary>
    /// True if you want to force device that don't support CDM to only use legacy algorithms.  False is default
    /// which will try for CDM and only use legacy algorithm on CDM failure.  This gets set if the OEM.Lens.LegacyDeviceManager.dll
    /// does not exist.
    /// </summary>
    public bool UseLegacyUpdateOnly { get; set; }
    /// <summary>
    /// Both ports are 0 unless configured. No default port is supplied here.
    /// </summary>
    public int LegacyServerPort { get; set; }
    public int ServerPort { get; set; }

    /// <summary>
    /// Only active if http verification is true.  When specified all certs will be passed for verification.
    /// </summary>
    public bool VerifyHttpSsl { get; set; } = false;

    /// <summary>
    /// Only active if http verification is true.  Used for certificate name checking.
    /// </summary>
    public string? ExpectedHttpName { get; set; }

    /// <summary>
    /// Only active if http verification is true.  Used for checking CA cert.
    /// </summary>
    public string? CaCertFile { get; set; }

    /// <summary>
    /// Allows for External tools to super pump the devices while on other tasks.
    /// This is also a security concern if used as it will allow any external call to
    /// run the discovery sequence and the appropriate response thereof.
    /// </summary>
    public string? WebTriggerPath { get; set; }

    /// <summary>
    /// Path to device-management.json file
    /// </summary>
    public string? DeviceManagementFilePath { get; set; }

    /// <summary>
    /// Path to the device policies file
    /// </summary>
    public string? DevicePoliciesFilePath { get; set; }
}
