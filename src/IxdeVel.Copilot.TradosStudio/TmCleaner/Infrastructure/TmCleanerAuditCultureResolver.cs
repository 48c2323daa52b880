/*
 * Finds the source and target culture names of a translation unit through reflection, over objects
 * whose concrete types it does not reference. Resolve tries each segment's Culture first, then
 * falls back to a chain of properties on the language direction object. It then canonicalizes both
 * names into a TmCleanerAuditCultures pair. Every lookup goes through GetPropertyValue, which
 * returns null for a null target or a missing property, so the chains need no null checks and end
 * in an empty string when nothing is found.
 */
using System;
using System.Globalization;
using System.Reflection;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    /// <summary>Holds normalized source and target culture names.</summary>
    internal sealed class TmCleanerAuditCultures
    {
        /// <summary>
        /// Null names are stored as empty strings, so readers of either property never get null.
        /// </summary>
        public TmCleanerAuditCultures(string sourceCulture, string targetCulture)
        {
            SourceCulture = sourceCulture ?? string.Empty;
            TargetCulture = targetCulture ?? string.Empty;
        }

        /// <summary>Gets the normalized source culture name.</summary>
        public string SourceCulture { get; private set; }

        /// <summary>Gets the normalized target culture name.</summary>
        public string TargetCulture { get; private set; }
    }

    /// <summary>Reads culture information without assuming Studio's exact full framework type.</summary>
    internal static class TmCleanerAuditCultureResolver
    {
        /// <summary>
        /// Example: the segments expose no culture but the direction's SourceLanguageCode is "
        /// en-us ", so the source falls back to it and normalizes to "en-US". Each side is resolved
        /// on its own, so one can come from the segment and the other from the direction.
        /// </summary>
        public static TmCleanerAuditCultures Resolve(object translationUnit, object languageDirection)
        {
            string source = ResolveSegmentCulture(translationUnit, "SourceSegment");
            string target = ResolveSegmentCulture(translationUnit, "TargetSegment");
            if (string.IsNullOrWhiteSpace(source))
            {
                source = ResolveDirectionCulture(languageDirection, true);
            }
            if (string.IsNullOrWhiteSpace(target))
            {
                target = ResolveDirectionCulture(languageDirection, false);
            }
            return new TmCleanerAuditCultures(NormalizeCultureName(source), NormalizeCultureName(target));
        }

        private static string ResolveSegmentCulture(object translationUnit, string segmentProperty)
        {
            object segment = GetPropertyValue(translationUnit, segmentProperty);
            return ExtractCultureName(GetPropertyValue(segment, "Culture"));
        }

        /// <summary>
        /// Tries four places in order and returns the first non-blank one. First the
        /// SourceLanguageCode or TargetLanguageCode string, then the culture name of the
        /// SourceLanguage or TargetLanguage object. Then, on the nested LanguageDirection object,
        /// the matching CultureName string and finally the matching Culture object.
        /// </summary>
        private static string ResolveDirectionCulture(object languageDirection, bool source)
        {
            string direct = GetStringProperty(languageDirection, source ? "SourceLanguageCode" : "TargetLanguageCode");
            if (!string.IsNullOrWhiteSpace(direct))
            {
                return direct;
            }

            string language = ExtractCultureName(GetPropertyValue(languageDirection, source ? "SourceLanguage" : "TargetLanguage"));
            if (!string.IsNullOrWhiteSpace(language))
            {
                return language;
            }

            object inner = GetPropertyValue(languageDirection, "LanguageDirection");
            string nestedName = GetStringProperty(inner, source ? "SourceCultureName" : "TargetCultureName");
            if (!string.IsNullOrWhiteSpace(nestedName))
            {
                return nestedName;
            }
            return ExtractCultureName(GetPropertyValue(inner, source ? "SourceCulture" : "TargetCulture"));
        }

        /// <summary>
        /// For a value that is not a CultureInfo, it probes for a Name string, then
        /// CultureInfo.Name, then Locale.Name. The last resort is the value's own string form, so a
        /// plain string such as "de-DE" comes back unchanged.
        /// </summary>
        private static string ExtractCultureName(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }
            var culture = value as CultureInfo;
            if (culture != null)
            {
                return culture.Name ?? string.Empty;
            }

            string direct = GetStringProperty(value, "Name");
            if (!string.IsNullOrWhiteSpace(direct))
            {
                return direct;
            }
            direct = GetStringProperty(GetPropertyValue(value, "CultureInfo"), "Name");
            if (!string.IsNullOrWhiteSpace(direct))
            {
                return direct;
            }
            direct = GetStringProperty(GetPropertyValue(value, "Locale"), "Name");
            if (!string.IsNullOrWhiteSpace(direct))
            {
                return direct;
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// A name the framework recognises comes back in canonical casing, for example "fr-fr"
        /// becomes "fr-FR". A name that GetCultureInfo rejects is kept in trimmed form rather than
        /// dropped.
        /// </summary>
        private static string NormalizeCultureName(string value)
        {
            string name = (value ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                return string.Empty;
            }
            try
            {
                return CultureInfo.GetCultureInfo(name).Name;
            }
            catch
            {
                return name;
            }
        }

        /// <summary>
        /// Walks from the runtime type up through its base types, because GetProperty with
        /// NonPublic does not return private properties declared on a base class. A getter that
        /// throws yields null, the same as a missing property.
        /// </summary>
        private static object GetPropertyValue(object target, string propertyName)
        {
            if (target == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return null;
            }
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                PropertyInfo property = type.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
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

        /// <summary>
        /// A value that is not a string, such as a CultureInfo, yields an empty string, not its
        /// ToString() text.
        /// </summary>
        private static string GetStringProperty(object target, string propertyName)
        {
            return GetPropertyValue(target, propertyName) as string ?? string.Empty;
        }
    }
}
