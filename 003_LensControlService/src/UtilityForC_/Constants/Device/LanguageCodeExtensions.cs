/*
 * Translates LanguageCode values to display names and back using one table keyed by the enum's
 * integer value. Codes missing from the table fall back to the enum member name. Blank names, and
 * names missing from the table, give LanguageCode.Unknown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LensControlService.Utilities.Device
{
    public static class LanguageCodeExtensions
    {
        private static readonly Dictionary<int, string> languageDictionary = new()
        {
            { (int)LanguageCode.Danish, "Danish" },
            { (int)LanguageCode.German, "German" },
            { (int)LanguageCode.EnglishUS, "English US" },
            { (int)LanguageCode.French, "French" },
            { (int)LanguageCode.Italian, "Italian" },
            { (int)LanguageCode.Japanese, "Japanese" },
            { (int)LanguageCode.Korean, "Korean" },
            { (int)LanguageCode.Norwegian, "Norwegian" },
            { (int)LanguageCode.Russian, "Russian" },
            { (int)LanguageCode.Swedish, "Swedish" },
            { (int)LanguageCode.Thai, "Thai" },
            { (int)LanguageCode.Indonesian, "Indonesian" },
            { (int)LanguageCode.Mandarin, "Mandarin" },
            { (int)LanguageCode.EnglishUK, "English UK" },
            { (int)LanguageCode.Cantonese, "Cantonese" },
            { (int)LanguageCode.Spanish, "Spanish" }
        };

        public static string ToLanguageString(this LanguageCode languageCode)
        {
            // Example: LanguageCode.EnglishUK gives "English UK", while a code with no table entry
            // gives its member name.
            return languageDictionary.TryGetValue((int)languageCode, out string? value) ? value : languageCode.ToString();
        }

        public static LanguageCode ToLanguageCode(this string languageString)
        {
            // Matching is exact and case-sensitive, so "english us" or "EnglishUS" return Unknown.
            if (string.IsNullOrWhiteSpace(languageString) || !languageDictionary.ContainsValue(languageString))
            {
                return LanguageCode.Unknown;
            }

            // The ContainsValue check above ensures a match exists, and this search scans the
            // table in order.
            var languageCode = languageDictionary.FirstOrDefault(x => x.Value == languageString).Key;
            // Casts only when the key names a defined LanguageCode member.
            if (!Enum.IsDefined(typeof(LanguageCode), languageCode))
            {
                return LanguageCode.Unknown;
            }

            return (LanguageCode)languageCode;
        }
    }
}
