/*
 * Turns a stored UI language setting into one of three codes and decides whether the interface
 * should be Chinese. The "System" setting is resolved against the current UI culture only when
 * IsChinese asks.
 */
using System;
using System.Globalization;

namespace IxdeVel.Copilot.TradosStudio
{
    public static class UiLanguageCodes
    {
        public const string System = "System";
        public const string English = "en";
        public const string Chinese = "zh-CN";

        public static string Normalize(string value)
        {
            var normalized = (value ?? string.Empty).Trim();
            // Empty input, "System" and "Auto" all mean follow the system, in any casing.
            if (normalized.Length == 0 || string.Equals(normalized, System, StringComparison.OrdinalIgnoreCase) || string.Equals(normalized, "Auto", StringComparison.OrdinalIgnoreCase))
            {
                return UiLanguageCodes.System;
            }

            if (string.Equals(normalized, Chinese, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "zh", StringComparison.OrdinalIgnoreCase))
            {
                return Chinese;
            }

            // Any other value, "zh-TW" included, falls back to English.
            return English;
        }

        public static bool IsChinese(string value)
        {
            var normalized = Normalize(value);
            if (string.Equals(normalized, System, StringComparison.Ordinal))
            {
                // Chinese is chosen when the current UI culture name starts with "zh" or its
                // two-letter code is "zh", so zh-TW or zh-HK systems count as well.
                var culture = CultureInfo.CurrentUICulture;
                var cultureName = culture == null ? string.Empty : culture.Name;
                var twoLetter = culture == null ? string.Empty : culture.TwoLetterISOLanguageName;
                return cultureName.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(twoLetter, "zh", StringComparison.OrdinalIgnoreCase);
            }

            return string.Equals(normalized, Chinese, StringComparison.Ordinal);
        }
    }
}
