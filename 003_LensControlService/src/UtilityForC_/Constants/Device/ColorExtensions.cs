/*
 * Converts between color strings and the Color enum, and maps each color to a set of associated
 * tag strings. ToColorEnum parses without regard to case and throws on unknown names.
 * ToColorString maps back to lowercase names and falls back to an empty string. GetMappedColors
 * looks up the association table by the enum member's lowercased name.
 */
using System;
using System.Collections.Generic;

namespace LensControlService.Utilities.Device
{
    public static class ColorExtensions
    {
        public const string SETTING_NAME_COLOR = "COLOR";

        public const string BlackColorString = "black";
        public const string GreyColorString = "grey";
        public const string RedColorString = "red";
        public const string CarbonColorString = "carbon";
        public const string WhiteColorString = "white";
        public const string GreenColorString = "green";
        public const string EmptyColorString = "";

        /// <summary>
        /// Keyed by lowercase color name; an entry may map to other colors, so grey also yields
        /// "silver" and "black".
        /// </summary>
        private static readonly IDictionary<string, string[]> colorTagAssociations = new Dictionary<string, string[]>
        {
            { GreyColorString, [ "silver", "black" ] },
            { CarbonColorString, [ "carbon", "black" ] },
            { BlackColorString, [ "black", "carbon" ] },
            { "silver", [ GreyColorString ] },
            { WhiteColorString, [ WhiteColorString ] },
            { RedColorString, [ RedColorString ] },
            { GreenColorString, [ "green", "black" ] }
        };

        public static Color? ToColorEnum(this string colorString)
        {
            // Null or empty input returns null rather than Color.Empty.
            if (string.IsNullOrEmpty(colorString))
            {
                return null;
            }

            // Lowercasing makes "Black" and "BLACK" both give Color.Black, while an unrecognised
            // name such as "blue" throws ArgumentException.
            return colorString?.ToLower() switch
            {
                BlackColorString => Color.Black,
                GreyColorString => Color.Grey,
                RedColorString => Color.Red,
                CarbonColorString => Color.Carbon,
                WhiteColorString => Color.White,
                GreenColorString => Color.Green,
                EmptyColorString => Color.Empty,
                _ => throw new ArgumentException($"Invalid color string: {colorString}")
            };
        }

        public static string[] GetMappedColors(Color color)
        {
            // Example: Color.Grey gives "grey", which returns ["silver", "black"]; Color.Empty
            // gives "empty", which has no entry, so the result is an empty array.
            string colorKey = color.ToString().ToLower();
            return !colorTagAssociations.TryGetValue(colorKey, out string[]? value) ? ([]) : value;
        }

        public static string ToColorString(Color? color)
        {
            // A null color, or any member without an arm here, returns the empty string.
            return color switch
            {
                Color.Black => BlackColorString,
                Color.Grey => GreyColorString,
                Color.Red => RedColorString,
                Color.Carbon => CarbonColorString,
                Color.White => WhiteColorString,
                Color.Green => GreenColorString,
                Color.Empty => EmptyColorString,
                _ => EmptyColorString
            };
        }
    }
}
