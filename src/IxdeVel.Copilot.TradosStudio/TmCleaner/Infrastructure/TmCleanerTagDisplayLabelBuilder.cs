/*
 * Turns a tag description into a short bracketed label and a multi-line tooltip. BuildChipText
 * applies its rules in a fixed order. A text equivalent wins outright. Next, a semantic name taken
 * from display properties, the marker id or the protected text is matched against formatting
 * keywords. After that, the tag type decides between locked, end, start and standalone labels, and
 * a generic format label is the last resort. BuildTooltipSummary reuses BuildChipText and appends
 * every extra property.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    /// <summary>
    /// TM Cleaner 可见标签文本。
    /// </summary>
    public static class TmCleanerTagDisplayLabelBuilder
    {
        public static string BuildChipText(TmCleanerTagDisplayInput tag)
        {
            if (tag == null)
            {
                return "[Tag]";
            }

            var text = Clean(tag.TextEquivalent);

            if (!string.IsNullOrWhiteSpace(text))
            {
                // Variables are recognised only by a leading "{", "%" or "$". Anything else is
                // tested as a symbol and otherwise shown as a placeholder cut to 18 characters.
                if (LooksLikeVariable(text))
                {
                    return "[变量: " + Limit(text, 18) + "]";
                }

                if (LooksLikeSymbol(text))
                {
                    // Symbols are at most three characters long, so no Limit is needed. For
                    // example, "°C" counts as a symbol, while "kg" falls through to a placeholder.
                    return "[单位/符号: " + text + "]";
                }

                return "[占位符: " + Limit(text, 18) + "]";
            }

            var protectedText = Clean(TryGet(tag, "ProtectedText", "InnerText", "WrappedText"));
            var display = Clean(TryGet(tag, "DisplayText", "DisplayName", "DisplayCode", "Name"));
            var markerName = Clean(ExtractMarkerName(tag.Marker));
            // FirstNonEmpty takes the first non-blank source in this order. NormalizeName then
            // lowercases it and drops non-alphanumerics, so "Font-Bold" becomes "fontbold".
            var semantic = NormalizeName(FirstNonEmpty(display, markerName, protectedText));

            // The checks run in order, so "strongemphasis" is labelled bold, never italic. Short
            // needles such as "b" must equal the whole name, so "fontbold" still matches "bold"
            // but "tab" does not match "b".
            if (ContainsAny(semantic, "bold", "strong", "b"))
            {
                return WrapPair(tag, "粗体", protectedText);
            }

            if (ContainsAny(semantic, "italic", "emphasis", "em", "i"))
            {
                return WrapPair(tag, "斜体", protectedText);
            }

            if (ContainsAny(semantic, "sub", "subscript"))
            {
                return WrapPair(tag, "下标", protectedText);
            }

            if (ContainsAny(semantic, "sup", "superscript"))
            {
                return WrapPair(tag, "上标", protectedText);
            }

            if (ContainsAny(semantic, "linebreak", "newline", "br"))
            {
                return "[换行]";
            }

            // Locked content is recognised from Type alone, only after every formatting name has
            // failed, and shows its protected text when there is any.
            if (ContainsAny(NormalizeName(tag.Type), "locked"))
            {
                return string.IsNullOrWhiteSpace(protectedText)
                    ? "[锁定内容 #" + ResolveIndex(tag) + "]"
                    : "[锁定内容: " + Limit(protectedText, 18) + "]";
            }

            // End is tested before start, so a tag whose Type says start but whose marker begins
            // with "</" is labelled as an end.
            if (IsEndTag(tag))
            {
                return "[结束格式 #" + ResolveIndex(tag) + "]";
            }

            if (IsStartTag(tag))
            {
                return "[开始格式 #" + ResolveIndex(tag) + "]";
            }

            if (IsStandaloneTag(tag))
            {
                return "[不可见格式 #" + ResolveIndex(tag) + "]";
            }

            // The role test ignores case and punctuation, so "Unsafe-Structure" matches.
            if (tag.IsUnsafe || ContainsAny(NormalizeName(tag.Role), "unsafe", "structure"))
            {
                return "[结构标签 #" + ResolveIndex(tag) + "]";
            }

            return "[格式 #" + ResolveIndex(tag) + "]";
        }

        public static string BuildTooltipSummary(TmCleanerTagDisplayInput tag)
        {
            if (tag == null)
            {
                return "Protected RWS native tag.";
            }

            var lines = new List<string>
            {
                "Display: " + BuildChipText(tag),
                "Type: " + (tag.Type ?? string.Empty),
                "Role: " + (tag.Role ?? string.Empty),
                "TagId: " + (tag.TagId ?? string.Empty),
                "TextEquivalent: " + (tag.TextEquivalent ?? string.Empty),
                "Anchor: " + tag.Anchor.ToString(CultureInfo.InvariantCulture),
                "Raw: " + (tag.Marker ?? string.Empty)
            };

            // Extra properties are sorted by key, ignoring case, so the tooltip order does not
            // depend on insertion order. A null dictionary adds nothing.
            foreach (var pair in (tag.ExtraProperties ?? new Dictionary<string, string>())
                .OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
            {
                lines.Add(pair.Key + ": " + pair.Value);
            }

            return string.Join(Environment.NewLine, lines.Where(x => !string.IsNullOrWhiteSpace(x)));
        }

        private static string WrapPair(TmCleanerTagDisplayInput tag, string label, string protectedText)
        {
            // An end tag only closes the pair and never shows text. A start tag with protected
            // text shows it between opening and closing labels, as in "[label]Warning[/label]".
            if (IsEndTag(tag))
            {
                return "[/" + label + "]";
            }

            return string.IsNullOrWhiteSpace(protectedText)
                ? "[" + label + " #" + ResolveIndex(tag) + "]"
                : "[" + label + "]" + Limit(protectedText, 18) + "[/" + label + "]";
        }

        private static bool IsStartTag(TmCleanerTagDisplayInput tag)
        {
            var type = NormalizeName(tag == null ? string.Empty : tag.Type);
            return type == "start" || type == "unmatchedstart";
        }

        private static bool IsEndTag(TmCleanerTagDisplayInput tag)
        {
            var type = NormalizeName(tag == null ? string.Empty : tag.Type);
            // TrimStart lets a marker with leading whitespace before "</" still count as an end
            // tag.
            return type == "end" || type == "unmatchedend" || (tag != null && (tag.Marker ?? string.Empty).TrimStart().StartsWith("</", StringComparison.Ordinal));
        }

        private static bool IsStandaloneTag(TmCleanerTagDisplayInput tag)
        {
            var type = NormalizeName(tag == null ? string.Empty : tag.Type);
            return type == "standalone" || type == "textplaceholder" || (tag != null && (tag.Marker ?? string.Empty).TrimEnd().EndsWith("/>", StringComparison.Ordinal));
        }

        private static bool LooksLikeVariable(string value)
        {
            var text = value ?? string.Empty;
            return text.StartsWith("{", StringComparison.Ordinal) || text.StartsWith("%", StringComparison.Ordinal) || text.StartsWith("$", StringComparison.Ordinal);
        }

        private static bool LooksLikeSymbol(string value)
        {
            var text = value ?? string.Empty;
            return text.Length <= 3 && text.Any(ch => !char.IsLetterOrDigit(ch));
        }

        private static string ExtractMarkerName(string marker)
        {
            var match = MarkerNameRegex.Match(marker ?? string.Empty);
            // Only the group for the quoting form that matched is filled. For example, id="12"
            // gives "12", id='x' gives "x", and id=7 gives "7".
            return match.Success ? FirstNonEmpty(match.Groups["q"].Value, match.Groups["s"].Value, match.Groups["b"].Value) : string.Empty;
        }

        private static string TryGet(TmCleanerTagDisplayInput tag, params string[] keys)
        {
            if (tag == null || tag.ExtraProperties == null)
            {
                return string.Empty;
            }

            foreach (var key in keys ?? new string[0])
            {
                string value;

                // Keys are tried in the order given and the first non-blank value wins, so
                // "ProtectedText" outranks "InnerText".
                if (tag.ExtraProperties.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return string.Empty;
        }

        private static bool ContainsAny(string value, params string[] needles)
        {
            var text = value ?? string.Empty;
            return (needles ?? new string[0]).Any(x =>
            {
                var current = x ?? string.Empty;
                // Needles of two characters or fewer must equal the whole value; longer needles
                // may appear anywhere in it.
                return current.Length <= 2
                    ? string.Equals(text, current, StringComparison.OrdinalIgnoreCase)
                    : string.Equals(text, current, StringComparison.OrdinalIgnoreCase) || text.IndexOf(current, StringComparison.OrdinalIgnoreCase) >= 0;
            });
        }

        private static string FirstNonEmpty(params string[] values)
        {
            return (values ?? new string[0]).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;
        }

        private static string NormalizeName(string value)
        {
            return Regex.Replace(value ?? string.Empty, "[^A-Za-z0-9]+", string.Empty).ToLowerInvariant();
        }

        private static string Clean(string value)
        {
            return Regex.Replace(value ?? string.Empty, "\\s+", " ").Trim();
        }

        private static string Limit(string value, int max)
        {
            var text = Clean(value);
            // Over-long text keeps max - 1 characters plus "...". With max 18, a 25-character
            // string becomes 17 characters and "...", 20 in total.
            return text.Length <= max ? text : text.Substring(0, Math.Max(0, max - 1)) + "...";
        }

        private static string ResolveIndex(TmCleanerTagDisplayInput tag)
        {
            // Index is used when it is positive, otherwise Anchor. For example, Index 0 and Anchor
            // 4 gives "4", and a tag with neither above zero shows "?".
            var index = tag != null && tag.Index > 0 ? tag.Index : tag == null ? 0 : tag.Anchor;
            return index > 0 ? index.ToString(CultureInfo.InvariantCulture) : "?";
        }

        /// <summary>
        /// Captures the id attribute value in double quotes (q), single quotes (s), or bare up to
        /// whitespace, "&gt;" or "/" (b), ignoring case.
        /// </summary>
        private static readonly Regex MarkerNameRegex = new Regex("id\\s*=\\s*(?:\"(?<q>[^\"]+)\"|'(?<s>[^']+)'|(?<b>[^\\s>/]+))", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }
}
