using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// Text QA functions shared by the AI QA engine, the Verify checker and TM Cleaner. Inputs may
    /// carry "[#TAGn#]"/"[#/TAG#]" markers or Trados-style "&lt;1&gt;", "&lt;/1&gt;", "&lt;2 x/&gt;"
    /// markers; for the comparisons they act as separators, and RemoveTagMarkers strips them.
    /// </summary>
    public static class QACore
    {
        // Numbered markers carry only name="value" attributes (or one bare word before "/>"), so
        // plain comparisons such as "ALT < 3 and AST > 2" stay text.
        private static readonly Regex TagMarkerRegex =
            new Regex(@"\[#.*?#\]|<\s*/?\s*[1-9]\d*(?:\s+[\w:-]+\s*=\s*""[^""]*"")*\s*/?\s*>|<[1-9]\d*\s+[^<>\s]+/>", RegexOptions.Compiled);

        internal const string MonthNamePattern =
            @"January|February|March|April|May|June|July|August|September|October|November|December|Jan|Feb|Mar|Apr|Jun|Jul|Aug|Sept|Sep|Oct|Nov|Dec";

        internal static readonly Dictionary<string, int> MonthMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "january", 1 }, { "jan", 1 }, { "february", 2 }, { "feb", 2 }, { "march", 3 }, { "mar", 3 },
            { "april", 4 }, { "apr", 4 }, { "may", 5 }, { "june", 6 }, { "jun", 6 }, { "july", 7 }, { "jul", 7 },
            { "august", 8 }, { "aug", 8 }, { "september", 9 }, { "sept", 9 }, { "sep", 9 }, { "october", 10 }, { "oct", 10 },
            { "november", 11 }, { "nov", 11 }, { "december", 12 }, { "dec", 12 }
        };

        private const string AmountPattern = @"\d{1,3}(?:,\d{3})+(?:\.\d+)?|\d+(?:[.,]\d+)?";
        private const string CurrencyCodePattern = @"USD|EUR|GBP|CNY|RMB|JPY|HKD|CHF|CAD|AUD";

        public static string RemoveTagMarkers(string text)
        {
            return TagMarkerRegex.Replace(text ?? string.Empty, string.Empty);
        }

        /// <summary>Markers become spaces (so "10[#TAG0#]5" stays two numbers) and full-width digits/signs become ASCII.</summary>
        private static string ToComparable(string text)
        {
            var value = TagMarkerRegex.Replace(text ?? string.Empty, " ");
            var sb = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                if (c >= '\uFF01' && c <= '\uFF5E') sb.Append((char)(c - 0xFEE0));
                else sb.Append(c);
            }
            return sb.ToString();
        }

        public static List<string> ExtractComparableNumbers(string text)
        {
            // A date counts as one comparable value ("2024-03-05"), so "March 5, 2024" and
            // "2024年3月5日" compare equal; the other numbers are normalised (1,000.50 => 1000.5).
            var comparable = ToComparable(text);
            var dates = ExtractDateSpans(comparable);
            var values = dates.Select(d => new KeyValuePair<int, string>(d.Index, d.Value)).ToList();
            foreach (Match m in Regex.Matches(comparable, @"(?<![\d.,])(?:" + AmountPattern + @")(?!\d)"))
            {
                if (dates.Any(d => m.Index < d.Index + d.Length && d.Index < m.Index + m.Length)) continue;
                values.Add(new KeyValuePair<int, string>(m.Index, NormalizeNumber(m.Value)));
            }
            return values.OrderBy(v => v.Key).Select(v => v.Value).ToList();
        }

        public static bool HaveSameComparableNumberSet(string source, string target)
        {
            return SameSet(ExtractComparableNumbers(source), ExtractComparableNumbers(target));
        }

        public static bool HaveSameComparableNumberMultiset(string source, string target)
        {
            return ExtractComparableNumbers(source).OrderBy(x => x, StringComparer.Ordinal)
                .SequenceEqual(ExtractComparableNumbers(target).OrderBy(x => x, StringComparer.Ordinal), StringComparer.Ordinal);
        }

        /// <summary>Dates in text order as "yyyy-MM-dd", month-year dates as "yyyy-MM".</summary>
        public static List<string> ExtractComparableDates(string text)
        {
            return ExtractDateSpans(ToComparable(text)).Select(d => d.Value).ToList();
        }

        public static bool HaveSameComparableDateSet(string source, string target)
        {
            return SameSet(ExtractComparableDates(source), ExtractComparableDates(target));
        }

        public static IEnumerable<string> ExtractComparableOperators(string text)
        {
            var comparable = ToComparable(text).Replace('≤', '\u0001').Replace('≥', '\u0002').Replace('≠', '\u0003');
            foreach (Match m in Regex.Matches(comparable, @"<=|>=|!=|=<|=>|<>|[<>=\u0001\u0002\u0003]"))
            {
                switch (m.Value)
                {
                    case "\u0001": case "=<": yield return "<="; break;
                    case "\u0002": case "=>": yield return ">="; break;
                    case "\u0003": case "<>": yield return "!="; break;
                    default: yield return m.Value; break;
                }
            }
        }

        public static bool HaveSameComparableOperatorSet(string source, string target)
        {
            return SameSet(ExtractComparableOperators(source), ExtractComparableOperators(target));
        }

        /// <summary>Amounts with a currency sign, code or Chinese currency word, as "CODE amount", in text order.</summary>
        public static List<string> ExtractComparableCurrencyAmounts(string text)
        {
            var comparable = ToComparable(text).Replace('￥', '¥');
            var found = new List<Span>();
            AddSpans(found, comparable, @"(?<cur>[$€£¥])\s*(?<amount>" + AmountPattern + ")", m => CurrencyCode(m.Groups["cur"].Value) + " " + NormalizeNumber(m.Groups["amount"].Value));
            AddSpans(found, comparable, @"\b(?<cur>" + CurrencyCodePattern + @")\s*(?<amount>" + AmountPattern + ")", m => CurrencyCode(m.Groups["cur"].Value) + " " + NormalizeNumber(m.Groups["amount"].Value));
            AddSpans(found, comparable, @"(?<![\d.,])(?<amount>" + AmountPattern + @")\s*(?:(?<cur>" + CurrencyCodePattern + @")\b|(?<cur>美元|欧元|英镑|日元|港元|人民币|元))", m => CurrencyCode(m.Groups["cur"].Value) + " " + NormalizeNumber(m.Groups["amount"].Value));
            return ResolveOverlaps(found).Select(s => s.Value).ToList();
        }

        public static List<string> ExtractComparableUrls(string text)
        {
            return Regex.Matches(ToComparable(text), @"(?:https?://|www\.)[^\s\)\]\}""'<>，。；]+", RegexOptions.IgnoreCase)
                .Cast<Match>().Select(m => m.Value.TrimEnd('.', ',', ';', ':', '!', '?')).Where(v => v.Length > 0).ToList();
        }

        public static List<string> ExtractComparableEmails(string text)
        {
            return Regex.Matches(ToComparable(text), @"[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}", RegexOptions.IgnoreCase)
                .Cast<Match>().Select(m => m.Value).ToList();
        }

        /// <summary>Windows, UNC and Unix-style paths; URLs and e-mail addresses are left out.</summary>
        public static List<string> ExtractComparableFilePaths(string text)
        {
            var comparable = Regex.Replace(ToComparable(text), @"(?:https?://|www\.)[^\s\)\]\}""'<>]+|[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}", " ", RegexOptions.IgnoreCase);
            var found = new List<Span>();
            AddSpans(found, comparable, @"(?<![A-Za-z0-9])[A-Za-z]:[\\/][^\s<>:""|?*]+(?:[\\/][^\s<>:""|?*]+)*", m => m.Value);
            AddSpans(found, comparable, @"\\\\[A-Za-z0-9._-]+\\[^\s<>:""|?*]+(?:\\[^\s<>:""|?*]+)*", m => m.Value);
            AddSpans(found, comparable, @"(?<![A-Za-z0-9._\-:/\\])/(?:[A-Za-z0-9._-]+/)+[A-Za-z0-9._-]+", m => m.Value);
            return ResolveOverlaps(found).Select(s => s.Value.TrimEnd('.', ',', ';', ':', '!', '?', '。', '，')).Where(v => v.Length > 0).ToList();
        }

        /// <summary>
        /// One rule per line, "source=>target1/target2". For forbidden rules a line without "=>"
        /// is a target term forbidden everywhere (blank SourceTerm); required rules need both sides.
        /// </summary>
        public static IEnumerable<TerminologyPolicyRule> ParseTerminologyPolicyRules(string pairs, bool required)
        {
            var rules = new List<TerminologyPolicyRule>();
            foreach (var rawLine in (pairs ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                var separator = line.IndexOf("=>", StringComparison.Ordinal);
                var sourceTerm = separator >= 0 ? line.Substring(0, separator).Trim() : string.Empty;
                var targetPart = separator >= 0 ? line.Substring(separator + 2) : line;
                var targets = targetPart.Split(new[] { '/', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => t.Trim()).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (targets.Count == 0) continue;
                if (required && sourceTerm.Length == 0) continue;
                rules.Add(new TerminologyPolicyRule { SourceTerm = sourceTerm, TargetTerms = targets });
            }
            return rules;
        }

        public static bool ContainsPolicyTerm(string text, string term)
        {
            var normalizedTerm = NormalizeTermComparable(term);
            if (normalizedTerm.Length == 0) return false;
            return NormalizeTermComparable(text).IndexOf(normalizedTerm, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool ContainsAnyPolicyTerm(string text, List<string> terms)
        {
            return terms != null && terms.Any(term => ContainsPolicyTerm(text, term));
        }

        /// <summary>Tag markers and all whitespace removed, so "data[#TAG0#] base" and "database" compare equal.</summary>
        public static string NormalizeTermComparable(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            return Regex.Replace(RemoveTagMarkers(text), @"\s+", string.Empty).Trim();
        }

        /// <summary>The tag markers of both texts, in order, are the same ("[#TAG0#]" and "&lt;1&gt;" style alike).</summary>
        public static bool HasSameTagSequence(string sourceWithMarkers, string targetWithMarkers)
        {
            Func<string, List<string>> markers = value => TagMarkerRegex.Matches(value ?? string.Empty).Cast<Match>()
                .Select(m => Regex.Replace(m.Value, @"\s+", string.Empty)).ToList();
            return markers(sourceWithMarkers).SequenceEqual(markers(targetWithMarkers), StringComparer.Ordinal);
        }

        private sealed class Span
        {
            public int Index;
            public int Length;
            public string Value;
        }

        private static List<Span> ExtractDateSpans(string text)
        {
            var found = new List<Span>();
            AddSpans(found, text, @"(?<!\d)(?<y>\d{4})\s*年\s*(?<m>\d{1,2})\s*月\s*(?<d>\d{1,2})\s*[日号]?", m => FormatDate(m.Groups["y"].Value, m.Groups["m"].Value, m.Groups["d"].Value));
            AddSpans(found, text, @"(?<!\d)(?<y>\d{4})\s*年\s*(?<m>\d{1,2})\s*月", m => FormatDate(m.Groups["y"].Value, m.Groups["m"].Value, null));
            AddSpans(found, text, @"(?<![\d.])(?<y>\d{4})[-/.](?<m>\d{1,2})[-/.](?<d>\d{1,2})(?![\d])", m => FormatDate(m.Groups["y"].Value, m.Groups["m"].Value, m.Groups["d"].Value));
            AddSpans(found, text, @"(?<![\d.])(?<a>\d{1,2})[-/.](?<b>\d{1,2})[-/.](?<y>\d{4})(?![\d])", m =>
            {
                int a = int.Parse(m.Groups["a"].Value, CultureInfo.InvariantCulture);
                // Month first unless the first part cannot be a month (31/12/2024).
                return a > 12
                    ? FormatDate(m.Groups["y"].Value, m.Groups["b"].Value, m.Groups["a"].Value)
                    : FormatDate(m.Groups["y"].Value, m.Groups["a"].Value, m.Groups["b"].Value);
            });
            AddSpans(found, text, @"(?<![\d.])(?<y>\d{4})[-/](?<m>\d{1,2})(?![\d/.-])", m => FormatDate(m.Groups["y"].Value, m.Groups["m"].Value, null));
            AddSpans(found, text, @"\b(?<mon>" + MonthNamePattern + @")\.?\s+(?<d>\d{1,2})(?:st|nd|rd|th)?,?\s+(?<y>\d{4})\b", m => FormatDate(m.Groups["y"].Value, MonthMap[m.Groups["mon"].Value].ToString(CultureInfo.InvariantCulture), m.Groups["d"].Value), RegexOptions.IgnoreCase);
            AddSpans(found, text, @"\b(?<d>\d{1,2})(?:st|nd|rd|th)?\s+(?<mon>" + MonthNamePattern + @")\.?,?\s+(?<y>\d{4})\b", m => FormatDate(m.Groups["y"].Value, MonthMap[m.Groups["mon"].Value].ToString(CultureInfo.InvariantCulture), m.Groups["d"].Value), RegexOptions.IgnoreCase);
            AddSpans(found, text, @"\b(?<mon>" + MonthNamePattern + @")\.?,?\s+(?<y>\d{4})\b", m => FormatDate(m.Groups["y"].Value, MonthMap[m.Groups["mon"].Value].ToString(CultureInfo.InvariantCulture), null), RegexOptions.IgnoreCase);
            return ResolveOverlaps(found);
        }

        private static string FormatDate(string year, string month, string day)
        {
            int y = int.Parse(year, CultureInfo.InvariantCulture);
            int m = int.Parse(month, CultureInfo.InvariantCulture);
            if (m < 1 || m > 12) return null;
            if (day == null) return string.Format(CultureInfo.InvariantCulture, "{0:0000}-{1:00}", y, m);
            int d = int.Parse(day, CultureInfo.InvariantCulture);
            if (d < 1 || d > 31) return null;
            return string.Format(CultureInfo.InvariantCulture, "{0:0000}-{1:00}-{2:00}", y, m, d);
        }

        private static void AddSpans(List<Span> found, string text, string pattern, Func<Match, string> normalizer, RegexOptions options = RegexOptions.None)
        {
            foreach (Match m in Regex.Matches(text ?? string.Empty, pattern, options))
            {
                var value = normalizer(m);
                if (!string.IsNullOrEmpty(value)) found.Add(new Span { Index = m.Index, Length = m.Length, Value = value });
            }
        }

        /// <summary>Keeps the earliest, then longest, of overlapping matches; result in text order.</summary>
        private static List<Span> ResolveOverlaps(List<Span> found)
        {
            var accepted = new List<Span>();
            foreach (var span in found.OrderBy(s => s.Index).ThenByDescending(s => s.Length))
            {
                if (accepted.Any(a => span.Index < a.Index + a.Length && a.Index < span.Index + span.Length)) continue;
                accepted.Add(span);
            }
            return accepted;
        }

        private static string NormalizeNumber(string value)
        {
            var text = (value ?? string.Empty).Trim();
            if (Regex.IsMatch(text, @"^\d{1,3}(?:,\d{3})+(?:\.\d+)?$")) text = text.Replace(",", string.Empty);
            else text = text.Replace(',', '.');
            decimal number;
            if (decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number))
            {
                return number.ToString("0.############################", CultureInfo.InvariantCulture);
            }
            return text;
        }

        private static string CurrencyCode(string symbol)
        {
            switch ((symbol ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "$": case "美元": return "USD";
                case "€": case "欧元": return "EUR";
                case "£": case "英镑": return "GBP";
                case "日元": return "JPY";
                case "港元": return "HKD";
                case "¥": case "元": case "人民币": case "RMB": return "CNY";
                default: return symbol.Trim().ToUpperInvariant();
            }
        }

        private static bool SameSet(IEnumerable<string> source, IEnumerable<string> target)
        {
            return new HashSet<string>(source, StringComparer.Ordinal).SetEquals(target);
        }
    }
}
