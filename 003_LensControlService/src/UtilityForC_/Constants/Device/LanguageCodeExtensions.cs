using System;
using System.Collections.Generic;
using System.Linq;

namespace LensControlService.Utilities.Device
{
    public static class LanguageCodeExtensions
    {
        private static readonly Dictionary<int, string> languageDictionary = new()
        {
            { (int)LanguageCode.LocaleDanish, "Danish" },
            { (int)LanguageCode.LocaleGerman, "German" },
            { (int)LanguageCode.LocaleEnUs, "English US" },
            { (int)LanguageCode.LocaleFrench, "French" },
            { (int)LanguageCode.LocaleItalian, "Italian" },
            { (int)LanguageCode.LocaleJapanese, "Japanese" },
            { (int)LanguageCode.LocaleKorean, "Korean" },
            { (int)LanguageCode.LocaleNorwegian, "Norwegian" },
            { (int)LanguageCode.LocaleRussian, "Russian" },
            { (int)LanguageCode.LocaleSwedish, "Swedish" },
            { (int)LanguageCode.LocaleThai, "Thai" },
            { (int)LanguageCode.LocaleIndonesian, "Indonesian" },
            { (int)LanguageCode.LocaleChineseSimplified, "Mandarin" },
            { (int)LanguageCode.LocaleEnGb, "English UK" },
            { (int)LanguageCode.LocaleChineseTraditional, "Cantonese" },
            { (int)LanguageCode.LocaleSpanish, "Spanish" }
        };

        public static string ToLanguageString(this LanguageCode languageCode)
        {
            return languageDictionary.TryGetValue((int)languageCode, out string? value) ? value : languageCode.ToString();
        }

        public static LanguageCode ToLanguageCode(this string languageString)
        {
            if (string.IsNullOrWhiteSpace(languageString) || !languageDictionary.ContainsValue(languageString))
            {
                return LanguageCode.Unknown;
            }

            var languageCode = languageDictionary.FirstOrDefault(x => x.Value == languageString).Key;
            if (!Enum.IsDefined(typeof(LanguageCode), languageCode))
            {
                return LanguageCode.Unknown;
            }

            return (LanguageCode)languageCode;
        }
    }
}
