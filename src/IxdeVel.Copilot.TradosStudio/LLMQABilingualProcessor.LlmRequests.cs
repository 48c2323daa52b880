/*
 * Builds the model requests for AI QA, sends them through SendLlmBatchesInParallel and folds the
 * JSON replies back into QA results. Segment QA serializes pending segments with their neighbours,
 * then ParseLlmIssues turns each reply into new QaIssue objects that are validated, added and
 * cached. Rule-finding review sends existing non-LLM issues under ids of the form issue-N, where N
 * is the issue's position in one filtered list, and ParseRuleIssueReviews writes triage fields
 * back onto those same issues. A failed batch is resent once, in smaller chunks and one request at
 * a time. The methods share _pendingSegments for context and update the counters _llmBatchCount,
 * _ruleAiReviewBatchCount and _llmErrorCount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Sdl.Core.Settings;
using Sdl.FileTypeSupport.Framework.BilingualApi;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class LLMQABilingualProcessor : AbstractBilingualContentProcessor
    {
        /// <summary>
        /// Resends the segments of a failed batch in chunks of at most two, one request at a time;
        /// a chunk that fails again is registered as a failure and is not retried further. For
        /// example, 5 segments give chunks of 2, 2 and 1, so 3 requests.
        /// </summary>
        private void RetryLlmQaBatch(string systemPrompt, List<PendingQaSegment> segments, int originalBatchIndex)
        {
            // Checked before any request is built, so a canceled task sends nothing more.
            if (IsCancellationRequested)
            {
                LocalLogger.AppendBatchLog(string.Format("[AI QA] Retry skipped because task was canceled: originalBatch={0}", originalBatchIndex));
                return;
            }

            if (segments == null || segments.Count == 0)
            {
                return;
            }

            // Segments is non-empty at this point, so the size is 1 for a single segment and 2
            // otherwise.
            var retryBatchSize = Math.Max(1, Math.Min(2, segments.Count));
            var workItems = new List<LlmBatchWorkItem>();
            for (var offset = 0; offset < segments.Count; offset += retryBatchSize)
            {
                var retrySegments = segments.Skip(offset).Take(retryBatchSize).ToList();
                // Index is 1-based within this retry only, so failure labels read like "Retry
                // batch 3.2" for the second chunk of original batch 3.
                workItems.Add(new LlmBatchWorkItem
                {
                    Index = workItems.Count + 1,
                    Segments = retrySegments,
                    Payload = BuildUserPayload(retrySegments)
                });
            }

            LocalLogger.AppendBatchLog(string.Format("[AI QA] LLM batch retry: originalBatch={0}, segments={1}, retryBatchSize={2}, requests={3}, parallel=1", originalBatchIndex, segments.Count, retryBatchSize, workItems.Count));

            // A parallel limit of 1 sends the chunks one after another; ordering by Index keeps
            // results processed in chunk order.
            foreach (var item in SendLlmBatchesInParallel(systemPrompt, workItems, 1).OrderBy(r => r.Index))
            {
                // Every retry request is counted, including the ones that fail.
                _llmBatchCount++;
                if (item.Response == null || !item.Response.IsSuccess)
                {
                    // The segments of this chunk end with no model result.
                    RegisterLlmFailure(string.Format("Retry batch {0}.{1}", originalBatchIndex, item.Index), item.Response, item.ElapsedMilliseconds);
                    continue;
                }

                TrackTokenUsage(item.Response);
                // Passing the chunk's own segments means the reply may only report issues for
                // those segment ids.
                ParseLlmIssues(item.Response.Content, item.Segments);
            }
        }

        /// <summary>
        /// The reply shape {"issues":[...]} and the field names requested here are what
        /// ParseLlmIssues reads, so any renaming must be made in both places. The assessment
        /// language, target language and project constraints are appended last.
        /// </summary>
        private string BuildSystemPrompt()
        {
            var sb = new StringBuilder();
            sb.AppendLine("You are a professional localization QA reviewer for Trados bilingual files.");
            sb.AppendLine("Only report clear translation quality issues with direct evidence. Do not report subjective improvements when the target is acceptable.");
            sb.AppendLine("Calibrate severity for professional localization delivery: use Critical only for safety/legal/regulatory/factual value reversals or delivery blockers; use Major for meaning loss that affects user action or customer requirements; use Moderate/Minor for localized quality issues that do not block understanding.");
            sb.AppendLine("Return JSON only. Do not use Markdown.");
            sb.AppendLine("Allowed severities:");
            sb.AppendLine("Critical: reversed meaning or a safety, legal, regulatory, factual, severe reputational, personal-injury, or property-risk issue.");
            sb.AppendLine("Major: affects understanding of core functionality or key information and may lead to difficult product use or incorrect action.");
            sb.AppendLine("Moderate: non-critical issue that affects user experience but does not block main functionality or understanding.");
            sb.AppendLine("Minor: small issue with little or no impact on understanding or use.");
            sb.AppendLine("Other: a change introduced by the target worsens quality or provides no improvement.");
            sb.AppendLine("Allowed issueType values: Mistranslation, Omission, Addition, Terminology, Consistency, Style, Grammar, Other.");
            sb.AppendLine("For each issue, include segmentId, issueType, severity, confidence, evidence, explanation, suggestedTarget, canAutoApply.");
            sb.AppendLine("suggestedTarget must be plain target-language text only. The plugin restores inline formatting and Trados tags locally after model output.");
            sb.AppendLine("canAutoApply means the suggestedTarget is suitable to write as a tracked-change suggestion for human review, not a silent final replacement.");
            sb.AppendLine("If there are no issues, return {\"issues\":[]}.");
            // ParseLlmIssues also drops hard-rule issue types on its own, so this instruction is
            // not the only filter.
            sb.AppendLine("Do not report hard-rule-only findings. Tags, empty target, source-equals-target, numeric/date/unit/currency/operator mismatches, whitespace, length, and basic punctuation are handled by local or Trados native verification.");
            sb.AppendLine("Review in this order:");
            sb.AppendLine("1. Negation, polarity, patient-safety or factual direction changes.");
            sb.AppendLine("2. Omissions, additions, and mistranslations that change meaning.");
            sb.AppendLine("3. Terminology, named entities, and approved project vocabulary.");
            sb.AppendLine("4. Style, grammar, and naturalness only when there is direct evidence that the target is unacceptable, misleading, or violates the provided style constraints.");
            sb.AppendLine("Suppress terminology false positives when the target uses an approved inflected form, transliteration, acronym, brand-preserving form, or locale-appropriate variant with the same meaning.");
            sb.AppendLine("Respect target-language conventions for word order, punctuation spacing, date formatting, capitalization, honorifics, units, and number separators; do not force source-language form when the value and meaning are preserved.");
            sb.AppendLine("Numeric, date, unit, punctuation, and formatting evidence may support a semantic issue, but do not create direct Number/Tag/Punctuation/Untranslated findings.");
            sb.AppendLine("Do not invent context that is not present in the source/target pair.");
            sb.AppendLine("When previousTarget/nextTarget are provided, use them as neighboring segment context. Do not report a punctuation-only issue when a target segment intentionally ends with a comma or semicolon to continue into the next target segment unless it creates a clear grammar or meaning error.");
            sb.AppendLine("Do not suggest style-only rewrites, tone polishing, or optional rephrasing.");
            sb.AppendLine("Auto-apply suggestions must be conservative: canAutoApply=true only for clear, localized semantic or terminology fixes that preserve numbers, terminology and meaning.");
            sb.AppendLine(BuildAssessmentLanguageInstruction());
            sb.AppendLine("Target language: " + _targetLanguage);
            sb.AppendLine("Project constraints from IxdeVel Copilot AI QA settings:");
            // A blank custom prompt is replaced by a fixed sentence, so the constraints section is
            // never empty.
            sb.AppendLine(string.IsNullOrWhiteSpace(_qaSettings.CustomPrompt) ? "No extra constraints." : _qaSettings.CustomPrompt);
            return sb.ToString();
        }

        private string CurrentWorkflowMode()
        {
            return LLMQAWorkflowModes.Normalize(_qaSettings.WorkflowMode);
        }

        /// <summary>
        /// Rule QA runs when it is enabled and the normalized mode is anything other than PureAI.
        /// </summary>
        private bool ShouldRunRuleQa()
        {
            return _qaSettings.RunRuleChecks && !string.Equals(CurrentWorkflowMode(), "PureAI", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Per-segment model QA runs only in the PureAI and AllInOne modes, and only when LLM
        /// checks are on.
        /// </summary>
        private bool ShouldRunSegmentLlmQa()
        {
            var mode = CurrentWorkflowMode();
            return _qaSettings.RunLlmChecks && (string.Equals(mode, "PureAI", StringComparison.OrdinalIgnoreCase) || string.Equals(mode, "AllInOne", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Needs both LLM checks and the review option, and the F8RuleQA or AllInOne mode, so
        /// PureAI never reviews rule findings.
        /// </summary>
        private bool ShouldRunRuleIssueAiReview()
        {
            var mode = CurrentWorkflowMode();
            return _qaSettings.RunLlmChecks && _qaSettings.EnableAiReviewOfRuleIssues && (string.Equals(mode, "F8RuleQA", StringComparison.OrdinalIgnoreCase) || string.Equals(mode, "AllInOne", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Serializes one JSON object holding the target language, file name and one entry per
        /// segment. MaxJsonLength is raised to int.MaxValue so that large batches stay within
        /// JavaScriptSerializer's length limit.
        /// </summary>
        private string BuildUserPayload(List<PendingQaSegment> batch)
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var payload = new
            {
                targetLanguage = _targetLanguage,
                file = _fileName,
                segments = batch.Select(s =>
                {
                    var segmentId = s.SegmentId;
                    var out_confirmation_level = s.ConfirmationLevel;
                    // Plain text is preferred, and the tag-stripped tagged text is the fallback;
                    // both sides are cut to MaxSegmentChars.
                    var source = Truncate(s.PlainSourceText ?? RemoveTagMarkers(s.SourceText), _qaSettings.MaxSegmentChars);
                    var target = Truncate(s.PlainTargetText ?? RemoveTagMarkers(s.TargetText), _qaSettings.MaxSegmentChars);
                    // With context off, the four neighbour fields are sent as empty strings, so
                    // every entry keeps the same keys. Neighbour text is capped by
                    // TermSearchSourceMaxChars rather than by MaxSegmentChars.
                    var previousSource = _settings.UseContext ? Truncate(GetNeighborText(s, -1, true), TermSearchSourceMaxChars) : "";
                    var previousTarget = _settings.UseContext ? Truncate(GetNeighborText(s, -1, false), TermSearchSourceMaxChars) : "";
                    var nextSource = _settings.UseContext ? Truncate(GetNeighborText(s, 1, true), TermSearchSourceMaxChars) : "";
                    var nextTarget = _settings.UseContext ? Truncate(GetNeighborText(s, 1, false), TermSearchSourceMaxChars) : "";
                    // A missing hint becomes "", and the hint is blanked entirely when terminology
                    // is not included in the prompt.
                    var terminologyHint = _qaSettings.IncludeTerminologyInPrompt ? (s.TerminologyHint ?? "") : "";
                    // The model must echo id back as segmentId, and ParseLlmIssues matches it
                    // exactly against this batch's SegmentId values.
                    return new
                    {
                        id = segmentId,
                        confirmation = out_confirmation_level,
                        pairedSource = source,
                        pairedTarget = target,
                        previousSource,
                        previousTarget,
                        nextSource,
                        nextTarget,
                        terminology = terminologyHint
                    };
                }).ToList()
            };

            return serializer.Serialize(payload);
        }

        /// <summary>
        /// Returns "" when there is no neighbour. It strips the tagged SourceText or TargetText
        /// instead of using the plain-text fields.
        /// </summary>
        private string GetNeighborText(PendingQaSegment segment, int offset, bool source)
        {
            var neighbor = GetNeighborSegment(segment, offset);
            if (neighbor == null)
            {
                return "";
            }

            return RemoveTagMarkers(source ? neighbor.SourceText : neighbor.TargetText);
        }

        /// <summary>
        /// Finds a neighbour by its position in _pendingSegments, so "previous" and "next" follow
        /// the list order. An offset of 0 or a null segment yields null.
        /// </summary>
        private PendingQaSegment GetNeighborSegment(PendingQaSegment segment, int offset)
        {
            if (segment == null || offset == 0)
            {
                return null;
            }

            // IndexOf is tried first; if the instance is not found, a matching SegmentId (ordinal)
            // is used, and the first of any duplicates wins.
            var index = _pendingSegments.IndexOf(segment);
            if (index < 0)
            {
                index = _pendingSegments.FindIndex(item => string.Equals(item.SegmentId, segment.SegmentId, StringComparison.Ordinal));
            }

            // For example, index 0 with offset -1 gives -1, and the last index with offset 1 gives
            // Count; both return null.
            var neighborIndex = index + offset;
            if (index < 0 || neighborIndex < 0 || neighborIndex >= _pendingSegments.Count)
            {
                return null;
            }

            return _pendingSegments[neighborIndex];
        }

        /// <summary>
        /// Returns the first pending segment whose id matches ordinally, or null when none does.
        /// </summary>
        private PendingQaSegment FindPendingSegment(string segmentId)
        {
            return _pendingSegments.FirstOrDefault(item => string.Equals(item.SegmentId, segmentId, StringComparison.Ordinal));
        }

        /// <summary>
        /// Asks the model to triage existing rule findings without removing any of them. It stops
        /// early on cancellation, a missing client, no findings, or a refused budget.
        /// </summary>
        private void RunAiReviewOfRuleIssues()
        {
            if (IsCancellationRequested)
            {
                LocalLogger.AppendBatchLog("[AI QA] Cancellation requested before rule issue AI review; skipped model review.");
                return;
            }

            if (_llmClient == null)
            {
                LocalLogger.AppendBatchLog("[AI QA] Rule issue AI review skipped: API client is unavailable.");
                return;
            }

            // The positions in this list become the issue ids sent to the model, and replies are
            // mapped back through the same list, so it must not be reordered between sending and
            // parsing.
            var ruleIssues = _issues.Where(issue => issue != null && !string.Equals(issue.RuleSource, "LLM", StringComparison.OrdinalIgnoreCase)).ToList();
            if (ruleIssues.Count == 0)
            {
                LocalLogger.AppendBatchLog("[AI QA] Rule issue AI review skipped: no rule findings.");
                return;
            }

            // Batch size is clamped to 3..10 and parallelism to 1..8. For example, 23 findings
            // with a batch size of 10 give ceil(2.3) = 3 requests.
            var batchSize = Math.Max(3, Math.Min(10, _qaSettings.AiReviewIssueBatchSize));
            var maxParallel = Math.Max(1, Math.Min(8, _qaSettings.MaxParallelLlmRequests));
            var estimatedBatches = (int)Math.Ceiling(ruleIssues.Count / (double)batchSize);
            LocalLogger.AppendBatchLog(string.Format("[AI QA] Rule issue AI review: findings={0}, batchSize={1}, maxParallelRequests={2}, estimatedRequests={3}", ruleIssues.Count, batchSize, maxParallel, estimatedBatches));

            // The budget estimate is the finding count times EstimatedRuleReviewTokensPerIssue; if
            // it is refused, no request is sent.
            if (!ShouldContinueForBudget("AI QA rule review", ruleIssues.Count * EstimatedRuleReviewTokensPerIssue))
            {
                return;
            }

            var workItems = new List<LlmBatchWorkItem>();
            // Both maps are keyed by the 1-based work-item index and record where its slice starts
            // and how long it is, so a failed batch can be resent over exactly the same findings.
            var workItemBaseIndexMap = new Dictionary<int, int>();
            var workItemCountMap = new Dictionary<int, int>();
            var systemPrompt = BuildRuleIssueReviewSystemPrompt();
            for (var offset = 0; offset < ruleIssues.Count; offset += batchSize)
            {
                var issues = ruleIssues.Skip(offset).Take(batchSize).ToList();
                var workItemIndex = workItems.Count + 1;
                workItemBaseIndexMap[workItemIndex] = offset;
                workItemCountMap[workItemIndex] = issues.Count;
                workItems.Add(new LlmBatchWorkItem
                {
                    Index = workItemIndex,
                    Payload = BuildRuleIssueReviewPayload(issues, offset)
                });
            }

            var results = SendLlmBatchesInParallel(systemPrompt, workItems, maxParallel);
            // Cancellation after sending discards every result, including successful ones, and
            // skips all retries.
            if (IsCancellationRequested)
            {
                LocalLogger.AppendBatchLog("[AI QA] Cancellation requested after rule issue AI review; skipped result handling and retries.");
                return;
            }

            foreach (var item in results.OrderBy(r => r.Index))
            {
                _ruleAiReviewBatchCount++;
                if (item.Response == null || !item.Response.IsSuccess)
                {
                    RegisterLlmFailure(string.Format("Rule issue AI review batch {0}", item.Index), item.Response, item.ElapsedMilliseconds);
                    // Only indexes created above have slice data, so only those batches are
                    // retried.
                    if (workItemBaseIndexMap.ContainsKey(item.Index) && workItemCountMap.ContainsKey(item.Index))
                    {
                        RetryRuleIssueReviewBatch(systemPrompt, ruleIssues, workItemBaseIndexMap[item.Index], workItemCountMap[item.Index]);
                    }
                    continue;
                }

                TrackTokenUsage(item.Response);
                // The whole ruleIssues list is passed because the returned ids are global indexes.
                ParseRuleIssueReviews(item.Response.Content, ruleIssues);
            }
        }

        /// <summary>
        /// Resends the slice [baseIndex, baseIndex + count) in chunks of at most three, serially.
        /// For example, baseIndex 20 and count 10 give chunks 20-22, 23-25, 26-28 and 29.
        /// </summary>
        private void RetryRuleIssueReviewBatch(string systemPrompt, List<QaIssue> allRuleIssues, int baseIndex, int count)
        {
            if (IsCancellationRequested)
            {
                LocalLogger.AppendBatchLog(string.Format("[AI QA] Rule issue AI review retry skipped because task was canceled: baseIndex={0}", baseIndex));
                return;
            }

            var retryBatchSize = Math.Max(1, Math.Min(3, count));
            var workItems = new List<LlmBatchWorkItem>();
            for (var offset = 0; offset < count; offset += retryBatchSize)
            {
                // Offsets stay below count, so no chunk reaches past the original batch's slice.
                var issues = allRuleIssues.Skip(baseIndex + offset).Take(retryBatchSize).ToList();
                workItems.Add(new LlmBatchWorkItem
                {
                    Index = workItems.Count + 1,
                    Payload = BuildRuleIssueReviewPayload(issues, baseIndex + offset)
                });
            }

            LocalLogger.AppendBatchLog(string.Format("[AI QA] Rule issue AI review retry: baseIndex={0}, findings={1}, retryBatchSize={2}, requests={3}", baseIndex, count, retryBatchSize, workItems.Count));
            foreach (var item in SendLlmBatchesInParallel(systemPrompt, workItems, 1).OrderBy(r => r.Index))
            {
                _ruleAiReviewBatchCount++;
                if (item.Response == null || !item.Response.IsSuccess)
                {
                    RegisterLlmFailure(string.Format("Rule issue AI review retry batch {0}", item.Index), item.Response, item.ElapsedMilliseconds);
                    // A failed retry chunk leaves its findings without AI review fields.
                    continue;
                }

                TrackTokenUsage(item.Response);
                ParseRuleIssueReviews(item.Response.Content, allRuleIssues);
            }
        }

        /// <summary>
        /// The JSON shape given here (reviews, issueId, status, severity, explanation,
        /// suggestedTarget) is what ParseRuleIssueReviews reads.
        /// </summary>
        private string BuildRuleIssueReviewSystemPrompt()
        {
            var sb = new StringBuilder();
            sb.AppendLine("You review deterministic QA findings from Trados/Xbench-style rules.");
            sb.AppendLine("Important: do not delete or suppress any rule finding. Human reviewers must still see the original rule finding.");
            sb.AppendLine("Your job is to add a triage opinion only: valid, needsHumanReview, or likelyFalsePositive.");
            sb.AppendLine("Return JSON only: {\"reviews\":[{\"issueId\":\"...\",\"status\":\"valid|needsHumanReview|likelyFalsePositive\",\"severity\":\"Critical|Major|Moderate|Minor|Other\",\"explanation\":\"...\",\"suggestedTarget\":\"...\"}]}");
            sb.AppendLine("Use likelyFalsePositive only when the rule is clearly over-literal, for example month names translated to numeric months or source spelled-out numbers translated to digits.");
            sb.AppendLine("Use needsHumanReview when context is insufficient or the issue may be real.");
            sb.AppendLine(BuildAssessmentLanguageInstruction());
            sb.AppendLine("Target language: " + _targetLanguage);
            sb.AppendLine("Project constraints:");
            sb.AppendLine(string.IsNullOrWhiteSpace(_qaSettings.CustomPrompt) ? "No extra constraints." : _qaSettings.CustomPrompt);
            return sb.ToString();
        }

        /// <summary>
        /// Returns English for the English mode, or the custom text when the Custom mode has a
        /// non-blank instruction. Every other case, including Custom with blank text, falls back to
        /// Simplified Chinese.
        /// </summary>
        private string BuildAssessmentLanguageInstruction()
        {
            var mode = LLMQAAssessmentLanguageModes.Normalize(_qaSettings.AssessmentLanguageMode);
            if (mode == "English")
            {
                return "Write evidence, explanation, and AI review explanations in English. Keep suggestedTarget in the actual target language.";
            }

            if (mode == "Custom")
            {
                var custom = (_qaSettings.CustomAssessmentLanguageInstruction ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(custom))
                {
                    return "Write evidence, explanation, and AI review explanations according to this language/style instruction: " + custom + " Keep suggestedTarget in the actual target language.";
                }
            }

            return "Write evidence, explanation, and AI review explanations in Simplified Chinese. Keep suggestedTarget in the actual target language.";
        }

        /// <summary>
        /// Custom always shows the trimmed instruction, which may be empty, giving "Custom: ".
        /// </summary>
        private string BuildAssessmentLanguageDisplay()
        {
            var mode = LLMQAAssessmentLanguageModes.Normalize(_qaSettings.AssessmentLanguageMode);
            if (mode == "Custom")
            {
                return "Custom: " + (_qaSettings.CustomAssessmentLanguageInstruction ?? "").Trim();
            }

            return mode;
        }

        /// <summary>
        /// Gives each finding an id built from baseIndex plus its position in the list. For
        /// example, with baseIndex 10 the third finding is sent as issue-12.
        /// </summary>
        private string BuildRuleIssueReviewPayload(List<QaIssue> issues, int baseIndex)
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var payload = new
            {
                targetLanguage = _targetLanguage,
                file = _fileName,
                issues = issues.Select((issue, offset) =>
                {
                    var index = baseIndex + offset;
                    return new
                    {
                        issueId = BuildIssueReviewId(index),
                        segmentId = issue.SegmentId,
                        issueType = issue.IssueType,
                        severity = issue.Severity,
                        ruleSource = issue.RuleSource,
                        pairedSource = Truncate(RemoveTagMarkers(issue.Source), _qaSettings.MaxSegmentChars),
                        pairedTarget = Truncate(RemoveTagMarkers(issue.Target), _qaSettings.MaxSegmentChars),
                        previousSource = _settings.UseContext ? Truncate(GetNeighborText(FindPendingSegment(issue.SegmentId), -1, true), TermSearchSourceMaxChars) : "",
                        previousTarget = _settings.UseContext ? Truncate(GetNeighborText(FindPendingSegment(issue.SegmentId), -1, false), TermSearchSourceMaxChars) : "",
                        nextSource = _settings.UseContext ? Truncate(GetNeighborText(FindPendingSegment(issue.SegmentId), 1, true), TermSearchSourceMaxChars) : "",
                        nextTarget = _settings.UseContext ? Truncate(GetNeighborText(FindPendingSegment(issue.SegmentId), 1, false), TermSearchSourceMaxChars) : "",
                        evidence = Truncate(issue.Evidence, 1200),
                        explanation = Truncate(issue.Explanation, 800)
                    };
                }).ToList()
            };

            return serializer.Serialize(payload);
        }

        /// <summary>
        /// Writes the model's triage onto existing issues and never adds or removes any. A missing
        /// or empty reviews array returns silently, unknown or out-of-range ids are skipped, and a
        /// repeated id overwrites the earlier review.
        /// </summary>
        private void ParseRuleIssueReviews(string content, List<QaIssue> ruleIssues)
        {
            try
            {
                var obj = DeserializeJsonObjectWithRepair(content);
                if (obj == null || !obj.ContainsKey("reviews"))
                {
                    return;
                }

                var reviewsObj = obj["reviews"];
                var reviews = ToObjectList(reviewsObj);
                if (reviews.Count == 0)
                {
                    return;
                }

                var applied = 0;
                foreach (var item in reviews)
                {
                    var dict = item as Dictionary<string, object>;
                    if (dict == null)
                    {
                        continue;
                    }

                    // An unparsable id gives -1, and the range check then skips it.
                    var issueIndex = ParseIssueReviewIndex(GetString(dict, "issueId"));
                    if (issueIndex < 0 || issueIndex >= ruleIssues.Count)
                    {
                        continue;
                    }

                    var issue = ruleIssues[issueIndex];
                    // Any status other than valid or likelyFalsePositive is stored as
                    // needsHumanReview.
                    issue.AiReviewStatus = NormalizeAiReviewStatus(GetString(dict, "status"));
                    issue.AiReviewSeverity = NormalizeSeverity(GetString(dict, "severity"));
                    issue.AiReviewExplanation = GetString(dict, "explanation");
                    issue.AiReviewSuggestedTarget = GetString(dict, "suggestedTarget");
                    applied++;
                }

                LocalLogger.AppendBatchLog(string.Format("[AI QA] Rule issue AI review parsed={0}, applied={1}", reviews.Count, applied));
            }
            catch (Exception ex)
            {
                // A parse failure counts as an LLM error and logs at most 300 characters of the
                // content; reviews applied before the exception stay in place.
                _llmErrorCount++;
                LocalLogger.AppendBatchLog("[AI QA] Rule issue AI review JSON parse failed: " + ex.Message + "; content=" + LocalLogger.ToReviewSafeInline(content, 300));
            }
        }

        /// <summary>
        /// This format must match the pattern in ParseIssueReviewIndex.
        /// </summary>
        private static string BuildIssueReviewId(int issueIndex)
        {
            return "issue-" + issueIndex;
        }

        private static int ParseIssueReviewIndex(string issueId)
        {
            // The pattern is unanchored and case-insensitive, so the first issue-<digits> anywhere
            // is taken; "Issue-07" gives 7. A digit run too large for int fails TryParse and gives
            // -1.
            var match = Regex.Match(issueId ?? "", @"issue-(\d+)", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return -1;
            }

            int index;
            return int.TryParse(match.Groups[1].Value, out index) ? index : -1;
        }

        /// <summary>
        /// Trims the input and compares case-insensitively; null, blank or unknown values all map
        /// to needsHumanReview.
        /// </summary>
        private static string NormalizeAiReviewStatus(string status)
        {
            var value = (status ?? "").Trim();
            if (string.Equals(value, "valid", StringComparison.OrdinalIgnoreCase))
            {
                return "valid";
            }
            if (string.Equals(value, "likelyFalsePositive", StringComparison.OrdinalIgnoreCase))
            {
                return "likelyFalsePositive";
            }

            return "needsHumanReview";
        }

        /// <summary>
        /// Counts a reply that does not meet the expected contract as an LLM error and logs a
        /// shortened copy of its content.
        /// </summary>
        private void RegisterLlmProtocolFailure(string reason, string content)
        {
            _llmErrorCount++;
            LocalLogger.AppendBatchLog("[AI QA] Model response did not cover its batch: " + reason + "; content=" + LocalLogger.ToReviewSafeInline(content, 300));
        }

        /// <summary>
        /// Parses strictly: the first malformed entry stops the loop and records a protocol
        /// failure. Issues added from earlier entries of the same reply remain.
        /// </summary>
        private void ParseLlmIssues(string content, List<PendingQaSegment> batch)
        {
            try
            {
                var obj = DeserializeJsonObjectWithRepair(content);
                // Unlike the rule-review parser, a missing issues key counts as a failure rather
                // than an empty result.
                if (obj == null || !obj.TryGetValue("issues", out var issuesObj))
                {
                    RegisterLlmProtocolFailure("missing required issues array", content);
                    return;
                }

                // Strings and dictionaries are enumerable too, so they are excluded explicitly; an
                // object or string in place of an array is rejected.
                if (!(issuesObj is System.Collections.IEnumerable) || issuesObj is string || issuesObj is System.Collections.IDictionary)
                {
                    RegisterLlmProtocolFailure("issues is not an array", content);
                    return;
                }

                var items = ToObjectList(issuesObj);
                if (items.Count == 0)
                {
                    // An empty array is the expected "no issues" reply and is not counted as an
                    // error.
                    LocalLogger.AppendBatchLog("[AI QA] LLM issues parsed=0; valid empty result.");
                    return;
                }

                var added = 0;
                // ToDictionary throws on a repeated SegmentId in the batch, and the general catch
                // below turns that into a protocol failure.
                var batchById = batch.ToDictionary(s => s.SegmentId, s => s);
                foreach (var item in items)
                {
                    if (!(item is Dictionary<string, object> dict))
                    {
                        RegisterLlmProtocolFailure("issue entry is not an object", content);
                        return;
                    }

                    var segmentId = GetString(dict, "segmentId");
                    // The id must be in this batch under the dictionary's default ordinal string
                    // comparison; an id from another batch aborts the parse.
                    if (string.IsNullOrWhiteSpace(segmentId) || !batchById.ContainsKey(segmentId))
                    {
                        RegisterLlmProtocolFailure("issue entry does not identify a segment in its batch", content);
                        return;
                    }

                    var segment = batchById[segmentId];
                    // Source and Target come from the segment's tagged texts, not from the model.
                    // Placeholder markers are stripped from the suggestion, and confidence is
                    // derived from the normalized severity.
                    var issue = new QaIssue
                    {
                        SegmentId = segmentId,
                        FileName = _fileName,
                        Source = segment.SourceText,
                        Target = segment.TargetText,
                        IssueType = NormalizeIssueType(GetString(dict, "issueType")),
                        Severity = NormalizeSeverity(GetString(dict, "severity")),
                        Confidence = GetConfidence(dict, NormalizeSeverity(GetString(dict, "severity"))),
                        Evidence = GetString(dict, "evidence"),
                        Explanation = GetString(dict, "explanation"),
                        SuggestedTarget = IxdeVelTagProtection.RemovePlaceholderMarkers(GetString(dict, "suggestedTarget")),
                        CanAutoApply = GetBool(dict, "canAutoApply"),
                        RuleSource = "LLM"
                    };

                    // Filters run in a fixed order: hard-rule types, then issues contradicted by
                    // the segment, then suppressed issues. Only issues that pass all three are
                    // validated, added and cached.
                    if (IsHardRuleOnlyLlmIssueType(issue.IssueType))
                    {
                        LocalLogger.AppendBatchLog("[AI QA] Dropped hard-rule LLM issue: Segment=" + segmentId + ", Type=" + issue.IssueType);
                        continue;
                    }

                    if (!IsLlmIssueStillApplicable(issue, segment))
                    {
                        LocalLogger.AppendBatchLog("[AI QA] Dropped contradicted LLM issue: Segment=" + segmentId + ", Type=" + issue.IssueType + ", Evidence=" + LocalLogger.ToReviewSafeInline(issue.Evidence, EstimatedQaOutputTokensPerSegment));
                        continue;
                    }

                    if (IsSuppressedIssue(issue))
                    {
                        RecordSuppressedIssue(issue);
                        continue;
                    }

                    // Validation runs before the issue is added.
                    ValidateAndMaybeApply(issue, segment);
                    AddIssueObject(issue);

                    // Only accepted issues are cached under the segment's key; the stored entry is
                    // the result of CloneIssueForSegment rather than the added instance.
                    var cacheKey = BuildLlmCacheKey(segment);
                    if (!_llmCache.ContainsKey(cacheKey))
                    {
                        _llmCache[cacheKey] = new List<QaIssue>();
                    }
                    _llmCache[cacheKey].Add(CloneIssueForSegment(issue, segment));
                    added++;
                }

                LocalLogger.AppendBatchLog(string.Format("[AI QA] LLM issues parsed={0}, added={1}", items.Count, added));
            }
            catch (QaWritebackRollbackException)
            {
                // A writeback rollback is rethrown so it reaches the caller instead of being
                // logged as a parse failure.
                throw;
            }
            catch (Exception ex)
            {
                // Every other exception, whether from parsing or from processing an issue, is
                // recorded as a single protocol failure for the reply.
                RegisterLlmProtocolFailure("JSON parse failed: " + ex.Message, content);
            }
        }

    }
}
