/*
 * Buffers the paragraph units that pass through a Trados bilingual processing chain and sends
 * selected target segments to an LLM to be polished. ProcessParagraphUnit sorts each segment pair
 * into tier1, tier2 or tier3 using its translation origin (context match, match percent) and the
 * filter settings, and queues the eligible pairs with their tags, hints and texts. When 80
 * segments or 40 paragraphs are buffered, and once more in Complete, FlushPendingBuffer runs the
 * requests concurrently under a semaphore. It then writes the results back and forwards every
 * buffered paragraph to the base processor. Instance counters gather statistics and token costs
 * for the closing report, and a shared BatchTaskCancellation can stop collection, queuing and
 * write-back.
 */
using Newtonsoft.Json;
using Sdl.TranslationStudioAutomation.IntegrationApi;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
// Modern Trados 2021 bilingual object model namespaces
using Sdl.FileTypeSupport.Framework.BilingualApi;
using Sdl.FileTypeSupport.Framework.NativeApi;
using Sdl.Core.Globalization;

namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// Standalone bilingual content processor, executing AI batch processing
    /// </summary>
    public partial class AIBatchBilingualProcessor : AbstractBilingualContentProcessor
    {
        /// <summary>
        /// Chooses the English or Chinese text through UiLanguageService.T; every user-facing log
        /// line and the prompt labels pass through here.
        /// </summary>
        private static string Localize(string english, string chinese)
        {
            return UiLanguageService.T(english, chinese);
        }

        private readonly AIBatchSettings _settings;
        private readonly string _fileName;  // Current file name (not full path)
        private readonly string _projectId;  // Project ID
        private readonly string _projectName;  // Project name
        private readonly string _targetLanguage;  // Target language
        private readonly StyleGuideRuntimeContext _styleGuideContext;
        private readonly LLMEndpointConfig _endpointConfig;
        private readonly BatchTaskCancellation _taskCancellation;
        private readonly FeaturePolicy _featurePolicy;
        /// <summary>
        /// Falls back to CancellationToken.None when no cancellation object was supplied, so awaits
        /// and Task.Run calls in this class then cannot be cancelled.
        /// </summary>
        private CancellationToken TaskCancellationToken => _taskCancellation?.Token ?? CancellationToken.None;
        /// <summary>
        /// Both flags read false without a cancellation object; rollback only has an effect in
        /// FlushPendingBuffer when cancellation is also requested.
        /// </summary>
        private bool IsCancellationRequested => _taskCancellation != null && _taskCancellation.IsCancellationRequested;
        private bool IsRollbackRequested => _taskCancellation != null && _taskCancellation.IsRollbackRequested;
        
        // TermBase Provider List
        private readonly List<Sdl.Terminology.TerminologyProvider.Core.ITerminologyProvider> _termProviders;
        
        // Project object
        private readonly Sdl.ProjectAutomation.Core.IProject _project;
        private readonly LocalCsvTokenTracker _tokenTracker;
        /// <summary>
        /// Stays null when the endpoint has no usable configuration; EnqueueSegment then only
        /// records simulated token usage and never buffers the segment for a live call.
        /// </summary>
        private LLMApiClient _llmClient;

        // Statistics
        private int _totalSegmentCount = 0;
        /// <summary>
        /// Within CollectSegment a segment raises exactly one of these skip counters or one tier
        /// counter, unless an exception sends it to _errorCount. _featurePolicySkippedCount and
        /// _skippedUnsafeMarkupCount are raised later in EnqueueSegment, on top of a tier count
        /// already taken.
        /// </summary>
        private int _skippedLockedCount = 0;
        private int _skippedByStatusFilterCount = 0;
        private int _skippedHundredPercentCount = 0;
        private int _skippedContextMatchCount = 0;
        private int _skippedByCustomFuzzyRangeCount = 0;
        private int _skippedUnsafeMarkupCount = 0;
        private int _tier1Count = 0;
        private int _tier2Count = 0;
        private int _tier3Count = 0;
        private int _eligibleSegmentCount = 0;
        private int _featurePolicySkippedCount = 0;
        private int _errorCount = 0;
        private int _tier1RouteSamples = 0;
        private int _tier2RouteSamples = 0;
        private int _tier3RouteSamples = 0;
        private const int TierRouteSampleLimit = 5;
        /// <summary>
        /// The retry and timeout counters change inside concurrent tasks, so they are updated only
        /// through Interlocked.
        /// </summary>
        private int _llmRetryTriggeredCount = 0;
        private int _llmRetryRecoveredCount = 0;
        private int _llmFinalTimeoutCount = 0;
        private int _termHitSegmentCount = 0;
        private int _totalTermMatches = 0;
        private int _termAdoptionEvaluableSegmentCount = 0;
        private int _termAdoptedSegmentCount = 0;
        private int _termNotAdoptedSegmentCount = 0;
        private int _termHintSampleLogs = 0;
        private int _termAdoptionMissSampleLogs = 0;
        private int _termSearchErrorSampleLogs = 0;
        private const int TermSearchErrorSampleLimit = 40;
        private int _tmLookupAttemptCount = 0;
        /// <summary>
        /// The term and TM hit counters are updated in EnqueueSegment on the collecting thread,
        /// before any parallel work starts.
        /// </summary>
        private int _tmHitSegmentCount = 0;
        private int _tmHintSampleLogs = 0;
        private int _tmSearchErrorSampleLogs = 0;
        private bool _tmSourcesResolved = false;
        private const int TmSearchErrorSampleLimit = 40;
        private List<TranslationMemoryLookupSource> _tmSources = new List<TranslationMemoryLookupSource>();

        // Cost accounting
        private int _totalPromptTokens = 0;
        private int _totalPromptCacheHitTokens = 0;
        private int _totalPromptCacheMissTokens = 0;
        private int _totalCompletionTokens = 0;
        private double _totalEstimatedCost = 0.0;
        private int _estimatedBudgetTokensAccepted = 0;
        private int _estimatedBudgetTokensSkipped = 0;
        private bool _budgetStopTriggered = false;
        private readonly bool _legacyProcessAllByDraftFlag = false;

        // Pipeline Parameters
        private const int ContextWindowSize = 2;
        private const int ContextMaxChars = 700;
        private const int ContextLineMaxChars = 180;
        private const int TermSearchSourceMaxChars = 400;
        private const int TmSearchSourceMaxChars = 500;
        private const int TmPromptTextMaxChars = 450;
        private const int TmDiffTokenLimit = 18;
        private const int EstimatedInputTokensPerSegment = 950;
        private const int EstimatedOutputTokensPerSegment = 25;
        
        // Batch flush parameters
        private const int FlushSegmentThreshold = 80;   // 80 segment buffer
        /// <summary>
        /// ShouldFlushPendingBuffer checks these limits only after a whole paragraph has been
        /// appended, so the segment buffer can overshoot. With three segments per paragraph, the
        /// 27th paragraph brings it to 81 segments and triggers the flush.
        /// </summary>
        private const int FlushParagraphThreshold = 40; // 40 paragraph buffer

        // Buffered segments awaiting AI processing and write-back
        private readonly List<PendingSegment> _pendingSegments = new List<PendingSegment>();
        // Every buffered paragraph is passed on once per flush, whether or not its segments were processed
        private readonly List<IParagraphUnit> _pendingParagraphs = new List<IParagraphUnit>();

        /// <summary>
        /// The caller supplies settings; the other arguments fall back to placeholder values or
        /// empty collections. Construction resolves the feature policy, creates the LLM client only
        /// when authorization is complete, and writes the start-of-file log lines for the API,
        /// termbase and TM state.
        /// </summary>
        public AIBatchBilingualProcessor(
            AIBatchSettings settings,
            string fileName,
            string projectId = "unknown",
            string projectName = "Unknown Project",
            string targetLanguage = "unknown",
            List<Sdl.Terminology.TerminologyProvider.Core.ITerminologyProvider> termProviders = null,
            Sdl.ProjectAutomation.Core.IProject project = null,
            StyleGuideRuntimeContext styleGuideContext = null,
            BatchTaskCancellation taskCancellation = null)
        {
            // A null settings object throws ArgumentNullException, because every later step reads
            // it.
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _fileName = fileName ?? "Unknown";
            _projectId = projectId;
            _projectName = projectName;
            _targetLanguage = targetLanguage;
            _styleGuideContext = styleGuideContext ?? StyleGuideRuntimeContext.Empty;
            _termProviders = termProviders ?? new List<Sdl.Terminology.TerminologyProvider.Core.ITerminologyProvider>();
            _project = project;
            _taskCancellation = taskCancellation;
            // The policy is applied to _settings before anything else reads them, so ProcessDraft,
            // the filters and the other values seen from here on are the policy-adjusted ones.
            _featurePolicy = FeaturePolicyResolver.GetCurrentPolicy(_settings);
            _featurePolicy.ApplyToBatchSettings(_settings);
            // The legacy flag is set only when ProcessDraft is false and
            // IsOnlyUntranslatedSelection returns true. It is evaluated after the policy has been
            // applied, so a policy that changes ProcessDraft changes this flag too.
            _legacyProcessAllByDraftFlag = !_settings.ProcessDraft && IsOnlyUntranslatedSelection();

            // Initialize local CSV token tracking
            _tokenTracker = new LocalCsvTokenTracker();

            // Resolve the authorization configuration
            _endpointConfig = CommercialAuthResolver.Resolve(_settings, false, _settings.RequestTimeoutSeconds);
            // All three conditions must hold to build a client: a non-null config, IsConfigured,
            // and a non-blank API key. Otherwise the run continues in simulation mode.
            if (_endpointConfig != null && _endpointConfig.IsConfigured && !string.IsNullOrWhiteSpace(_endpointConfig.ApiKey))
            {
                _llmClient = new LLMApiClient(
                    _endpointConfig.ApiKey,
                    _endpointConfig.BaseUrl,
                    _endpointConfig.ModelName,
                    _endpointConfig.TimeoutSeconds);
            }

            // Initialize HTTP Client
            HttpClientManager.Initialize();

            // Start logging (start point for each batch-polish)
            if (_legacyProcessAllByDraftFlag)
            {
                // This only logs that compatibility mode is active.
                LocalLogger.AppendBatchLog(Localize("[Status] Legacy configuration detected (ProcessDraft=False); running in compatibility mode for all confirmation statuses.", "[Status] 检测到 legacy 配置（ProcessDraft=False），按“处理全部确认状态”兼容执行。"));
            }

            LocalLogger.AppendBatchLog(Localize("[File] Start processing: " + _fileName, "[File] 开始处理：" + _fileName));
            LocalLogger.AppendBatchLog("[FeaturePolicy] " + _featurePolicy.BuildPolicySummary());
            if (_llmClient != null)
            {
                LocalLogger.AppendBatchLog(Localize(
                    string.Format("[API] Initialized: {0} / {1} / {2} / Timeout={3}s",
                        _endpointConfig.AuthMode,
                        _endpointConfig.BaseUrl,
                        _endpointConfig.ModelName,
                        _endpointConfig.TimeoutSeconds),
                    string.Format("[API] 已初始化：{0} / {1} / {2} / Timeout={3}s",
                        _endpointConfig.AuthMode,
                        _endpointConfig.BaseUrl,
                        _endpointConfig.ModelName,
                        _endpointConfig.TimeoutSeconds)));
            }
            else
            {
                // ErrorMessage may be null when no config came back at all; in that case a default
                // reason is shown instead.
                LocalLogger.AppendBatchLog(Localize("[API] Warning: authorization configuration is incomplete; live calls will be skipped: " +
                    (_endpointConfig?.ErrorMessage ?? "No authorization mode selected"),
                    "[API] 警告：授权配置不完整，将跳过真实调用：" + (_endpointConfig?.ErrorMessage ?? "未选择授权模式")));
            }

            // Log detailed information about TermBase Provider
            if (!_settings.UseTermbase)
            {
                LocalLogger.AppendBatchLog(Localize("[TB] Termbase reference is disabled (UseTermbase=False).", "[TB] 已关闭术语库参考（UseTermbase=False）"));
            }
            else if (_termProviders.Count > 0)
            {
                // Provider details are logged only when termbase use is on and at least one
                // provider was passed in.
                LocalLogger.AppendBatchLog(Localize(string.Format("[TB] Loaded {0} termbase provider(s).", _termProviders.Count), string.Format("[TB] 已加载 {0} 个术语库提供者", _termProviders.Count)));
                foreach (var provider in _termProviders)
                {
                    // Reading a provider's name or state can throw. The catch keeps one failing
                    // provider from aborting the constructor and replaces its line with a
                    // placeholder.
                    try
                    {
                        LocalLogger.AppendBatchLog(string.Format("[TB]   - {0} (Initialized={1})", provider.Name, IsProviderInitialized(provider)));
                    }
                    catch
                    {
                        LocalLogger.AppendBatchLog(Localize("[TB]   - (provider name unavailable)", "[TB]   - (无法读取提供者名称)"));
                    }
                }
            }
            else
            {
                LocalLogger.AppendBatchLog(Localize("[TB] No available termbase provider (core functionality is unaffected).", "[TB] 无可用术语库（不影响核心功能）"));
            }

            if (!_settings.UseTranslationMemory)
            {
                // Only a log line; whether TM lookups run is decided later in
                // GetTranslationMemoryHint.
                LocalLogger.AppendBatchLog(Localize("[TM] TM fuzzy reference is disabled (UseTranslationMemory=False).", "[TM] 已关闭 TM fuzzy 参考（UseTranslationMemory=False）"));
            }
            else
            {
                LocalLogger.AppendBatchLog(Localize("[TM] TM fuzzy reference is enabled; the batch task will look up the best local .sdltm hit and inject source diff context.", "[TM] 已启用 TM fuzzy 参考；批任务将查找本地 .sdltm 的最佳命中并注入源文差异。"));
            }
            
        }

        /// <summary>
        /// After cancellation no more segments are collected, but the paragraph is still buffered.
        /// It is then forwarded unchanged at the next flush, unless rollback is also requested. The
        /// paragraph is added after its segments so that a flush always covers both together.
        /// </summary>
        public override void ProcessParagraphUnit(IParagraphUnit paragraphUnit)
        {
            // Collect segments if task is still active.
            if (!IsCancellationRequested)
            {
                // First, add the source/target segment into buffer
                foreach (var sp in paragraphUnit.SegmentPairs)
                {
                    CollectSegment(sp);
                }
            }

            // Then add the paragraph unit into buffer, at least one time
            _pendingParagraphs.Add(paragraphUnit);

            // Then process the buffered content with flush.
            if (ShouldFlushPendingBuffer())
            {
                // The reason string only appears in the "[Batch Chunk]" log line.
                FlushPendingBuffer("threshold");
            }
        }

        /// <summary>
        /// Filters run in a fixed order: lock, confirmation level, missing origin, context match,
        /// 100%, then tier routing. The first filter that applies ends the method with its own
        /// counter. _totalSegmentCount is raised before any filter, so it includes skipped and
        /// failed segments.
        /// </summary>
        private void CollectSegment(ISegmentPair segmentPair)
        {
            _totalSegmentCount++;
            // Any exception here is counted and logged; the segment is simply not queued, while
            // its paragraph is still forwarded.
            try
            {
                // Filter locked content
                if (segmentPair.Properties != null && segmentPair.Properties.IsLocked && !_settings.ProcessLocked)
                {
                    // Missing Properties counts as unlocked here; locked segments are dropped
                    // unless ProcessLocked is set.
                    _skippedLockedCount++;
                    return;
                }

                // Filter by confirmation level
                if (!ShouldProcessByConfirmationLevel(segmentPair))
                {
                    // The confirmation-status decision itself happens in
                    // ShouldProcessByConfirmationLevel; this branch only counts the rejection.
                    _skippedByStatusFilterCount++;
                    return;
                }

                // TranslationOrigin comes from segment-level properties in modern 2021 bilingual API
                var origin = segmentPair.Properties?.TranslationOrigin;
                
                // If property information cannot be obtained → treat as no match
                if (origin == null)
                {
                    // When a custom fuzzy range is active, only segments inside that range are
                    // polished, so a segment with no origin (treated as 0%) is skipped instead of
                    // going to tier3.
                    if (_settings.EnableCustomFuzzyRange)
                    {
                        _skippedByCustomFuzzyRangeCount++;
                        LogTierRouteSample(segmentPair, "tier3", matchPercent: 0, isContextMatch: false, isHundredPercent: false, decisionNote: "CustomFuzzyRangeEnabled-NoMatchSkipped");
                        return;
                    }

                    // Without a custom range, a missing origin counts as no match and goes to
                    // tier3 with matchPercent 0.
                    _tier3Count++;
                    EnqueueSegment(segmentPair, "tier3", 0, false, false);
                    LogTierRouteSample(segmentPair, "tier3", matchPercent: 0, isContextMatch: false, isHundredPercent: false, decisionNote: "TranslationOrigin=null");
                    return; // Return directly to ensure that the null segment is not mistakenly judged to be 100%.
                }
                
                // ==========================
                // 1) Preliminary filtering
                // ==========================
                bool isContextMatchForFilter = IsContextMatch(origin);
                // Only an exact MatchPercent of 100 counts; 99 is a fuzzy match.
                bool isHundredPercentForFilter = origin.MatchPercent == 100;

                // Skip context match
                if (_settings.FilterContextMatch && isContextMatchForFilter)
                {
                    // The context-match filter is checked first. A segment that is both a context
                    // match and 100% is therefore counted only in _skippedContextMatchCount.
                    _skippedContextMatchCount++;
                    return;
                }

                // Skip 100% translation
                if (_settings.FilterHundredPercent && isHundredPercentForFilter)
                {
                    _skippedHundredPercentCount++;
                    return;
                }

                // ==========================
                // 2) Tier routing by match percentage
                // ==========================
                int matchPercent = origin.MatchPercent;
                
                // Classification: 100% or context match → Tier-1, fuzzy match from the lower bound to 99% → Tier-2, everything else → Tier-3
                
                bool isContextMatchForTier = isContextMatchForFilter;
                bool isHundredPercentForTier = isHundredPercentForFilter;

                // With a custom range, tier2 is the only outcome and the bounds are inclusive.
                // Example with bounds 75 and 94: 80% is queued as tier2; 74%, 95%, 100% and any
                // context match are skipped.
                if (_settings.EnableCustomFuzzyRange)
                {
                    // The max is normalized with the already-normalized min passed in, so the two
                    // bounds are derived in that order.
                    int customFuzzyMin = NormalizeCustomFuzzyRangeMin();
                    int customFuzzyMax = NormalizeCustomFuzzyRangeMax(customFuzzyMin);
                    bool customFuzzyMatch = matchPercent >= customFuzzyMin && matchPercent <= customFuzzyMax;

                    // Keep 100%/context in the normal exact-match tiers; user range owns Tier-2.
                    if (isContextMatchForTier || isHundredPercentForTier || !customFuzzyMatch)
                    {
                        _skippedByCustomFuzzyRangeCount++;
                        // Skipped segments are still logged under the "tier2" label with a skip
                        // note, so the route samples show why the range rejected them.
                        LogTierRouteSample(segmentPair, "tier2", matchPercent, isContextMatchForTier, isHundredPercentForTier, decisionNote: "CustomFuzzyRangeSkipped");
                        return;
                    }

                    _tier2Count++;
                    // Context and 100% flags are passed as false, because segments with either
                    // flag were rejected just above.
                    EnqueueSegment(segmentPair, "tier2", matchPercent, false, false);
                    LogTierRouteSample(segmentPair, "tier2", matchPercent, false, false, decisionNote: "CustomFuzzyRangeAccepted");
                    return;
                }

                // Default routing, with FuzzyLowerBound 75 as an example: 100% or any context
                // match gives tier1, 75 to 99 gives tier2, and 74 or lower gives tier3. If the
                // lower bound is 100 or more, no segment reaches tier2.
                if (isHundredPercentForTier || isContextMatchForTier)
                {
                    // 100% or context match
                    _tier1Count++;
                    EnqueueSegment(segmentPair, "tier1", matchPercent, isContextMatchForTier, isHundredPercentForTier);
                    LogTierRouteSample(segmentPair, "tier1", matchPercent, isContextMatchForTier, isHundredPercentForTier);
                }
                else if (matchPercent >= _settings.FuzzyLowerBound && matchPercent < 100)
                {
                    // Fuzzy match from the lower bound to 99%
                    _tier2Count++;
                    EnqueueSegment(segmentPair, "tier2", matchPercent, isContextMatchForTier, isHundredPercentForTier);
                    LogTierRouteSample(segmentPair, "tier2", matchPercent, isContextMatchForTier, isHundredPercentForTier);
                }
                else
                {
                    // Fuzzy match below the lower bound or no match
                    _tier3Count++;
                    EnqueueSegment(segmentPair, "tier3", matchPercent, isContextMatchForTier, isHundredPercentForTier);
                    LogTierRouteSample(segmentPair, "tier3", matchPercent, isContextMatchForTier, isHundredPercentForTier);
                }
            }
            catch (Exception ex)
            {
                // Errors are counted without rethrowing, so a single bad segment does not stop the
                // file.
                _errorCount++;
                LocalLogger.AppendBatchLog(Localize("[Error] Segment collection failed: " + ex.Message, "[Error] 句段收集异常：" + ex.Message));
            }
        }

        /// <summary>
        /// A segment passes in order through the feature-policy quota, the simulation check and the
        /// markup guard before it is buffered. Only segments that pass all three get a
        /// PendingSegment, and only those lead to a request.
        /// </summary>
        private void EnqueueSegment(ISegmentPair segmentPair, string tier, int matchPercent, bool isContextMatch, bool isHundredPercent)
        {
            // The policy receives the number of segments accepted so far, so the check runs before
            // this segment is counted.
            if (!_featurePolicy.CanAcceptBatchPolishSegment(_eligibleSegmentCount))
            {
                _featurePolicySkippedCount++;
                // To keep the log short, only the 1st, 50th, 100th and so on quota skips are
                // logged.
                if (_featurePolicySkippedCount == 1 || _featurePolicySkippedCount % 50 == 0)
                {
                    LocalLogger.AppendBatchLog(string.Format("[FeaturePolicy] {0} {1} limit reached: only first {2} eligible segment(s) are sent to AI in this run; remaining eligible segments pass through unchanged.", "IxdeVel Copilot AI Polish", _featurePolicy.DisplayTier, _featurePolicy.BatchPolishSegmentsPerRun));
                }
                return;
            }

            // The count includes segments that are later diverted to simulation or rejected by the
            // guard, because they have already used a quota place.
            _eligibleSegmentCount++;

            // In simulation mode the segment only adds estimated tokens and is never buffered, so
            // its target stays as it was.
            if (_llmClient == null)
            {
                // Simulation Mode (API not configured) - Estimate Token Usage for Accounting but Skip Actual Calls
                TrackSimulatedTokenUsage(tier, segmentPair);
                return;
            }

            // Source and target share one tag dictionary, one id map and one running tagCount
            // starting at 1, so that target placeholders continue the source numbering instead of
            // clashing with it.
            var tagDict = new Dictionary<string, IAbstractMarkupData>();
            var tagIdMap = new Dictionary<string, string>();
            int tagCount = 1;

            string sourceText = ExtractTextAndTagsWithDict(segmentPair.Source, tagDict, tagIdMap, ref tagCount);
            string targetText = ExtractTextAndTagsWithDict(segmentPair.Target, tagDict, tagIdMap, ref tagCount);
            // The plain texts, without placeholder markers, are what the prompt sends. The
            // marker-bearing texts and tag maps are kept on the PendingSegment next to them.
            string plainSourceText = IxdeVelTagProtection.RemovePlaceholderMarkers(sourceText);
            string plainTargetText = IxdeVelTagProtection.RemovePlaceholderMarkers(targetText);
            string unsafeReason;
            // Segments whose markup the guard rejects are counted and logged, and are never sent
            // to the model.
            if (ShouldSkipAIPolishWriteback(segmentPair, sourceText, targetText, null, out unsafeReason))
            {
                _skippedUnsafeMarkupCount++;
                LocalLogger.AppendBatchLog(Localize(
                    "[Guard] Segment=" + GetSegmentId(segmentPair) + " skipped AI Polish: " + unsafeReason,
                    "[Guard] Segment=" + GetSegmentId(segmentPair) + " 跳过 AI Polish：" + unsafeReason));
                return;
            }

            // Structural hint for the target segment; cross-segment context is added later.
            string structureHint = BuildStructureHint(segmentPair);

            // The termbase hint is built from the marker-bearing source text.
            string termHint = GetTerminologyHint(sourceText);
            // The target terms parsed from the hint are stored with the segment as
            // TerminologyTargets.
            List<string> termTargets = ParseTerminologyTargets(termHint);
            // The tier is passed along, so the TM hint can differ by tier.
            string tmHint = GetTranslationMemoryHint(sourceText, tier);

            // ContextHint starts empty and is filled by BuildContextHints at flush time, once
            // neighbouring buffered segments are known. The tag fingerprint is captured now,
            // before any model output exists.
            _pendingSegments.Add(new PendingSegment
            {
                SegmentPair = segmentPair,  // Keep the original segment pair for write-back
                SegmentId = GetSegmentId(segmentPair),
                Tier = tier,
                MatchPercent = matchPercent,
                IsContextMatch = isContextMatch,
                IsHundredPercent = isHundredPercent,
                SourceText = sourceText,
                TargetText = targetText,
                PlainSourceText = plainSourceText,
                PlainTargetText = plainTargetText,
                StructureHint = structureHint,
                ContextHint = "",
                TagDict = tagDict,
                TagIdMap = tagIdMap,
                TagCount = tagCount,
                ExpectedTagFingerprint = IxdeVelTagProtection.Capture(IxdeVelTagProtection.SelectExpectedTagContainer(segmentPair)),
                TerminologyHint = termHint,
                TerminologyTargets = termTargets,
                TranslationMemoryHint = tmHint
            });

            if (!string.IsNullOrWhiteSpace(termHint))
            {
                _termHitSegmentCount++;
                // Entries are counted by splitting on ", ". For example "a = b, c = d" counts as 2
                // matches; a term that itself contains ", " would be counted twice.
                _totalTermMatches += termHint.Split(new[] { ", " }, StringSplitOptions.None).Length;

                // Only the first three term hints of the run are logged as samples, with their
                // length capped at ContextLineMaxChars.
                if (_termHintSampleLogs < 3)
                {
                    _termHintSampleLogs++;
                    LocalLogger.AppendBatchLog(string.Format("[TB Hint] Sample#{0}: {1}", _termHintSampleLogs, LocalLogger.ToReviewSafeInline(termHint, ContextLineMaxChars)));
                }
            }

            // A segment counts as a TM hit whenever a non-blank hint came back. The first three
            // hints are logged, capped at 220 characters.
            if (!string.IsNullOrWhiteSpace(tmHint))
            {
                _tmHitSegmentCount++;
                if (_tmHintSampleLogs < 3)
                {
                    _tmHintSampleLogs++;
                    LocalLogger.AppendBatchLog(string.Format("[TM Hint] Sample#{0}: {1}", _tmHintSampleLogs, LocalLogger.ToReviewSafeInline(tmHint, 220)));
                }
            }
        }

        /// <summary>
        /// The order matters: the final flush must come first, so the last chunk is processed and
        /// forwarded. The report then counts that chunk, and base.Complete runs only after every
        /// paragraph has gone downstream.
        /// </summary>
        public override void Complete()
        {
            // Process the segments remaining in the buffer.
            FlushPendingBuffer("complete");

            // Finally, generate report(must be after flush)
            GenerateReport();

            // Send complete information
            base.Complete();

            LocalLogger.AppendBatchLog(Localize("[DEBUG] Complete() finished.", "[DEBUG] Complete() 执行完毕"));
        }

        /// <summary>
        /// Either threshold alone triggers a flush.
        /// </summary>
        private bool ShouldFlushPendingBuffer()
        {
            // Flush each N segments / M paragraphs so that memory does not grow without bound
            return _pendingSegments.Count >= FlushSegmentThreshold ||
                   _pendingParagraphs.Count >= FlushParagraphThreshold;
        }

        /// <summary>
        /// Segments are only buffered alongside their paragraph, so an empty paragraph list also
        /// means no pending segments. Under rollback the chunk is neither written back nor
        /// forwarded. Under plain cancellation, or when the budget check fails, paragraphs go
        /// downstream unchanged. In every case both buffers are cleared at the end.
        /// </summary>
        private void FlushPendingBuffer(string reason)
        {
            // Nothing to flush without buffered paragraphs
            if (_pendingParagraphs.Count == 0)
                return;

            int segCountBefore = _pendingSegments.Count;
            LocalLogger.AppendBatchLog(string.Format("[Batch Chunk] flush={0}, paragraphs={1}, segments={2}",
                reason, _pendingParagraphs.Count, segCountBefore));

            // Rollback acts only together with cancellation; a rollback flag alone changes nothing
            // here.
            if (IsCancellationRequested && IsRollbackRequested)
            {
                LocalLogger.AppendBatchLog("[Batch] Cancellation with rollback requested, skip current chunk write-back.");
            }
            else
            {
                // 1) Process and write back all segments buffered in the current chunk.
                if (!IsCancellationRequested && segCountBefore > 0 && ShouldProcessCurrentChunkWithinBudget())
                {
                    // Parallel processing of all pending segments
                    ProcessAllPendingSegmentsParallel();
                    // Write-back runs on the calling thread after every task has finished, for
                    // each pending segment, including those whose Response stayed null because
                    // cancellation interrupted them.
                    foreach (var pending in _pendingSegments)
                    {
                        WriteBackResult(pending);
                    }
                }
                else if (segCountBefore > 0)
                {
                    LocalLogger.AppendBatchLog("[Batch Chunk] skipped AI processing for this chunk; bilingual content is passed through unchanged.");
                }

                // 2) Then call base.ProcessParagraphUnit once for each buffered paragraph,
                // so that every paragraphUnit is passed on down the chain.
                foreach (var para in _pendingParagraphs)
                {
                    // Paragraphs are forwarded after write-back, so components downstream see the
                    // polished targets.
                    base.ProcessParagraphUnit(para);
                }
            }

            // 3) Clear the current buffer to prepare for collecting the next batch.
            _pendingSegments.Clear();
            // If the parallel step throws, this clearing is not reached and the exception
            // propagates out of the flush.
            _pendingParagraphs.Clear();
        }

        /// <summary>
        /// Parallel processing all segments, Semaphore controls concurrency
        /// </summary>
        private void ProcessAllPendingSegmentsParallel()
        {
            // Cancellation is checked once before any context hint is built or any task is queued.
            if (IsCancellationRequested)
            {
                LocalLogger.AppendBatchLog("[Parallel] Cancellation requested before parallel processing starts.");
                return;
            }

            // Build cross-segment context hints.
            BuildContextHints();

            // These counts and samples only feed the "[Payload]" log lines.
            int structureHintCount = _pendingSegments.Count(s => !string.IsNullOrWhiteSpace(s.StructureHint));
            int contextHintCount = _pendingSegments.Count(s => !string.IsNullOrWhiteSpace(s.ContextHint));
            int termHintCount = _pendingSegments.Count(s => !string.IsNullOrWhiteSpace(s.TerminologyHint));
            int tmHintCount = _pendingSegments.Count(s => !string.IsNullOrWhiteSpace(s.TranslationMemoryHint));
            LocalLogger.AppendBatchLog(string.Format("[Payload] StructureHints={0}, ContextHints={1}, TermHints={2}, TmHints={3}",
                structureHintCount, contextHintCount, termHintCount, tmHintCount));
            LogPayloadHintSample("Structure", _pendingSegments.Select(s => s.StructureHint));
            LogPayloadHintSample("Context", _pendingSegments.Select(s => s.ContextHint));
            LogPayloadHintSample("Termbase", _pendingSegments.Select(s => s.TerminologyHint));
            LogPayloadHintSample("TranslationMemory", _pendingSegments.Select(s => s.TranslationMemoryHint));

            int maxParallelRequests = GetMaxParallelRequests();
            // The semaphore caps requests in flight at the policy limit, and all segments of the
            // chunk are queued as tasks at once.
            var semaphore = new SemaphoreSlim(maxParallelRequests);
            var tasks = new List<Task>();

            var parallelTimer = Stopwatch.StartNew();

            foreach (var pending in _pendingSegments)
            {
                // Segments after the break get no task, so their Response stays null.
                if (IsCancellationRequested)
                {
                    LocalLogger.AppendBatchLog("[Parallel] Cancellation requested; stop queuing remaining segments.");
                    break;
                }

                var task = Task.Run(async () =>
                {
                    bool semaphoreEntered = false;
                    if (IsCancellationRequested)
                        return;

                    // The wait sits outside the try. If it is cancelled, the task ends as canceled
                    // without releasing the semaphore, and WaitAll filters that out.
                    await semaphore.WaitAsync(TaskCancellationToken);
                    semaphoreEntered = true;
                    try
                    {
                        if (IsCancellationRequested)
                            return;

                        await ProcessOneSegmentAsync(pending);
                    }
                    catch (OperationCanceledException)
                    {
                        // Task cancellation honored.
                    }
                    catch (Exception ex)
                    {
                        // Failures that are not cancellations are counted and logged per segment,
                        // so other segments keep running.
                        Interlocked.Increment(ref _errorCount);
                        LocalLogger.AppendBatchLog("[Parallel Error] " + ex.Message);
                    }
                    finally
                    {
                        if (semaphoreEntered)
                        {
                            semaphore.Release();
                        }
                    }
                }, TaskCancellationToken);

                tasks.Add(task);
            }

            try
            {
                // Blocks until every queued task has finished, faulted or been cancelled.
                Task.WaitAll(tasks.ToArray());
            }
            catch (AggregateException aggEx)
            {
                // TaskCanceledException derives from OperationCanceledException, so tasks
                // cancelled through the token are ignored here as well.
                var nonCancelled = aggEx.Flatten().InnerExceptions
                    .Where(inner => !(inner is OperationCanceledException))
                    .ToList();

                if (nonCancelled.Count > 0)
                {
                    // Rethrows only if at least one task failed in another way; pure cancellation
                    // counts as a normal finish.
                    throw;
                }
            }

            parallelTimer.Stop();
            // Example: 80 segments in 40000 ms gives 80 × 60000 / 40000 = 120 seg/min. The count
            // uses every pending segment, even ones that were never queued.
            double throughput = parallelTimer.ElapsedMilliseconds > 0
                ? (_pendingSegments.Count * 60000.0) / parallelTimer.ElapsedMilliseconds
                : 0;
            LocalLogger.AppendBatchLog(Localize(
                string.Format("[Parallel] Parallel processing finished: elapsed={0}ms, concurrency={1}, segments={2}, throughput={3:F1} seg/min", parallelTimer.ElapsedMilliseconds, maxParallelRequests, _pendingSegments.Count, throughput),
                string.Format("[Parallel] 并行处理完成，耗时：{0}ms，并发数：{1}，句段数：{2}，吞吐：{3:F1} seg/min", parallelTimer.ElapsedMilliseconds, maxParallelRequests, _pendingSegments.Count, throughput)));
        }

        /// <summary>
        /// Maximum number of concurrent requests allowed by the feature policy
        /// </summary>
        private int GetMaxParallelRequests()
        {
            // Always at least 1: a null policy or a cap of 0 or less gives 1, and a cap of 4 gives
            // 4.
            return Math.Max(1, _featurePolicy?.MaxParallelRequestsCap ?? 1);
        }

        /// <summary>
        /// Handle individual segment asynchronously
        /// </summary>
        private async Task ProcessOneSegmentAsync(PendingSegment pending)
        {
            // The user message is built as the prefix hints (structure, then context, then TM),
            // then match info, tier instruction, plain source, plain target, term hint, style
            // guide and the final instruction. A transient failure gets one retry. A caught error
            // becomes a failed response, while cancellation leaves Response untouched.
            try
            {
                if (IsCancellationRequested)
                    return;

                // The system prompt is chosen by tier and target language; segment-specific
                // material goes only into the user message.
                string systemPrompt = GetPromptForTier(
                    pending.Tier,
                    _targetLanguage);

                string termHint = "";
                string prefixHint = "";
                if (!string.IsNullOrWhiteSpace(pending.StructureHint))
                {
                    prefixHint += pending.StructureHint;
                }

                if (!string.IsNullOrWhiteSpace(pending.ContextHint))
                {
                    prefixHint += pending.ContextHint;
                }

                if (!string.IsNullOrWhiteSpace(pending.TerminologyHint))
                {
                    // Only the term hint is placed after the source and target; the other hints go
                    // into the prefix.
                    termHint = "\n\n" + Localize("Terminology reference", "【术语参考】") + "\n" + pending.TerminologyHint +
                               "\n" + Localize("Prefer the terminology translations above.", "请优先使用上述术语译法。");
                }

                if (!string.IsNullOrWhiteSpace(pending.TranslationMemoryHint))
                {
                    prefixHint += pending.TranslationMemoryHint;
                }

                string styleGuideHint = "";
                if (_styleGuideContext != null && !string.IsNullOrWhiteSpace(_styleGuideContext.Snippet))
                {
                    // The style-guide snippet is trimmed at the end and wrapped in newlines so it
                    // forms its own block.
                    styleGuideHint = "\n\n" + _styleGuideContext.Snippet.TrimEnd() + "\n";
                }

                // Defense-in-depth: ensure no internal debug trace lines accidentally leak into the prompt.
                termHint = RemoveInternalDebugLines(termHint);
                // Each hint block is filtered separately before assembly, so filtering a block
                // cannot depend on text from its neighbours.
                prefixHint = RemoveInternalDebugLines(prefixHint);
                styleGuideHint = RemoveInternalDebugLines(styleGuideHint);

                string matchInfoSection = BuildMatchInfoSection(pending);
                string tierUserInstruction = BuildTierUserInstruction(pending);
                string userContent =
                    matchInfoSection +
                    tierUserInstruction +
                    Localize("Source", "【原文】") + "\n" + pending.PlainSourceText + "\n\n" +
                    Localize("Target", "【译文】") + "\n" + pending.PlainTargetText +
                    termHint +
                    styleGuideHint +
                    "\n" +
                    Localize("Polish the target into natural " + _targetLanguage + ". Output only the polished plain-text target. Do not explain or echo the instructions. Do not output any tags, placeholders, or formatting markers; the plugin restores inline formatting locally.", "请将译文润色为地道的【" + _targetLanguage + "】，直接输出润色后的纯文本译文，不要解释，不要回显指令；不要输出任何标签、占位符或格式标记，插件会在本地恢复内联格式。");

                // The prefix is prepended only now, so structure, context and TM hints come before
                // the match information.
                userContent = prefixHint + userContent;

                var response = await _llmClient.SendChatCompletionAsync(systemPrompt, userContent, TaskCancellationToken);

                // There is at most one retry, and only for a non-null failed response whose error
                // message looks transient.
                if (response != null && !response.IsSuccess && ShouldRetryTransientError(response.ErrorMessage))
                {
                    if (IsCancellationRequested)
                        return;

                    Interlocked.Increment(ref _llmRetryTriggeredCount);
                    LocalLogger.AppendBatchLog(Localize(
                        "[LLM Retry] Tier " + pending.Tier + " transient API error; retrying once after backoff: " +
                        SanitizeLogText(response.ErrorMessage, 160),
                        "[LLM Retry] Tier " + pending.Tier + " transient API error，退避后重试一次：" +
                        SanitizeLogText(response.ErrorMessage, 160)));

                    // The backoff is 3000 ms for rate limiting and 1200 ms otherwise, and the wait
                    // can be cancelled through the task token.
                    await Task.Delay(GetRetryDelayMilliseconds(response.ErrorMessage), TaskCancellationToken);
                    response = await _llmClient.SendChatCompletionAsync(systemPrompt, userContent, TaskCancellationToken);

                    // A retry that still fails with a message judged transient is counted as a
                    // final timeout, which includes rate-limit and server errors, not only
                    // timeouts.
                    if (response != null && response.IsSuccess)
                    {
                        Interlocked.Increment(ref _llmRetryRecoveredCount);
                    }
                    else if (response != null && ShouldRetryTransientError(response.ErrorMessage))
                    {
                        Interlocked.Increment(ref _llmFinalTimeoutCount);
                    }
                }

                // The response from the last attempt is stored even if it failed or is null;
                // write-back deals with that state.
                pending.Response = response;
            }
            catch (OperationCanceledException)
            {
                // Task cancellation: silently stop.
            }
            catch (Exception ex)
            {
                // An exception is turned into a failed LLMResponse carrying its message, so
                // write-back sees a failure instead of a missing response.
                if (IsTimeoutError(ex.Message))
                {
                    Interlocked.Increment(ref _llmFinalTimeoutCount);
                }

                pending.Response = new LLMResponse
                {
                    IsSuccess = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Matches the Chinese or English word for timeout anywhere in the message, ignoring case;
        /// a null or blank message is not a timeout.
        /// </summary>
        private static bool IsTimeoutError(string errorMessage)
        {
            if (string.IsNullOrWhiteSpace(errorMessage))
                return false;

            return errorMessage.IndexOf("超时", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   errorMessage.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The check works by substring matching. "API error (503)" matches "API error (5" and is
        /// retried, while "API error (404)" is not. Any message containing "429" matches, wherever
        /// those digits appear.
        /// </summary>
        private static bool ShouldRetryTransientError(string errorMessage)
        {
            if (IsTimeoutError(errorMessage))
                return true;

            if (string.IsNullOrWhiteSpace(errorMessage))
                return false;

            return errorMessage.IndexOf("429", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   errorMessage.IndexOf("rate limited", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   errorMessage.IndexOf("too many requests", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   errorMessage.IndexOf("API error (5", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   errorMessage.IndexOf("server error", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Rate-limit messages get 3000 ms; everything else, including blank messages, gets 1200
        /// ms.
        /// </summary>
        private static int GetRetryDelayMilliseconds(string errorMessage)
        {
            if (string.IsNullOrWhiteSpace(errorMessage))
                return 1200;

            if (errorMessage.IndexOf("429", StringComparison.OrdinalIgnoreCase) >= 0 ||
                errorMessage.IndexOf("rate limited", StringComparison.OrdinalIgnoreCase) >= 0)
                return 3000;

            return 1200;
        }

        /// <summary>
        /// Line breaks become spaces and the text is trimmed before the length check. Example: a
        /// 200-character message with limit 160 comes back as 160 characters plus "...", 163 in
        /// total.
        /// </summary>
        private static string SanitizeLogText(string value, int maxLength)
        {
            var text = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            if (text.Length > maxLength)
                return text.Substring(0, maxLength) + "...";
            return text;
        }

        /// <summary>
        /// Returns true for tier1 always and for tier2 at 95% or above, for example tier2 at 94
        /// gives false and at 95 gives true. Tier3 and a null segment always give false, and tier
        /// names are compared ignoring case.
        /// </summary>
        private static bool ShouldApplyAcronymGuard(PendingSegment pending)
        {
            if (pending == null)
                return false;

            // Tier-1 (100% / CM): always guarded.
            if (string.Equals(pending.Tier, "tier1", StringComparison.OrdinalIgnoreCase))
                return true;

            // Tier-2 (Fuzzy): only when the fuzzy match is very high (>= 95%).
            if (string.Equals(pending.Tier, "tier2", StringComparison.OrdinalIgnoreCase)
                && pending.MatchPercent >= 95)
                return true;

            return false;
        }
    }
}
