/*
 * Renders QA findings as Excel rich-text cells with highlighted spans in red, turns the run's
 * counters into batch log lines and a per-file AIQARunFileSummary, and tracks token usage and
 * cost. ShouldContinueForBudget gates model calls phase by phase against a cumulative token
 * estimate, and once it stops, it refuses every later call on the same instance. Model results are
 * keyed by normalized source/target/language so cached issues can be copied onto duplicate
 * segments. Segment markup is flattened into text with numbered tag placeholders, and termbase
 * hints are gathered from the first three term providers. LogSummary reads counters the other
 * methods fill in, so it belongs after processing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Sdl.FileTypeSupport.Framework.BilingualApi;
using Sdl.ProjectAutomation.Core;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sdl.Core.Globalization;
using Sdl.FileTypeSupport.Framework.NativeApi;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class LLMQABilingualProcessor : AbstractBilingualContentProcessor
    {
        /// <summary>
        /// Builds an inline-string cell whose text is split into plain and red runs. The highlight
        /// ranges from MergeHighlights are walked with a forward-only cursor, so they must be
        /// ascending, non-overlapping and inside the text. Example: text "abcdef" with one range
        /// Start=2, Length=2 gives runs "ab" plain, "cd" red, "ef" plain.
        /// </summary>
        private static Cell CreateRichTextCell(string text, List<HighlightSpan> highlights, uint styleIndex)
        {
            var safeText = text ?? string.Empty;
            var inline = new InlineString();
            var ranges = MergeHighlights(highlights, safeText.Length);
            // Empty or null text becomes the literal "(empty)" so the cell never looks blank, and
            // any highlights are ignored.
            if (safeText.Length == 0)
            {
                inline.Append(CreateTextRun("(empty)", false));
            }
            else if (ranges.Count == 0)
            {
                inline.Append(CreateTextRun(safeText, false));
            }
            else
            {
                var cursor = 0;
                foreach (var range in ranges)
                {
                    // Emits the unhighlighted gap between the previous range's end and this
                    // range's start. Back-to-back ranges produce no gap run.
                    if (range.Start > cursor)
                    {
                        inline.Append(CreateTextRun(safeText.Substring(cursor, range.Start - cursor), false));
                    }
                    inline.Append(CreateTextRun(safeText.Substring(range.Start, range.Length), true));
                    cursor = range.Start + range.Length;
                }
                // Text after the last range is emitted as one plain run. When a range reaches the
                // end of the text, nothing is added.
                if (cursor < safeText.Length)
                {
                    inline.Append(CreateTextRun(safeText.Substring(cursor), false));
                }
            }
            return new Cell
            {
                DataType = CellValues.InlineString,
                StyleIndex = styleIndex,
                InlineString = inline
            };
        }

        /// <summary>
        /// Red runs carry an ARGB colour of opaque red. Space is set to Preserve so Excel keeps
        /// leading and trailing spaces in each fragment.
        /// </summary>
        private static Run CreateTextRun(string text, bool red)
        {
            var run = new Run();
            if (red)
            {
                run.Append(new RunProperties(new Color { Rgb = "FFFF0000" }));
            }
            run.Append(new Text(text ?? string.Empty) { Space = SpaceProcessingModeValues.Preserve });
            return run;
        }

        /// <summary>
        /// Maps a severity name to a cell style index in the workbook stylesheet. Matching is exact
        /// and case-sensitive, so null, unknown or differently cased names all get 6.
        /// </summary>
        private static uint GetSeverityStyleIndex(string severity)
        {
            switch (severity)
            {
                case "Critical": return 2;
                case "Major": return 3;
                case "Moderate": return 4;
                case "Minor": return 5;
                default: return 6;
            }
        }

        /// <summary>
        /// Joins the AI review fields with " | ", skipping blank ones. Example: status "Confirmed",
        /// severity "Major", no explanation, suggestion "X" gives "Confirmed | Major | Suggestion:
        /// X". Without a status, the result is empty even if the other fields are set.
        /// </summary>
        private static string BuildAiReviewSummary(QaIssue issue)
        {
            if (issue == null || string.IsNullOrWhiteSpace(issue.AiReviewStatus))
            {
                return "";
            }

            var parts = new System.Collections.Generic.List<string> { issue.AiReviewStatus };
            if (!string.IsNullOrWhiteSpace(issue.AiReviewSeverity))
            {
                parts.Add(issue.AiReviewSeverity);
            }
            if (!string.IsNullOrWhiteSpace(issue.AiReviewExplanation))
            {
                parts.Add(issue.AiReviewExplanation);
            }
            if (!string.IsNullOrWhiteSpace(issue.AiReviewSuggestedTarget))
            {
                parts.Add("Suggestion: " + issue.AiReviewSuggestedTarget);
            }

            return string.Join(" | ", parts);
        }

        /// <summary>
        /// Writes the run statistics to the batch log and records a file summary. Checked is the
        /// number of pending segments, and AutoApplied counts issues flagged as applied at the
        /// moment of the call.
        /// </summary>
        private void LogSummary()
        {
            var severityCounts = BuildSeverityCounts();
            
            LocalLogger.AppendBatchLog("[AI QA] Summary: Total=" + _totalSegmentCount +
                ", Checked=" + _pendingSegments.Count + ", Issues=" + _issues.Count +
                ", Suppressed=" + _suppressedIssueCount +
                ", LockedSkipped=" + _skippedLockedCount +
                ", StatusSkipped=" + _skippedStatusCount +
                ", MatchSkipped=" + _skippedMatchCount +
                ", SourceEqualsTargetSkipped=" + _skippedSourceEqualsTargetCount +
                ", FeaturePolicySkipped=" + _skippedFeaturePolicyCount +
                ", ModelErrors=" + _llmErrorCount + ", TimeoutErrors=" + _llmTimeoutErrorCount +
                ", AutoApplied=" + _issues.Count(i => i.AutoApplied));
            
            LocalLogger.AppendBatchLog("[AI QA] Severity: " + string.Join(", ", BuildSeverityCounts().Select(pair => pair.Key + "=" + pair.Value)));
            
            // LLM pass statistics are only logged when model checks were enabled for the run.
            if (_qaSettings.RunLlmChecks)
            {
                LocalLogger.AppendBatchLog("[AI QA] LLM pass stats: Candidates=" + _llmCandidateCount +
                    ", PolicySkippedCandidates=" + _skippedLlmCandidatePolicyCount +
                    ", SegmentRequests=" + _llmBatchCount +
                    ", RuleReviewRequests=" + _ruleAiReviewBatchCount +
                    ", EstimatedSegmentRequests=" + _estimatedLlmRequestCount +
                    ", TimeoutErrors=" + _llmTimeoutErrorCount +
                    ", BatchSize=" + _qaSettings.BatchSize +
                    ", Parallel=" + _qaSettings.MaxParallelLlmRequests);
            }
            
            // Token totals are always accumulated by TrackTokenUsage, but they are only logged
            // when tracking is on.
            if (_settings.EnableTokenTracking)
            {
                LocalLogger.AppendBatchLog("[AI QA] Tokens: Prompt=" + _totalPromptTokens + ", CacheHit=" + _totalPromptCacheHitTokens + ", Completion=" + _totalCompletionTokens);
            }
            
            // The budget line is logged for every strategy, including when no limit is set. It
            // shows how many estimated tokens were accepted and how many were skipped.
            LocalLogger.AppendBatchLog("[AI QA] Budget: Strategy=" + _settings.TokenBudgetStrategy + ", Limit=" + _settings.TokenBudgetLimit.ToString("N0") + ", EstAccepted=" + _estimatedBudgetTokensAccepted.ToString("N0") + ", EstSkipped=" + _estimatedBudgetTokensSkipped.ToString("N0"));
            
            // BuildSeverityCounts seeds all five severity keys, so each lookup finds a value: zero
            // when no issue has that severity.
            var summary = new AIQARunFileSummary
            {
                FileName = _fileName,
                TargetLanguage = _targetLanguage,
                TotalSegments = _totalSegmentCount,
                CheckedSegments = _pendingSegments.Count,
                IssueCount = _issues.Count,
                SuppressedIssueCount = _suppressedIssueCount,
                AutoAppliedCount = _issues.Count(i => i.AutoApplied),
                CriticalCount = severityCounts.ContainsKey("Critical") ? severityCounts["Critical"] : 0,
                MajorCount = severityCounts.ContainsKey("Major") ? severityCounts["Major"] : 0,
                ModerateCount = severityCounts.ContainsKey("Moderate") ? severityCounts["Moderate"] : 0,
                MinorCount = severityCounts.ContainsKey("Minor") ? severityCounts["Minor"] : 0,
                OtherCount = severityCounts.ContainsKey("Other") ? severityCounts["Other"] : 0
            };
            AIQARunSummaryStore.Add(summary);

        }

        /// <summary>
        /// Starts from five zeroed buckets and overwrites each one with its group size. Grouping
        /// uses NormalizeSeverity, and a key outside the five would be added as an extra entry
        /// rather than merged into "Other".
        /// </summary>
        private Dictionary<string, int> BuildSeverityCounts()
        {
            var counts = new string[] { "Critical", "Major", "Moderate", "Minor", "Other" }.ToDictionary(severity => severity, severity => 0);
            foreach (var group in _issues.GroupBy(issue => NormalizeSeverity(issue.Severity)))
            {
                counts[group.Key] = group.Count();
            }
            return counts;
        }

        /// <summary>
        /// Groups issue types case-insensitively and counts blank types as "Other". The key
        /// spelling kept is that of the first issue in each group.
        /// </summary>
        private Dictionary<string, int> BuildIssueTypeCounts()
        {
            return _issues
                .GroupBy(issue => string.IsNullOrWhiteSpace(issue.IssueType) ? "Other" : issue.IssueType, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Seeds the seven known rule sources at zero so they appear in output even with no issues.
        /// A source name outside this set is added as its own key.
        /// </summary>
        private Dictionary<string, int> BuildSourceCounts()
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                { "Rule", 0 },
                { "LLM", 0 },
                { "Termbase", 0 },
                { "Checklist", 0 },
                { "TerminologyPolicy", 0 },
                { "Consistency", 0 },
                { "Other", 0 }
            };

            foreach (var group in _issues.GroupBy(issue => string.IsNullOrWhiteSpace(issue.RuleSource) ? "Other" : issue.RuleSource))
            {
                counts[group.Key] = group.Count();
            }

            return counts;
        }
        /// <summary>
        /// Adds each response to the running totals before the tracking check, so LogSummary totals
        /// stay correct even with tracking off. Cache-miss tokens are clamped at zero in case the
        /// reported hits exceed the prompt count. The model name prefers the endpoint configuration
        /// over the settings.
        /// </summary>
        private void TrackTokenUsage(LLMResponse response)
        {
            _totalPromptTokens += response.PromptTokens;
            _totalCompletionTokens += response.CompletionTokens;
            _totalPromptCacheHitTokens += response.PromptCacheHitTokens;
            if (!_settings.EnableTokenTracking) return;
            _tokenTracker.LogUsage(new TokenUsage
            {
                Timestamp = DateTime.Now,
                ProjectId = _projectId,
                ProjectName = _projectName,
                Mode = "AI_QA",
                PromptTokens = response.PromptTokens,
                PromptCacheHitTokens = response.PromptCacheHitTokens,
                PromptCacheMissTokens = Math.Max(0, response.PromptTokens - response.PromptCacheHitTokens),
                CompletionTokens = response.CompletionTokens,
                ModelName = _endpointConfig?.ModelName ?? _settings.ModelName,
                EstimatedCost = EstimateCost(response)
            });
        }

        /// <summary>
        /// Decides whether a phase may call the model. The steps run in this order: a non-positive
        /// estimate passes without logging or counting; an earlier stop rejects everything after
        /// it; a limit from 1 to 999 is ignored with a warning unless the strategy is EstimateOnly;
        /// otherwise the accepted total plus this estimate is compared with the limit. A limit of
        /// zero or less means no limit. Example: limit 50,000, accepted 45,000, estimate 8,000
        /// gives 53,000, which is over the limit.
        /// </summary>
        private bool ShouldContinueForBudget(string phase, int estimatedTokens)
        {
            if (estimatedTokens <= 0) return true;

            var strategy = TokenBudgetStrategies.Normalize(_settings.TokenBudgetStrategy);
            var estimatedCost = EstimateCostFromTokenEstimate(estimatedTokens);
            LocalLogger.AppendBatchLog("[Budget Estimate] Phase=" + phase + ", Strategy=" + strategy + ", EstTokens=" + estimatedTokens.ToString("N0") + ", EstCost=$" + estimatedCost.ToString("F4") + " USD");

            // The stop flag is sticky. Once set, every later phase on this instance is skipped,
            // and its estimate is added to the skipped total.
            if (_budgetStopTriggered)
            {
                _estimatedBudgetTokensSkipped += estimatedTokens;
                return false;
            }

            // This warning is logged on every call while the small limit is set, and the estimate
            // still counts as accepted.
            if (_settings.TokenBudgetLimit > 0 && _settings.TokenBudgetLimit < 1000 && strategy != "EstimateOnly")
            {
                LocalLogger.AppendBatchLog(L(
                    "[Budget Warning] TokenBudgetLimit=" + _settings.TokenBudgetLimit.ToString("N0") + " is below 1,000 tokens and looks like a likely input mistake; this run will not use it for over-budget decisions.",
                    "[Budget Warning] TokenBudgetLimit=" + _settings.TokenBudgetLimit.ToString("N0") + " 低于 1,000 tokens，疑似误填；本次不按该值判断超预算。"));
                _estimatedBudgetTokensAccepted += estimatedTokens;
                return true;
            }

            var overBudget = _settings.TokenBudgetLimit > 0 && (_estimatedBudgetTokensAccepted + estimatedTokens > _settings.TokenBudgetLimit);
            // Under StopOnOverBudget, the phase that crosses the limit is itself skipped and not
            // counted as accepted. It also sets the flag that blocks all later phases.
            if (overBudget && strategy == "StopOnOverBudget")
            {
                LocalLogger.AppendBatchLog("[Budget Stop] Phase=" + phase + ", estimated cumulative tokens " + (_estimatedBudgetTokensAccepted + estimatedTokens).ToString("N0") + " exceed limit " + _settings.TokenBudgetLimit.ToString("N0") + "; skipped model calls for this phase.");
                _budgetStopTriggered = true;
                _estimatedBudgetTokensSkipped += estimatedTokens;
                return false;
            }

            if (overBudget && strategy == "WarnOnly")
            {
                LocalLogger.AppendBatchLog("[Budget Warning] Phase=" + phase + ", estimated cumulative tokens " + (_estimatedBudgetTokensAccepted + estimatedTokens).ToString("N0") + " exceed limit " + _settings.TokenBudgetLimit.ToString("N0") + "; continuing by policy.");
            }

            // WarnOnly, EstimateOnly and any other strategy fall through to here, so the estimate
            // is accepted even when it is over the limit.
            _estimatedBudgetTokensAccepted += estimatedTokens;
            return true;
        }

        /// <summary>
        /// Splits a total token estimate into one eighth completion and the rest prompt, then
        /// prices both per million tokens. Example: 8,000 tokens gives 1,000 completion and 7,000
        /// prompt. For 5 tokens, completion is raised to 1 and prompt becomes 4.
        /// </summary>
        private double EstimateCostFromTokenEstimate(int estimatedTokens)
        {
            var estimatedCompletionTokens = Math.Max(1, estimatedTokens / 8);
            var estimatedPromptTokens = Math.Max(0, estimatedTokens - estimatedCompletionTokens);
            return estimatedPromptTokens * _settings.InputTokenPrice / 1000000.0
                + estimatedCompletionTokens * _settings.OutputTokenPrice / 1000000.0;
        }

        /// <summary>
        /// Prices actual usage per million tokens, with cached prompt tokens billed at the separate
        /// cache-hit price. Only the remaining prompt tokens use the normal input price.
        /// </summary>
        private double EstimateCost(LLMResponse response)
        {
            var cacheMiss = Math.Max(0, response.PromptTokens - response.PromptCacheHitTokens);
            return cacheMiss * _settings.InputTokenPrice / 1000000.0
                + response.PromptCacheHitTokens * _settings.InputCacheHitTokenPrice / 1000000.0
                + response.CompletionTokens * _settings.OutputTokenPrice / 1000000.0;
        }

        /// <summary>
        /// With no confirmation status selected, every segment passes. A null pair or null
        /// properties is treated as Unspecified and handed to the settings filter.
        /// </summary>
        private bool ShouldProcessByConfirmationLevel(ISegmentPair segmentPair)
        {
            if (!_settings.IsAnyConfirmationStatusSelected())
            {
                return true;
            }

            var level = segmentPair?.Properties?.ConfirmationLevel ?? ConfirmationLevel.Unspecified;
            return _settings.ShouldProcessConfirmationLevel(level);
        }

        /// <summary>
        /// A context match needs both a 100 percent match and the structure-context flag. A null
        /// origin never counts.
        /// </summary>
        private bool IsContextMatch(ITranslationOrigin translationOrigin)
        {
            if (translationOrigin == null) return false;
            return translationOrigin.MatchPercent == 100 && translationOrigin.IsStructureContextMatch;
        }

        /// <summary>
        /// Tag markers are stripped and both texts normalized before joining, so segments that
        /// differ only in tags or in whatever NormalizeConsistencyKey folds share one key. The
        /// target language is included, so results are never reused across languages.
        /// </summary>
        private string BuildLlmCacheKey(PendingQaSegment segment)
        {
            return NormalizeConsistencyKey(RemoveTagMarkers(segment.SourceText)) + "||" +
                NormalizeConsistencyKey(RemoveTagMarkers(segment.TargetText)) + "||" + _targetLanguage;
        }

        /// <summary>
        /// Only groups with more than one segment and an existing cache entry are used. The first
        /// segment of each list is left out, and every other segment gets a copy of each cached
        /// issue, with its reason replaced by the reuse note.
        /// </summary>
        private void ReplayCachedLlmIssuesToDuplicates(Dictionary<string, System.Collections.Generic.List<PendingQaSegment>> duplicateMap)
        {
            foreach (var entry in duplicateMap)
            {
                if (entry.Value.Count <= 1 || !_llmCache.ContainsKey(entry.Key))
                {
                    continue;
                }

                foreach (var duplicate in entry.Value.Skip(1))
                {
                    foreach (var cachedIssue in _llmCache[entry.Key])
                    {
                        var copy = CloneIssueForSegment(cachedIssue, duplicate);
                        copy.SkipReason = "Reused IxdeVel Copilot AI QA result from identical source/target pair.";
                        AddIssueObject(copy);
                    }
                }
            }
        }

        /// <summary>
        /// Takes segment identity, file name and texts from the duplicate, and the findings and AI
        /// review fields from the cached issue. Copies are marked neither auto-applicable nor
        /// applied.
        /// </summary>
        private QaIssue CloneIssueForSegment(QaIssue issue, PendingQaSegment segment)
        {
            return new QaIssue
            {
                SegmentId = segment.SegmentId,
                FileName = _fileName,
                Source = segment.SourceText,
                Target = segment.TargetText,
                IssueType = issue.IssueType,
                Severity = issue.Severity,
                Confidence = issue.Confidence,
                Evidence = issue.Evidence,
                Explanation = issue.Explanation,
                SuggestedTarget = issue.SuggestedTarget,
                CanAutoApply = false,
                AutoApplied = false,
                SkipReason = issue.SkipReason,
                RuleSource = issue.RuleSource,
                AiReviewStatus = issue.AiReviewStatus,
                AiReviewSeverity = issue.AiReviewSeverity,
                AiReviewExplanation = issue.AiReviewExplanation,
                AiReviewSuggestedTarget = issue.AiReviewSuggestedTarget
            };
        }

        /// <summary>
        /// Flattens a markup container into text with tag placeholders, recursing into tag pairs
        /// and nested containers. tagCount is passed by reference through the recursion so
        /// numbering stays unique for the whole segment. tagDict keeps the first clone stored under
        /// each placeholder. Example: "Click &lt;b&gt;OK&lt;/b&gt; now" where the bold tag has id
        /// "1" becomes "Click [#TAG0#]OK[#/TAG#] now".
        /// </summary>
        private string ExtractTextAndTags(IAbstractMarkupDataContainer container, Dictionary<string, IAbstractMarkupData> tagDict, Dictionary<string, string> tagIdMap, ref int tagCount)
        {
            var sb = new StringBuilder();
            foreach (var item in container)
            {
                if (item is IText txt)
                {
                    sb.Append(txt.Properties.Text);
                }
                else if (item is ITagPair tagPair)
                {
                    var placeholder = GetTagPlaceholder(tagPair.StartTagProperties.TagId.Id, tagIdMap, ref tagCount);
                    if (!tagDict.ContainsKey(placeholder))
                    {
                        var tagClone = (IAbstractMarkupData)((System.ICloneable)item).Clone();
                        // The stored clone of a tag pair is emptied so only the tag shell is kept.
                        // Its inner content is already represented in the text between the
                        // markers.
                        if (tagClone is IAbstractMarkupDataContainer clonedContainer)
                        {
                            clonedContainer.Clear();
                        }
                        tagDict[placeholder] = tagClone;
                    }
                    sb.Append(placeholder);
                    sb.Append(ExtractTextAndTags(tagPair, tagDict, tagIdMap, ref tagCount));
                    sb.Append("[#/TAG#]");
                }
                else if (item is IPlaceholderTag phTag)
                {
                    var placeholder = GetTagPlaceholder(phTag.TagProperties.TagId.Id, tagIdMap, ref tagCount);
                    if (!tagDict.ContainsKey(placeholder))
                    {
                        tagDict[placeholder] = (IAbstractMarkupData)((System.ICloneable)item).Clone();
                    }
                    sb.Append(placeholder);
                }
                else if (item is ILockedContent || item is IOtherMarker)
                {
                    var placeholder = string.Format("[#TAG{0}#]", tagCount++);
                    if (!tagDict.ContainsKey(placeholder))
                    {
                        tagDict[placeholder] = (IAbstractMarkupData)((System.ICloneable)item).Clone();
                    }
                    sb.Append(item is IOtherMarker ? placeholder + "[#/TAG#]" : placeholder);
                }
                else if (item is IAbstractMarkupDataContainer nestedContainer)
                {
                    sb.Append(ExtractTextAndTags(nestedContainer, tagDict, tagIdMap, ref tagCount));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reuses the placeholder already assigned to a tag id, so repeated ids share one number.
        /// Example: ids "5", "7", "5" give TAG0, TAG1, TAG0. A null id is looked up as empty but
        /// stored under the new placeholder text, so each null id receives a fresh number.
        /// </summary>
        private static string GetTagPlaceholder(string tagId, Dictionary<string, string> tagIdMap, ref int tagCount)
        {
            string placeholder;
            if (tagIdMap.TryGetValue(tagId ?? string.Empty, out placeholder))
            {
                return placeholder;
            }
            placeholder = string.Format("[#TAG{0}#]", tagCount++);
            tagIdMap[tagId ?? placeholder] = placeholder;
            return placeholder;
        }

        /// <summary>
        /// Returns "" when termbase use is off, no providers exist or there is no project.
        /// Otherwise the source is stripped of tags, its whitespace collapsed and it is cut to
        /// TermSearchSourceMaxChars before searching. The document's target language is the project
        /// target matching _targetLanguage, falling back to the first project target.
        /// </summary>
        private string GetTerminologyHint(string sourceText)
        {
            if (!_settings.UseTermbase || _termProviders.Count == 0 || _project == null)
            {
                return string.Empty;
            }

            var terms = new System.Collections.Generic.List<string>();
            try
            {
                var cleanText = RemoveTagMarkers(sourceText);
                cleanText = Regex.Replace(cleanText, @"\s+", " ").Trim();
                if (cleanText.Length > TermSearchSourceMaxChars)
                {
                    cleanText = cleanText.Substring(0, TermSearchSourceMaxChars);
                }
                if (string.IsNullOrWhiteSpace(cleanText))
                {
                    return string.Empty;
                }

                var info = _project.GetProjectInfo();
                var sourceLang = TradosLanguageCompat.GetPropertyValueSafe(info, "SourceLanguage");
                var targetLangs = TradosLanguageCompat.ToObjectArray(TradosLanguageCompat.GetPropertyValueSafe(info, "TargetLanguages"));
                if (sourceLang == null || targetLangs.Length == 0)
                {
                    return string.Empty;
                }

                var sourceLocale = TradosLanguageCompat.GetCultureName(sourceLang);
                var targetLangForDoc = targetLangs.FirstOrDefault(lang => IsProjectLanguageMatch(lang, _targetLanguage))
                                       ?? targetLangs[0];
                var targetLocale = TradosLanguageCompat.GetCultureName(targetLangForDoc);

                var preferredSourceLangName = TradosLanguageCompat.GetPreferredLanguageName(sourceLang, sourceLocale);
                var preferredTargetLangName = TradosLanguageCompat.GetPreferredLanguageName(targetLangForDoc, targetLocale);

                // Only the first three providers are queried, with at most 10 results each. A
                // failure in one provider is swallowed so the others still run.
                foreach (var provider in _termProviders.Take(3))
                {
                    try
                    {
                        var sourceLanguage = ResolveProviderLanguage(provider, sourceLocale, preferredSourceLangName);
                        var targetLanguage = ResolveProviderLanguage(provider, targetLocale, preferredTargetLangName);
                        if (targetLanguage == null || sourceLanguage == null) continue;

                        var results = provider.Search(cleanText, sourceLanguage, targetLanguage, 10, Sdl.Terminology.TerminologyProvider.Core.SearchMode.Normal, true);
                        if (results == null || results.Count == 0) continue;

                        foreach (var result in results)
                        {
                            var sourceTerm = result.Text ?? string.Empty;
                            // Results whose source term does not actually occur in the cleaned
                            // source are dropped before the target term is looked up.
                            if (!IsRelevantTermForSource(cleanText, sourceTerm))
                            {
                                continue;
                            }
                            var target = GetTargetTerm(provider, result, targetLocale, preferredTargetLangName);
                            if (!string.IsNullOrWhiteSpace(sourceTerm) && !string.IsNullOrWhiteSpace(target))
                            {
                                // Entries take the form "source→target" and exact duplicates are
                                // removed. At most eight are returned, joined with ", ".
                                var entry = sourceTerm + "→" + target;
                                if (!terms.Contains(entry)) terms.Add(entry);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return string.Join(", ", terms.Take(8));
        }

        /// <summary>
        /// Compares lower-cased text with whitespace, punctuation and symbols removed, so "E-mail"
        /// matches "e mail". Since spaces are also removed, a term can match across word
        /// boundaries, as "he" inside "the". Terms under two characters after normalizing are
        /// rejected.
        /// </summary>
        private static bool IsRelevantTermForSource(string cleanSource, string sourceTerm)
        {
            var normalizedSource = NormalizeLooseTermText(cleanSource);
            var normalizedTerm = NormalizeLooseTermText(sourceTerm);
            if (string.IsNullOrWhiteSpace(normalizedSource) || string.IsNullOrWhiteSpace(normalizedTerm))
            {
                return false;
            }

            if (normalizedTerm.Length < 2)
            {
                return false;
            }

            return normalizedSource.IndexOf(normalizedTerm, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string NormalizeLooseTermText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            return Regex.Replace(text.ToLowerInvariant(), @"[\s\p{P}\p{S}]+", string.Empty);
        }

        /// <summary>
        /// Picks a provider language by exact locale name, then by trimmed display name, and
        /// finally takes the provider's first language. Because of that last step, a provider whose
        /// languages match neither still returns one. Returns null when the provider lists no
        /// languages or the lookup throws.
        /// </summary>
        private Sdl.Terminology.TerminologyProvider.Core.ILanguage ResolveProviderLanguage(
            Sdl.Terminology.TerminologyProvider.Core.ITerminologyProvider provider,
            string targetLocaleName,
            string fallbackName)
        {
            try
            {
                var languages = provider.GetLanguages();
                if (languages == null || languages.Count == 0)
                {
                    return null;
                }

                return languages.FirstOrDefault(lang => lang?.Locale != null && string.Equals(GetLocaleName(lang.Locale), targetLocaleName, StringComparison.OrdinalIgnoreCase))
                    ?? languages.FirstOrDefault(lang => string.Equals((lang?.Name ?? string.Empty).Trim(), (fallbackName ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                    ?? languages.FirstOrDefault();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Matching is delegated to TradosLanguageCompat because the project language objects are
        /// handled as plain objects here.
        /// </summary>
        private static bool IsProjectLanguageMatch(object language, string targetLanguage)
        {
            return TradosLanguageCompat.IsLanguageMatch(language, targetLanguage);
        }
    }
}
