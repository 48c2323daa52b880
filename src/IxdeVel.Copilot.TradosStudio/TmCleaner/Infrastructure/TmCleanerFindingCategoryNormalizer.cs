/*
 * Maps free-form finding categories, rule ids and origins onto a fixed set of display category
 * names. Normalize reduces each input with NormalizeToken to a lowercase, single-spaced form and
 * looks it up in Aliases. It falls back in a fixed order: category, then rule id, then a
 * title-cased copy of whichever of those is non-empty, then the origin, then "Other".
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    internal static class TmCleanerFindingCategoryNormalizer
    {
        /// <summary>
        /// Keys are written in the form NormalizeToken produces: lowercase, words separated by one
        /// space, no underscores or hyphens. A raw value only matches after normalization, and the
        /// case-insensitive comparer is a second guard. Many keys collapse onto one display name. A
        /// new alias has to be added in normalized form, or no lookup will ever reach it.
        /// </summary>
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "ai local qa review", "AI Rule Review" },
            { "ai review rule findings", "AI Rule Review" },
            { "ai rule review", "AI Rule Review" },
            { "localqareview", "AI Rule Review" },
            { "local qa review", "AI Rule Review" },
            { "localqa", "Rule Precheck" },
            { "local qa", "Rule Precheck" },
            { "rule precheck", "Rule Precheck" },
            { "tm cleaner message", "System Messages" },
            { "system message", "System Messages" },
            { "system messages", "System Messages" },
            { "grammar", "Grammar" },
            { "grammar error", "Grammar" },
            { "grammatical error", "Grammar" },
            { "grammar issue", "Grammar" },
            { "meaning", "Meaning" },
            { "meaning error", "Meaning" },
            { "semantic", "Meaning" },
            { "semantic error", "Meaning" },
            { "accuracy", "Meaning" },
            { "mistranslation", "Meaning" },
            { "translation error", "Meaning" },
            { "terminology", "Terminology" },
            { "terminology error", "Terminology" },
            { "term error", "Terminology" },
            { "term mismatch", "Terminology" },
            { "number", "Numbers" },
            { "numbers", "Numbers" },
            { "numeric", "Numbers" },
            { "number mismatch", "Numbers" },
            { "number consistency", "Numbers" },
            { "operator consistency", "Numbers" },
            { "currency amount consistency", "Numbers" },
            { "date", "Dates" },
            { "dates", "Dates" },
            { "date mismatch", "Dates" },
            { "date consistency", "Dates" },
            { "unit", "Units" },
            { "units", "Units" },
            { "unit mismatch", "Units" },
            { "unit consistency", "Units" },
            { "omission", "Completeness" },
            { "missing translation", "Completeness" },
            { "empty target", "Completeness" },
            { "completeness", "Completeness" },
            { "source equals target", "Completeness" },
            { "style", "Style" },
            { "style error", "Style" },
            { "style guide", "Style" },
            { "style guide violation", "Style" },
            { "punctuation", "Punctuation" },
            { "punctuation error", "Punctuation" },
            { "punctuation consistency", "Punctuation" },
            { "case", "Case" },
            { "case consistency", "Case" },
            { "bracket", "Brackets" },
            { "brackets", "Brackets" },
            { "bracket consistency", "Brackets" },
            { "placeholder", "Variables" },
            { "placeholders", "Variables" },
            { "variable", "Variables" },
            { "variables", "Variables" },
            { "variable placeholder consistency", "Variables" },
            { "tag", "Tags" },
            { "tags", "Tags" },
            { "tag error", "Tags" },
            { "tag mismatch", "Tags" },
            { "tag consistency", "Tags" },
            { "protected text", "ProtectedText" },
            { "protectedtext", "ProtectedText" },
            { "url email consistency", "ProtectedText" },
            { "url", "ProtectedText" },
            { "email", "ProtectedText" },
            { "path", "Paths" },
            { "paths", "Paths" },
            { "file path", "Paths" },
            { "file path mismatch", "Paths" },
            { "drug dose", "DrugDose" },
            { "drug dose consistency", "DrugDose" },
            { "regulatory", "Regulatory" },
            { "regulation number consistency", "Regulatory" }
        };

        /// <summary>
        /// Returns the first alias hit, trying category, then ruleId, then the title-cased unmapped
        /// text. Origin is used only when both category and ruleId normalize to empty, and an
        /// unmapped origin gives "Other" rather than its own title. Example: category
        /// "Spelling-Issue" with no ruleId has no alias, so the result is "Spelling Issue".
        /// </summary>
        public static string Normalize(string category, string ruleId = null, string origin = null)
        {
            var normalized = NormalizeToken(category);
            string mapped;
            if (normalized.Length > 0 && Aliases.TryGetValue(normalized, out mapped))
            {
                return mapped;
            }

            // The rule id is tried only after the category misses, so a category of "grammar" wins
            // over a rule id of "tag mismatch".
            var normalizedRule = NormalizeToken(ruleId);
            if (normalizedRule.Length > 0 && Aliases.TryGetValue(normalizedRule, out mapped))
            {
                return mapped;
            }

            // An unmapped category is shown in preference to an unmapped rule id, even when the
            // rule id is in the alias table only under a different spelling.
            var visibleCategory = normalized.Length > 0 ? normalized : normalizedRule;
            if (visibleCategory.Length > 0)
            {
                return ToDisplayTitle(visibleCategory);
            }

            var normalizedOrigin = NormalizeToken(origin);
            return normalizedOrigin.Length > 0 && Aliases.TryGetValue(normalizedOrigin, out mapped)
                ? mapped
                : "Other";
        }

        /// <summary>
        /// Produces the lookup form. Example: "  LocalQA_Review. " trims to "LocalQA_Review.", and
        /// the underscore becomes a space. The camel-case split sees "l" before "Q", giving "Local
        /// QA Review.". The trailing dot is then removed and lowercasing yields "local qa review",
        /// which maps to "AI Rule Review". Null gives an empty string.
        /// </summary>
        private static string NormalizeToken(string value)
        {
            var result = (value ?? string.Empty).Trim();
            result = Regex.Replace(result, @"[_\-]+", " ");
            // This must run before ToLowerInvariant, since afterwards there are no capitals left
            // to detect. Only a lowercase letter followed by an uppercase one splits, so a run of
            // capitals such as "URL" stays one word.
            result = Regex.Replace(result, @"([a-z])([A-Z])", "$1 $2");
            result = Regex.Replace(result, @"\s+", " ").Trim();
            result = result.TrimEnd('.');
            return result.ToLowerInvariant();
        }

        /// <summary>
        /// Capitalizes the first letter of each word and leaves the rest lowercase as
        /// NormalizeToken left it, so acronyms lose their casing: "ABCFoo" comes out as "Abcfoo".
        /// </summary>
        private static string ToDisplayTitle(string normalized)
        {
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return "Other";
            }

            var parts = normalized.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                parts[i] = part.Length == 0
                    ? string.Empty
                    : char.ToUpperInvariant(part[0]) + (part.Length > 1 ? part.Substring(1) : string.Empty);
            }

            return string.Join(" ", parts);
        }
    }
}
