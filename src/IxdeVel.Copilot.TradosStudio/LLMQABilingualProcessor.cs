/*
 * Collects the segment pairs that Trados pushes through the bilingual pipeline and filters them by
 * lock state, confirmation level, match type and feature policy. Each segment that passes is
 * stored as a PendingQaSegment holding its tagged text, plain text, tag maps and terminology
 * hints. No checks run until Complete, which runs local rule checks, then an AI review of rule
 * issues, then a segment-level model pass, checking for cancellation between phases, and then
 * writes the report and usage figures. When tracked-change auto-apply is on, paragraphs are held
 * in _pendingParagraphs and reach the next processor only after every check has succeeded. For
 * model calls, segments are deduplicated by cache key, capped by the feature policy and a token
 * budget, and sent as batches in parallel under a semaphore; the results are then handled in batch
 * order on the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Sdl.Core.Globalization;
using Sdl.FileTypeSupport.Framework.BilingualApi;
using Sdl.ProjectAutomation.Core;
using Sdl.Terminology.TerminologyProvider.Core;
using SdlNativeApi = Sdl.FileTypeSupport.Framework.NativeApi;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class LLMQABilingualProcessor : AbstractBilingualContentProcessor
    {
        private const int DefaultBatchSize = 8;
        private const int MaxTextPreview = 900;
        private const int TermSearchSourceMaxChars = 400;
        /// <summary>
        /// Per-segment token estimates used for the budget check before the model pass. For
        /// example, 10 candidates are estimated at 10 × (750 + 120) = 8,700 tokens.
        /// </summary>
        private const int EstimatedQaInputTokensPerSegment = 750;
        private const int EstimatedQaOutputTokensPerSegment = 120;
        private const int EstimatedRuleReviewTokensPerIssue = 260;

        private readonly AIBatchSettings _settings;
        private readonly LLMQASettings _qaSettings;
        private readonly string _fileName;
        private readonly string _projectId;
        private readonly string _projectName;
        private readonly string _targetLanguage;
        private readonly List<ITerminologyProvider> _termProviders;
        private readonly IProject _project;
        private readonly LLMEndpointConfig _endpointConfig;
        private readonly BatchTaskCancellation _taskCancellation;
        private readonly FeaturePolicy _featurePolicy;
        /// <summary>
        /// Not readonly, and left null when model checks are off or the endpoint has no usable key.
        /// RunLlmQa treats null as a signal to skip the model pass.
        /// </summary>
        private LLMApiClient _llmClient;

        /// <summary>
        /// Run-wide tallies that only increase while segments are collected and checked. They are
        /// read at the end of Complete for logging and the usage record.
        /// </summary>
        private int _totalSegmentCount;
        private int _skippedLockedCount;
        private int _skippedStatusCount;
        private int _skippedMatchCount;
        private int _skippedFeaturePolicyCount;
        private int _skippedSourceEqualsTargetCount;
        private int _skippedLlmCandidatePolicyCount;
        private int _llmBatchCount;
        private int _ruleAiReviewBatchCount;
        private int _llmErrorCount;
        private int _llmTimeoutErrorCount;
        private int _suppressedIssueCount;
        private int _suppressedIssueSampleLogs;
        private int _totalPromptTokens;
        private int _totalCompletionTokens;
        private int _totalPromptCacheHitTokens;
        private int _llmCandidateCount;
        private int _estimatedLlmRequestCount;
        private int _estimatedBudgetTokensAccepted;
        private int _estimatedBudgetTokensSkipped;
        private bool _budgetStopTriggered;
        private bool _reportWritten;
        /// <summary>
        /// If this is set before Complete runs, Complete rethrows it immediately. That skips every
        /// check, wraps the failure, and leaves the held paragraphs unforwarded.
        /// </summary>
        private QaWritebackRollbackException _writebackRollbackFailure;

        /// <summary>
        /// Holds every segment that passed CollectSegment's filters, in document order. Rule QA
        /// walks this list, the model pass draws its candidates from it, and its Count is what the
        /// feature policy compares against its per-run cap.
        /// </summary>
        private readonly List<PendingQaSegment> _pendingSegments = new List<PendingQaSegment>();
        /// <summary>
        /// Filled only when AutoApplyTrackedChanges is on. These paragraphs are forwarded
        /// downstream at the end of a successful Complete.
        /// </summary>
        private readonly List<IParagraphUnit> _pendingParagraphs = new List<IParagraphUnit>();
        private readonly List<QaIssue> _issues = new List<QaIssue>();
        private readonly HashSet<string> _issueKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Uses the same case-insensitive comparison as the grouping dictionary in RunLlmQa, so
        /// cache keys that differ only in letter case are treated as the same entry.
        /// </summary>
        private readonly Dictionary<string, List<QaIssue>> _llmCache = new Dictionary<string, List<QaIssue>>(StringComparer.OrdinalIgnoreCase);
        private readonly LocalCsvTokenTracker _tokenTracker = new LocalCsvTokenTracker();

        public LLMQABilingualProcessor(
            AIBatchSettings settings,
            string fileName,
            string projectId,
            string projectName,
            string targetLanguage,
            List<ITerminologyProvider> termProviders,
            IProject project,
            BatchTaskCancellation taskCancellation)
        {
            // Only settings is required. The string arguments fall back to placeholder labels so
            // that log lines and reports never contain null.
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _fileName = fileName ?? "Unknown";
            _projectId = projectId ?? "unknown";
            _projectName = projectName ?? "Unknown Project";
            _targetLanguage = targetLanguage ?? "unknown";
            _termProviders = termProviders ?? new List<ITerminologyProvider>();
            _project = project;
            _taskCancellation = taskCancellation;
            // Order matters here. The policy is applied to the batch settings before endpoint
            // resolution reads them, and the QA settings are loaded first and then adjusted by the
            // same policy.
            _featurePolicy = FeaturePolicyResolver.GetCurrentPolicy(_settings);
            _featurePolicy.ApplyToBatchSettings(_settings);
            _qaSettings = LLMQASettingsStore.Load();
            _featurePolicy.ApplyToQaSettings(_qaSettings);
            _endpointConfig = CommercialAuthResolver.Resolve(_settings, false, CommercialAuthResolver.DefaultQaTimeoutSeconds);

            // The HTTP layer is initialised whenever model checks are enabled. The client itself
            // is built only for a configured endpoint with a non-blank API key; otherwise it stays
            // null.
            if (_qaSettings.RunLlmChecks)
            {
                HttpClientManager.Initialize();
                if (_endpointConfig != null && _endpointConfig.IsConfigured && !string.IsNullOrWhiteSpace(_endpointConfig.ApiKey))
                {
                    _llmClient = new LLMApiClient(
                        _endpointConfig.ApiKey,
                        _endpointConfig.BaseUrl,
                        _endpointConfig.ModelName,
                        _endpointConfig.TimeoutSeconds);
                }
            }

            // When no endpoint config was resolved, the model name and timeout fall back to the
            // values in the batch settings.
            LocalLogger.AppendBatchLog(string.Format(
                "[AI QA] Started file={0}, auth={1}, model={2}, timeout={3}s, autoApply={4}",
                _fileName,
                _endpointConfig?.AuthMode ?? "N/A",
                _endpointConfig?.ModelName ?? _settings.ModelName,
                _endpointConfig?.TimeoutSeconds ?? _settings.RequestTimeoutSeconds,
                _qaSettings.AutoApplyTrackedChanges));
            LocalLogger.AppendBatchLog("[FeaturePolicy] " + _featurePolicy.BuildPolicySummary());

        }

        /// <summary>
        /// Returns the UI-language variant of an English/Chinese message pair, using
        /// UiLanguageService.
        /// </summary>
        private static string L(string english, string chinese)
        {
            return UiLanguageService.T(english, chinese);
        }

        /// <summary>
        /// Gives CancellationToken.None when no cancellation object was supplied, so awaits on it
        /// can never be cancelled.
        /// </summary>
        private CancellationToken TaskCancellationToken
        {
            get
            {
                return _taskCancellation == null ? CancellationToken.None : _taskCancellation.Token;
            }
        }

        private bool IsCancellationRequested
        {
            get
            {
                return _taskCancellation != null && _taskCancellation.IsCancellationRequested;
            }
        }

        /// <summary>
        /// Called once per paragraph by the pipeline, and every segment pair is collected first.
        /// With auto-apply off, the paragraph is forwarded at once and passes downstream unchanged
        /// before any check has run.
        /// </summary>
        public override void ProcessParagraphUnit(IParagraphUnit paragraphUnit)
        {
            foreach (ISegmentPair segmentPair in paragraphUnit.SegmentPairs)
            {
                CollectSegment(segmentPair);
            }

            if (_qaSettings.AutoApplyTrackedChanges)
            {
                _pendingParagraphs.Add(paragraphUnit);
            }
            else
            {
                base.ProcessParagraphUnit(paragraphUnit);
            }
        }

        /// <summary>
        /// Runs all deferred work once input ends. Any failure is logged and rethrown inside an
        /// InvalidOperationException. In that case the held paragraphs are not forwarded and
        /// base.Complete is not called.
        /// </summary>
        public override void Complete()
        {
            Exception completionFailure = null;
            try
            {
                if (_writebackRollbackFailure != null)
                {
                    throw _writebackRollbackFailure;
                }

                // Each phase flag is decided once and logged, so the batch log shows which phases
                // this run will attempt.
                string workflow = CurrentWorkflowMode();
                bool runRuleQa = ShouldRunRuleQa();
                bool runRuleAiReview = ShouldRunRuleIssueAiReview();
                bool runSegmentAi = ShouldRunSegmentLlmQa();
                LocalLogger.AppendBatchLog(string.Format(
                    "[AI QA] Workflow={0}, RuleQA={1}, RuleAiReview={2}, SegmentAIQA={3}",
                    workflow,
                    runRuleQa,
                    runRuleAiReview,
                    runSegmentAi));
                if (!runRuleQa)
                {
                    LocalLogger.AppendBatchLog(L(
                        "[AI QA] Local rule QA is disabled; this run will not execute local checks for numbers, tags, empty targets, length, punctuation, dates, or terminology policies.",
                        "[AI QA] 本地规则 QA 已关闭；本轮不会执行数字、标签、空译文、长度、标点、日期和术语策略等本机规则检查。"));
                }
                if (!runRuleAiReview && !runSegmentAi)
                {
                    LocalLogger.AppendBatchLog(L(
                        "[AI QA] AI QA / AI review is disabled; this run will not call the model.",
                        "[AI QA] AI QA/AI 复核已关闭；本轮不会调用模型。"));
                }

                // Rule QA does not check for cancellation and runs first, so its issues exist
                // before the AI review phase. The two model phases each check for cancellation
                // before they start.
                if (runRuleQa)
                {
                    RunRuleQa();
                }
                if (!IsCancellationRequested && runRuleAiReview)
                {
                    RunAiReviewOfRuleIssues();
                }
                if (!IsCancellationRequested && runSegmentAi)
                {
                    RunLlmQa();
                }

                // A report is still written after cancellation, and it then holds only the issues
                // from the phases that finished.
                if (_qaSettings.SaveFullReports)
                {
                    if (IsCancellationRequested)
                    {
                        LocalLogger.AppendBatchLog("[AI QA] Cancellation requested: writing partial report from completed checks.");
                    }
                    WriteReport();
                }

                LogSummary();
                // Records the number of pending segments, the number of model candidates, token
                // totals and whether a report was written.
                UsageMeter.RecordAiQaBatchRun(_pendingSegments.Count, _llmCandidateCount, _totalPromptTokens, _totalCompletionTokens, _reportWritten);
            }
            catch (Exception ex)
            {
                LocalLogger.AppendBatchLog("[AI QA] Complete failed: " + ex.Message);
                completionFailure = ex;
            }

            if (completionFailure != null)
            {
                throw new InvalidOperationException(
                    "IxdeVel Copilot AI QA task failed. See local batch log for details.",
                    completionFailure);
            }

            // This is reached only on success. Held paragraphs are forwarded in arrival order,
            // followed by the base completion.
            foreach (IParagraphUnit paragraph in _pendingParagraphs)
            {
                base.ProcessParagraphUnit(paragraph);
            }
            base.Complete();
        }

        private void CollectSegment(ISegmentPair segmentPair)
        {
            // Counts every segment, including those skipped below. The count also serves as the
            // fallback segment id when a pair has no properties.
            _totalSegmentCount++;

            // Locked segments are skipped unless ProcessLocked is set.
            if (segmentPair?.Properties?.IsLocked == true && !_settings.ProcessLocked)
            {
                _skippedLockedCount++;
                return;
            }

            if (!ShouldProcessByConfirmationLevel(segmentPair))
            {
                _skippedStatusCount++;
                return;
            }

            // Segments without a translation origin skip both match filters. A 100% match and a
            // context match both add to the same skip counter.
            var origin = segmentPair?.Properties?.TranslationOrigin;
            if (origin != null)
            {
                if (_settings.FilterHundredPercent && origin.MatchPercent == 100)
                {
                    _skippedMatchCount++;
                    return;
                }

                if (_settings.FilterContextMatch && IsContextMatch(origin))
                {
                    _skippedMatchCount++;
                    return;
                }
            }

            // The policy decides from the number of segments already accepted, so once the cap is
            // reached every later eligible segment is skipped. Only the first skip and every
            // hundredth skip are logged, to keep the log short.
            if (!_featurePolicy.CanAcceptAiQaSegment(_pendingSegments.Count))
            {
                _skippedFeaturePolicyCount++;
                if (_skippedFeaturePolicyCount == 1 || _skippedFeaturePolicyCount % 100 == 0)
                {
                    LocalLogger.AppendBatchLog(string.Format(
                        "[FeaturePolicy] {0} {1} checked-segment limit reached: only first {2} eligible segment(s) are checked in this run.",
                        "IxdeVel Copilot AI QA",
                        _featurePolicy.DisplayTier,
                        _featurePolicy.AiQaCheckedSegmentsPerRun));
                }
                return;
            }

            // Source and target share the same tag dictionaries, and tagCount is passed by ref, so
            // tag numbering continues from the source into the target.
            Dictionary<string, IAbstractMarkupData> tagDict = new Dictionary<string, IAbstractMarkupData>();
            Dictionary<string, string> tagIdMap = new Dictionary<string, string>();
            int tagCount = 0;
            string sourceText = ExtractTextAndTags(segmentPair.Source, tagDict, tagIdMap, ref tagCount);
            string targetText = ExtractTextAndTags(segmentPair.Target, tagDict, tagIdMap, ref tagCount);
            string cleanSourceText = RemoveTagMarkers(sourceText);
            string cleanTargetText = RemoveTagMarkers(targetText);

            // A source=target segment is dropped here only when rule checks are off. With rule QA
            // on, it is kept so the rule pass can flag it, and RunLlmQa later removes it from the
            // model pass instead.
            if (_qaSettings.SkipQaWhenSourceEqualsTarget)
            {
                string qaSource = _qaSettings.IgnoreTagsWhenSourceEqualsTarget ? cleanSourceText : sourceText;
                string qaTarget = _qaSettings.IgnoreTagsWhenSourceEqualsTarget ? cleanTargetText : targetText;
                if (IsSourceSameAsTarget(qaSource, qaTarget) && !_qaSettings.RunRuleChecks)
                {
                    _skippedSourceEqualsTargetCount++;
                    if (_skippedSourceEqualsTargetCount == 1 || _skippedSourceEqualsTargetCount % 100 == 0)
                    {
                        LocalLogger.AppendBatchLog(string.Format(
                            "[AI QA] Skipped source=target segment(s): {0} (setting SkipQaWhenSourceEqualsTarget=true and local rule QA is off).",
                            _skippedSourceEqualsTargetCount));
                    }
                    return;
                }
            }

            // The terminology hint is looked up from the tagged source text. The expected target
            // terms are parsed from that same hint.
            var terminologyHint = GetTerminologyHint(sourceText);

            // The tag fingerprint is captured now, at collection time, from the container that
            // IxdeVelTagProtection selects for this pair.
            _pendingSegments.Add(new PendingQaSegment
            {
                SegmentPair = segmentPair,
                SegmentId = segmentPair.Properties == null ? _totalSegmentCount.ToString() : segmentPair.Properties.Id.Id,
                SourceText = sourceText,
                TargetText = targetText,
                PlainSourceText = cleanSourceText,
                PlainTargetText = cleanTargetText,
                ConfirmationLevel = (segmentPair.Properties == null
                    ? ConfirmationLevel.Unspecified
                    : segmentPair.Properties.ConfirmationLevel).ToString(),
                TerminologyHint = terminologyHint,
                TerminologyTargets = ParseTerminologyTargets(terminologyHint),
                TagDict = tagDict,
                TagIdMap = tagIdMap,
                TagCount = tagCount,
                ExpectedTagFingerprint = IxdeVelTagProtection.Capture(
                    IxdeVelTagProtection.SelectExpectedTagContainer(segmentPair))
            });
        }

        /// <summary>
        /// Runs the local checks over each pending segment, in a fixed order. Consistency checks
        /// run once after the loop, over the whole set.
        /// </summary>
        private void RunRuleQa()
        {
            // When Trados native verification is preferred, the overlapping checks are left
            // to Trados; the plugin keeps the checks Trados does not cover.
            bool runOverlappingChecks = !_qaSettings.PreferNativeVerificationForOverlappingChecks;
            if (!runOverlappingChecks)
            {
                LocalLogger.AppendBatchLog(L(
                    "[AI QA] Prefer Trados native verification is enabled: numbers, tags, whitespace, length, punctuation, dates, and basic termbase hits are handled by Trados. The plugin still checks empty targets, source=target, URLs/emails/paths, currency, operators, forbidden words, and project terminology policy.",
                    "[AI QA] 已启用“优先 Trados 原生验证”：数字、标签、空白、长度、标点、日期和术语库基础命中交给 Trados；插件仍检查空译、源译相同、URL/邮箱/路径、金额币种、比较符号、禁用词和项目术语策略。"));
            }

            foreach (PendingQaSegment segment in _pendingSegments)
            {
                // Tag markers are removed for the text-based checks. The tagged text stays on the
                // segment for the tag check.
                string sourceText = RemoveTagMarkers(segment.SourceText);
                string targetText = RemoveTagMarkers(segment.TargetText);
                // An exclusion match suppresses only the two untranslated checks just below; all
                // other checks still run on the segment.
                bool isExcluded =
                    IsStringExcluded(sourceText) || IsStringExcluded(targetText);

                if (string.IsNullOrWhiteSpace(targetText) && !isExcluded)
                {
                    AddIssue(segment, "Untranslated", "Major", 0.99,
                        "Target segment is empty.",
                        L("Delivery blocker: the target segment is empty and must be translated before delivery.", "交付硬伤：译文为空，需要补译后再交付。"),
                        "", false, "Rule");
                }

                // The identical-text comparison uses tag-free or tagged text depending on the
                // setting. It is flagged only when the plain source looks translatable.
                string compareSource = _qaSettings.IgnoreTagsWhenSourceEqualsTarget ? sourceText : segment.SourceText;
                string compareTarget = _qaSettings.IgnoreTagsWhenSourceEqualsTarget ? targetText : segment.TargetText;
                if (!isExcluded && IsSourceSameAsTarget(compareSource, compareTarget) && LooksTranslatable(sourceText))
                {
                    AddIssue(segment, "Untranslated", "Major", 0.92,
                        "Source and target are identical.",
                        L("Delivery risk: source and target are identical and may be untranslated. If this is a brand name, code, or intentionally preserved text, add it to exclusions.", "交付风险：源文和译文完全相同，疑似未翻译；若是品牌名、代码或故意保留文本，可加入排除。"),
                        "", false, "Rule");
                }

                // Checks gated by runOverlappingChecks are left to native verification when that
                // preference is on. Operator and currency checks always run.
                if (runOverlappingChecks) CheckNumberMismatch(segment, sourceText, targetText);
                if (runOverlappingChecks && _qaSettings.EnableDateTimeChecks)
                {
                    CheckDateTimeMismatch(segment, sourceText, targetText);
                }

                CheckOperatorMismatch(segment, sourceText, targetText);
                CheckCurrencyMismatch(segment, sourceText, targetText);
                if (runOverlappingChecks && _qaSettings.EnableTagChecks)
                {
                    CheckTagMismatch(segment);
                }

                if (runOverlappingChecks && _qaSettings.EnablePlaceholderChecks)
                {
                    CheckPlaceholderMismatch(segment, sourceText, targetText);
                }
                // The URL/email/path check depends only on the placeholder setting, not on the
                // overlapping-check preference.
                if (_qaSettings.EnablePlaceholderChecks)
                {
                    CheckUrlEmailPathMismatch(segment, sourceText, targetText);
                }

                if (runOverlappingChecks && _qaSettings.EnableWhitespaceChecks)
                {
                    CheckWhitespaceAndRepeatedWords(segment, targetText);
                }

                if (runOverlappingChecks && _qaSettings.EnablePunctuationChecks)
                {
                    CheckPunctuationBalance(segment, targetText);
                }
                if (runOverlappingChecks && _qaSettings.EnablePunctuationChecks)
                {
                    CheckEndingPunctuation(segment, sourceText, targetText);
                }

                // Forbidden-word, trademark and regex checklist checks run regardless of either
                // setting.
                CheckForbiddenCharactersAndWords(segment, targetText);
                CheckTrademarkMismatch(segment, sourceText, targetText);
                if (runOverlappingChecks && _qaSettings.EnableCasePatternChecks)
                {
                    CheckCasePatternMismatch(segment, sourceText, targetText);
                }

                CheckRegexChecklist(segment, sourceText, targetText);

                if (runOverlappingChecks && _qaSettings.EnableLengthChecks)
                {
                    CheckLengthRatio(segment, sourceText, targetText);
                }

                // Basic termbase miss (missing project terminology candidates) belongs to the
                // native layer; the plugin always runs the terminology policy checks below.
                if (runOverlappingChecks)
                {
                    CheckTerminology(segment);
                }

                // Terminology policy checks depend only on their own setting, so they still run
                // when basic termbase checks are left to native verification.
                if (_qaSettings.EnableTerminologyPolicyChecks)
                {
                    CheckTerminologyPolicies(segment, sourceText, targetText);
                }
            }

            if (_qaSettings.EnableConsistencyChecks)
            {
                CheckConsistencyIssues();
            }
        }

        /// <summary>
        /// Sends deduplicated segments to the model in batches, handles the results in batch order,
        /// retries failed batches, and copies issues to duplicate segments at the end.
        /// </summary>
        private void RunLlmQa()
        {
            if (IsCancellationRequested)
            {
                LocalLogger.AppendBatchLog("[AI QA] Cancellation requested before LLM segment pass; skipped model pass.");
                return;
            }
            if (_llmClient == null)
            {
                LocalLogger.AppendBatchLog("[AI QA] Model checks are disabled or API client is unavailable; skipped model pass.");
                return;
            }

            // Only segments whose plain source and plain target are both non-blank are candidates.
            var llmSegments = _pendingSegments
                .Where(s => !string.IsNullOrWhiteSpace(RemoveTagMarkers(s.SourceText)) && !string.IsNullOrWhiteSpace(RemoveTagMarkers(s.TargetText)))
                .ToList();
            // Removes the source=target segments that CollectSegment kept for rule QA. They are
            // logged so the gap in model coverage is visible.
            if (_qaSettings.SkipQaWhenSourceEqualsTarget)
            {
                int before = llmSegments.Count;
                llmSegments = llmSegments
                    .Where(s =>
                    {
                        string qaSource = _qaSettings.IgnoreTagsWhenSourceEqualsTarget ? RemoveTagMarkers(s.SourceText) : s.SourceText;
                        string qaTarget = _qaSettings.IgnoreTagsWhenSourceEqualsTarget ? RemoveTagMarkers(s.TargetText) : s.TargetText;
                        return !IsSourceSameAsTarget(qaSource, qaTarget);
                    })
                    .ToList();
                int skippedCount = before - llmSegments.Count;
                if (skippedCount > 0)
                {
                    LocalLogger.AppendBatchLog(string.Format(
                        "[AI QA] Source=target segment(s) were still checked by local rules, but skipped for AI semantic QA: {0}.",
                        skippedCount));
                }
            }

            // Only the first segment per cache key goes to the model, but every segment with that
            // key is remembered. For example, three identical segments give one candidate and a
            // three-item list for the replay at the end.
            var uniqueSegments = new List<PendingQaSegment>();
            var cacheKeyToSegments = new Dictionary<string, List<PendingQaSegment>>(StringComparer.OrdinalIgnoreCase);
            foreach (var segment in llmSegments)
            {
                var key = BuildLlmCacheKey(segment);
                if (!cacheKeyToSegments.ContainsKey(key))
                {
                    cacheKeyToSegments[key] = new List<PendingQaSegment>();
                    uniqueSegments.Add(segment);
                }
                cacheKeyToSegments[key].Add(segment);
            }

            int candidateBeforePolicy = uniqueSegments.Count;
            // Take keeps the first candidates in document order. The rest are counted as policy
            // skips and are never sent.
            int allowedCandidates = _featurePolicy.CapAiQaLlmCandidates(uniqueSegments.Count);
            if (allowedCandidates < uniqueSegments.Count)
            {
                _skippedLlmCandidatePolicyCount += uniqueSegments.Count - allowedCandidates;
                uniqueSegments = uniqueSegments.Take(allowedCandidates).ToList();
                LocalLogger.AppendBatchLog(string.Format(
                    "[FeaturePolicy] {0} {1} LLM candidate limit applied: {2}/{3} unique candidate segment(s) will be sent to the model.",
                    "IxdeVel Copilot AI QA",
                    _featurePolicy.DisplayTier,
                    allowedCandidates,
                    candidateBeforePolicy));
            }

            // Batch size is clamped to 1..30 and parallelism to 1..8. A BatchSize of 0 becomes 1,
            // and 50 becomes 30.
            int batchSize = Math.Max(1, Math.Min(30, _qaSettings.BatchSize));
            int maxParallelRequests = Math.Max(1, Math.Min(8, _qaSettings.MaxParallelLlmRequests));
            _llmCandidateCount = uniqueSegments.Count;
            // The request count is a ceiling division; for example, 25 candidates in batches of 8
            // give 4 requests.
            _estimatedLlmRequestCount = _llmCandidateCount == 0
                ? 0
                : (int)Math.Ceiling(_llmCandidateCount / (double)batchSize);
            LocalLogger.AppendBatchLog(string.Format(
                "[AI QA] LLM candidates={0}, batchSize={1}, maxParallelRequests={2}, estimatedRequests={3}",
                _llmCandidateCount,
                batchSize,
                maxParallelRequests,
                _estimatedLlmRequestCount));
            // If the budget check rejects the estimate, the pass returns before any request is
            // sent.
            int estimatedQaTokens = _llmCandidateCount * (EstimatedQaInputTokensPerSegment + EstimatedQaOutputTokensPerSegment);
            if (!ShouldContinueForBudget("AI QA segment pass", estimatedQaTokens))
            {
                return;
            }
            if (batchSize <= 2 && _llmCandidateCount >= 20)
            {
                LocalLogger.AppendBatchLog(L(
                    "[AI QA] Performance note: the current batch size is very small and will significantly increase API round trips; 6-10 is recommended for regular documents unless you are debugging segment by segment.",
                    "[AI QA] 性能提示：当前每批句段数过小，会显著增加 API 往返次数；常规文档建议 6-10，除非你在做逐句调试。"));
            }

            // Batches are numbered from 1 and their payloads are built up front. The system prompt
            // is built once and shared by all batches.
            var workItems = new List<LlmBatchWorkItem>();
            string systemPrompt = BuildSystemPrompt();
            for (int start = 0; start < uniqueSegments.Count; start += batchSize)
            {
                var batch = uniqueSegments.Skip(start).Take(batchSize).ToList();
                workItems.Add(new LlmBatchWorkItem
                {
                    Index = workItems.Count + 1,
                    Segments = batch,
                    Payload = BuildUserPayload(batch)
                });
            }

            var batchResults = SendLlmBatchesInParallel(systemPrompt, workItems, maxParallelRequests);
            // On cancellation, every batch result is discarded, including the successful ones, and
            // no retries are made.
            if (IsCancellationRequested)
            {
                LocalLogger.AppendBatchLog("[AI QA] Cancellation requested after LLM segment pass; skipped result handling and retries.");
                return;
            }
            // Results are handled in index order so that issue order does not depend on which
            // request finished first. A failed batch is counted and handed to RetryLlmQaBatch; a
            // successful one has its tokens tracked before its issues are parsed.
            foreach (var result in batchResults.OrderBy(item => item.Index))
            {
                _llmBatchCount++;
                if (result.Response == null || !result.Response.IsSuccess)
                {
                    RegisterLlmFailure(
                        string.Format("Batch {0}", result.Index),
                        result.Response,
                        result.ElapsedMilliseconds);
                    RetryLlmQaBatch(systemPrompt, result.Segments, result.Index);
                    continue;
                }

                TrackTokenUsage(result.Response);
                ParseLlmIssues(result.Response.Content, result.Segments);
            }

            // Runs after all batches so that results gathered for each unique candidate can be
            // copied to its duplicates.
            ReplayCachedLlmIssuesToDuplicates(cacheKeyToSegments);
        }

        /// <summary>
        /// Blocks on the async sender, started with Task.Run so it does not resume on the caller's
        /// synchronization context. Cancellation returns an empty list. Any other failure counts
        /// every work item as an error and also returns an empty list, which means no result
        /// handling and no retries.
        /// </summary>
        private List<LlmBatchResult> SendLlmBatchesInParallel(string systemPrompt, List<LlmBatchWorkItem> workItems, int maxParallelRequests)
        {
            if (workItems == null || workItems.Count == 0)
            {
                return new List<LlmBatchResult>();
            }

            try
            {
                return System.Threading.Tasks.Task.Run(() => SendLlmBatchesInParallelAsync(systemPrompt, workItems, maxParallelRequests))
                    .GetAwaiter()
                    .GetResult();
            }
            catch (OperationCanceledException)
            {
                LocalLogger.AppendBatchLog("[AI QA] Parallel LLM execution canceled.");
                return new List<LlmBatchResult>();
            }
            catch (Exception ex)
            {
                _llmErrorCount += workItems.Count;
                LocalLogger.AppendBatchLog("[AI QA] Parallel LLM execution failed: " + ex.Message);
                return new List<LlmBatchResult>();
            }
        }

        private async System.Threading.Tasks.Task<List<LlmBatchResult>> SendLlmBatchesInParallelAsync(string systemPrompt, List<LlmBatchWorkItem> workItems, int maxParallelRequests)
        {
            // The semaphore limits how many requests are in flight at once.
            using (var semaphore = new SemaphoreSlim(Math.Max(1, maxParallelRequests)))
            {
                int totalBatches = workItems.Count;
                int completedBatches = 0;
                var tasks = workItems.Select(async item =>
                {
                    // WaitAsync sits outside the try, so a cancellation while waiting skips the
                    // finally and does not release a slot it never took. That cancellation then
                    // surfaces through WhenAll to the caller's OperationCanceledException handler.
                    await semaphore.WaitAsync(TaskCancellationToken).ConfigureAwait(false);
                    var stopwatch = Stopwatch.StartNew();
                    // The result starts out as a failure so the finally block always has a
                    // response to log.
                    var result = new LlmBatchResult
                    {
                        Index = item.Index,
                        Segments = item.Segments,
                        Response = new LLMResponse { IsSuccess = false, ErrorMessage = "No response" },
                        ElapsedMilliseconds = 0L
                    };
                    try
                    {
                        // Checked again after acquiring a slot, so a queued batch is not sent once
                        // cancellation is requested.
                        if (IsCancellationRequested)
                        {
                            throw new OperationCanceledException(TaskCancellationToken);
                        }
                        var response = await _llmClient.SendChatCompletionAsync(systemPrompt, item.Payload, TaskCancellationToken).ConfigureAwait(false);
                        stopwatch.Stop();
                        result = new LlmBatchResult
                        {
                            Index = item.Index,
                            Segments = item.Segments,
                            Response = response,
                            ElapsedMilliseconds = stopwatch.ElapsedMilliseconds
                        };
                        return result;
                    }
                    catch (OperationCanceledException)
                    {
                        stopwatch.Stop();
                        result = new LlmBatchResult
                        {
                            Index = item.Index,
                            Segments = item.Segments,
                            Response = new LLMResponse { IsSuccess = false, ErrorMessage = "Canceled" },
                            ElapsedMilliseconds = stopwatch.ElapsedMilliseconds
                        };
                        return result;
                    }
                    catch (Exception ex)
                    {
                        stopwatch.Stop();
                        result = new LlmBatchResult
                        {
                            Index = item.Index,
                            Segments = item.Segments,
                            Response = new LLMResponse { IsSuccess = false, ErrorMessage = ex.Message },
                            ElapsedMilliseconds = stopwatch.ElapsedMilliseconds
                        };
                        return result;
                    }
                    finally
                    {
                        // Interlocked is needed because tasks finish on different threads.
                        // Progress is logged for the first batch, the last batch and every fifth
                        // batch.
                        int currentCompleted = Interlocked.Increment(ref completedBatches);
                        if (currentCompleted == 1 || currentCompleted == totalBatches || currentCompleted % 5 == 0)
                        {
                            bool ok = result != null && result.Response != null && result.Response.IsSuccess;
                            string outcome = ok ? "ok" : "failed";
                            string err = ok ? "" : ", err=" + TruncateError(result?.Response?.ErrorMessage ?? "No response", 140);
                            LocalLogger.AppendBatchLog(string.Format(
                                "[AI QA] LLM request progress: {0}/{1}, batch={2}, {3}, elapsed={4}ms{5}",
                                currentCompleted,
                                totalBatches,
                                item.Index,
                                outcome,
                                stopwatch.ElapsedMilliseconds,
                                err));
                        }
                        // Released in finally so a failed request still frees its slot for the
                        // next batch.
                        semaphore.Release();
                    }
                }).ToList();

                // WhenAll returns results in the order of the task list, which is the work-item
                // order, not the order of completion.
                return (await System.Threading.Tasks.Task.WhenAll(tasks).ConfigureAwait(false)).ToList();
            }
        }

        /// <summary>
        /// Each call counts one error, and a timeout is also counted separately based on the
        /// message text. Elapsed time is appended to the log only when it is positive.
        /// </summary>
        private void RegisterLlmFailure(string context, LLMResponse response, long elapsedMilliseconds = 0L)
        {
            _llmErrorCount++;
            string message = response?.ErrorMessage ?? "No response";
            if (IsTimeoutErrorMessage(message))
            {
                _llmTimeoutErrorCount++;
            }

            string suffix = elapsedMilliseconds > 0
                ? string.Format(", elapsed={0}ms", elapsedMilliseconds)
                : "";
            LocalLogger.AppendBatchLog("[AI QA] " + context + " failed" + suffix + ": " + message);
        }

        /// <summary>
        /// Case-insensitive substring test over English and Chinese wording. For example, "Request
        /// timed out after 60s" returns true, and a blank message returns false.
        /// </summary>
        private static bool IsTimeoutErrorMessage(string message)
        {
            string text = (message ?? "").Trim();
            if (text.Length == 0)
            {
                return false;
            }

            return text.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   text.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   text.IndexOf("请求超时", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   text.IndexOf("超时", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Newlines are replaced with spaces before trimming, so the message fits on one log line.
        /// A 200-character message with maxLength 140 becomes its first 140 characters plus "...",
        /// and a non-positive maxLength returns the whole text.
        /// </summary>
        private static string TruncateError(string message, int maxLength)
        {
            string text = (message ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (maxLength <= 0 || text.Length <= maxLength)
            {
                return text;
            }
            return text.Substring(0, maxLength) + "...";
        }
    }
}
