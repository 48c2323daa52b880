/*
 * Extracts comparable tokens from segment text: numbers, dates, operators, currency amounts,
 * units, URLs, e-mails, file paths, placeholders, acronyms, doses and regulatory identifiers. Each
 * extractor runs one or more regular expressions through AddMatches, which turns each match into a
 * TmCleanerTokenOccurrence holding the matched text, a normalized value, its start index and its
 * length. AddMatches drops a match when its normalizer returns null or empty, which is how context
 * filters reject a hit. DistinctOccurrences then removes repeats of the same value at the same
 * span. The class keeps no state beyond constant patterns, so the calls can come in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    internal static class TmCleanerLocalQaTextAnalyzer
    {
        /// <summary>
        /// Matches a thousands-grouped number, a plain integer or decimal, or a comma-decimal
        /// number. The lookbehind rejects digits that directly follow a letter or another digit.
        /// </summary>
        private const string NumberPattern = @"(?<![A-Za-z0-9])(?:\d{1,3}(?:,\d{3})+(?:\.\d+)?|\d+(?:\.\d+)?|\d+,\d+)";
        /// <summary>
        /// Uses the same three number shapes without a lookbehind, so it can be embedded right
        /// after a currency symbol or code. The grouped form comes first, so "1,200.50" is taken
        /// whole.
        /// </summary>
        private const string AmountPattern = @"\d{1,3}(?:,\d{3})+(?:\.\d+)?|\d+,\d+|\d+(?:\.\d+)?";
        private const string CurrencyCodePattern = @"USD|CNY|RMB|EUR|GBP|JPY|HKD|AUD|CAD|SGD";
        /// <summary>
        /// Lists English month names and abbreviations plus French month names with and without
        /// accents. Every entry has a key in TryGetMonthValue's map.
        /// </summary>
        private const string LocalQaMonthNamePattern = @"January|Jan|February|Feb|March|Mar|April|Apr|May|June|Jun|July|Jul|August|Aug|September|Sep|Sept|October|Oct|November|Nov|December|Dec|Janvier|Fevrier|Février|Mars|Avril|Mai|Juin|Juillet|Aout|Août|Septembre|Octobre|Novembre|Decembre|Décembre";
        /// <summary>
        /// Longer units come before their prefixes (mg/kg before mg). The letter lookarounds stop a
        /// unit from matching inside a word.
        /// </summary>
        private const string UnitPattern = @"(?<![A-Za-z])(?:mg/kg|mg/mL|U/L|IU|mmHg|kg|mg|g|ug|mcg|mL|ml|L|cm|mm|m|h|sec|min|%|°C|℃)(?![A-Za-z])";

        /// <summary>
        /// Returns plain numbers together with "month:N" and "weekday:N" tokens, since the robust
        /// variant adds all of them to the same list.
        /// </summary>
        public static List<TmCleanerTokenOccurrence> ExtractNumbers(string text)
        {
            return ExtractNumbersRobust(text);
        }

        /// <summary>
        /// Normalized values are either "yyyy-MM-dd" or "yyyy-MM".
        /// </summary>
        public static List<TmCleanerTokenOccurrence> ExtractDates(string text)
        {
            return ExtractDatesRobust(text);
        }

        /// <summary>
        /// Recognizes year-first, day/month-first and year-month-day forms written with the 年, 月
        /// and 日 markers. In this form the 日 marker is required.
        /// </summary>
        private static List<TmCleanerTokenOccurrence> ExtractDatesLegacy(string text)
        {
            var values = new List<TmCleanerTokenOccurrence>();
            AddMatches(values, text, @"(?<!\d)(?<y>\d{4})[-/.](?<m>\d{1,2})[-/.](?<d>\d{1,2})(?!\d)", RegexOptions.IgnoreCase,
                match => NormalizeDate(match.Groups["y"].Value, match.Groups["m"].Value, match.Groups["d"].Value));
            AddMatches(values, text, @"(?<!\d)(?<a>\d{1,2})[-/.](?<b>\d{1,2})[-/.](?<y>\d{4})(?!\d)", RegexOptions.IgnoreCase,
                match =>
                {
                    var first = ToInt(match.Groups["a"].Value);
                    var second = ToInt(match.Groups["b"].Value);
                    // Resolves day and month from the order. Month comes first only when the first
                    // part can be a month and the second cannot. Otherwise the order is day-first.
                    // So 05/13/2024 gives month 5, day 13; 13/05/2024 gives 2024-05-13; and
                    // 03/04/2024 is read as 3 April.
                    var month = first <= 12 && second > 12 ? first : second;
                    var day = first <= 12 && second > 12 ? second : first;
                    return NormalizeDate(match.Groups["y"].Value, month.ToString(CultureInfo.InvariantCulture), day.ToString(CultureInfo.InvariantCulture));
                });
            AddMatches(values, text, @"(?<!\d)(?<y>\d{4})\s*年\s*(?<m>\d{1,2})\s*月\s*(?<d>\d{1,2})\s*日", RegexOptions.IgnoreCase,
                match => NormalizeDate(match.Groups["y"].Value, match.Groups["m"].Value, match.Groups["d"].Value));
            return DistinctOccurrences(values);
        }

        public static List<TmCleanerTokenOccurrence> ExtractOperators(string text)
        {
            // Maps full-width <, > and = to ASCII and expands ≤ and ≥ to "<=" and ">=", so both
            // spellings give equal values. Start indices refer to this rewritten string, where
            // each ≤ or ≥ now takes two characters.
            var normalized = (text ?? string.Empty).Replace('＜', '<').Replace('＞', '>').Replace('＝', '=').Replace("≤", "<=").Replace("≥", ">=");
            // "<=" and ">=" are listed before "<" and ">", so a two-character operator is returned
            // as one token.
            return ExtractByRegex(normalized, @"(?:<=|>=|<|>|=)", RegexOptions.IgnoreCase, value => value);
        }

        /// <summary>
        /// Each occurrence's value is "CODE amount". Symbols and RMB are mapped to ISO codes, and
        /// the amount goes through NormalizeNumber.
        /// </summary>
        public static List<TmCleanerTokenOccurrence> ExtractCurrencyAmounts(string text)
        {
            var values = new List<TmCleanerTokenOccurrence>();
            // Symbol before the amount, with optional spaces: "$1,200.00" becomes "USD 1200".
            AddMatches(values, text, @"(?<cur>[$€£¥])\s*(?<amount>" + AmountPattern + @")", RegexOptions.IgnoreCase,
                match => NormalizeCurrency(match.Groups["cur"].Value) + " " + NormalizeNumber(match.Groups["amount"].Value));
            // Currency code before the amount. IgnoreCase lets "rmb 3,5" match, which becomes "CNY
            // 3.5".
            AddMatches(values, text, @"(?<cur>" + CurrencyCodePattern + @")\s*(?<amount>" + AmountPattern + @")", RegexOptions.IgnoreCase,
                match => NormalizeCurrency(match.Groups["cur"].Value) + " " + NormalizeNumber(match.Groups["amount"].Value));
            // Currency code after the amount, as in "50 EUR". The value has the same "CODE amount"
            // shape as the prefix forms.
            AddMatches(values, text, @"(?<amount>" + AmountPattern + @")\s*(?<cur>" + CurrencyCodePattern + @")", RegexOptions.IgnoreCase,
                match => NormalizeCurrency(match.Groups["cur"].Value) + " " + NormalizeNumber(match.Groups["amount"].Value));
            return DistinctOccurrences(values);
        }

        public static List<TmCleanerTokenOccurrence> ExtractUnits(string text)
        {
            return ExtractUnitsRobust(text);
        }

        /// <summary>
        /// Matches UnitPattern and folds mcg into ug and ℃ into °C. All other units keep the case
        /// they were matched in.
        /// </summary>
        private static List<TmCleanerTokenOccurrence> ExtractUnitsLegacy(string text)
        {
            return ExtractByRegex(text, UnitPattern, RegexOptions.IgnoreCase,
                x =>
                {
                    var value = (x ?? string.Empty).Trim();
                    if (string.Equals(value, "mcg", StringComparison.OrdinalIgnoreCase)) return "ug";
                    if (value == "℃") return "°C";
                    return value;
                });
        }

        /// <summary>
        /// A URL runs until whitespace, a closing bracket, a quote or an angle bracket. Trailing
        /// punctuation is trimmed, and the whole URL is lowercased, so differences in case don't
        /// count.
        /// </summary>
        public static List<TmCleanerTokenOccurrence> ExtractUrls(string text)
        {
            return ExtractByRegex(text, @"https?://[^\s\)\]\}""'<>]+", RegexOptions.IgnoreCase,
                x => TrimComparableToken(x).ToLowerInvariant());
        }

        public static List<TmCleanerTokenOccurrence> ExtractEmails(string text)
        {
            // IgnoreCase makes the [A-Z] classes cover lowercase letters too. The value is
            // lowercased for the same reason as URLs.
            return ExtractByRegex(text, @"[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}", RegexOptions.IgnoreCase,
                x => TrimComparableToken(x).ToLowerInvariant());
        }

        /// <summary>
        /// Covers drive-letter, UNC and slash-rooted paths. Backslashes become forward slashes, so
        /// "C:\a\b" and "C:/a/b" get equal values.
        /// </summary>
        public static List<TmCleanerTokenOccurrence> ExtractFilePaths(string text)
        {
            var values = new List<TmCleanerTokenOccurrence>();
            // The drive-letter path body excludes characters that Windows forbids in names. A
            // trailing comma is still included in the match, so "C:\dir\file.txt," is trimmed and
            // normalized to "C:/dir/file.txt".
            AddMatches(values, text, @"(?<![A-Za-z0-9])[A-Za-z]:[\\/][^\s<>:""|?*]+(?:[\\/][^\s<>:""|?*]+)*", RegexOptions.None,
                match => TrimComparableToken(match.Value).Replace('\\', '/'));
            // UNC form: two backslashes, a host name, then one or more backslash-separated
            // segments.
            AddMatches(values, text, @"\\\\[A-Za-z0-9._-]+\\[^\s<>:""|?*]+(?:\\[^\s<>:""|?*]+)*", RegexOptions.None,
                match => TrimComparableToken(match.Value).Replace('\\', '/'));
            AddMatches(values, text, @"(?<![A-Za-z0-9._:/-])/(?:[A-Za-z0-9._-]+/)+[A-Za-z0-9._-]+", RegexOptions.None,
                match => TrimComparableToken(match.Value));
            return DistinctOccurrences(values);
        }

        public static List<TmCleanerTokenOccurrence> ExtractPlaceholders(string text)
        {
            // Matches {{name}}, {name}, {0}, printf forms such as %s and %.2f, %(name)s, $name and
            // ${name}, and [UPPER_NAME]. Values stay as matched, so the comparison is exact.
            return ExtractByRegex(text, @"(\{\{[^{}]+\}\}|\{[A-Za-z0-9_]+\}|\{[0-9]+\}|%[0-9.]*[sdif]|%\([A-Za-z0-9_]+\)[sdif]|\$\{?[A-Za-z_][A-Za-z0-9_]*\}?|\[[A-Z][A-Z0-9_]+\])", RegexOptions.IgnoreCase, x => x);
        }

        public static List<TmCleanerTokenOccurrence> ExtractAcronyms(string text)
        {
            // Case-sensitive. Matches a whole word made of an uppercase letter followed by at
            // least one more uppercase letter or digit, such as "HIV", "COVID19" or "A1".
            return ExtractByRegex(text, @"\b[A-Z][A-Z0-9]{1,}\b", RegexOptions.None, x => x);
        }

        public static List<TmCleanerTokenOccurrence> ExtractDoses(string text)
        {
            return ExtractDosesRobust(text);
        }

        private static List<TmCleanerTokenOccurrence> ExtractDosesLegacy(string text)
        {
            // Strips internal whitespace and maps mcg to ug, so "5 mcg / kg" becomes "5ug/kg".
            return ExtractByRegex(text, @"\b\d+(?:\.\d+)?\s*(?:mg/kg|mg/mL|mg|mcg|ug|g|mL|ml|IU|U)(?:\s*/\s*(?:kg|m2|mL|day|d|h))?\b", RegexOptions.IgnoreCase,
                x => Regex.Replace((x ?? string.Empty).Trim(), @"\s+", string.Empty).Replace("mcg", "ug"));
        }

        public static List<TmCleanerTokenOccurrence> ExtractRegulatoryIds(string text)
        {
            return ExtractRegulatoryIdsRobust(text);
        }

        private static List<TmCleanerTokenOccurrence> ExtractRegulatoryIdsLegacy(string text)
        {
            // Takes either a keyword such as Article or ISO followed by an identifier, or an
            // uppercase prefix followed by two or more digits. Runs of whitespace collapse to one
            // space.
            return ExtractByRegex(text, @"\b(?:Regulation|Directive|Article|Section|Clause|Annex|ISO|IEC|ICH|FDA|EU)\s*[A-Za-z0-9()./\-]+|\b[A-Z]{1,6}[- ]?\d{2,}(?:[-./]\d+)*\b", RegexOptions.IgnoreCase,
                x => Regex.Replace((x ?? string.Empty).Trim(), @"\s+", " "));
        }

        /// <summary>
        /// Runs one pattern and uses the normalizer on the whole matched text. A normalizer that
        /// returns empty drops the match. The result is deduplicated.
        /// </summary>
        public static List<TmCleanerTokenOccurrence> ExtractByRegex(string text, string pattern, RegexOptions options, Func<string, string> normalizer)
        {
            var values = new List<TmCleanerTokenOccurrence>();
            AddMatches(values, text, pattern, options, match => normalizer(match.Value));
            return DistinctOccurrences(values);
        }

        /// <summary>
        /// Keeps input order and keeps the first occurrence of each key. Null entries and entries
        /// with a blank value are skipped.
        /// </summary>
        public static List<TmCleanerTokenOccurrence> DistinctOccurrences(IEnumerable<TmCleanerTokenOccurrence> values)
        {
            var result = new List<TmCleanerTokenOccurrence>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var value in values ?? Enumerable.Empty<TmCleanerTokenOccurrence>())
            {
                if (value == null || string.IsNullOrWhiteSpace(value.NormalizedValue)) continue;
                // The key joins value, start and length, compared case-insensitively. The same
                // token found by two overlapping patterns at one span collapses to one entry. The
                // same value at two positions stays as two entries.
                var key = value.NormalizedValue + "|" + value.Start.ToString(CultureInfo.InvariantCulture) + "|" + value.Length.ToString(CultureInfo.InvariantCulture);
                if (!seen.Add(key)) continue;
                result.Add(value);
            }
            return result;
        }

        /// <summary>
        /// Appends to the caller's list and does not deduplicate; callers run DistinctOccurrences
        /// afterwards. A null text is treated as empty.
        /// </summary>
        private static void AddMatches(List<TmCleanerTokenOccurrence> values, string text, string pattern, RegexOptions options, Func<Match, string> normalizer)
        {
            foreach (Match match in Regex.Matches(text ?? string.Empty, pattern, options))
            {
                if (!match.Success) continue;
                // An empty or null normalized value is how normalizers reject a match that is out
                // of context or out of range.
                var normalized = normalizer(match) ?? string.Empty;
                if (normalized.Length == 0) continue;
                values.Add(new TmCleanerTokenOccurrence(match.Value, normalized, match.Index, match.Length));
            }
        }

        /// <summary>
        /// Collects numeric literals, English and CJK number words, month names and weekdays into
        /// one list. Digits that belong to a date are excluded.
        /// </summary>
        private static List<TmCleanerTokenOccurrence> ExtractNumbersRobust(string text)
        {
            // All indices in this method refer to the text after QACore.RemoveTagMarkers, not to
            // the caller's original string.
            var safeText = QACore.RemoveTagMarkers(text ?? string.Empty);
            var values = new List<TmCleanerTokenOccurrence>();
            // Date spans are computed first. A digit that lies wholly inside a recognized date,
            // such as the 13 in "2024-05-13", is then not reported as a separate number.
            var dateSpans = ExtractDatesRobust(safeText);
            // The lookbehind also rejects a preceding '.' or ',', so digits after a decimal point
            // are not matched again. A number is dropped when it lies inside a date span, is
            // followed by 月 or '/', or sits beside a weekday marker. For "3/4", 3 is dropped and 4
            // is kept.
            AddMatches(values, safeText, @"(?<![A-Za-z0-9.,])(?:\d{1,3}(?:,\d{3})+(?:\.\d+)?|\d+,\d+|\d+(?:\.\d+)?)", RegexOptions.IgnoreCase, match =>
                IsInsideAnySpan(match.Index, match.Length, dateSpans) || IsNumericMonthContext(safeText, match.Index, match.Length) || IsNumericWeekdayContext(safeText, match.Index, match.Length)
                    ? string.Empty
                    : NormalizeNumber(match.Value));
            AddEnglishNumberWordOccurrences(values, safeText);
            AddChineseNumberWordOccurrences(values, safeText);
            // Month names and numeric month markers that lie inside a date span are skipped, so
            // they are not reported twice.
            AddMonthOccurrences(values, safeText, dateSpans);
            AddWeekdayOccurrences(values, safeText);
            return DistinctOccurrences(values);
        }

        /// <summary>
        /// Pattern order only affects list order. Overlapping results with different spans or
        /// values are all kept by DistinctOccurrences.
        /// </summary>
        private static List<TmCleanerTokenOccurrence> ExtractDatesRobust(string text)
        {
            var safeText = QACore.RemoveTagMarkers(text ?? string.Empty);
            var values = new List<TmCleanerTokenOccurrence>();
            // CJK year-month-day form. The trailing day marker is optional, so a bare day number
            // after the month marker still counts.
            AddMatches(values, safeText, @"(?<!\d)(?<y>\d{4})\s*" + '\u5E74' + @"\s*(?<m>\d{1,2})\s*" + '\u6708' + @"\s*(?<d>\d{1,2})\s*(?:" + '\u65E5' + @"|" + '\u53F7' + @")?",
                RegexOptions.IgnoreCase,
                match => NormalizeDate(match.Groups["y"].Value, match.Groups["m"].Value, match.Groups["d"].Value));
            // CJK year-month form. The negative lookahead on a digit makes it skip text where a
            // day follows, since the previous pattern covers that case.
            AddMatches(values, safeText, @"(?<!\d)(?<y>\d{4})\s*" + '\u5E74' + @"\s*(?<m>\d{1,2})\s*" + '\u6708' + @"(?!\s*\d)",
                RegexOptions.IgnoreCase, match => NormalizeYearMonth(match.Groups["y"].Value, match.Groups["m"].Value));
            // Year-month with a separator, such as "2024-05", gives "2024-05". The lookahead
            // rejects a following separator or digit, so the prefix of "2024-05-13" is not taken
            // as a month.
            AddMatches(values, safeText, @"(?<!\d)(?<y>\d{4})[-/.](?<m>\d{1,2})(?![-/.\d])",
                RegexOptions.IgnoreCase, match => NormalizeYearMonth(match.Groups["y"].Value, match.Groups["m"].Value));
            AddMatches(values, safeText, @"(?<!\d)(?<y>\d{4})[-/.](?<m>\d{1,2})[-/.](?<d>\d{1,2})(?!\d)", RegexOptions.IgnoreCase,
                match => NormalizeDate(match.Groups["y"].Value, match.Groups["m"].Value, match.Groups["d"].Value));
            // Same day/month rule as in the legacy extractor: 05/13/2024 gives 2024-05-13, and
            // ambiguous values such as 03/04/2024 are read day-first as 3 April.
            AddMatches(values, safeText, @"(?<!\d)(?<a>\d{1,2})[-/.](?<b>\d{1,2})[-/.](?<y>\d{4})(?!\d)", RegexOptions.IgnoreCase,
                match =>
                {
                    var first = ToInt(match.Groups["a"].Value);
                    var second = ToInt(match.Groups["b"].Value);
                    var month = first <= 12 && second > 12 ? first : second;
                    var day = first <= 12 && second > 12 ? second : first;
                    return NormalizeDate(match.Groups["y"].Value, month.ToString(CultureInfo.InvariantCulture), day.ToString(CultureInfo.InvariantCulture));
                });
            // Month-first form, such as "March 5th, 2024" giving "2024-03-05". The ordinal suffix
            // and the comma are optional.
            AddMatches(values, safeText, @"\b(?<mon>" + LocalQaMonthNamePattern + @")\.?\s+(?<d>\d{1,2})(?:st|nd|rd|th)?[,]?\s+(?<y>\d{4})\b", RegexOptions.IgnoreCase,
                match => TryGetMonthValue(match.Groups["mon"].Value, out var month) ? NormalizeDate(match.Groups["y"].Value, month.ToString(CultureInfo.InvariantCulture), match.Groups["d"].Value) : string.Empty);
            // Day-first form, such as "5 March 2024" or "5th Mar. 2024".
            AddMatches(values, safeText, @"\b(?<d>\d{1,2})(?:st|nd|rd|th)?\s+(?<mon>" + LocalQaMonthNamePattern + @")\.?[,]?\s+(?<y>\d{4})\b", RegexOptions.IgnoreCase,
                match => TryGetMonthValue(match.Groups["mon"].Value, out var month) ? NormalizeDate(match.Groups["y"].Value, month.ToString(CultureInfo.InvariantCulture), match.Groups["d"].Value) : string.Empty);
            // Month-year form, such as "March 2024" giving "2024-03". The lookbehind and
            // LooksLikeDayMonthYearTail both reject a month that follows a day number. The
            // lookbehind catches "5 March 2024". The helper also catches a gap of more than one
            // space, as in "5  March 2024".
            AddMatches(values, safeText, @"(?<!\d\s)\b(?<mon>" + LocalQaMonthNamePattern + @")\.?\s+(?<y>\d{4})\b", RegexOptions.IgnoreCase,
                match => !LooksLikeDayMonthYearTail(safeText, match.Index) && TryGetMonthValue(match.Groups["mon"].Value, out var month) ? NormalizeYearMonth(match.Groups["y"].Value, month.ToString(CultureInfo.InvariantCulture)) : string.Empty);
            return DistinctOccurrences(values);
        }

        /// <summary>
        /// Units are kept only in a numeric context. Duration words after a number are reduced to
        /// their unit, and lone CJK day markers after a number are added separately.
        /// </summary>
        private static List<TmCleanerTokenOccurrence> ExtractUnitsRobust(string text)
        {
            var values = new List<TmCleanerTokenOccurrence>();
            // IgnoreCase lets "ML" match. Because of the trailing letter lookahead, the early "m"
            // alternative fails on "min", and the regex goes on to the later alternatives, which
            // take "min" whole. Each hit is kept only if IsMeasurementUnitContext accepts its
            // surroundings.
            AddMatches(values, text, @"(?<![A-Za-z])(?:mg/kg|mg/mL|mg\/mL|U/L|IU|mmHg|kg|mg|g|ug|mcg|" + '\u00B5' + @"g|" + '\u03BC' + @"g|" + '\u00B5' + @"L|" + '\u03BC' + @"L|uL|mL|ml|L|cm|mm|m|hours?|hrs?|hr|h|minutes?|mins?|min|seconds?|secs?|sec|" + '\u5C0F' + '\u65F6' + @"|" + '\u5C0F' + '\u6642' + @"|" + '\u5206' + '\u949F' + @"|" + '\u5206' + '\u9418' + @"|%|" + '\u00B0' + @"C|" + '\u2103' + @")(?![A-Za-z])", RegexOptions.IgnoreCase,
                match => IsMeasurementUnitContext(text ?? string.Empty, match.Index, match.Length) ? NormalizeUnit(match.Value) : string.Empty);
            // The occurrence spans the whole "3 days" text, while the value is only the normalized
            // unit, "d" here.
            AddMatches(values, text, @"(?:\d+|[" + '\u96F6' + '\u3007' + '\u4E00' + '\u4E8C' + '\u4E24' + '\u5169' + '\u4E09' + '\u56DB' + '\u4E94' + '\u516D' + '\u4E03' + '\u516B' + '\u4E5D' + '\u5341' + @"]{1,3})\s*(?<u>days?|day|d|weeks?|week|months?|month|years?|year)(?![A-Za-z])", RegexOptions.IgnoreCase,
                match => NormalizeUnit(match.Groups["u"].Value));
            AddChineseDurationUnitOccurrences(values, text ?? string.Empty);
            return DistinctOccurrences(values);
        }

        /// <summary>
        /// Requires a number and a mass or IU unit, with an optional per-unit denominator. The
        /// lookbehind rejects numbers glued to letters, digits or a dot.
        /// </summary>
        private static List<TmCleanerTokenOccurrence> ExtractDosesRobust(string text)
        {
            return ExtractByRegex(text,
                @"(?<![A-Za-z0-9.])\d+(?:\.\d+)?\s*(?:mg/kg|mg/mL|mg\/mL|mcg|ug|" + '\u00B5' + @"g|" + '\u03BC' + @"g|mg|g|IU|U)(?:\s*/\s*(?:kg|m2|mL|ml|day|d|h|min))?(?![A-Za-z0-9])", RegexOptions.IgnoreCase,
                x => Regex.Replace((x ?? string.Empty).Trim(), @"\s+", string.Empty).Replace("" + '\u00B5' + "", "u").Replace("" + '\u03BC' + "", "u").Replace("mcg", "ug"));
        }

        private static List<TmCleanerTokenOccurrence> ExtractRegulatoryIdsRobust(string text)
        {
            var values = new List<TmCleanerTokenOccurrence>();
            // Legal references such as "Article 5(2)", "Regulation No. 536/2014" or "Annex IV". A
            // Roman-numeral number may carry one parenthesized suffix.
            AddMatches(values, text, @"\b(?:Regulation|Directive|Article|Section|Clause|Annex)\s+(?:No\.?\s*)?(?:\d+[A-Za-z0-9()./\-]*|[IVXLC]+(?:\([A-Za-z0-9]+\))?)\b", RegexOptions.IgnoreCase,
                match => Regex.Replace((match.Value ?? string.Empty).Trim(), @"\s+", " "));
            // Standard identifiers such as "ISO 13485" or "ICH E6(R2)". The space and the letter
            // before the number are optional.
            AddMatches(values, text, @"\b(?:ISO|IEC|ICH)\s*[A-Z]?\s*\d{2,}(?:[-./]\d+)*(?:\s*\([A-Za-z0-9]+\))?\b", RegexOptions.IgnoreCase,
                match => Regex.Replace((match.Value ?? string.Empty).Trim(), @"\s+", " "));
            // FDA or EU followed by a number-led identifier, or by an uppercase word and digits.
            AddMatches(values, text, @"\b(?:FDA|EU)\s+(?:\d+[A-Za-z0-9()./\-]*|[A-Z]{2,}\s*\d{2,})\b", RegexOptions.IgnoreCase,
                match => Regex.Replace((match.Value ?? string.Empty).Trim(), @"\s+", " "));
            // Case-sensitive generic identifier: two to six uppercase letters, a hyphen or space,
            // and at least two digits, such as "EN 12345".
            AddMatches(values, text, @"\b[A-Z]{2,6}[- ]\d{2,}(?:[-./]\d+)*\b", RegexOptions.None,
                match =>
                {
                    var value = Regex.Replace((match.Value ?? string.Empty).Trim(), @"\s+", " ");
                    // Identifiers with a TA prefix, such as "TA-01", are rejected by returning
                    // empty.
                    return Regex.IsMatch(value, @"^TA[- ]?\d+", RegexOptions.IgnoreCase) ? string.Empty : value;
                });
            return DistinctOccurrences(values);
        }

        /// <summary>
        /// Returns true when the up to 8 characters before monthStart end in a one- or two-digit
        /// number followed only by whitespace. A month at position 0 has nothing before it, so the
        /// result is false.
        /// </summary>
        private static bool LooksLikeDayMonthYearTail(string text, int monthStart)
        {
            var value = text ?? string.Empty;
            if (monthStart <= 0) return false;
            var start = Math.Max(0, monthStart - 8);
            return Regex.IsMatch(value.Substring(start, monthStart - start), @"(?:^|[^\d])\d{1,2}\s*$", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Looks 12 characters before and after the match, clamped to the text bounds.
        /// </summary>
        private static bool IsMeasurementUnitContext(string text, int start, int length)
        {
            var value = text ?? string.Empty;
            var before = value.Substring(Math.Max(0, start - 12), start - Math.Max(0, start - 12));
            var after = value.Substring(Math.Min(value.Length, start + Math.Max(0, length)), Math.Min(12, value.Length - Math.Min(value.Length, start + Math.Max(0, length))));
            // Accepts a unit preceded by a digit, a comparison sign or a range or approximation
            // mark, with optional spaces. So both "5 mg" and "<5 mg" keep mg.
            if (Regex.IsMatch(before, @"(?:\d|[<>]=?|[" + '\u2264' + '\u2265' + '\u2248' + @"~\-" + '\u2013' + '\u2014' + @"])\s*$", RegexOptions.IgnoreCase))
                return true;
            // Also accepts a unit followed by a per-denominator, as in "mg/kg" or "IU / day".
            return Regex.IsMatch(after, @"^\s*/\s*(?:kg|m2|mL|ml|L|min|h|day|d)\b", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Returns a canonical invariant-culture string. If the text does not parse, it returns the
        /// trimmed raw text.
        /// </summary>
        private static string NormalizeNumber(string value)
        {
            var raw = (value ?? string.Empty).Trim();
            // A grouped form drops its commas ("1,234" becomes "1234"). Any other single comma is
            // read as a decimal point ("3,5" becomes "3.5").
            if (Regex.IsMatch(raw, @"^\d{1,3}(?:,\d{3})+(?:\.\d+)?$")) raw = raw.Replace(",", string.Empty);
            else if (Regex.IsMatch(raw, @"^\d+,\d+$")) raw = raw.Replace(",", ".");
            if (!decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var number)) return raw;
            // G29 on a decimal drops trailing zeros, so "1,200.50" becomes "1200.5" and "1200.00"
            // becomes "1200".
            return number.ToString("G29", CultureInfo.InvariantCulture);
        }

        private static string NormalizeDate(string yearText, string monthText, string dayText)
        {
            var year = ToInt(yearText);
            var month = ToInt(monthText);
            var day = ToInt(dayText);
            // Year must have four digits, month must be 1–12 and day 1–31. The day is not checked
            // against the month's length. Out-of-range input returns empty, which drops the match
            // in AddMatches.
            if (year < 1000 || year > 9999 || month < 1 || month > 12 || day < 1 || day > 31) return string.Empty;
            return string.Format(CultureInfo.InvariantCulture, "{0:0000}-{1:00}-{2:00}", year, month, day);
        }

        private static int ToInt(string value)
        {
            int result;
            // Unparseable or empty text becomes 0, which then fails the range checks in the date
            // normalizers.
            return int.TryParse(value ?? string.Empty, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        private static string NormalizeYearMonth(string yearText, string monthText)
        {
            var year = ToInt(yearText);
            var month = ToInt(monthText);
            // Same year and month bounds as NormalizeDate, formatted as "yyyy-MM".
            if (year < 1000 || year > 9999 || month < 1 || month > 12) return string.Empty;
            return string.Format(CultureInfo.InvariantCulture, "{0:0000}-{1:00}", year, month);
        }

        /// <summary>
        /// True only when the whole range lies inside one span. A partial overlap does not count. A
        /// number at 14 with length 2 is inside a span that starts at 10 with length 10.
        /// </summary>
        private static bool IsInsideAnySpan(int start, int length, IEnumerable<TmCleanerTokenOccurrence> spans)
        {
            var end = start + Math.Max(0, length);
            foreach (var span in spans ?? Enumerable.Empty<TmCleanerTokenOccurrence>())
            {
                var spanStart = span.Start;
                var spanEnd = span.Start + span.Length;
                if (start >= spanStart && end <= spanEnd) return true;
            }
            return false;
        }

        private static bool IsNumericMonthContext(string text, int start, int length)
        {
            var end = start + Math.Max(0, length);
            // Checks only the character right after the number.
            return end < (text ?? string.Empty).Length && (text[end] == '月' || text[end] == '/');
        }

        /// <summary>
        /// Matches a digit preceded by 星期, 周星 or 周, or followed by 周.
        /// </summary>
        private static bool IsNumericWeekdayContext(string text, int start, int length)
        {
            var value = text ?? string.Empty;
            var end = start + Math.Max(0, length);
            if (start >= 2)
            {
                var prefix = value.Substring(start - 2, 2);
                if (prefix == "周星" || prefix == "星期") return true;
            }
            return start >= 1 && value[start - 1] == '周'
                || end < value.Length && value[end] == '周';
        }

        /// <summary>
        /// Maps whole English words zero through twelve to digits, so "three" and "3" get equal
        /// values.
        /// </summary>
        private static void AddEnglishNumberWordOccurrences(List<TmCleanerTokenOccurrence> values, string text)
        {
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                ["zero"] = 0, ["one"] = 1, ["two"] = 2, ["three"] = 3, ["four"] = 4, ["five"] = 5,
                ["six"] = 6, ["seven"] = 7, ["eight"] = 8, ["nine"] = 9, ["ten"] = 10, ["eleven"] = 11, ["twelve"] = 12
            };
            foreach (Match match in Regex.Matches(text ?? string.Empty, @"\b(?:zero|one|two|three|four|five|six|seven|eight|nine|ten|eleven|twelve)\b", RegexOptions.IgnoreCase))
            {
                if (!map.TryGetValue(match.Value, out var number)) continue;
                values.Add(new TmCleanerTokenOccurrence(match.Value, number.ToString(CultureInfo.InvariantCulture), match.Index, match.Length));
            }
        }

        private static void AddChineseNumberWordOccurrences(List<TmCleanerTokenOccurrence> values, string text)
        {
            // Matches one to three CJK numerals followed by one of the listed escaped counter or
            // unit words. The value is the parsed number, and the span covers both the numeral and
            // the counter.
            foreach (Match match in Regex.Matches(text ?? string.Empty, @"(?<num>[" + '\u96F6' + '\u3007' + '\u4E00' + '\u4E8C' + '\u4E24' + '\u5169' + '\u4E09' + '\u56DB' + '\u4E94' + '\u516D' + '\u4E03' + '\u516B' + '\u4E5D' + '\u5341' + @"]{1,3})\s*(?<unit>" + '\u79CD' + '|' + '\u7A2E' + '|' + '\u5468' + '|' + '\u661F' + '\u671F' + '|' + '\u5929' + '|' + '\u65E5' + '|' + '\u6708' + '|' + '\u5E74' + '|' + '\u6B21' + '|' + '\u4F8B' + '|' + '\u9879' + '|' + '\u9805' + '|' + '\u4EFD' + '|' + '\u5C0F' + '\u65F6' + '|' + '\u5C0F' + '\u6642' + '|' + '\u5206' + '\u949F' + '|' + '\u5206' + '\u9418' + '|' + '\u5242' + '|' + '\u5291' + '|' + '\u7EC4' + '|' + '\u7D44' + '|' + '\u6279' + '|' + '\u671F' + '|' + '\u9875' + '|' + '\u9801' + '|' + '\u7AE0' + '|' + '\u8282' + '|' + '\u7BC0' + '|' + '\u6BB5' + '|' + '\u90E8' + '\u5206' + '|' + '\u500D' + '|' + '\u8F6E' + '|' + '\u8F2A' + @")", RegexOptions.IgnoreCase))
            {
                if (!TryParseChineseNumber(match.Groups["num"].Value, out var number)) continue;
                values.Add(new TmCleanerTokenOccurrence(match.Value, number.ToString(CultureInfo.InvariantCulture), match.Index, match.Length));
            }
        }

        private static void AddMonthOccurrences(List<TmCleanerTokenOccurrence> values, string text, IEnumerable<TmCleanerTokenOccurrence> dateSpans)
        {
            // Month names outside date spans become "month:N". (?-i:May) makes May case-sensitive,
            // so the lowercase word "may" is not counted.
            foreach (Match match in Regex.Matches(text ?? string.Empty, @"\b(?:January|Jan|February|Feb|March|Mar|April|Apr|(?-i:May)|June|Jun|July|Jul|August|Aug|September|Sep|Sept|October|Oct|November|Nov|December|Dec|Janvier|Fevrier|Février|Mars|Avril|Mai|Juin|Juillet|Aout|Août|Septembre|Octobre|Novembre|Decembre|Décembre)\b", RegexOptions.IgnoreCase))
            {
                if (IsInsideAnySpan(match.Index, match.Length, dateSpans)) continue;
                if (!TryGetMonthValue(match.Value, out var month)) continue;
                values.Add(new TmCleanerTokenOccurrence(match.Value, "month:" + month.ToString(CultureInfo.InvariantCulture), match.Index, match.Length));
            }
            // One or two digits followed by the escaped month marker and no further digit give
            // "month:N". Values outside 1–12 are skipped.
            foreach (Match match in Regex.Matches(text ?? string.Empty, @"(?<!\d)(?<m>\d{1,2})\s*" + '\u6708' + @"(?!\s*\d)", RegexOptions.IgnoreCase))
            {
                if (IsInsideAnySpan(match.Index, match.Length, dateSpans)) continue;
                var month = ToInt(match.Groups["m"].Value);
                if (month < 1 || month > 12) continue;
                values.Add(new TmCleanerTokenOccurrence(match.Value, "month:" + month.ToString(CultureInfo.InvariantCulture), match.Index, match.Length));
            }
        }

        /// <summary>
        /// Maps English weekday names and abbreviations to "weekday:1" (Monday) through "weekday:7"
        /// (Sunday).
        /// </summary>
        private static void AddWeekdayOccurrences(List<TmCleanerTokenOccurrence> values, string text)
        {
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                ["Monday"] = 1, ["Mon"] = 1, ["Tuesday"] = 2, ["Tue"] = 2, ["Tues"] = 2,
                ["Wednesday"] = 3, ["Wed"] = 3, ["Thursday"] = 4, ["Thu"] = 4, ["Thur"] = 4,
                ["Thurs"] = 4, ["Friday"] = 5, ["Fri"] = 5, ["Saturday"] = 6, ["Sat"] = 6,
                ["Sunday"] = 7, ["Sun"] = 7
            };
            foreach (Match match in Regex.Matches(text ?? string.Empty, @"\b(?:Monday|Mon|Tuesday|Tue|Tues|Wednesday|Wed|Thursday|Thu|Thur|Thurs|Friday|Fri|Saturday|Sat|Sunday|Sun)\b", RegexOptions.IgnoreCase))
            {
                if (!map.TryGetValue(match.Value, out var day)) continue;
                values.Add(new TmCleanerTokenOccurrence(match.Value, "weekday:" + day.ToString(CultureInfo.InvariantCulture), match.Index, match.Length));
            }
            // A CJK weekday prefix followed by one character. The two escaped special characters
            // mean day 7. Others go through ChineseDigitValue, and anything outside 1–7 is
            // skipped.
            foreach (Match match in Regex.Matches(text ?? string.Empty, @"(?:" + "\u661F\u671F|\u5468|\u9031|\u793C\u62DC|\u79AE\u62DC" + @")(?<d>[" + "\u4E00\u4E8C\u4E09\u56DB\u4E94\u516D\u4E03\u516B\u4E5D\u5929\u65E5" + @"])", RegexOptions.IgnoreCase))
            {
                var dayText = match.Groups["d"].Value;
                var day = dayText == "\u5929" || dayText == "\u65E5" ? 7 : ChineseDigitValue(dayText[0]);
                if (day < 1 || day > 7) continue;
                values.Add(new TmCleanerTokenOccurrence(match.Value, "weekday:" + day.ToString(CultureInfo.InvariantCulture), match.Index, match.Length));
            }
        }

        /// <summary>
        /// Records only the escaped day character after a number, with its own index and length and
        /// the value "d". It can sit beside a span from the other unit patterns without being
        /// merged with it.
        /// </summary>
        private static void AddChineseDurationUnitOccurrences(List<TmCleanerTokenOccurrence> values, string text)
        {
            var source = text ?? string.Empty;
            foreach (Match match in Regex.Matches(source, @"(?:\d+|[" + '\u96F6' + '\u3007' + '\u4E00' + '\u4E8C' + '\u4E24' + '\u5169' + '\u4E09' + '\u56DB' + '\u4E94' + '\u516D' + '\u4E03' + '\u516B' + '\u4E5D' + '\u5341' + @"]{1,3})\s*(?<u>" + '\u5929' + '|' + '\u65E5' + @")", RegexOptions.IgnoreCase))
            {
                var unitText = match.Groups["u"].Success ? match.Groups["u"].Value : string.Empty;
                if (unitText.Length == 0) continue;
                values.Add(new TmCleanerTokenOccurrence(unitText, "d", match.Groups["u"].Index, unitText.Length));
            }
        }

        private static bool TryGetMonthValue(string monthName, out int month)
        {
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                ["January"] = 1, ["Jan"] = 1, ["February"] = 2, ["Feb"] = 2, ["March"] = 3, ["Mar"] = 3,
                ["April"] = 4, ["Apr"] = 4, ["May"] = 5, ["June"] = 6, ["Jun"] = 6, ["July"] = 7,
                ["Jul"] = 7, ["August"] = 8, ["Aug"] = 8, ["September"] = 9, ["Sep"] = 9, ["Sept"] = 9,
                ["October"] = 10, ["Oct"] = 10, ["November"] = 11, ["Nov"] = 11, ["December"] = 12, ["Dec"] = 12,
                ["Janvier"] = 1, ["Fevrier"] = 2, ["Février"] = 2, ["Mars"] = 3, ["Avril"] = 4, ["Mai"] = 5, ["Juin"] = 6, ["Juillet"] = 7,
                ["Aout"] = 8, ["Août"] = 8, ["Septembre"] = 9, ["Octobre"] = 10, ["Novembre"] = 11, ["Decembre"] = 12, ["Décembre"] = 12
            };
            // Surrounding spaces and trailing dots are removed, so "Sept." and "Sept" give the
            // same month. The lookup ignores case.
            return map.TryGetValue((monthName ?? string.Empty).Trim().TrimEnd('.'), out month);
        }

        /// <summary>
        /// Parses up to three CJK numerals. If the escaped tens character is present, the digit
        /// before it gives the tens (1 when it comes first) and the digit after it gives the ones
        /// (0 when it comes last). So digit-2, tens, digit-5 gives 25. Without it, only a single
        /// digit is accepted.
        /// </summary>
        private static bool TryParseChineseNumber(string value, out int number)
        {
            number = 0;
            var raw = (value ?? string.Empty).Trim();
            if (raw.Length == 0) return false;
            var shiIndex = raw.IndexOf('\u5341');
            if (shiIndex >= 0)
            {
                var tens = shiIndex == 0 ? 1 : ChineseDigitValue(raw[shiIndex - 1]);
                var ones = shiIndex == raw.Length - 1 ? 0 : ChineseDigitValue(raw[shiIndex + 1]);
                // A neighbour that is not a digit makes ChineseDigitValue return -1, and the parse
                // then fails.
                if (tens < 0 || ones < 0) return false;
                number = (tens * 10) + ones;
                return true;
            }
            if (raw.Length == 1)
            {
                number = ChineseDigitValue(raw[0]);
                return number >= 0;
            }
            return false;
        }

        /// <summary>
        /// Maps CJK digit characters to 0–9, with several characters for 2. Every other character,
        /// including the tens character, returns -1.
        /// </summary>
        private static int ChineseDigitValue(char ch)
        {
            switch (ch)
            {
                case '\u3007': case '\u96F6': return 0;
                case '\u4E00': return 1;
                case '\u4E24': case '\u4E8C': case '\u5169': case '\u96D9': case '\u53CC': return 2;
                case '\u4E09': return 3;
                case '\u56DB': return 4;
                case '\u4E94': return 5;
                case '\u516D': return 6;
                case '\u4E03': return 7;
                case '\u516B': return 8;
                case '\u4E5D': return 9;
                default: return -1;
            }
        }

        /// <summary>
        /// Checks run in order, and the first match wins. Micro-sign and mcg forms become ug or uL,
        /// ml in any case becomes "mL", and time and duration words reduce to h, min, sec, d, week,
        /// month or year. Anything unrecognized is returned trimmed, in its original case.
        /// </summary>
        private static string NormalizeUnit(string value)
        {
            var raw = (value ?? string.Empty).Trim();
            var lower = raw.ToLowerInvariant();
            if (lower == "mcg" || raw == "" + '\u00B5' + "g" || raw == "" + '\u03BC' + "g") return "ug";
            if (raw == "" + '\u00B5' + "L" || raw == "" + '\u03BC' + "L") return "uL";
            if (lower == "ml") return "mL";
            if (Regex.IsMatch(raw, @"^(?:hours?|hrs?|hr|h|" + '\u5C0F' + '\u65F6' + @"|" + '\u5C0F' + '\u6642' + @")$", RegexOptions.IgnoreCase)) return "h";
            if (Regex.IsMatch(raw, @"^(?:minutes?|mins?|min|" + '\u5206' + '\u949F' + @"|" + '\u5206' + '\u9418' + @")$", RegexOptions.IgnoreCase)) return "min";
            if (Regex.IsMatch(raw, @"^(?:seconds?|secs?|sec)$", RegexOptions.IgnoreCase)) return "sec";
            if (Regex.IsMatch(raw, @"^(?:days?|day|d|" + '\u5929' + '|' + '\u65E5' + @")$", RegexOptions.IgnoreCase)) return "d";
            if (Regex.IsMatch(raw, @"^(?:weeks?|week)$", RegexOptions.IgnoreCase)) return "week";
            if (Regex.IsMatch(raw, @"^(?:months?|month)$", RegexOptions.IgnoreCase)) return "month";
            if (Regex.IsMatch(raw, @"^(?:years?|year)$", RegexOptions.IgnoreCase)) return "year";
            if (raw == ("\u2103")) return "\u00B0C";
            return raw;
        }

        /// <summary>
        /// Uppercases first, so a code in any case is returned as its uppercase form. The four
        /// symbols map to USD, EUR, GBP and JPY, and RMB maps to CNY.
        /// </summary>
        private static string NormalizeCurrency(string value)
        {
            var raw = (value ?? string.Empty).Trim().ToUpperInvariant();
            if (raw == "$") return "USD";
            if (raw == "\u20AC") return "EUR";
            if (raw == "\u00A3") return "GBP";
            if (raw == "\u00A5") return "JPY";
            if (raw == "RMB") return "CNY";
            return raw;
        }

        private static string TrimComparableToken(string value)
        {
            return (value ?? string.Empty).Trim().TrimEnd('.', ',', ';', ':', ')', ']', '}');
        }
    }
}
