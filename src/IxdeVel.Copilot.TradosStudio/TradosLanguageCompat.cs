/*
 * Reads language details from language objects by reflection, so any object exposing properties
 * with the expected names works, whatever its type. Each lookup tries a fixed chain of property
 * names and falls back to an empty string or a caller-supplied value instead of throwing when a
 * property is missing, null, not a string or fails when read. Name matching and display name
 * selection both build on the same culture-name chain.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Sdl.LanguagePlatform.Core;

namespace IxdeVel.Copilot.TradosStudio
{
    public static class TradosLanguageCompat
    {
        /// <summary>
        /// Order: own EnglishName, its CultureInfo's EnglishName, DisplayName, then the culture
        /// name, and finally fallback (null fallback becomes empty).
        /// </summary>
        public static string GetPreferredLanguageName(object language, string fallback)
        {
            var englishName = GetStringProperty(language, "EnglishName");
            if (!string.IsNullOrWhiteSpace(englishName))
            {
                return englishName;
            }

            var cultureInfo = GetPropertyValue(language, "CultureInfo");
            englishName = GetStringProperty(cultureInfo, "EnglishName");
            if (!string.IsNullOrWhiteSpace(englishName))
            {
                return englishName;
            }

            var displayName = GetStringProperty(language, "DisplayName");
            if (!string.IsNullOrWhiteSpace(displayName))
            {
                return displayName;
            }

            var cultureName = GetCultureName(language);
            if (!string.IsNullOrWhiteSpace(cultureName))
            {
                return cultureName;
            }

            return fallback ?? string.Empty;
        }

        /// <summary>
        /// Tries CultureInfo.Name, then Locale.Name, then the object's own Name. Returns an empty
        /// string when none is set.
        /// </summary>
        public static string GetCultureName(object language)
        {
            var cultureInfo = GetPropertyValue(language, "CultureInfo");
            var cultureName = GetStringProperty(cultureInfo, "Name");
            if (!string.IsNullOrWhiteSpace(cultureName))
            {
                return cultureName;
            }

            var locale = GetPropertyValue(language, "Locale");
            cultureName = GetStringProperty(locale, "Name");
            if (!string.IsNullOrWhiteSpace(cultureName))
            {
                return cultureName;
            }

            return GetStringProperty(language, "Name") ?? string.Empty;
        }

        public static bool IsLanguageMatch(object language, string selector)
        {
            if (language == null || string.IsNullOrWhiteSpace(selector))
            {
                return false;
            }

            // The selector is trimmed, and the comparison ignores case against culture name,
            // DisplayName and preferred name in turn. So "de-DE", "German" or a display label can
            // all match.
            var selectorText = selector.Trim();
            var cultureName = GetCultureName(language);
            if (string.Equals(cultureName, selectorText, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var displayName = GetStringProperty(language, "DisplayName");
            if (string.Equals(displayName, selectorText, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var englishName = GetPreferredLanguageName(language, string.Empty);
            return string.Equals(englishName, selectorText, StringComparison.OrdinalIgnoreCase);
        }

        public static LanguagePair CreateLanguagePair(string sourceLocaleName, string targetLocaleName)
        {
            // Null names become empty strings; no check is made that they name real cultures.
            var source = sourceLocaleName ?? string.Empty;
            var target = targetLocaleName ?? string.Empty;

            return new LanguagePair
            {
                SourceCultureName = source,
                TargetCultureName = target
            };
        }

        public static string GetStringPropertyValue(object target, string propertyName)
        {
            return GetStringProperty(target, propertyName);
        }

        public static object GetPropertyValueSafe(object target, string propertyName)
        {
            return GetPropertyValue(target, propertyName);
        }

        public static object[] ToObjectArray(object enumerableValue)
        {
            if (enumerableValue == null)
            {
                return new object[0];
            }

            // Anything not enumerable yields an empty array. A string is enumerable, so it comes
            // back as its individual characters.
            var enumerable = enumerableValue as IEnumerable;
            if (enumerable == null)
            {
                return new object[0];
            }

            var results = new List<object>();
            foreach (var item in enumerable)
            {
                results.Add(item);
            }

            return results.ToArray();
        }

        private static object GetPropertyValue(object target, string propertyName)
        {
            if (target == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return null;
            }

            // Walks up the type hierarchy, public and non-public members included, and uses the
            // first type that declares the property. A getter that throws is reported as null.
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var property = type.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (property != null)
                {
                    try
                    {
                        return property.GetValue(target, null);
                    }
                    catch
                    {
                        return null;
                    }
                }
            }

            return null;
        }

        private static string GetStringProperty(object target, string propertyName)
        {
            // Non-string values give an empty string just as a missing property does, so callers
            // cannot tell the two cases apart.
            return GetPropertyValue(target, propertyName) as string ?? string.Empty;
        }
    }
}
