using System;
using System.Collections.Generic;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    /// <summary>
    /// The script family of one side of a unit. Text that mixes scripts can be both Latin and CJK;
    /// a known culture gives exactly one answer, or neither for other scripts.
    /// </summary>
    public sealed class TmCleanerLanguageProfile
    {
        public bool IsLatin { get; set; }
        public bool IsCjk { get; set; }
    }

    /// <summary>
    /// Decides the script from the culture name (zh, ja, ko are CJK; languages written in another
    /// non-Latin script are neither; the rest are Latin) and from the text when no culture is given.
    /// </summary>
    public static class TmCleanerLanguageProfileResolver
    {
        private static readonly HashSet<string> CjkLanguages = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "zh", "ja", "ko"
        };

        private static readonly HashSet<string> OtherScriptLanguages = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ru", "uk", "be", "bg", "mk", "kk", "ky", "tg", "mn", "el", "ar", "fa", "ur", "ps", "he", "yi",
            "hi", "mr", "ne", "sa", "bn", "as", "pa", "gu", "or", "ta", "te", "kn", "ml", "si", "th", "lo",
            "km", "my", "ka", "hy", "am", "ti", "bo", "dv", "ug"
        };

        public static TmCleanerLanguageProfile Resolve(string cultureName, string text)
        {
            var culture = (cultureName ?? string.Empty).Trim();
            if (culture.Length > 0)
            {
                var parts = culture.Split(new[] { '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
                var language = parts.Length == 0 ? string.Empty : parts[0];
                // A script subtag wins over the language, e.g. sr-Cyrl is not Latin, az-Latn is.
                var latinScript = culture.IndexOf("-Latn", StringComparison.OrdinalIgnoreCase) >= 0;
                var cyrillicScript = culture.IndexOf("-Cyrl", StringComparison.OrdinalIgnoreCase) >= 0;
                var isCjk = CjkLanguages.Contains(language);
                var isOther = !latinScript && (cyrillicScript || OtherScriptLanguages.Contains(language));
                return new TmCleanerLanguageProfile
                {
                    IsCjk = isCjk,
                    IsLatin = !isCjk && !isOther
                };
            }

            var value = text ?? string.Empty;
            var hasCjk = false;
            var hasLatin = false;
            for (int i = 0; i < value.Length && !(hasCjk && hasLatin); i++)
            {
                var c = value[i];
                if (IsCjk(c))
                {
                    hasCjk = true;
                }
                else if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '\u00C0' && c <= '\u024F' && c != '\u00D7' && c != '\u00F7'))
                {
                    hasLatin = true;
                }
            }

            return new TmCleanerLanguageProfile
            {
                IsCjk = hasCjk,
                IsLatin = hasLatin
            };
        }

        /// <summary>
        /// The same ranges as the text diff: CJK ideographs, Extension A, compatibility
        /// ideographs, kana and Hangul syllables.
        /// </summary>
        private static bool IsCjk(char c)
        {
            return (c >= '\u4E00' && c <= '\u9FFF') ||
                   (c >= '\u3400' && c <= '\u4DBF') ||
                   (c >= '\uF900' && c <= '\uFAFF') ||
                   (c >= '\u3040' && c <= '\u30FF') ||
                   (c >= '\uAC00' && c <= '\uD7A3');
        }
    }
}
