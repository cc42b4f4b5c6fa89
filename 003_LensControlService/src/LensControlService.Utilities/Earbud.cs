using System.Numerics;

namespace LensControlService.Utilities.Device;

/// <summary>
///     Represents the way to see/use this device based on how it sits on/in the ear.
/// </summary>
public enum EarCushionType
{
    /// <summary>
    /// None is zero and the default cushion type.
    /// </summary>
    None,
    OnEar,
    OverEar
}

/// <summary>
///     Represents the left or right side of a TWS device.
/// </summary>
public enum EarbudSide
{
    /// <summary>
    /// Left is zero, so an unset side reads as Left.
    /// </summary>
    Left,
    Right
}

/// <summary>
///     Represents the language currently set on the device. The device must first be initalized for any commands or
///     properties to be available.
/// </summary>
public enum LanguageCode
{
    /// <summary>
    /// Codes are explicit; Spanish is listed last, but its 1034 sorts between EnglishUS and French.
    /// </summary>
    Unknown = 0,
    Danish = 1030,
    German = 1031,
    EnglishUS = 1033,
    French = 1036,
    Italian = 1040,
    Japanese = 1041,
    Korean = 1042,
    Norwegian = 1044,
    Russian = 1049,
    Swedish = 1053,
    Thai = 1054,
    Indonesian = 1057,
    Mandarin = 2052,
    EnglishUK = 2057,
    Cantonese = 3076,
    Spanish = 1034
}
