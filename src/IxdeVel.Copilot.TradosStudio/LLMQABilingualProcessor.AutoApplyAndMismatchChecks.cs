/*
 * Decides whether a QA finding may be written back into the Trados target as a tracked change, and
 * performs that write with validation and rollback. It also runs rule-based checks that compare
 * source and target plain text for numbers, dates, times, operators, currency, placeholders,
 * links, emails, paths, tags and terminology. ValidateAndMaybeApply runs a chain of gates and then
 * calls ApplyTrackedSuggestion. That method snapshots the target, rewrites it, checks tag
 * integrity, and restores the snapshot on any failure. Each mismatch check records a finding
 * through AddIssue when the extracted source and target items differ.
 */
using Sdl.Core.Globalization;
using Sdl.FileTypeSupport.Framework.BilingualApi;
using Sdl.FileTypeSupport.Framework.NativeApi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class LLMQABilingualProcessor : AbstractBilingualContentProcessor
    {
        /// <summary>
        /// Gates run in a fixed order, and the first one that fails records its SkipReason and
        /// returns. AutoApplied is reset first so that a value from an earlier pass cannot survive
        /// a skip. Severity is compared to "Critical" case-sensitively, while the workflow mode and
        /// rule source are compared case-insensitively.
        /// </summary>
        private void ValidateAndMaybeApply(QaIssue issue, PendingQaSegment segment)
        {
            issue.AutoApplied = false;
            if (!_qaSettings.AutoApplyTrackedChanges) { issue.SkipReason = "Auto-apply disabled."; return; }
            if (string.Equals(CurrentWorkflowMode(), "PureAI", StringComparison.OrdinalIgnoreCase) && !string.Equals(issue.Severity, "Critical", StringComparison.Ordinal))
            { issue.SkipReason = "Pure IxdeVel Copilot AI QA auto-applies Critical findings only."; return; }
            // This gate only affects findings whose RuleSource is LLM. Rule-based findings in
            // AllInOne mode fall through to the remaining gates.
            if (string.Equals(issue.RuleSource, "LLM", StringComparison.OrdinalIgnoreCase) && string.Equals(CurrentWorkflowMode(), "AllInOne", StringComparison.OrdinalIgnoreCase) && !string.Equals(issue.Severity, "Critical", StringComparison.Ordinal))
            { issue.SkipReason = "All-in-one mode records non-Critical AI findings for human review only."; return; }
            if (!issue.CanAutoApply) { issue.SkipReason = "LLM did not mark this issue as auto-applicable."; return; }
            if (!_qaSettings.IsSeverityAutoApplicable(issue.Severity)) { issue.SkipReason = "Severity is not allowed for auto-apply."; return; }
            // The setting is a percentage clamped to the range 0.5–1.0. For example, 30 becomes
            // 0.30 and is raised to 0.5, 85 becomes 0.85, and 150 is capped at 1.0.
            var minConfidence = Math.Max(0.5, Math.Min(1.0, _qaSettings.MinimumAutoApplyConfidence / 100.0));
            // A confidence exactly equal to the threshold passes, because only values strictly
            // below it are skipped.
            if (issue.Confidence < minConfidence) { issue.SkipReason = string.Format("Confidence {0:0.00} is below threshold {1:0.00}.", issue.Confidence, minConfidence); return; }
            ApplyTrackedSuggestion(issue, segment);
        }

        /// <summary>
        /// Writes the suggestion into the live target segment. On success, the cached texts on the
        /// PendingQaSegment are updated and the issue is marked applied. Any exception during
        /// preparation, writeback or validation is turned into a SkipReason. The only exception
        /// that escapes is a failure to roll back.
        /// </summary>
        private void ApplyTrackedSuggestion(QaIssue issue, PendingQaSegment segment)
        {
            var plainSuggestion = IxdeVelTagProtection.RemovePlaceholderMarkers(issue.SuggestedTarget ?? "");
            var currentPlain = segment.PlainTargetText ?? RemoveTagMarkers(segment.TargetText);
            // A suggestion that is blank, or equal to the current target after trimming, would
            // produce no change, so it is skipped before anything is touched.
            if (string.IsNullOrWhiteSpace(plainSuggestion) || plainSuggestion.Trim() == (currentPlain ?? "").Trim()) { issue.SkipReason = "No usable suggestion."; return; }

            int restoredTags;
            // Rebuilds tag markers around the plain suggestion, using the source and current
            // target as layout templates. restoredTags is only used for logging.
            var writableSuggestion = IxdeVelTagProtection.ReapplyTagLayoutFromBestTemplate(plainSuggestion, segment.SourceText, segment.TargetText, out restoredTags);
            if (restoredTags > 0)
            {
                LocalLogger.AppendBatchLog(string.Format("[AI QA] Auto-apply restored tag layout locally: Segment={0}, markers={1}", segment.SegmentId, restoredTags));
            }
            var sp = segment.SegmentPair; var targetSeg = sp.Target; var pairProperties = sp.Properties; var targetProperties = targetSeg.Properties;
            // These hold the snapshot used by the catch block. They start empty because a failure
            // before the snapshot leaves nothing to restore.
            List<IAbstractMarkupData> originalItems = null;
            ConfirmationLevel pairConfirmationLevel = ConfirmationLevel.Unspecified;
            ConfirmationLevel targetConfirmationLevel = ConfirmationLevel.Unspecified;
            ITranslationOrigin pairTranslationOrigin = null;
            ITranslationOrigin targetTranslationOrigin = null;
            bool targetWasMutated = false;
            string qualityFailure = null;
            try
            {
                // The author is loaded inside the try block. A config failure here is therefore
                // reported as "preparation failed; target unchanged".
                var currentUser = SettingsManager.LoadConfig().RevisionAuthor;
                // An empty target has nothing to diff against, so it is written as a plain
                // insertion. Otherwise the diff string drives tracked deletions and insertions.
                var preserveDiff = !IsPlainTargetEmpty(segment.TargetText);
                var diffString = preserveDiff ? GenerateDiffString(segment.TargetText, writableSuggestion) : null;

                // The snapshot must be taken before Clear. Translation origins are cloned so that
                // later edits by ApplyQaOriginMarker do not alter the saved copies.
                originalItems = IxdeVelTagProtection.CloneItems(targetSeg);
                pairConfirmationLevel = pairProperties.ConfirmationLevel;
                pairTranslationOrigin = (ITranslationOrigin)pairProperties.TranslationOrigin?.Clone();
                targetConfirmationLevel = targetProperties.ConfirmationLevel;
                targetTranslationOrigin = (ITranslationOrigin)targetProperties.TranslationOrigin?.Clone();
                // This is set only after the snapshot is complete and before the first mutation.
                // The catch block then restores only when a full snapshot exists.
                targetWasMutated = true;

                targetSeg.Clear();
                if (!preserveDiff)
                {
                    InsertTextWithRevision(writableSuggestion, targetSeg, currentUser, segment.TagDict);
                    LocalLogger.AppendBatchLog("[AI QA] Auto-apply used insert-only writeback for new/empty target: Segment=" + segment.SegmentId);
                }
                else
                {
                    InsertTextWithDiffRevision(diffString, targetSeg, currentUser, segment.TagDict);
                }
                // Validation runs on the segment as actually written. Literal placeholder text is
                // checked first, then the tag fingerprint is compared with the expected one. A
                // missing expected fingerprint is treated as the fingerprint of null.
                if (IxdeVelTagProtection.ContainsLiteralTagMarker(targetSeg))
                {
                    qualityFailure = "AI tag placeholder text would be written as literal text.";
                }
                else if (!(segment.ExpectedTagFingerprint ?? new IxdeVelTagFingerprint(null)).SequenceEquals(IxdeVelTagProtection.Capture(targetSeg)))
                {
                    qualityFailure = "Structural tag fingerprint changed.";
                }

                // Throwing here reuses the catch block's rollback path. qualityFailure stays set,
                // so the reason names tag validation rather than a write error.
                if (qualityFailure != null) throw new InvalidOperationException(qualityFailure);

                // The origin marker and the confirmation change happen only after validation
                // succeeds, so a rolled-back segment never carries them.
                ApplyQaOriginMarker(sp);
                TouchSegmentAfterAutoApply(sp);
                LocalLogger.AppendBatchLog("[AI QA] Auto-apply wrote tracked suggestion: Segment=" + segment.SegmentId + ", Type=" + issue.IssueType + ", Severity=" + issue.Severity + ", Old=" + LocalLogger.ToReviewSafeInline(RemoveTagMarkers(issue.Target), EstimatedQaOutputTokensPerSegment) + ", Suggested=" + LocalLogger.ToReviewSafeInline(RemoveTagMarkers(writableSuggestion), EstimatedQaOutputTokensPerSegment));
            }
            catch (Exception ex)
            {
                // Restores the content items and both sets of confirmation and origin values from
                // the snapshot.
                if (targetWasMutated)
                {
                    try
                    {
                        IxdeVelTagProtection.RestoreItems(targetSeg, originalItems);
                        pairProperties.ConfirmationLevel = pairConfirmationLevel;
                        pairProperties.TranslationOrigin = pairTranslationOrigin;
                        // When the pair and the target share one properties object, the pair
                        // restore already covered it.
                        if (!ReferenceEquals(pairProperties, targetProperties))
                        {
                            targetProperties.ConfirmationLevel = targetConfirmationLevel;
                            targetProperties.TranslationOrigin = targetTranslationOrigin;
                        }
                    }
                    catch (Exception restoreEx)
                    {
                        // A failed restore leaves the segment in an unknown state. The failure is
                        // kept in the field and rethrown, which stops the run instead of recording
                        // a skip.
                        _writebackRollbackFailure = new QaWritebackRollbackException(ex, restoreEx);
                        throw _writebackRollbackFailure;
                    }
                }
                issue.AutoApplied = false;
                // Chooses among three reasons: tag validation failure, a writeback error after
                // mutation, or a failure before any mutation.
                issue.SkipReason = qualityFailure != null
                    ? "Tag validation failed after writeback; original target restored: " + qualityFailure
                    : targetWasMutated
                        ? "Auto-apply writeback failed; original target restored: " + ex.Message
                        : "Auto-apply preparation failed; target unchanged: " + ex.Message;
                LocalLogger.AppendBatchLog("[AI QA] Auto-apply skipped: Segment=" + segment.SegmentId + ", Type=" + issue.IssueType + ", Reason=" + issue.SkipReason);
                // Returning here leaves TargetText and PlainTargetText as they were, matching the
                // restored segment.
                return;
            }
            // The cached texts are updated only on success, so later checks compare against what
            // was actually written.
            segment.TargetText = writableSuggestion; segment.PlainTargetText = IxdeVelTagProtection.RemovePlaceholderMarkers(writableSuggestion);
            issue.AutoApplied = true; issue.SkipReason = "";
        }
        /// <summary>
        /// Marks the pair's existing origin, if there is one, with auto-apply metadata. For the
        /// target, an origin is created when missing, and its type and system are overwritten.
        /// Timestamps use local time in the round-trip "o" format.
        /// </summary>
        private void ApplyQaOriginMarker(Sdl.FileTypeSupport.Framework.BilingualApi.ISegmentPair segmentPair)
        {
            if (segmentPair?.Properties?.TranslationOrigin != null)
            {
                segmentPair.Properties.TranslationOrigin.SetMetaData("AI_QA_AutoApplied", "True");
                segmentPair.Properties.TranslationOrigin.SetMetaData("AI_QA_AutoAppliedAt", DateTime.Now.ToString("o"));
            }
            var target = segmentPair?.Target?.Properties;
            if (target != null)
            {
                if (target.TranslationOrigin == null) target.TranslationOrigin = base.ItemFactory.CreateTranslationOrigin();
                target.TranslationOrigin.OriginType = "mt";
                target.TranslationOrigin.OriginSystem = "IxdeVel Copilot AI QA";
                target.TranslationOrigin.SetMetaData("AI_QA_AutoApplied", "True");
                target.TranslationOrigin.SetMetaData("AI_QA_AutoAppliedAt", DateTime.Now.ToString("o"));
            }
        }

        /// <summary>
        /// When KeepConfirmationLevel is off, the pair is set to Draft. Otherwise the level is set
        /// to a different value and then back. For example, Translated becomes Draft and then
        /// Translated again, and Draft becomes Translated and then Draft again, so the stored level
        /// ends unchanged.
        /// </summary>
        private void TouchSegmentAfterAutoApply(Sdl.FileTypeSupport.Framework.BilingualApi.ISegmentPair segmentPair)
        {
            if (segmentPair?.Properties == null) return;
            if (!_settings.KeepConfirmationLevel)
            {
                segmentPair.Properties.ConfirmationLevel = ConfirmationLevel.Draft;
                return;
            }
            var original = segmentPair.Properties.ConfirmationLevel;
            var flip = original == ConfirmationLevel.Draft ? ConfirmationLevel.Translated : ConfirmationLevel.Draft;
            segmentPair.Properties.ConfirmationLevel = flip;
            segmentPair.Properties.ConfirmationLevel = original;
        }

        /// <summary>
        /// Returns early when neither side has numbers, when QACore considers the number sets the
        /// same, or when a two-digit month-year in the source matches an expanded date in the
        /// target.
        /// </summary>
        private void CheckNumberMismatch(PendingQaSegment segment, string sourcePlain, string targetPlain)
        {
            var sourceNumbers = QACore.ExtractComparableNumbers(sourcePlain);
            var targetNumbers = QACore.ExtractComparableNumbers(targetPlain);
            if (sourceNumbers.Count == 0 && targetNumbers.Count == 0) return;
            if (QACore.HaveSameComparableNumberSet(sourcePlain, targetPlain)) return;
            if (IsLikelyMonthYearExpansionEquivalent(sourcePlain, targetPlain)) return;
            // Both lists are sorted before comparison, so a change in order alone passes, but
            // duplicate counts must match.
            if (!sourceNumbers.OrderBy(x => x).SequenceEqual(targetNumbers.OrderBy(x => x)))
            {
                // Numbers that appear only in the target are always Major. Any other mismatch is
                // Critical when IsHighRiskNumberMismatch finds risky context, and Major otherwise.
                var severity = sourceNumbers.Count == 0 && targetNumbers.Count > 0 ? "Major" : IsHighRiskNumberMismatch(sourcePlain, targetPlain) ? "Critical" : "Major";
                AddIssue(segment, "Number", severity, 0.95, "Source numbers=[" + string.Join(",", sourceNumbers) + "], target numbers=[" + string.Join(",", targetNumbers) + "]", L("Delivery blocker: numbers do not match and may affect price, dosage, dates, version numbers, or quantities. Please verify each item.", "交付硬伤：数字不一致，可能影响价格、剂量、日期、版本号或数量，请逐项核对。"), "", false, "Rule");
            }
        }

        /// <summary>
        /// Accepts a source month and two-digit year that the target writes as a full date. For
        /// example, if the month parses to 3 and ExpandTwoDigitYear(24) returns 2024, the candidate
        /// "2024-03" is looked up among the target's comparable dates. Returns true on the first
        /// match.
        /// </summary>
        private static bool IsLikelyMonthYearExpansionEquivalent(string sourcePlain, string targetPlain)
        {
            var source = sourcePlain ?? "";
            var target = targetPlain ?? "";
            if (source.Length == 0 || target.Length == 0) return false;
            var monthMatches = MonthYearTwoDigitRegex.Matches(source);
            if (monthMatches.Count == 0) return false;
            var targetDates = new HashSet<string>(QACore.ExtractComparableDates(target), StringComparer.Ordinal);
            if (targetDates.Count == 0) return false;

            foreach (Match monthMatch in monthMatches)
            {
                if (!monthMatch.Success) continue;
                int month;
                int yy;
                // Matches whose month name or year digits cannot be parsed are skipped, not
                // treated as a failure.
                if (!TryGetEnglishMonth(monthMatch.Groups["mon"].Value, out month)) continue;
                if (!int.TryParse(monthMatch.Groups["yy"].Value, out yy)) continue;
                var expandedYear = ExpandTwoDigitYear(yy);
                var candidate = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0000}-{1:00}", expandedYear, month);
                if (targetDates.Contains(candidate)) return true;
            }
            return false;
        }

        /// <summary>
        /// Source and target are joined with a newline and tested against three patterns. The first
        /// is letters followed by two or more digits, such as "ABC-123" or "v12". The second is a
        /// number with a unit or period, such as "5 mg" or "3 weeks". The third is a listed
        /// abbreviation and a digit appearing on the same line.
        /// </summary>
        private static bool IsHighRiskNumberMismatch(string sourcePlain, string targetPlain)
        {
            var text = sourcePlain + "\n" + targetPlain;
            if (System.Text.RegularExpressions.Regex.IsMatch(text, @"\b[A-Za-z]{1,12}[-_]?\d{2,}\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return true;
            if (System.Text.RegularExpressions.Regex.IsMatch(text, @"\d+(?:[.,]\d+)?\s*(?:mg|kg|g|mcg|µg|ug|ml|l|%|IU|U|day|days|week|weeks|month|months|year|years|D\d+)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return true;
            // The ".*" does not cross the newline, so the abbreviation and the digit must both be
            // in the source or both be in the target.
            if (System.Text.RegularExpressions.Regex.IsMatch(text, @"\b(?:SAE|AE|PT|SOC|ALT|AST|TBIL|ALB|TP|ADA|FVFP|DSUR)\b.*\d|\d.*\b(?:SAE|AE|PT|SOC|ALT|AST|TBIL|ALB|TP|ADA|FVFP|DSUR)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Compares the tag objects of the segment pair directly, not the plain text. The error
        /// text returned by the helper becomes the finding's evidence.
        /// </summary>
        private void CheckTagMismatch(PendingQaSegment segment)
        {
            string error;
            if (!IxdeVelTagProtection.AreSourceAndTargetTagStructuresCompatible(segment.SegmentPair, out error))
            {
                AddIssue(segment, "Tag", "Major", 0.99, error, L("Delivery blocker: the underlying Trados tag-object structure does not match and may damage file export, formatting, or placeholders.", "交付硬伤：底层 Trados 标签对象结构不一致，可能导致文件导出、格式或占位符损坏。"), "", false, "RwsBilingualApi");
            }
        }

        /// <summary>
        /// Segments without termbase targets are skipped. The check reads the tagged TargetText,
        /// not the plain text.
        /// </summary>
        private void CheckTerminology(PendingQaSegment segment)
        {
            if (segment.TerminologyTargets == null || segment.TerminologyTargets.Count == 0) return;
            if (!ContainsAnyTerminologyTarget(segment.TargetText, segment.TerminologyTargets))
            {
                AddIssue(segment, "Terminology", "Moderate", 0.82, segment.TerminologyHint, L("Terminology consistency risk: the source hit the termbase, but the target does not clearly include the recommended translation. Please align with the client terminology list.", "术语一致性风险：源文命中术语库，但译文未明显包含推荐译法，请按客户术语表统一。"), "", false, "Termbase");
            }
        }

        /// <summary>
        /// A required rule fires when the source contains its term and the target contains none of
        /// the allowed translations. One finding is recorded per failing rule.
        /// </summary>
        private void CheckTerminologyPolicies(PendingQaSegment segment, string sourcePlain, string targetPlain)
        {
            foreach (var rule in QACore.ParseTerminologyPolicyRules(_qaSettings.RequiredTerminologyPairs, true))
            {
                if (QACore.ContainsPolicyTerm(sourcePlain, rule.SourceTerm) && !QACore.ContainsAnyPolicyTerm(targetPlain, rule.TargetTerms))
                {
                    AddIssue(segment, "Terminology", "Major", 0.9, "Required term: " + rule.SourceTerm + "=>" + string.Join("/", rule.TargetTerms), L("Terminology consistency risk: the source hit a required project term, but the target does not use an allowed translation.", "术语一致性风险：源文命中项目必用术语，但译文未使用允许译法。"), "", false, "TerminologyPolicy");
                }
            }

            foreach (var rule in QACore.ParseTerminologyPolicyRules(_qaSettings.ForbiddenTerminologyPairs, false))
            {
                // A forbidden rule with a blank source term applies to every segment. Otherwise it
                // applies only when the source contains that term.
                if (!string.IsNullOrWhiteSpace(rule.SourceTerm) && !QACore.ContainsPolicyTerm(sourcePlain, rule.SourceTerm)) continue;
                // Only the first forbidden target term found is reported, so each rule adds at
                // most one finding.
                var hitTerm = rule.TargetTerms.FirstOrDefault(term => QACore.ContainsPolicyTerm(targetPlain, term));
                if (!string.IsNullOrWhiteSpace(hitTerm))
                {
                    AddIssue(segment, "Terminology", "Major", 0.92, string.IsNullOrWhiteSpace(rule.SourceTerm) ? "Forbidden term: " + hitTerm : "Forbidden term: " + rule.SourceTerm + "=>" + hitTerm, L("Terminology consistency risk: the target contains a forbidden project term or forbidden translation.", "术语一致性风险：译文包含项目禁用术语或禁用译法。"), "", false, "TerminologyPolicy");
                }
            }
        }

        /// <summary>
        /// Dates are compared in extraction order without sorting, so the same dates in a different
        /// order are flagged. Times are then checked separately through CheckPatternSet.
        /// </summary>
        private void CheckDateTimeMismatch(PendingQaSegment segment, string sourcePlain, string targetPlain)
        {
            var sourceDates = QACore.ExtractComparableDates(sourcePlain);
            var targetDates = QACore.ExtractComparableDates(targetPlain);
            if (sourceDates.Count > 0 || targetDates.Count > 0)
            {
                if (!sourceDates.SequenceEqual(targetDates)) AddIssue(segment, "Number", "Major", 0.95, "Source dates=[" + string.Join(",", sourceDates) + "], target dates=[" + string.Join(",", targetDates) + "]", L("Delivery blocker: dates do not match and may affect timelines, regulatory milestones, or version records.", "交付硬伤：日期不一致，可能影响时间线、法规节点或版本记录。"), "", false, "Rule");
            }
            // Matches times such as "9:05", "10:30:15" or "10:30 PM". CheckPatternSet trims
            // trailing punctuation and sorts the matches before comparing.
            CheckPatternSet(segment, sourcePlain, targetPlain, @"\b\d{1,2}:\d{2}(?::\d{2})?\s*(?:AM|PM|am|pm)?\b", "Number", L("Delivery blocker: times do not match. Please verify scheduling, time zones, or operation time.", "交付硬伤：时间不一致，请核对排期、时区或操作时间。"), "Major");
        }

        private void CheckOperatorMismatch(PendingQaSegment segment, string sourcePlain, string targetPlain)
        {
            // Operators are sorted ordinally on both sides, so only the multiset matters. For
            // example, "<" and ">=" in either order are equal.
            var sourceOperators = QACore.ExtractComparableOperators(sourcePlain).OrderBy(x => x, StringComparer.Ordinal).ToList();
            var targetOperators = QACore.ExtractComparableOperators(targetPlain).OrderBy(x => x, StringComparer.Ordinal).ToList();
            if (sourceOperators.Count == 0 && targetOperators.Count == 0) return;
            if (!sourceOperators.SequenceEqual(targetOperators, StringComparer.Ordinal))
            {
                AddIssue(segment, "Number", "Major", 0.94, "Source operators=[" + string.Join(",", sourceOperators) + "], target operators=[" + string.Join(",", targetOperators) + "]", L("Delivery blocker: comparison operators do not match; symbols such as <, >, <=, >=, or = may be missing or reversed.", "交付硬伤：比较符号不一致，例如 <、>、<=、>= 或 = 被遗漏或反向。"), "", false, "Rule");
            }
        }

        /// <summary>
        /// Amounts are compared in extraction order, case-insensitively, with no sorting.
        /// </summary>
        private void CheckCurrencyMismatch(PendingQaSegment segment, string sourcePlain, string targetPlain)
        {
            var sourceCurrency = QACore.ExtractComparableCurrencyAmounts(sourcePlain);
            var targetCurrency = QACore.ExtractComparableCurrencyAmounts(targetPlain);
            if (sourceCurrency.Count == 0 && targetCurrency.Count == 0) return;
            if (!sourceCurrency.SequenceEqual(targetCurrency, StringComparer.OrdinalIgnoreCase))
            {
                AddIssue(segment, "Number", "Major", 0.94, "Source currency=[" + string.Join(",", sourceCurrency) + "], target currency=[" + string.Join(",", targetCurrency) + "]", L("Delivery blocker: amounts or currencies do not match. Please verify prices, expenses, reimbursements, contract values, or package pricing.", "交付硬伤：金额或币种不一致，请核对价格、费用、报销、合同金额或套餐价格。"), "", false, "Rule");
            }
        }

        /// <summary>
        /// Matches forms such as "{0}", "%1$s", "%d", "${name}" and "[USER_ID]". Because of
        /// IgnoreCase, the bracket form also matches lowercase names. There is no early return, but
        /// two empty lists compare equal, so no finding is added.
        /// </summary>
        private void CheckPlaceholderMismatch(PendingQaSegment segment, string sourcePlain, string targetPlain)
        {
            var placeholderPattern = @"(\{\d+\}|%\d*\$?[sdfox]|%[sdfox]|\$\{[^}]+\}|\[[A-Z0-9_]+\])";
            var sourcePlaceholders = Regex.Matches(sourcePlain ?? "", placeholderPattern, RegexOptions.IgnoreCase).Cast<Match>().Select(m => m.Value).OrderBy(x => x).ToList();
            var targetPlaceholders = Regex.Matches(targetPlain ?? "", placeholderPattern, RegexOptions.IgnoreCase).Cast<Match>().Select(m => m.Value).OrderBy(x => x).ToList();
            if (!sourcePlaceholders.SequenceEqual(targetPlaceholders))
            {
                AddIssue(segment, "Tag", "Major", 0.96, "Source placeholders=[" + string.Join(",", sourcePlaceholders) + "], target placeholders=[" + string.Join(",", targetPlaceholders) + "]", L("Placeholders, variables, or formatting markers do not match.", "占位符、变量或格式化标记不一致。"), "", false, "Rule");
            }
        }

        /// <summary>
        /// URLs and emails go through CheckListSet with different issue types and evidence labels.
        /// Paths use their own check with Moderate severity.
        /// </summary>
        private void CheckUrlEmailPathMismatch(PendingQaSegment segment, string sourcePlain, string targetPlain)
        {
            CheckListSet(segment, QACore.ExtractComparableUrls(sourcePlain), QACore.ExtractComparableUrls(targetPlain), "URL", L("Delivery blocker: links do not match. Please verify whether any link was omitted, truncated, or replaced incorrectly.", "交付硬伤：链接不一致，请确认链接是否遗漏、截断或替换错误。"), "Major", "urls");
            CheckListSet(segment, QACore.ExtractComparableEmails(sourcePlain), QACore.ExtractComparableEmails(targetPlain), "Other", L("Delivery blocker: email addresses do not match. Please verify that customer support, contact, or system-notification addresses were not altered by mistake.", "交付硬伤：邮箱地址不一致，请确认客户支持邮箱、联系人或系统通知地址没有被误改。"), "Major", "emails");
            CheckFilePathMismatch(segment, sourcePlain, targetPlain);
        }

        /// <summary>
        /// Paths are sorted and compared case-insensitively, so "C:\Data" and "c:\data" match.
        /// </summary>
        private void CheckFilePathMismatch(PendingQaSegment segment, string sourcePlain, string targetPlain)
        {
            var sourcePaths = QACore.ExtractComparableFilePaths(sourcePlain).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            var targetPaths = QACore.ExtractComparableFilePaths(targetPlain).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            if (!sourcePaths.SequenceEqual(targetPaths, StringComparer.OrdinalIgnoreCase))
            {
                AddIssue(segment, "Other", "Moderate", 0.95, "Source paths=[" + string.Join(",", sourcePaths) + "], target paths=[" + string.Join(",", targetPaths) + "]", L("File paths do not match.", "文件路径不一致。"), "", false, "Rule");
            }
        }

        /// <summary>
        /// Trailing periods, commas, semicolons and colons are trimmed from each match, so "10:30."
        /// and "10:30" compare equal. Items are sorted with the default comparer and compared
        /// case-sensitively.
        /// </summary>
        private void CheckPatternSet(PendingQaSegment segment, string sourcePlain, string targetPlain, string pattern, string issueType, string explanation, string severity, RegexOptions options = RegexOptions.None)
        {
            var sourceItems = Regex.Matches(sourcePlain ?? "", pattern, options).Cast<Match>().Select(m => m.Value.TrimEnd('.', ',', ';', ':')).OrderBy(x => x).ToList();
            var targetItems = Regex.Matches(targetPlain ?? "", pattern, options).Cast<Match>().Select(m => m.Value.TrimEnd('.', ',', ';', ':')).OrderBy(x => x).ToList();
            if (!sourceItems.SequenceEqual(targetItems))
            {
                AddIssue(segment, issueType, severity, 0.95, "Source=[" + string.Join(",", sourceItems) + "], target=[" + string.Join(",", targetItems) + "]", explanation, "", false, "Rule");
            }
        }

        /// <summary>
        /// A null list is treated as empty. Both lists are sorted and compared case-insensitively.
        /// evidenceLabel is inserted into the message, as in "Source urls=[...]".
        /// </summary>
        private void CheckListSet(PendingQaSegment segment, List<string> sourceItems, List<string> targetItems, string issueType, string explanation, string severity, string evidenceLabel)
        {
            var sourceList = (sourceItems ?? new List<string>()).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            var targetList = (targetItems ?? new List<string>()).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            if (!sourceList.SequenceEqual(targetList, StringComparer.OrdinalIgnoreCase))
            {
                AddIssue(segment, issueType, severity, 0.95, "Source " + evidenceLabel + "=[" + string.Join(",", sourceList) + "], target " + evidenceLabel + "=[" + string.Join(",", targetList) + "]", explanation, "", false, "Rule");
            }
        }
    }
}
