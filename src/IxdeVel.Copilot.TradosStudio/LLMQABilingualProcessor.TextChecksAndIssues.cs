/*
 * Runs rule-based QA checks on one segment's plain source and target text. Each check compares the
 * strings against fixed patterns or against lists configured in _qaSettings, and passes each
 * finding to AddIssue. AddIssue builds a QaIssue from the segment and drops it if any suppression
 * setting matches. It sends auto-applicable issues through ValidateAndMaybeApply, then
 * AddIssueObject removes duplicates by a composite key, stores the issue in _issues and, if
 * enabled, posts it to the Trados message panel. CheckConsistencyIssues works across all of
 * _pendingSegments rather than one segment, so the file's segments must be collected first.
 * WriteReport, the report builders and BuildDeliveryRiskSummary then read the accumulated _issues
 * and the model error count.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Sdl.FileTypeSupport.Framework.NativeApi;
using Sdl.FileTypeSupport.Framework.BilingualApi;
using Tuple = System.Tuple;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class LLMQABilingualProcessor : AbstractBilingualContentProcessor
    {
        /// <summary>
        /// Three independent checks, so more than one issue can come from the same target. The two
        /// whitespace findings carry a corrected target and are marked auto-applicable; the
        /// repeated-word finding is report only.
        /// </summary>
        private void CheckWhitespaceAndRepeatedWords(PendingQaSegment segment, string targetPlain)
        {
            if (string.IsNullOrEmpty(targetPlain)) return;
            // Trim removes any leading or trailing Unicode whitespace, so "  Save " gives the
            // suggestion "Save". Inner double spaces are left alone for the next check to report.
            if (targetPlain != targetPlain.Trim())
            {
                AddIssue(
                    segment,
                    "Style",
                    "Minor",
                    0.98,
                    "Target has leading or trailing whitespace.",
                    L("The target contains leading or trailing whitespace.", "译文存在首尾多余空白。"),
                    targetPlain.Trim(),
                    true,
                    "Rule");
            }

            // Only ASCII spaces count, so tabs or non-breaking spaces never trigger this. The
            // suggestion is built from the untrimmed text, e.g. " Save  file" becomes " Save
            // file", so it keeps any edge whitespace.
            if (Regex.IsMatch(targetPlain, " {2,}"))
            {
                AddIssue(
                    segment,
                    "Style",
                    "Minor",
                    0.94,
                    "Target contains repeated spaces.",
                    L("The target contains repeated spaces.", "译文存在连续空格。"),
                    Regex.Replace(targetPlain, " {2,}", " "),
                    true,
                    "Rule");
            }

            // The backreference needs the same ASCII word of two or more letters, repeated after
            // whitespace and compared case-insensitively. "the The" matches, "a a" does not, and
            // text without Latin letters never matches. The suggested target is empty and
            // auto-apply is off, so this is only reported.
            if (Regex.IsMatch(targetPlain, @"\b([A-Za-z]{2,})\s+\1\b", RegexOptions.IgnoreCase))
            {
                AddIssue(
                    segment,
                    "Grammar",
                    "Minor",
                    0.90,
                    "Target contains repeated word.",
                    L("The target contains a repeated word.", "译文存在连续重复词。"),
                    "",
                    false,
                    "Rule");
            }
        }

        /// <summary>
        /// Counts each opener and each closer across the whole target; their order is not checked,
        /// so ")(" counts as balanced.
        /// </summary>
        private void CheckPunctuationBalance(PendingQaSegment segment, string targetPlain)
        {
            if (string.IsNullOrWhiteSpace(targetPlain)) return;

            // Full-width brackets and curly quotes are listed so CJK targets are covered too.
            // Straight quotes are absent because their opener and closer are the same character
            // and cannot be counted apart.
            var pairs = new[]
            {
                Tuple.Create('(', ')'),
                Tuple.Create('[', ']'),
                Tuple.Create('{', '}'),
                Tuple.Create('（', '）'),
                Tuple.Create('【', '】'),
                Tuple.Create('“', '”')
            };

            // A low quotation mark „ opens a quote that “ (German) or ” (Polish) closes.
            targetPlain = Regex.Replace(targetPlain, "„([^“”„]*)“", "“$1”").Replace('„', '“');
            // After the rewrite above, German „Hallo“ becomes “Hallo” and Polish „Hallo” becomes
            // “Hallo” through the plain character replace, so both count as one opener and one
            // closer.
            foreach (var pair in pairs)
            {
                int open = targetPlain.Count(ch => ch == pair.Item1);
                int close = targetPlain.Count(ch => ch == pair.Item2);
                if (open != close)
                {
                    AddIssue(
                        segment,
                        "Punctuation",
                        "Minor",
                        0.88,
                        $"Unbalanced punctuation: {pair.Item1}/{pair.Item2}",
                        L("Parentheses or quotation marks in the target are unbalanced.", "译文括号或引号不配对。"),
                        "",
                        false,
                        "Rule");
                    // Stops at the first unbalanced pair, so a segment gets at most one balance
                    // issue, and the evidence names only that pair.
                    break;
                }
            }
        }

        /// <summary>
        /// Reads the final punctuation of each side through LastMeaningfulPunctuation and lets
        /// AreEquivalentEndingPunctuation decide which marks count as matching.
        /// </summary>
        private void CheckEndingPunctuation(PendingQaSegment segment, string sourcePlain, string targetPlain)
        {
            char sourceEnd = LastMeaningfulPunctuation(sourcePlain);
            char targetEnd = LastMeaningfulPunctuation(targetPlain);
            // A result of 0 from either side skips the check, so a side with no ending mark found
            // is never reported here.
            if (sourceEnd == 0 || targetEnd == 0) return;

            if (!AreEquivalentEndingPunctuation(sourceEnd, targetEnd))
            {
                AddIssue(
                    segment,
                    "Punctuation",
                    "Minor",
                    0.82,
                    $"Source ends with '{sourceEnd}', target ends with '{targetEnd}'.",
                    L("Sentence-final punctuation does not match between source and target.", "源文和译文句末标点不一致。"),
                    "",
                    false,
                    "Rule");
            }
        }

        /// <summary>
        /// Raises one issue for each configured character and each configured word found in the
        /// target.
        /// </summary>
        private void CheckForbiddenCharactersAndWords(PendingQaSegment segment, string targetPlain)
        {
            // A null setting is treated as an empty character list.
            var chars = _qaSettings.ForbiddenCharacters ?? "";
            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                // Whitespace characters in the setting are skipped, so the list may be separated
                // by spaces or newlines. A character listed twice produces two identical issues,
                // and AddIssueObject keeps only one of them.
                if (!char.IsWhiteSpace(c) && targetPlain.IndexOf(c) >= 0)
                {
                    AddIssue(
                        segment,
                        "Other",
                        "Moderate",
                        0.95,
                        $"Forbidden character: {c}",
                        L("The target contains a forbidden character.", "译文包含禁用字符。"),
                        "",
                        false,
                        "Rule");
                }
            }

            // Each non-blank line of ForbiddenWords is one word or phrase. Regex.Escape makes
            // characters such as "." or "+" literal.
            foreach (var raw in SplitLines(_qaSettings.ForbiddenWords))
            {
                var word = raw.Trim();
                if (word.Length == 0) continue;
                // Match whole-word occurrences. Plain substring matching produced false positives
                // such as forbidden word "sys" matching inside "Systems".
                if (Regex.IsMatch(targetPlain ?? "", @"(?<!\p{L})" + Regex.Escape(word) + @"(?!\p{L})", RegexOptions.IgnoreCase))
                {
                    // The lookarounds reject only neighbouring letters, case-insensitively. So
                    // "sys" matches in "sys-admin" and "sys2" but not in "Systems".
                    AddIssue(
                        segment,
                        "Terminology",
                        "Moderate",
                        0.90,
                        "Forbidden word: " + word,
                        L("The target contains a forbidden word or forbidden format.", "译文包含禁用词或禁用格式。"),
                        "",
                        false,
                        "Rule");
                }
            }
        }

        /// <summary>
        /// Compares, for each configured symbol, how many times it occurs in the source and in the
        /// target.
        /// </summary>
        private void CheckTrademarkMismatch(PendingQaSegment segment, string sourcePlain, string targetPlain)
        {
            // The default ™,®,© applies only when the setting is null; an empty string yields no
            // symbols and so no checks. Entries are split on commas and trimmed, so "™, ®" works.
            var symbols = (_qaSettings.TrademarkSymbols ?? "™,®,©")
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0);

            foreach (var symbol in symbols)
            {
                int sourceCount = CountOccurrences(sourcePlain, symbol);
                int targetCount = CountOccurrences(targetPlain, symbol);
                // A difference in either direction is reported, e.g. a source "Acme®" against a
                // target with two ® gives source=1, target=2.
                if (sourceCount != targetCount)
                {
                    AddIssue(
                        segment,
                        "Terminology",
                        "Moderate",
                        0.88,
                        $"Trademark symbol {symbol}: source={sourceCount}, target={targetCount}",
                        L("The number of trademark or copyright symbols does not match.", "商标或版权符号数量不一致。"),
                        "",
                        false,
                        "Rule");
                }
            }
        }

        /// <summary>
        /// Reports source tokens missing from the target for two token shapes, all-caps runs and
        /// camel-case words, both at low confidence and without a suggestion.
        /// </summary>
        private void CheckCasePatternMismatch(PendingQaSegment segment, string sourcePlain, string targetPlain)
        {
            // Low-risk: source all-caps abbreviations may need to survive. This is report-only and limited.
            var sourceAbbrev = ExtractCaseTokens(sourcePlain, @"(?<![A-Za-z0-9])[A-Z]{2,}(?![A-Za-z0-9])");
            // The lookarounds forbid letters or digits on either side, so "USB" in "USB-C" is
            // taken but "AB" in "ABc" is not.
            var targetAbbrev = ExtractCaseTokens(targetPlain, @"(?<![A-Za-z0-9])[A-Z]{2,}(?![A-Za-z0-9])");
            // Except compares ordinally, so case matters, and it returns distinct tokens. A source
            // with "USB" twice and a target with only "usb" reports USB once. The evidence text
            // shows an empty target list whatever the target holds.
            var missingAbbrev = sourceAbbrev.Except(targetAbbrev, StringComparer.Ordinal).ToList();
            if (missingAbbrev.Count > 0)
            {
                AddIssue(
                    segment,
                    "Style",
                    "Minor",
                    0.70,
                    "Source protected terms=[" + string.Join(",", missingAbbrev) + "], target protected terms=[]",
                    L("Source abbreviations, model numbers, or proper names may not have been preserved in the target.", "源文缩写、型号或专有名词疑似未保留到译文。"),
                    "",
                    false,
                    "Rule");
            }

            // Potential strong capitalized tokens such as CamelCase / PascalCase. Low confidence, report-only.
            var sourceCamel = ExtractCaseTokens(sourcePlain, @"\b[A-Z]?[a-z]+(?:[A-Z][a-z0-9]+)+\b");
            // Needs a lowercase run followed by at least one capitalised run. "iPhone", "getValue"
            // and "PowerPoint" match; "Hello" and "HTML" do not.
            var targetCamel = ExtractCaseTokens(targetPlain, @"\b[A-Z]?[a-z]+(?:[A-Z][a-z0-9]+)+\b");
            var missingCamel = sourceCamel.Except(targetCamel, StringComparer.Ordinal).ToList();
            if (missingCamel.Count > 0)
            {
                AddIssue(
                    segment,
                    "Style",
                    "Minor",
                    0.70,
                    "Source CamelCase terms=[" + string.Join(",", missingCamel) + "], target CamelCase terms=[]",
                    L("Source CamelCase product names, APIs, or variables may not have been preserved in the target.", "源文 CamelCase 产品名、API 或变量疑似未保留到译文。"),
                    "",
                    false,
                    "Rule");
            }
        }

        /// <summary>
        /// Applies user-defined checklist lines: whenever the source matches the left pattern, the
        /// target must match the right one.
        /// </summary>
        private void CheckRegexChecklist(PendingQaSegment segment, string sourcePlain, string targetPlain)
        {
            // One rule per line: sourceRegex=>targetRegex. If left side missing, use the same regex on target.
            foreach (var rawRule in SplitLines(_qaSettings.RegexChecklist))
            {
                var rule = rawRule.Trim();
                // Blank lines and lines beginning with "#" are skipped as comments.
                if (rule.Length == 0 || rule.StartsWith("#")) continue;
                // A rule such as "\d+%=>%" requires a "%" in the target whenever the source has a
                // number followed by a percent sign. A line without "=>" requires the same pattern
                // in the target. Text after a second "=>" is ignored, and both patterns match
                // case-insensitively.
                var parts = rule.Split(new[] { "=>" }, StringSplitOptions.None);
                var sourceRegex = parts[0].Trim();
                var targetRegex = parts.Length > 1 ? parts[1].Trim() : sourceRegex;
                // An invalid pattern throws when matched. The exception is caught per rule, so the
                // remaining rules still run.
                try
                {
                    if (Regex.IsMatch(sourcePlain ?? "", sourceRegex, RegexOptions.IgnoreCase))
                    {
                        if (!Regex.IsMatch(targetPlain ?? "", targetRegex, RegexOptions.IgnoreCase))
                        {
                            AddIssue(
                                segment,
                                "Other",
                                "Moderate",
                                0.86,
                                "Regex checklist: " + rule,
                                L("The source matches the checklist regex, but the target does not match the expected target condition.", "源文命中 checklist 正则，但译文未命中目标条件。"),
                                "",
                                false,
                                "Checklist");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A broken rule is reported as a Minor Checklist issue on the segment being
                    // checked. Its key repeats for the same segment and rule, so it appears at
                    // most once per segment.
                    AddIssue(
                        segment,
                        "Other",
                        "Minor",
                        0.60,
                        "Invalid checklist regex: " + rule + "; " + ex.Message,
                        L("The checklist regex configuration is invalid.", "Checklist 正则配置无效。"),
                        "",
                        false,
                        "Checklist");
                }
            }
        }

        /// <summary>
        /// Flags targets whose trimmed length falls outside a percentage band around the trimmed
        /// source length.
        /// </summary>
        private void CheckLengthRatio(PendingQaSegment segment, string sourcePlain, string targetPlain)
        {
            int sourceLen = (sourcePlain ?? "").Trim().Length;
            int targetLen = (targetPlain ?? "").Trim().Length;
            // Sources shorter than IgnoreLengthIfSourceBelow and empty targets are skipped, so
            // very short strings and untranslated segments never trigger this.
            if (sourceLen < _qaSettings.IgnoreLengthIfSourceBelow || targetLen == 0) return;

            // Integer division truncates. A 45-character source with 50% and 200% gives an allowed
            // range of 22-90, so a target of 21 or of 91 characters is reported.
            int minAllowed = sourceLen * _qaSettings.MinLengthPercent / 100;
            int maxAllowed = sourceLen * _qaSettings.MaxLengthPercent / 100;
            if (targetLen > maxAllowed || targetLen < minAllowed)
            {
                AddIssue(
                    segment,
                    "Other",
                    "Minor",
                    0.70,
                    $"Source length={sourceLen}, target length={targetLen}, allowed={minAllowed}-{maxAllowed}",
                    L("The target length differs unusually from the source. Please review manually for omissions or additions.", "译文长度与源文差异异常，建议人工确认是否漏译或多译。"),
                    "",
                    false,
                    "Rule");
            }
        }

        /// <summary>
        /// Makes two passes over all _pendingSegments. The first finds one source with several
        /// targets; the second finds one target used for several sources.
        /// </summary>
        private void CheckConsistencyIssues()
        {
            // Same source, different target within this file. This is game/software UI consistency management,
            // so it is reported in native messages and reports, not applied as tracked changes.
            var sourceGroups = _pendingSegments
                .GroupBy(s => NormalizeConsistencyKey(RemoveTagMarkers(s.SourceText)))
                .Where(g => !string.IsNullOrWhiteSpace(g.Key) && g.Count() > 1)
                .ToList();

            // Group keys are tag-free and passed through NormalizeConsistencyKey. Blank keys and
            // groups of a single segment were already removed, so each group here has repeats.
            foreach (var group in sourceGroups)
            {
                // Blank targets are ignored, so an untranslated copy of a repeated source does not
                // count as a variant.
                var distinctTargets = group
                    .Select(s => NormalizeConsistencyKey(RemoveTagMarkers(s.TargetText)))
                    .Where(v => !string.IsNullOrWhiteSpace(v))
                    .Distinct()
                    .ToList();

                if (distinctTargets.Count > 1)
                {
                    // Each of the first 20 segments in the group gets the same issue, with the
                    // variant count in the evidence.
                    foreach (var segment in group.Take(20))
                    {
                        AddIssue(
                            segment,
                            "Consistency",
                            "Moderate",
                            0.78,
                            $"Same source has {distinctTargets.Count} target variants in this file.",
                            L("The same source segment has multiple target variants in this file. Please check consistency.", "同源句段存在多个不同译法，建议检查一致性。"),
                            "",
                            false,
                            "Rule");
                    }
                }
            }

            // Same target, different source variants: the same target string is reused for different sources.
            // Singular/plural variants are treated more strongly because they can change the meaning,
            // e.g. "Lecture" vs "Lectures".
            var targetGroups = _pendingSegments
                .GroupBy(s => NormalizeConsistencyKey(RemoveTagMarkers(s.TargetText)))
                .Where(g => !string.IsNullOrWhiteSpace(g.Key) && g.Count() > 1)
                .ToList();

            // Null settings count as enabled.
            bool enablePluralConsistency = _qaSettings == null || _qaSettings.EnablePluralSingularConsistencyChecks;

            foreach (var group in targetGroups)
            {
                var distinctSources = group
                    .Select(s => NormalizeConsistencyKey(RemoveTagMarkers(s.SourceText)))
                    .Where(v => !string.IsNullOrWhiteSpace(v))
                    .Distinct()
                    .ToList();

                if (distinctSources.Count > 1)
                {
                    // A plural-looking group raises the issue to Grammar, Moderate, 0.82; other
                    // groups stay Consistency, Minor, 0.70.
                    bool looksPluralSingular = enablePluralConsistency && IsLikelyPluralVariantGroup(distinctSources);
                    foreach (var segment in group.Take(20))
                    {
                        AddIssue(
                            segment,
                            looksPluralSingular ? "Grammar" : "Consistency",
                            looksPluralSingular ? "Moderate" : "Minor",
                            looksPluralSingular ? 0.82 : 0.70,
                            $"Same target maps to {distinctSources.Count} source variants in this file.",
                            looksPluralSingular
                                ? L("The same target maps to multiple source variants that differ only by singular/plural form; the singular/plural meaning may have been missed.", "同一译文对应多个仅单复数不同的源文，可能遗漏了单复数语义差异。")
                                : L("The same target maps to multiple different source variants; there may be a consistency or overreuse issue.", "同一译文对应多个不同源文，可能存在一致性或过度复用问题。"),
                            "",
                            false,
                            "Rule");
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the distinct source variants collapse to a single string once simple
        /// English plural endings are stripped.
        /// </summary>
        private static bool IsLikelyPluralVariantGroup(List<string> sourceVariants)
        {
            if (sourceVariants == null || sourceVariants.Count < 2) return false;

            // Keeps only variants made entirely of ASCII letters, digits, whitespace and the
            // listed punctuation. Strings with braces, angle brackets or non-Latin letters drop
            // out.
            var cleaned = sourceVariants
                .Select(x => x ?? string.Empty)
                .Where(x => x.Length > 0 && Regex.IsMatch(x, @"^[a-z0-9\s\-_,.;:'""()/%]+$", RegexOptions.IgnoreCase))
                .ToList();

            // Avoid noisy grouping for formatted source strings containing braces/tags/HTML-like content.
            if (cleaned.Count < 2) return false;

            var variants = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int changedCount = 0;
            // Only the first six kept variants are compared.
            foreach (var item in cleaned.Take(6))
            {
                string variant = RemoveSimplePluralMarkers(item);
                variants.Add(variant);
                // changedCount stops variants that differ only in case from counting. "Lecture"
                // and "Lectures" give one entry with one change, so the method returns true.
                // "Save" and "SAVE" also give one entry but no change, so it returns false.
                if (!string.Equals(variant, item, StringComparison.OrdinalIgnoreCase)) changedCount++;
            }

            // e.g. Lecture / Lectures. High-confidence enough for UI text.
            return variants.Count == 1 && changedCount > 0;
        }

        /// <summary>
        /// Singularises each space-separated word with three suffix rules; it is a rough heuristic,
        /// not a full stemmer.
        /// </summary>
        private static string RemoveSimplePluralMarkers(string value)
        {
            string text = (value ?? string.Empty).Trim();
            if (text.Length == 0) return string.Empty;

            // Normalize whitespace first.
            var words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Splitting on spaces and rejoining with single spaces collapses runs of spaces. Tabs
            // and other whitespace stay inside the words.
            for (int i = 0; i < words.Length; i++)
            {
                string w = words[i];
                // Words of three characters or fewer are left as they are, e.g. "bus" and "yes".
                // The "ies" and "es" rules need at least five characters.
                if (w.Length <= 3) continue;

                // Do not remove s from very short words. Keep this intentionally simple and fast.
                if (w.EndsWith("ies", StringComparison.OrdinalIgnoreCase) && w.Length > 4)
                    words[i] = w.Substring(0, w.Length - 3) + "y";
                else if (Regex.IsMatch(w, "(ss|x|z|ch|sh)es$", RegexOptions.IgnoreCase) && w.Length > 4)
                    words[i] = w.Substring(0, w.Length - 2);
                else if (w.EndsWith("s", StringComparison.OrdinalIgnoreCase) && !w.EndsWith("ss", StringComparison.OrdinalIgnoreCase) && w.Length > 3)
                    words[i] = w.Substring(0, w.Length - 1);
            }

            // Worked results: "Cities" becomes "City", "Boxes" becomes "Box", "Classes" becomes
            // "Class", "Items" becomes "Item", and "Class" stays unchanged because of the "ss"
            // guard.
            return string.Join(" ", words);
        }

        /// <summary>
        /// The single entry point for rule findings. It fills a QaIssue from the segment and the
        /// file, then filters, optionally applies, and stores it.
        /// </summary>
        private void AddIssue(
            PendingQaSegment segment,
            string issueType,
            string severity,
            double confidence,
            string evidence,
            string explanation,
            string suggestedTarget,
            bool canAutoApply,
            string ruleSource)
        {
            // SkipReason starts as "Rule report only."; ReportIssueToTradosMessages shows it only
            // for auto-applicable issues that were not applied.
            var issue = new QaIssue
            {
                SegmentId = segment.SegmentId,
                FileName = _fileName,
                Source = segment.SourceText,
                Target = segment.TargetText,
                IssueType = issueType,
                Severity = severity,
                Confidence = confidence,
                Evidence = evidence,
                Explanation = explanation,
                SuggestedTarget = suggestedTarget,
                CanAutoApply = canAutoApply,
                RuleSource = ruleSource,
                SkipReason = "Rule report only."
            };

            // Suppression is checked before any auto-apply, so a suppressed finding never changes
            // the target; it is counted instead of stored.
            if (IsSuppressedIssue(issue))
            {
                RecordSuppressedIssue(issue);
                return;
            }

            if (canAutoApply)
            {
                // Rule-generated fixes are applied only through the same guarded tracked-change path.
                ValidateAndMaybeApply(issue, segment);
            }

            // The issue is stored whether or not the apply step ran, so it still appears in
            // reports.
            AddIssueObject(issue);
        }

        /// <summary>
        /// Repeats the suppression check so that issues added through this method directly, not
        /// only through AddIssue, are filtered as well.
        /// </summary>
        private void AddIssueObject(QaIssue issue)
        {
            if (IsSuppressedIssue(issue))
            {
                RecordSuppressedIssue(issue);
                return;
            }

            // Identical file, segment, type, severity, evidence and explanation count as one
            // issue. Confidence, source text and suggestion are not part of the key.
            var key = string.Join("|", issue.FileName, issue.SegmentId, issue.IssueType, issue.Severity, issue.Evidence, issue.Explanation);
            if (_issueKeys.Add(key))
            {
                _issues.Add(issue);
                // Only the first copy of a key reaches _issues and the message panel.
                ReportIssueToTradosMessages(issue);
            }
        }

        /// <summary>
        /// Counts every suppressed issue but logs only a few samples.
        /// </summary>
        private void RecordSuppressedIssue(QaIssue issue)
        {
            _suppressedIssueCount++;
            // _suppressedIssueSampleLogs is shared with the invalid-pattern log in
            // MatchesSuppressedPattern, so together they write at most five log lines.
            if (_suppressedIssueSampleLogs < 5)
            {
                _suppressedIssueSampleLogs++;
                LocalLogger.AppendBatchLog($"[AI QA] Suppressed issue Sample#{_suppressedIssueSampleLogs}: Segment={issue?.SegmentId}, Type={issue?.IssueType}, Severity={issue?.Severity}, Evidence={LocalLogger.ToReviewSafeInline(issue?.Evidence, EstimatedQaOutputTokensPerSegment)}");
            }
        }

        /// <summary>
        /// True when any of the three suppression settings matches; a null issue is never
        /// suppressed.
        /// </summary>
        private bool IsSuppressedIssue(QaIssue issue)
        {
            if (issue == null) return false;

            if (MatchesSuppressedSegment(issue)) return true;
            if (MatchesSuppressedIssueType(issue)) return true;
            if (MatchesSuppressedPattern(issue)) return true;
            return false;
        }

        /// <summary>
        /// An entry may be a bare segment id, which matches in any file, or "FileName:SegmentId" to
        /// limit it to one file. Both compare case-insensitively.
        /// </summary>
        private bool MatchesSuppressedSegment(QaIssue issue)
        {
            foreach (var item in SplitSuppressionItems(_qaSettings.SuppressedSegmentIds))
            {
                if (string.Equals(item, issue.SegmentId, StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(item, issue.FileName + ":" + issue.SegmentId, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// With the RuleSource "Rule", the Severity "Minor" and the IssueType "Style", the entries
        /// "Style", "Minor", "Minor:Style", "Rule:Style" and "Rule:Minor:Style" all match.
        /// </summary>
        private bool MatchesSuppressedIssueType(QaIssue issue)
        {
            foreach (var item in SplitSuppressionItems(_qaSettings.SuppressedIssueTypes))
            {
                if (string.Equals(item, issue.IssueType, StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(item, issue.Severity, StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(item, issue.Severity + ":" + issue.IssueType, StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(item, issue.RuleSource + ":" + issue.IssueType, StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(item, issue.RuleSource + ":" + issue.Severity + ":" + issue.IssueType, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private bool MatchesSuppressedPattern(QaIssue issue)
        {
            // Joins the fields one per line, with tag markers removed, so a single pattern can
            // match any of them. Patterns run without Multiline, so ^ and $ anchor the whole
            // block, not each field.
            string target = string.Join("\n", new[]
            {
                issue.FileName,
                issue.SegmentId,
                issue.Severity,
                issue.IssueType,
                issue.RuleSource,
                RemoveTagMarkers(issue.Source),
                RemoveTagMarkers(issue.Target),
                RemoveTagMarkers(issue.SuggestedTarget),
                issue.Evidence,
                issue.Explanation
            });

            // One pattern per non-blank line; lines beginning with "#" are comments.
            foreach (var rawPattern in SplitLines(_qaSettings.SuppressedIssuePatterns)
                .Select(item => item.Trim())
                .Where(item => item.Length > 0 && !item.StartsWith("#")))
            {
                try
                {
                    if (Regex.IsMatch(target, rawPattern, RegexOptions.IgnoreCase)) return true;
                }
                catch (Exception ex)
                {
                    // An invalid pattern simply counts as no match for this issue.
                    if (_suppressedIssueSampleLogs < 5)
                    {
                        _suppressedIssueSampleLogs++;
                        LocalLogger.AppendBatchLog("[AI QA] Invalid suppression regex ignored: " + rawPattern + "; " + ex.Message);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Posts a short line to the Trados message panel, but only when ReportToTradosMessages is
        /// on.
        /// </summary>
        private void ReportIssueToTradosMessages(QaIssue issue)
        {
            if (!_qaSettings.ReportToTradosMessages) return;
            try
            {
                // Keep Trados messages readable: the customer-facing report remains the report file.
                // Do not put internal API/rule failure text into the task message panel.
                string message = "[" + issue.Severity + "/" + issue.IssueType + "] " + issue.Explanation;
                if (!string.IsNullOrWhiteSpace(issue.Evidence)) message += " " + issue.Evidence;
                // The auto-apply note appears only when tracked-change auto-apply is enabled and
                // the issue was eligible but was not applied.
                if (_qaSettings.AutoApplyTrackedChanges && issue.CanAutoApply && !issue.AutoApplied && !string.IsNullOrWhiteSpace(issue.SkipReason))
                    message += " Auto-apply: " + issue.SkipReason;

                // Severity is mapped through ToErrorLevel, and the segment id is passed along with
                // the message.
                ReportMessage(this, "IxdeVel Copilot AI QA", ToErrorLevel(issue.Severity), message, issue.SegmentId);
            }
            catch (Exception ex)
            {
                // A failure here is logged and not rethrown, so a failing message panel does not
                // stop the QA run.
                LocalLogger.AppendBatchLog("[AI QA] Native message report failed: " + ex.Message);
            }
        }

        /// <summary>
        /// "Critical" and "Major" map to Error and "Moderate" maps to Warning. Any other value,
        /// including "Minor" or null, falls through to Note.
        /// </summary>
        private static ErrorLevel ToErrorLevel(string severity)
        {
            switch (severity)
            {
                case "Critical":
                case "Major":
                    return ErrorLevel.Error;
                case "Moderate":
                    return ErrorLevel.Warning;
                default:
                    return ErrorLevel.Note;
            }
        }

        /// <summary>
        /// Writes the selected report formats into the report directory, pruning old reports before
        /// and after writing.
        /// </summary>
        private void WriteReport()
        {
            var dir = AIQAReportManager.GetReportDirectory();
            Directory.CreateDirectory(dir);

            // Cleanup runs again at the end, so the retention limits also cover the files just
            // written.
            AIQAReportManager.CleanupReports(_qaSettings.ReportRetentionDays, _qaSettings.MaxReportFiles, LocalLogger.AppendBatchLog);

            // Each run of characters outside letters, digits, ".", "_" and "-" becomes one
            // underscore. "Menü Text.sdlxliff" becomes "Men_Text", and a null _fileName falls back
            // to "file".
            var safeName = Regex.Replace(Path.GetFileNameWithoutExtension(_fileName) ?? "file", @"[^a-zA-Z0-9._-]+", "_");
            // Local time to the second; all four formats share this timestamp and differ only by
            // extension.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var csvPath = Path.Combine(dir, safeName + "_" + timestamp + "_llmqa.csv");
            var htmlPath = Path.Combine(dir, safeName + "_" + timestamp + "_llmqa.html");
            var jsonPath = Path.Combine(dir, safeName + "_" + timestamp + "_llmqa.json");
            var xlsxPath = Path.Combine(dir, safeName + "_" + timestamp + "_llmqa.xlsx");

            bool saveHtml = _qaSettings.SaveHtmlReport;
            bool saveCsv = _qaSettings.SaveCsvReport;
            bool saveJson = _qaSettings.SaveJsonReport;
            bool saveXlsx = _qaSettings.SaveXlsxReport;
            // If no format is selected, the HTML report is still written.
            if (!saveHtml && !saveCsv && !saveJson && !saveXlsx) saveHtml = true;

            if (saveHtml)
            {
                // UTF8Encoding(true) writes a byte order mark at the start of each text report.
                File.WriteAllText(htmlPath, BuildHtmlReport(), new UTF8Encoding(true));
                LocalLogger.AppendBatchLog("[AI QA] Report HTML: " + htmlPath);
                _reportWritten = true;
            }
            if (saveCsv)
            {
                File.WriteAllText(csvPath, BuildCsvReport(), new UTF8Encoding(true));
                LocalLogger.AppendBatchLog("[AI QA] Report CSV: " + csvPath);
                _reportWritten = true;
            }
            if (saveJson)
            {
                File.WriteAllText(jsonPath, BuildJsonReport(), new UTF8Encoding(true));
                LocalLogger.AppendBatchLog("[AI QA] Report JSON: " + jsonPath);
                _reportWritten = true;
            }
            if (saveXlsx)
            {
                // _reportWritten is set after each successful write, so it is true once any format
                // has been saved.
                WriteXlsxReport(xlsxPath);
                LocalLogger.AppendBatchLog("[AI QA] Report XLSX: " + xlsxPath);
                _reportWritten = true;
            }
            AIQAReportManager.CleanupReports(_qaSettings.ReportRetentionDays, _qaSettings.MaxReportFiles, LocalLogger.AppendBatchLog);
        }

        /// <summary>
        /// Builds one header line and then one row per issue, in OrderedReportIssues order, with
        /// every field passed through Csv.
        /// </summary>
        private string BuildCsvReport()
        {
            var sb = new StringBuilder();
            // Focus columns are machine-readable display hints only.
            sb.AppendLine("FileName,SegmentId,Severity,IssueType,Confidence,RuleSource,AiReviewStatus,AiReviewSeverity,AiReviewExplanation,AutoApplied,SkipReason,Source,Target,SuggestedTarget,SourceFocus,TargetFocus,SuggestedTargetFocus,LocatorSummary,Evidence,Explanation");
            foreach (var issue in OrderedReportIssues())
            {
                var visual = BuildIssueVisualData(issue);
                // The 20 values must stay in the same order as the header columns; adding a column
                // means changing both.
                sb.AppendLine(string.Join(",", new[]
                {
                    Csv(issue.FileName),
                    Csv(issue.SegmentId),
                    Csv(issue.Severity),
                    Csv(issue.IssueType),
                    Csv(issue.Confidence.ToString("0.00")),
                    Csv(issue.RuleSource),
                    Csv(issue.AiReviewStatus),
                    Csv(issue.AiReviewSeverity),
                    Csv(issue.AiReviewExplanation),
                    Csv(issue.AutoApplied.ToString()),
                    Csv(issue.SkipReason),
                    Csv(visual.SourceText),
                    Csv(visual.TargetText),
                    Csv(visual.SuggestedText),
                    Csv(visual.SourceFocusText),
                    Csv(visual.TargetFocusText),
                    Csv(visual.SuggestedFocusText),
                    Csv(visual.LocatorSummary),
                    Csv(issue.Evidence),
                    Csv(issue.Explanation)
                }));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reduces the issue counts and _llmErrorCount to one risk level and a recommendation text.
        /// </summary>
        private DeliveryRiskSummary BuildDeliveryRiskSummary()
        {
            var severityCounts = BuildSeverityCounts();
            int critical = severityCounts.ContainsKey("Critical") ? severityCounts["Critical"] : 0;
            int major = severityCounts.ContainsKey("Major") ? severityCounts["Major"] : 0;
            int terminologyViolations = _issues.Count(IsTerminologyIssue);
            int repeatedGroups = BuildRepeatedIssueGroupCount();

            string recommendation;
            string level;
            // The checks run from most to least severe and the first match wins. One Critical
            // issue, or three model errors, gives Blocker. One or two model errors give the
            // coverage-related ReviewRequired even when no issues were found.
            if (critical > 0 || _llmErrorCount >= 3)
            {
                level = "Blocker";
                recommendation = "Do not deliver before linguist/PM review. Resolve critical findings and rerun QA.";
            }
            else if (_llmErrorCount > 0)
            {
                level = "ReviewRequired";
                recommendation = "Model response coverage is incomplete. Review affected segments and rerun AI QA before delivery.";
            }
            else if (major > 0 || terminologyViolations > 0 || repeatedGroups > 0)
            {
                level = "ReviewRequired";
                recommendation = "Review major findings, terminology violations and repeated patterns before delivery.";
            }
            else if (_issues.Count > 0)
            {
                level = "LowRiskReview";
                recommendation = "No critical or major blockers found; sample-review remaining moderate/minor findings.";
            }
            else
            {
                level = "OK";
                recommendation = "No reportable issues found in this file.";
            }

            return new DeliveryRiskSummary
            {
                RiskLevel = level,
                Recommendation = recommendation,
                CriticalCount = critical,
                MajorCount = major,
                TerminologyViolationCount = terminologyViolations,
                RepeatedIssueGroupCount = repeatedGroups,
                ModelErrorCount = _llmErrorCount
            };
        }
    }
}
