/*
 * Decides whether each queued chunk of segments may be sent to the AI within a token budget, and
 * checks whether the model's output uses the termbase targets that were offered for a segment. It
 * also holds the filters for confirmation level, match type and custom fuzzy range, rewrites
 * translation origin metadata, and builds the end-of-file batch report. These methods share the
 * class's counter fields: the budget gate accumulates accepted and skipped token estimates, and a
 * stop flag, once set, stays set for every later chunk. Adoption tracking increments the
 * evaluable, adopted and not-adopted counters. GenerateReport reads all of these counters, writes
 * them to the batch log, and then records usage through two separately guarded calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Sdl.Core.Globalization;
using Sdl.Core.Settings;
using Sdl.FileTypeSupport.Framework.BilingualApi;
using Sdl.FileTypeSupport.Framework.NativeApi;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.Terminology.TerminologyProvider.Core;

namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// Bilingual content processor that applies AI polishing to segments during batch tasks.
    /// It classifies each segment by match tier, sends eligible segments to the AI service
    /// and writes the polished translations back to the target file.
    /// </summary>
    public partial class AIBatchBilingualProcessor : AbstractBilingualContentProcessor
    {
        /// <summary>
        /// Matches a token wrapped in ASCII or full-width parentheses and captures it. The token
        /// must start with a Latin letter, followed by 1 to 20 letters, digits, '+', '/' or '-'.
        /// Inner spaces are allowed, so "( API )" and "（HTTP/2）" both capture the bare token.
        /// </summary>
        private static readonly Regex ParenthesizedAcronymRegex =
            new Regex(@"[（(]\s*([A-Za-z][A-Za-z0-9+/\-]{1,20})\s*[)）]", RegexOptions.Compiled);
        /// <summary>
        /// Detects opening or closing SDLXLIFF structural tags, either raw ("&lt;mrk") or
        /// HTML-escaped ("&amp;lt;/g"), ignoring case. The \b stops longer names that only start
        /// with a listed tag, such as "&lt;gx", from matching.
        /// </summary>
        private static readonly Regex SerializedSdlXliffMarkupRegex =
            new Regex(
                @"(&lt;|<)\s*/?\s*(mrk|g|x|target|seg-source|source|trans-unit|sdl:seg|sdl:seg-defs)\b",
                RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Reads a public instance IsInitialized property by reflection, so it works on any
        /// provider type. Only a null provider returns false. A missing property, a null value or
        /// any exception (including a value Convert.ToBoolean cannot handle) counts as initialized.
        /// </summary>
        private static bool IsProviderInitialized(ITerminologyProvider provider)
        {
            if (provider == null) return false;

            try
            {
                var p = provider.GetType().GetProperty("IsInitialized", BindingFlags.Public | BindingFlags.Instance);
                if (p == null) return true; // provider does not expose the flag; treat as initialized
                var value = p.GetValue(provider, null);
                if (value == null) return true;
                return Convert.ToBoolean(value);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Invokes a public parameterless-called Initialize method found by reflection. Overloaded
        /// names (GetMethod throws on ambiguity), methods that need arguments and failures inside
        /// Initialize all end in the empty catch.
        /// </summary>
        private static void TryInitializeProvider(ITerminologyProvider provider)
        {
            if (provider == null) return;
            try
            {
                var m = provider.GetType().GetMethod("Initialize", BindingFlags.Public | BindingFlags.Instance);
                if (m != null) m.Invoke(provider, null);
            }
            catch
            {
                // Some providers do not need initialization; keep silent in fallback mode.
            }
        }

        /// <summary>
        /// Logs at most TermSearchErrorSampleLimit messages per processor. The counter only rises
        /// when a message is written, so later issues are dropped silently instead of flooding the
        /// batch log.
        /// </summary>
        private void LogTermSearchIssue(string message)
        {
            if (_termSearchErrorSampleLogs >= TermSearchErrorSampleLimit) return;
            _termSearchErrorSampleLogs++;
            LocalLogger.AppendBatchLog(message);
        }

        /// <summary>
        /// A segment counts as evaluable only when it has a non-blank hint and at least one parsed
        /// target. Each evaluable segment increments exactly one of the adopted and not-adopted
        /// counters, so their sum equals the evaluable count shown in the report.
        /// </summary>
        private void TrackTerminologyAdoption(PendingSegment pending, string polishedContent)
        {
            if (pending == null) return;
            if (string.IsNullOrWhiteSpace(pending.TerminologyHint)) return;

            var targets = pending.TerminologyTargets ?? new List<string>();
            if (targets.Count == 0) return;

            _termAdoptionEvaluableSegmentCount++;

            if (ContainsAnyTerminologyTarget(polishedContent, targets))
            {
                _termAdoptedSegmentCount++;
            }
            else
            {
                _termNotAdoptedSegmentCount++;
                // Only the first three misses are logged as samples, each showing up to three
                // terms joined by "/". A ", moreTerms=true" suffix marks that the term list was
                // longer.
                if (_termAdoptionMissSampleLogs < 3)
                {
                    _termAdoptionMissSampleLogs++;
                    var sourceSample = LocalLogger.ToReviewSafeInline(NormalizeContextText(pending.SourceText ?? ""), FlushSegmentThreshold);
                    var targetSample = LocalLogger.ToReviewSafeInline(string.Join("/", targets.Take(3)), 120);
                    if (targets.Count > 3) targetSample += ", moreTerms=true";
                    LocalLogger.AppendBatchLog(Localize(
                        string.Format("[TB Adoption] Not adopted Sample#{0}: Terms={1}, Src={2}", _termAdoptionMissSampleLogs, targetSample, sourceSample),
                        string.Format("[TB Adoption] 未采用 Sample#{0}: Terms={1}, Src={2}", _termAdoptionMissSampleLogs, targetSample, sourceSample)));
                }
            }
        }

        /// <summary>
        /// Parses a hint shaped like "src→tgt1/tgt2, src2→tgt3" into a distinct list of target
        /// terms. For example, "server→服务器／伺服器, API→API, x→[to verify]" yields [服务器, 伺服器, API].
        /// </summary>
        private static List<string> ParseTerminologyTargets(string termHint)
        {
            var targets = new List<string>();
            if (string.IsNullOrWhiteSpace(termHint)) return targets;

            // Entries are separated by comma plus space, so a bare comma without a following space
            // stays inside one entry.
            var termEntries = termHint.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var entry in termEntries)
            {
                var arrowIdx = entry.IndexOf('→');
                // Entries without an arrow, or with nothing after the arrow, contribute no
                // targets.
                if (arrowIdx < 0 || arrowIdx + 1 >= entry.Length) continue;

                var rawTarget = entry.Substring(arrowIdx + 1);
                var parts = rawTarget.Split(new[] { '/', '／' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var part in parts)
                {
                    var candidate = (part ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(candidate)) continue;
                    // Unconfirmed-term markers in either language are treated as placeholders, not
                    // real target terms.
                    if (candidate == "[待确认]" || candidate == "[to verify]") continue;
                    // Duplicates are dropped case-insensitively, and the first spelling seen is
                    // kept, in input order.
                    if (targets.Any(existing => string.Equals(existing, candidate, StringComparison.OrdinalIgnoreCase))) continue;
                    targets.Add(candidate);
                }
            }

            return targets;
        }

        /// <summary>
        /// Both strings go through NormalizeLooseTermText before comparison. For example, the
        /// source "Set up the E-mail" becomes "setuptheemail" and the term "e-mail" becomes
        /// "email", which is found. Containment ignores word boundaries because all spaces are
        /// removed.
        /// </summary>
        private static bool IsRelevantTermForSource(string cleanSource, string sourceTerm)
        {
            var normalizedSource = NormalizeLooseTermText(cleanSource);
            var normalizedTerm = NormalizeLooseTermText(sourceTerm);
            if (string.IsNullOrWhiteSpace(normalizedSource) || string.IsNullOrWhiteSpace(normalizedTerm)) return false;

            // Reject clearly too-short terms (below 2 characters) to avoid noise hits from common-word collisions.
            if (normalizedTerm.Length < 2) return false;

            // Only verify containment; acronym-only hits are not blocked.
            return normalizedSource.IndexOf(normalizedTerm, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Lowercases invariantly, then deletes every run of whitespace, Unicode punctuation and
        /// symbols, so "Wi-Fi (5 GHz)" becomes "wifi5ghz". Null or blank input returns an empty
        /// string.
        /// </summary>
        private static string NormalizeLooseTermText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            return Regex.Replace(text.ToLowerInvariant(), @"[\s\p{P}\p{S}]+", "");
        }

        /// <summary>
        /// Returns on the first target found. Targets that normalize to empty are skipped instead
        /// of matching everything. For example, the text "the Web [#1#]server" becomes
        /// "theWebserver", and the target "web server" becomes "webserver", which matches because
        /// the comparison ignores case.
        /// </summary>
        private static bool ContainsAnyTerminologyTarget(string text, List<string> targets)
        {
            if (string.IsNullOrWhiteSpace(text) || targets == null || targets.Count == 0) return false;

            var normalizedText = NormalizeTerminologyComparableText(text);
            if (string.IsNullOrWhiteSpace(normalizedText)) return false;

            foreach (var target in targets)
            {
                var normalizedTarget = NormalizeTerminologyComparableText(target);
                if (string.IsNullOrWhiteSpace(normalizedTarget)) continue;
                if (normalizedText.IndexOf(normalizedTarget, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }

            return false;
        }

        /// <summary>
        /// Gates the chunk currently in _pendingSegments. It returns true to send it to the AI or
        /// false to pass it through unchanged. An empty queue returns false without logging or
        /// counting anything.
        /// </summary>
        private bool ShouldProcessCurrentChunkWithinBudget()
        {
            var count = _pendingSegments.Count;
            if (count == 0) return false;

            // Estimates come from fixed per-segment constants, not from actual text length. Prices
            // are per million tokens, so 200,000 estimated input tokens at an InputTokenPrice of
            // 2.0 add 0.4 USD.
            var estimatedInputTokens = count * EstimatedInputTokensPerSegment;
            var estimatedOutputTokens = count * EstimatedOutputTokensPerSegment;
            var estimatedTotalTokens = estimatedInputTokens + estimatedOutputTokens;
            var estimatedCost =
                (estimatedInputTokens * _settings.InputTokenPrice / 1000000.0) +
                (estimatedOutputTokens * _settings.OutputTokenPrice / 1000000.0);

            // The estimate is logged for every non-empty chunk, including chunks that end up
            // skipped.
            LocalLogger.AppendBatchLog(string.Format(
                "[Budget Estimate] Strategy={0}, Segments={1}, EstInput={2:N0}, EstOutput={3:N0}, EstTotal={4:N0}, EstCost=${5:F4} USD",
                _settings.TokenBudgetStrategy,
                count,
                estimatedInputTokens,
                estimatedOutputTokens,
                estimatedTotalTokens,
                estimatedCost));

            // Once a stop has been triggered, every later chunk is refused and only adds to the
            // skipped total, even if the budget settings would now allow it.
            if (_budgetStopTriggered)
            {
                _estimatedBudgetTokensSkipped += estimatedTotalTokens;
                return false;
            }

            var strategy = TokenBudgetStrategies.Normalize(_settings.TokenBudgetStrategy);
            // A limit from 1 to 999 under any strategy except EstimateOnly is treated as a
            // probable typo. The chunk is accepted with a warning, and this repeats for every
            // chunk. Under EstimateOnly such a limit falls through to the checks below, which
            // never refuse for that strategy.
            if (_settings.TokenBudgetLimit > 0 && _settings.TokenBudgetLimit < 1000 && strategy != "EstimateOnly")
            {
                LocalLogger.AppendBatchLog(Localize(
                    string.Format("[Budget Warning] TokenBudgetLimit={0:N0} is below 1,000 tokens and looks like a likely input mistake; this run will not use it for over-budget decisions.", _settings.TokenBudgetLimit),
                    string.Format("[Budget Warning] TokenBudgetLimit={0:N0} 低于 1,000 tokens，疑似误填；本次不按该值判断超预算。", _settings.TokenBudgetLimit)));
                _estimatedBudgetTokensAccepted += estimatedTotalTokens;
                return true;
            }

            // A limit of zero or less means no limit. Otherwise the check is cumulative. For
            // example, with a limit of 100,000, 90,000 already accepted and a 15,000-token chunk,
            // the total would be 105,000, which exceeds the limit.
            var wouldExceed = _settings.TokenBudgetLimit > 0 &&
                _estimatedBudgetTokensAccepted + estimatedTotalTokens > _settings.TokenBudgetLimit;

            // StopOnOverBudget sets the stop flag, so this chunk and all later ones are skipped.
            // Their estimates go to the skipped total, not the accepted total.
            if (wouldExceed && strategy == "StopOnOverBudget")
            {
                LocalLogger.AppendBatchLog(Localize(
                    string.Format("[Budget Stop] Estimated cumulative tokens {0:N0} exceed the budget limit {1:N0}; AI calls stop from the current chunk and content passes through unchanged.", _estimatedBudgetTokensAccepted + estimatedTotalTokens, _settings.TokenBudgetLimit),
                    string.Format("[Budget Stop] 预估累计 Token {0:N0} 超过预算上限 {1:N0}，从当前 chunk 起停止 AI 调用并原样传递。", _estimatedBudgetTokensAccepted + estimatedTotalTokens, _settings.TokenBudgetLimit)));
                _budgetStopTriggered = true;
                _estimatedBudgetTokensSkipped += estimatedTotalTokens;
                return false;
            }

            // WarnOnly logs and then falls through to acceptance, so the accepted total may grow
            // past the limit. Any other normalized strategy accepts silently.
            if (wouldExceed && strategy == "WarnOnly")
            {
                LocalLogger.AppendBatchLog(Localize(
                    string.Format("[Budget Warning] Estimated cumulative tokens {0:N0} exceed the budget limit {1:N0}; policy is warn-only, so processing continues.", _estimatedBudgetTokensAccepted + estimatedTotalTokens, _settings.TokenBudgetLimit),
                    string.Format("[Budget Warning] 预估累计 Token {0:N0} 超过预算上限 {1:N0}，策略为提醒后继续。", _estimatedBudgetTokensAccepted + estimatedTotalTokens, _settings.TokenBudgetLimit)));
            }

            _estimatedBudgetTokensAccepted += estimatedTotalTokens;
            return true;
        }

        /// <summary>
        /// Used on both sides of the adoption check, so formatting differences do not hide a term.
        /// The lazy pattern removes each "[#…#]" placeholder on its own, so the text between two
        /// placeholders survives. All whitespace is then removed, which makes "web server" and
        /// "webserver" compare equal.
        /// </summary>
        private static string NormalizeTerminologyComparableText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;

            // First strip Trados placeholders before removing whitespace, so hidden placeholders do not affect detection.
            var removedPlaceholders = Regex.Replace(text, @"\[#.*?#\]", "");
            return Regex.Replace(removedPlaceholders, @"\s+", "").Trim();
        }

        /// <summary>
        /// True only when Unspecified is the single confirmation status selected among the seven
        /// status flags. Adding any other status makes it false.
        /// </summary>
        private bool IsOnlyUntranslatedSelection()
        {
            return _settings.ProcessStatusUnspecified
                && !_settings.ProcessStatusDraft
                && !_settings.ProcessStatusTranslated
                && !_settings.ProcessStatusRejectedTranslation
                && !_settings.ProcessStatusApprovedTranslation
                && !_settings.ProcessStatusRejectedSignOff
                && !_settings.ProcessStatusApprovedSignOff;
        }

        /// <summary>
        /// Processes everything when the legacy flag is set or no status is selected. A missing
        /// pair or missing properties is treated as Unspecified before asking the settings.
        /// </summary>
        private bool ShouldProcessByConfirmationLevel(ISegmentPair segmentPair)
        {
            if (_legacyProcessAllByDraftFlag)
            {
                return true;
            }

            if (!_settings.IsAnyConfirmationStatusSelected())
            {
                return true;
            }

            var confirmationLevel = segmentPair?.Properties?.ConfirmationLevel ?? ConfirmationLevel.Unspecified;
            return _settings.ShouldProcessConfirmationLevel(confirmationLevel);
        }

        /// <summary>
        /// All three conditions must hold: exactly 100%, origin type "tm" (any case) and the
        /// structure-context flag. A 100% match from another origin type, or one without the flag,
        /// is not a context match.
        /// </summary>
        private bool IsContextMatch(ITranslationOrigin translationOrigin)
        {
            if (translationOrigin == null) return false;

            // CM detection: 100% + tm + IsStructureContextMatch -> CM
            if (translationOrigin.MatchPercent == 100)
            {
                var originType = translationOrigin.OriginType;
                if (!string.IsNullOrEmpty(originType) &&
                    originType.Equals("tm", StringComparison.OrdinalIgnoreCase) &&
                    translationOrigin.IsStructureContextMatch)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Does nothing unless OverwriteOrigin is on. A blank custom name clears the whole
        /// translation origin instead of renaming it.
        /// </summary>
        private void ApplyOriginOverride(ISegmentPair segmentPair)
        {
            if (segmentPair?.Properties == null) return;
            if (!_settings.OverwriteOrigin) return;

            var customOrigin = (_settings.CustomOriginName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(customOrigin))
            {
                segmentPair.Properties.TranslationOrigin = null;
                return;
            }

            var origin = segmentPair.Properties.TranslationOrigin;
            // If the segment has no origin, a new one is created and attached first. If creation
            // throws, the method returns and leaves the origin null.
            if (origin == null)
            {
                try
                {
                    origin = ItemFactory.CreateTranslationOrigin();
                    segmentPair.Properties.TranslationOrigin = origin;
                }
                catch
                {
                    // Do not downgrade processing failure to a content failure if the origin creation API differs in some Studio versions/paths.
                    return;
                }
            }

            origin.OriginSystem = customOrigin;

            // Only supplement type information when type is empty.
            if (string.IsNullOrWhiteSpace(origin.OriginType))
            {
                // An existing origin type, such as "tm", is kept. Only a blank type is labelled
                // "mt".
                origin.OriginType = "mt";
            }

            origin.SetMetaData("CustomOriginName", customOrigin);
        }

        /// <summary>
        /// Turns a missing or blank style-guide value into "N/A" so report lines never show an
        /// empty field.
        /// </summary>
        private static string FormatStyleGuideValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "N/A" : value.Trim();
        }

        /// <summary>
        /// Clamps the configured minimum into 0–100. For example, -5 becomes 0 and 120 becomes 100.
        /// </summary>
        private int NormalizeCustomFuzzyRangeMin()
        {
            return Math.Max(0, Math.Min(100, _settings.FuzzyRangeMin));
        }

        /// <summary>
        /// Clamps the maximum into 0–100 and raises it to the minimum if it falls below. For
        /// example, with min 60 and max 40 the range becomes 60~60, and a max of 150 becomes 100.
        /// </summary>
        private int NormalizeCustomFuzzyRangeMax(int min)
        {
            var max = Math.Max(0, Math.Min(100, _settings.FuzzyRangeMax));
            if (max < min) return min;
            return max;
        }

        /// <summary>
        /// A custom fuzzy range takes precedence over the tier description. A FuzzyLowerBound of
        /// 100 or more means the tier-2 band 99% and below is empty, so tier 2 is described as
        /// disabled.
        /// </summary>
        private string BuildTierRouteRuleDescription()
        {
            if (_settings.EnableCustomFuzzyRange)
            {
                var min = NormalizeCustomFuzzyRangeMin();
                var max = NormalizeCustomFuzzyRangeMax(min);
                return Localize(
                    string.Format("CustomFuzzyOnly={0}%~{1}%, excluding CM/100% and No Match", min, max),
                    string.Format("CustomFuzzyOnly={0}%~{1}%，排除 CM/100% 与 No Match", min, max));
            }

            if (_settings.FuzzyLowerBound >= 100)
            {
                return Localize("Tier1=CM/PM/100%, Tier2=disabled (lower bound = 100%), Tier3=no match or <100%", "Tier1=CM/PM/100%，Tier2=禁用（下限=100%），Tier3=无匹配或<100%");
            }

            return Localize(
                string.Format("Tier1=CM/PM/100%, Tier2={0}%~99%, Tier3=no match or <{1}%", _settings.FuzzyLowerBound, _settings.FuzzyLowerBound),
                string.Format("Tier1=CM/PM/100%，Tier2={0}%~99%，Tier3=无匹配或<{1}%", _settings.FuzzyLowerBound, _settings.FuzzyLowerBound));
        }

        /// <summary>
        /// Builds one multi-line report from the counters accumulated for the file and writes it to
        /// the batch log as a single entry. The termbase and LLM summary lines follow as separate
        /// entries.
        /// </summary>
        private void GenerateReport()
        {
            var report = new StringBuilder();
            report.AppendLine(Localize($"[Batch Report] File: {_fileName}", $"[Batch Report] 文件：{_fileName}"));
            report.AppendLine(Localize($"  - Target language: {_targetLanguage}", $"  - 目标语言：{_targetLanguage}"));
            report.AppendLine(Localize($"  - Total segments: {_totalSegmentCount}", $"  - 总句段：{_totalSegmentCount}"));
            report.AppendLine(Localize($"  - Skipped (Locked): {_skippedLockedCount}", $"  - 跳过 (Locked): {_skippedLockedCount}"));
            report.AppendLine(Localize($"  - Skipped (status not selected): {_skippedByStatusFilterCount}", $"  - 跳过 (状态未选中): {_skippedByStatusFilterCount}"));
            report.AppendLine(Localize($"  - Skipped (100%): {_skippedHundredPercentCount}", $"  - 跳过 (100%): {_skippedHundredPercentCount}"));
            report.AppendLine(Localize($"  - Skipped (CM): {_skippedContextMatchCount}", $"  - 跳过 (CM): {_skippedContextMatchCount}"));
            report.AppendLine(Localize($"  - Skipped (custom fuzzy range): {_skippedByCustomFuzzyRangeCount}", $"  - 跳过 (自定义 fuzzy 区间): {_skippedByCustomFuzzyRangeCount}"));
            report.AppendLine(Localize($"  - Skipped (SDLXLIFF structural risk): {_skippedUnsafeMarkupCount}", $"  - 跳过 (SDLXLIFF 结构风险): {_skippedUnsafeMarkupCount}"));
            report.AppendLine(Localize($"  - Entered AI queue: {_eligibleSegmentCount}", $"  - 进入 AI 处理队列：{_eligibleSegmentCount}"));
            report.AppendLine(Localize($"  - Feature-policy skipped: {_featurePolicySkippedCount}", $"  - 功能限额跳过：{_featurePolicySkippedCount}"));
            report.AppendLine(Localize($"  - Tier 1 (CM/PM/100%): {_tier1Count}", $"  - Tier 1 (CM/PM/100%): {_tier1Count}"));
            // With a lower bound of 100 or more, tier 2 is labelled disabled but its counter is
            // still printed.
            report.AppendLine(_settings.FuzzyLowerBound >= 100
                ? Localize($"  - Tier 2 (lower-bound 99%): {_tier2Count} (disabled, lower bound = 100%)", $"  - Tier 2 (下限阈值-99%): {_tier2Count}（已禁用，下限=100%）")
                : Localize($"  - Tier 2 (Fuzzy ≥{_settings.FuzzyLowerBound}%): {_tier2Count}", $"  - Tier 2 (Fuzzy ≥{_settings.FuzzyLowerBound}%): {_tier2Count}"));
            report.AppendLine(Localize($"  - Tier 3 (No match <{_settings.FuzzyLowerBound}%): {_tier3Count}", $"  - Tier 3 (NoMatch <{_settings.FuzzyLowerBound}%): {_tier3Count}"));
            report.AppendLine(Localize($"  - Tier routing rule: {BuildTierRouteRuleDescription()}", $"  - Tier 路由规则: {BuildTierRouteRuleDescription()}"));
            report.AppendLine(Localize($"  - Tier routing sample logs: up to {TierRouteSampleLimit} per tier (prefix [TierRoute])", $"  - Tier 路由样本日志: 每个Tier最多{TierRouteSampleLimit}条（前缀 [TierRoute]）"));
            // Each sample count is capped at TierRouteSampleLimit, so the printed value never
            // exceeds the stated per-tier limit.
            report.AppendLine(Localize($"  - Tier routing sample counts: T1={Math.Min(_tier1RouteSamples, TierRouteSampleLimit)}, T2={Math.Min(_tier2RouteSamples, TierRouteSampleLimit)}, T3={Math.Min(_tier3RouteSamples, TierRouteSampleLimit)}", $"  - Tier 路由样本计数: T1={Math.Min(_tier1RouteSamples, TierRouteSampleLimit)}, T2={Math.Min(_tier2RouteSamples, TierRouteSampleLimit)}, T3={Math.Min(_tier3RouteSamples, TierRouteSampleLimit)}"));
            report.AppendLine(Localize($"  - Confirmation status scope: {_settings.GetSelectedConfirmationStatusesText()}", $"  - 处理确认状态: {_settings.GetSelectedConfirmationStatusesText()}"));
            report.AppendLine(Localize($"  - Legacy compatibility mode (ProcessDraft=False): {_legacyProcessAllByDraftFlag}", $"  - 兼容模式(legacy ProcessDraft=False): {_legacyProcessAllByDraftFlag}"));
            report.AppendLine(Localize($"  - Skip 100% matches: {_settings.FilterHundredPercent}", $"  - 跳过 100% 匹配: {_settings.FilterHundredPercent}"));
            report.AppendLine(Localize($"  - Skip CM matches: {_settings.FilterContextMatch}", $"  - 跳过 CM 匹配: {_settings.FilterContextMatch}"));
            report.AppendLine(Localize($"  - Custom fuzzy range enabled: {_settings.EnableCustomFuzzyRange}", $"  - 自定义 fuzzy 区间开关: {_settings.EnableCustomFuzzyRange}"));
            if (_settings.EnableCustomFuzzyRange)
            {
                var min = NormalizeCustomFuzzyRangeMin();
                var max = NormalizeCustomFuzzyRangeMax(min);
                report.AppendLine(Localize($"  - Custom fuzzy range: {min}%~{max}%", $"  - 自定义 fuzzy 区间: {min}%~{max}%"));
            }
            report.AppendLine(Localize($"  - Keep segment status unchanged: {_settings.KeepConfirmationLevel}", $"  - 保持句段状态不变: {_settings.KeepConfirmationLevel}"));
            report.AppendLine(Localize($"  - Append document-structure reference: {_settings.UseDocStructure}", $"  - 附加文档结构参考: {_settings.UseDocStructure}"));
            report.AppendLine(Localize($"  - Append nearby context: {_settings.UseContext}", $"  - 附加上下文参考: {_settings.UseContext}"));
            report.AppendLine(Localize($"  - Append terminology references: {_settings.UseTermbase}", $"  - 附加术语库参考: {_settings.UseTermbase}"));
            report.AppendLine(Localize($"  - Append TM fuzzy reference: {_settings.UseTranslationMemory}", $"  - 附加 TM fuzzy 参考: {_settings.UseTranslationMemory}"));
            report.AppendLine(Localize($"  - Token budget strategy: {_settings.TokenBudgetStrategy}, Limit={_settings.TokenBudgetLimit:N0}, EstAccepted={_estimatedBudgetTokensAccepted:N0}, EstSkipped={_estimatedBudgetTokensSkipped:N0}", $"  - Token 预算策略: {_settings.TokenBudgetStrategy}, Limit={_settings.TokenBudgetLimit:N0}, EstAccepted={_estimatedBudgetTokensAccepted:N0}, EstSkipped={_estimatedBudgetTokensSkipped:N0}"));
            report.AppendLine(Localize($"  - StyleGuide Profile: {FormatStyleGuideValue(_styleGuideContext?.ProfileName)}", $"  - StyleGuide Profile: {FormatStyleGuideValue(_styleGuideContext?.ProfileName)}"));
            report.AppendLine(Localize($"  - StyleGuide Version: {FormatStyleGuideValue(_styleGuideContext?.Version)}", $"  - StyleGuide Version: {FormatStyleGuideValue(_styleGuideContext?.Version)}"));
            report.AppendLine(Localize($"  - StyleGuide Hash: {FormatStyleGuideValue(_styleGuideContext?.Hash)}", $"  - StyleGuide Hash: {FormatStyleGuideValue(_styleGuideContext?.Hash)}"));

            // The error line appears only when at least one error was counted.
            if (_errorCount > 0)
            {
                report.AppendLine(Localize($"  - Errors: {_errorCount}", $"  - 错误：{_errorCount}"));
            }
            report.AppendLine(Localize($"  - LLM retry successes: {_llmRetryRecoveredCount}", $"  - LLM 重试成功次数：{_llmRetryRecoveredCount}"));
            report.AppendLine(Localize($"  - LLM final timeouts: {_llmFinalTimeoutCount}", $"  - LLM 最终超时次数：{_llmFinalTimeoutCount}"));

            // Termbase statistics.
            if (!_settings.UseTermbase)
            {
                report.AppendLine(Localize("  - Termbase: disabled", "  - 术语库：已关闭"));
            }
            else if (_termProviders != null && _termProviders.Count > 0)
            {
                report.AppendLine(Localize($"  - Termbases loaded: {_termProviders.Count}", $"  - 术语库：{_termProviders.Count} 个已加载"));
                report.AppendLine(Localize($"  - Termbase-hit segments: {_termHitSegmentCount}/{_eligibleSegmentCount}", $"  - 术语命中句段：{_termHitSegmentCount}/{_eligibleSegmentCount}"));
                report.AppendLine(Localize($"  - Total term matches: {_totalTermMatches}", $"  - 术语匹配总条数：{_totalTermMatches}"));
                report.AppendLine(Localize($"  - Evaluable term-adoption segments: {_termAdoptionEvaluableSegmentCount}/{_termHitSegmentCount}", $"  - 术语采用可判定句段：{_termAdoptionEvaluableSegmentCount}/{_termHitSegmentCount}"));
                report.AppendLine(Localize($"  - Term adopted segments: {_termAdoptedSegmentCount}/{_termAdoptionEvaluableSegmentCount}", $"  - 术语采用句段：{_termAdoptedSegmentCount}/{_termAdoptionEvaluableSegmentCount}"));
                report.AppendLine(Localize($"  - Term hit but not adopted by model: {_termNotAdoptedSegmentCount}/{_termAdoptionEvaluableSegmentCount}", $"  - 术语命中但模型未采用：{_termNotAdoptedSegmentCount}/{_termAdoptionEvaluableSegmentCount}"));
            }
            else
            {
                report.AppendLine(Localize("  - Termbases: not loaded", "  - 术语库：未加载"));
            }

            if (!_settings.UseTranslationMemory)
            {
                report.AppendLine(Localize("  - TM fuzzy reference: disabled", "  - TM fuzzy 参考：已关闭"));
            }
            else
            {
                // The local TM count reads 0 until the TM sources have been resolved, even if the
                // list already exists.
                report.AppendLine(Localize(
                    $"  - TM fuzzy reference: local .sdltm available={(_tmSourcesResolved ? _tmSources.Count : 0)}, lookup attempts={_tmLookupAttemptCount}, hit segments={_tmHitSegmentCount}",
                    $"  - TM fuzzy 参考：可用本地 .sdltm={(_tmSourcesResolved ? _tmSources.Count : 0)}，查询句段={_tmLookupAttemptCount}，命中句段={_tmHitSegmentCount}"));
            }

            // A live client means real API calls. Without one the run is reported as a dry run.
            // The model name from the endpoint config takes priority over the settings value.
            if (_llmClient != null)
            {
                report.AppendLine(Localize($"  - Mode: live API call ({_endpointConfig?.ModelName ?? _settings.ModelName})", $"  - 模式：真实 API 调用 ({_endpointConfig?.ModelName ?? _settings.ModelName})"));
                report.AppendLine(Localize($"  - Concurrency: parallel mode (maxConcurrency={GetMaxParallelRequests()})",
                    $"  - 并发：并行模式 (maxConcurrency={GetMaxParallelRequests()})"));
            }
            else
            {
                report.AppendLine(Localize("  - Mode: dry run - API key not configured", "  - 模式：空载模拟（Dry Run）- 未配置 API Key"));
            }

            report.AppendLine(Localize($"  - Input tokens: {_totalPromptTokens:N0}", $"  - Input Tokens: {_totalPromptTokens:N0}"));
            report.AppendLine(Localize($"  - Prompt cache hit tokens: {_totalPromptCacheHitTokens:N0}", $"  - Prompt Cache Hit Tokens: {_totalPromptCacheHitTokens:N0}"));
            report.AppendLine(Localize($"  - Prompt cache miss tokens: {_totalPromptCacheMissTokens:N0}", $"  - Prompt Cache Miss Tokens: {_totalPromptCacheMissTokens:N0}"));
            report.AppendLine(Localize($"  - Output tokens: {_totalCompletionTokens:N0}", $"  - Output Tokens: {_totalCompletionTokens:N0}"));
            // These totals are the recorded prompt and completion tokens. They are separate from
            // the per-segment budget estimates printed above.
            report.AppendLine(Localize($"  - Total tokens: {_totalPromptTokens + _totalCompletionTokens:N0}", $"  - 总 Tokens: {_totalPromptTokens + _totalCompletionTokens:N0}"));
            report.AppendLine(Localize($"  - Estimated cost: ${_totalEstimatedCost:F4} USD", $"  - 估算成本：${_totalEstimatedCost:F4} USD"));

            LocalLogger.AppendBatchLog(report.ToString());
            LocalLogger.AppendBatchLog(Localize($"[TB Stats] lookup hits={_termHitSegmentCount}, evaluable={_termAdoptionEvaluableSegmentCount}, adopted by model={_termAdoptedSegmentCount}, hit but not adopted={_termNotAdoptedSegmentCount}",
                $"[TB Stats] 检索命中={_termHitSegmentCount}, 可判定={_termAdoptionEvaluableSegmentCount}, 模型采用={_termAdoptedSegmentCount}, 命中未采用={_termNotAdoptedSegmentCount}"));
            LocalLogger.AppendBatchLog(Localize($"[LLM Stats] retries triggered={_llmRetryTriggeredCount}, retries recovered={_llmRetryRecoveredCount}, final timeouts={_llmFinalTimeoutCount}",
                $"[LLM Stats] 重试触发={_llmRetryTriggeredCount}, 重试成功={_llmRetryRecoveredCount}, 最终超时={_llmFinalTimeoutCount}"));

            // Usage metering is wrapped on its own so that a failure there cannot stop the
            // token-usage entry below from being written.
            try
            {
                UsageMeter.RecordAiPolishBatchRun(_eligibleSegmentCount, _totalPromptTokens, _totalCompletionTokens);
            }
            catch
            {
                // Sidecar only.
            }

            try
            {
                // Stores the recorded token totals, not the budget estimates, with a local-time
                // timestamp. Any failure is swallowed because the report has already been logged.
                var tokenUsage = new FileTokenUsage
                {
                    Timestamp = DateTime.Now,
                    ProjectName = _projectName,
                    FileName = _fileName,
                    TotalSegments = _totalSegmentCount,
                    EstimatedTokens = _totalPromptTokens + _totalCompletionTokens,
                    EstimatedCost = _totalEstimatedCost
                };
                _tokenTracker.LogFileUsage(tokenUsage);
            }
            catch { }
        }

        /// <summary>
        /// Carries one segment's state from queueing through the AI response and writeback. The
        /// same segment is held both as a placeholder payload and as plain text, together with its
        /// tag maps and context hints.
        /// </summary>
        private class PendingSegment
        {
            public ISegmentPair SegmentPair;
            public string SegmentId;
            public string Tier;
            public int MatchPercent;
            public bool IsContextMatch;
            public bool IsHundredPercent;

            // Payload with internal placeholders (sent to AI)
            public string SourceText;
            public string TargetText;

            // Plain text (for exact TM lookup / equality checks)
            public string PlainSourceText;
            public string PlainTargetText;

            public string StructureHint;
            public string ContextHint;
            /// <summary>
            /// Maps placeholder identifiers to the original markup objects so tags can be restored
            /// into the target.
            /// </summary>
            public Dictionary<string, IAbstractMarkupData> TagDict;

            // tag_id → safe-name map (for reverse-replacing AI response before writeback)
            public Dictionary<string, string> TagIdMap;
            public int TagCount;
            /// <summary>
            /// The tag fingerprint of the segment, kept for comparison with the AI response.
            /// TagCount gives the number of tags alongside it.
            /// </summary>
            public IxdeVelTagFingerprint ExpectedTagFingerprint;
            public LLMResponse Response;
            public string TerminologyHint;
            /// <summary>
            /// Target terms taken from TerminologyHint. Adoption tracking skips the segment when
            /// this list is null or empty.
            /// </summary>
            public List<string> TerminologyTargets;
            public string TranslationMemoryHint;
        }

        /// <summary>
        /// Describes one translation provider URI with a role label. It is enabled for normal and
        /// concordance search unless set otherwise.
        /// </summary>
        private sealed class TranslationProviderUriCandidate
        {
            public string Role { get; set; }
            public Uri Uri { get; set; }
            public bool Enabled { get; set; } = true;
            public bool PerformNormalSearch { get; set; } = true;
            public bool PerformConcordanceSearch { get; set; } = true;
        }

        /// <summary>
        /// Pairs a file-based translation memory with its path, role and language pair for fuzzy
        /// lookups.
        /// </summary>
        private sealed class TranslationMemoryLookupSource
        {
            public string Role { get; set; }
            public string Path { get; set; }
            public LanguagePair LanguagePair { get; set; }
            public FileBasedTranslationMemory Memory { get; set; }
        }

        /// <summary>
        /// One fuzzy TM hit: source and target text, match percentage, and the role and path of the
        /// memory it came from.
        /// </summary>
        private sealed class TranslationMemoryMatchInfo
        {
            public string SourceText { get; set; }
            public string TargetText { get; set; }
            public int MatchPercent { get; set; }
            public string Role { get; set; }
            public string Path { get; set; }
        }

        private sealed partial class AcronymTokenMatch
        {
            /// <summary>
            /// An acronym token together with its start index and length in the text it was found
            /// in.
            /// </summary>
            public string Token { get; set; }
            public int StartIndex { get; set; }
            public int Length { get; set; }
        }

    }
}
