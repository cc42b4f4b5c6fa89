using System;
using System.Collections.Generic;

namespace CallControl.Softphones;

#region Plugin data structures
/// <summary>
/// Values for Guid field.
/// </summary>
public class PluginGuid
{
    /// <summary>
    /// Static GUID for Avaya 1X Agent plugin instance (lead 0).
    /// </summary>
    public static readonly Guid AVAYA_ONE_X_AGENT = new Guid("58D3DB71-90EA-43DE-A89F-5FF4A3D88713"); // dont change

    /// <summary>
    /// Static GUID for Jabber plugin instance (lead 1).
    /// </summary>
    public static readonly Guid JABBER = new Guid("8E3C249D-B268-4DC1-9249-B8F555F2DF7F"); // dont change

    /// <summary>
    /// Static GUID for Teams plugin instance (lead 3).
    /// </summary>
    public static readonly Guid TEAMS = new Guid("7D4B178E-A486-41AF-91DB-512A743698B4"); // dont change

    /// <summary>
    /// Static GUID for Webex plugin instance (lead 4).
    /// </summary>
    public static readonly Guid WEBEX = new Guid("D4AE138C-D157-45C0-8138-A7E444F1CE6E"); // dont change

    /// <summary>
    /// Static GUID for Zoom plugin instance (lead 5).
    /// </summary>
    public static readonly Guid ZOOM = new Guid("F2AA7FC1-05E4-4590-86B4-210E72844F8F"); // dont change

    /// <summary>
    /// Static GUID for Avaya Workplace plugin instance (lead 8).
    /// </summary>
    public static readonly Guid AVAYA_WORKPLACE = new Guid("A1B2C3D4-E5F6-4A5B-8C9D-0E1F2A3B4C5D");

    /// <summary>
    /// The keys are the static GUID fields above. Static initializers run in textual order, so this
    /// dictionary must stay after them. Moved above, every key would still be Guid.Empty, and the
    /// entries would overwrite one another.
    /// </summary>
    private static readonly Dictionary<Guid, string> DisplayNames = new()
    {
        [AVAYA_ONE_X_AGENT] = "AVAYA_ONE_X_AGENT",
        [JABBER] = "JABBER",
        [TEAMS] = "TEAMS",
        [WEBEX] = "WEBEX",
        [ZOOM] = "ZOOM",
        [AVAYA_WORKPLACE] = "AVAYA_WORKPLACE"
    };

    /// <summary>
    /// This returns the field-style name, not the PluginName text. An unknown GUID falls back to
    /// its default "D" format, 36 lowercase hex characters with hyphens, so the method never
    /// returns null.
    /// </summary>
    public static string ToDisplayName(Guid pluginGuid) =>
        DisplayNames.TryGetValue(pluginGuid, out var name) ? name : pluginGuid.ToString();
}

/// <summary>
/// Values for PluginName field.
/// </summary>
public class PluginName
{
    /// <summary>
    /// Plugin name for Avaya 1X Agent.
    /// </summary>
    public const string AVAYA_ONE_X_AGENT = "Avaya one-X Agent";

    /// <summary>
    /// Plugin name for Jabber.
    /// </summary>
    public const string JABBER = "Cisco Jabber";

    /// <summary>
    /// Plugin name for Teams.
    /// </summary>
    public const string TEAMS = "Microsoft Teams";

    /// <summary>
    /// Plugin name for Webex.
    /// </summary>
    public const string WEBEX = "Webex";

    /// <summary>
    /// Plugin name for Zoom.
    /// </summary>
    public const string ZOOM = "Zoom";

    /// <summary>
    /// Plugin name for Avaya Workplace.
    /// </summary>
    public const string AVAYA_WORKPLACE = "Avaya IX Workplace"; 
}

/// <summary>
/// Process names for softphone plugins.
/// </summary>
public class PluginProcessName
{
    /// <summary>
    /// Process name for Avaya 1X Agent
    /// </summary>
    public const string AVAYA_ONE_X_AGENT = "OneXAgentUI"; // dont change

    /// <summary>
    /// Process name for Cisco Jabber.
    /// </summary>
    public const string JABBER_1 = "CiscoJabber"; // dont change

    /// <summary>
    /// Process name for Teams.
    /// </summary>
    public const string TEAMS_1 = "ms-teams"; // dont change

    /// <summary>
    /// Process name for Teams.
    /// </summary>
    public const string TEAMS_2 = "msteams"; // dont change

    /// <summary>
    /// Process name for Teams.
    /// </summary>
    public const string TEAMS_3 = "Teams"; // dont change

    /// <summary>
    /// Process name for Webex.
    /// </summary>
    public const string WEBEX_1 = "Webex"; // dont change

    /// <summary>
    /// Process name for Webex.
    /// </summary>
    public const string WEBEX_2 = "CiscoCollabHost"; // dont change

    /// <summary>
    /// Process name for Zoom.
    /// </summary>
    public const string ZOOM = "Zoom"; // dont change

    /// <summary>
    /// Process name for Zoom.
    /// </summary>
    public const string ZOOM_2 = "zoom.us"; // dont change

    /// <summary>
    /// Process name for Avaya Workplace.
    /// </summary>
    public const string AVAYA_WORKPLACE = "Avaya IX Workplace"; // dont change
    /// <summary>
    /// These are further process names for the same softphone as AVAYA_WORKPLACE. They are separate
    /// literals, so editing one does not affect the others or PluginName.AVAYA_WORKPLACE.
    /// </summary>
    public const string AVAYA_WORKPLACE_2 = "Avaya Workplace"; // dont change
    public const string AVAYA_WORKPLACE_3 = "Avaya IX Workpl"; // dont change
}
#endregion
