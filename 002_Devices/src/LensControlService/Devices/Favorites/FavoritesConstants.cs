/*
 * Defines shared string constants for device favorites: the favorite slot names, action type
 * names, mode value names and lists of setting names. ControlSettings names every setting, and the
 * two lists below it split that set into tracking-mode settings and all the rest.
 */
namespace LensControlService.Devices.Favorites;

public static class FavoritesConstants
{
    public const string None = "None";
    public const string Favorites1 = "Favorites 1";
    public const string Favorites2 = "Favorites 2";
    public const string Favorites3 = "Favorites 3";
    public const string FavoritesSettingName = "Favorites";

    public const string EnumType = "enum";
    public const string ActionTypeRemove = "Remove";
    public const string ActionTypeEdit = "Edit";
    public const string ActionTypeCreate = "Create";
    public const string ActionTypeUpdate = "Update";
    public const string ActionTypeReset = "Reset";

    public const string OffValue = "Off";
    public const string ConversationValue = "Conversation";
    public const string PeopleFramingValue = "People Framing";
    public const string GroupFramingValue = "Group Framing";
    public const string SpeakerFramingValue = "Speaker Framing";
    public const string PresenterValue = "Presenter";

    /// <summary>
    /// Four entries: None followed by the three favorite slots. They are built from the constants
    /// above, so renaming a constant also updates this list.
    /// </summary>
    public static readonly List<string> PossibleValues =
    [
        None,
        Favorites1,
        Favorites2,
        Favorites3
    ];

    /// <summary>
    /// Holds 27 names. Only the first entry comes from a constant; the rest are literals, so they
    /// must match the spellings in the two lists below exactly.
    /// </summary>
    public static readonly List<string> ControlSettings =
    [
        FavoritesSettingName,
        "Camera Tracking Mode",
        "Tracking Speed",
        "Frame Size",
        "Maximum Zoom",
        "Camera Movement",
        "Backlight Compensation",
        "Image Mirror/Flip",
        "Warm Color",
        "Wide Dynamic Range",
        "HDR",
        "Resolution",
        "Brightness",
        "Contrast",
        "Hue",
        "Saturation",
        "Sharpness",
        "Gamma",
        "White Balance",
        "Color",
        "Gain",
        "Focus",
        "Exposure",
        "Iris",
        "Zoom",
        "Pan",
        "Tilt"
    ];

    /// <summary>
    /// These five names follow Favorites in ControlSettings. Together with IndependentSettings (5 +
    /// 22 = 27), they cover ControlSettings with no overlap. A setting added to ControlSettings
    /// therefore also belongs in one of the two lists.
    /// </summary>
    public static readonly List<string> DependentTrackingModeSettings =
    [
        "Camera Tracking Mode",
        "Tracking Speed",
        "Frame Size",
        "Maximum Zoom",
        "Camera Movement"
    ];

    /// <summary>
    /// Holds Favorites plus the 21 names that follow the tracking settings in ControlSettings, in
    /// the same order.
    /// </summary>
    public static readonly List<string> IndependentSettings =
    [
        FavoritesSettingName,
        "Backlight Compensation",
        "Image Mirror/Flip",
        "Warm Color",
        "Wide Dynamic Range",
        "HDR",
        "Resolution",
        "Brightness",
        "Contrast",
        "Hue",
        "Saturation",
        "Sharpness",
        "Gamma",
        "White Balance",
        "Color",
        "Gain",
        "Focus",
        "Exposure",
        "Iris",
        "Zoom",
        "Pan",
        "Tilt"
    ];
}
