/*
 * Checks, repairs and writes back AI-polished target text for Trados segments, and builds the
 * prompt pieces and context hints sent with each segment. A pending segment's model response flows
 * through WriteBackResult. That method adds token counts and cost to running totals, strips
 * placeholder markers and restores parenthesized acronyms from the existing target. It then
 * restores tag layout and skips unchanged or unsafe results. Otherwise it clears the target and
 * inserts the new text as a revision, rolling the target back if validation or insertion fails.
 * The prompt side picks a tier prompt and policy block and adds per-segment instructions,
 * neighbouring-segment context and document-structure hints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using IxdeVel.Copilot.TradosStudio;
using Sdl.Core.Globalization;
using Sdl.FileTypeSupport.Framework;
using Sdl.FileTypeSupport.Framework.BilingualApi;
using Sdl.FileTypeSupport.Framework.NativeApi;
using Sdl.TranslationStudioAutomation.IntegrationApi;

namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// Trados bilingual-file processor for AI polishing.
    /// Supports context awareness, document structure extraction, and tiered polishing.
    /// </summary>
    public partial class AIBatchBilingualProcessor : AbstractBilingualContentProcessor
    {
        /// <summary>
        /// Compares parenthesized acronyms in the existing target with those in the model output,
        /// pairing them by position. Where the target's acronym also occurs in the source but the
        /// output has a different one, the output's token is overwritten with the target's.
        /// protectedCount returns the number of overwrites. Example: target "(ALT) … (AST)", output
        /// "(ALT) … (GPT)", source contains AST. The second pair differs and AST appears nowhere in
        /// the output, so "GPT" becomes "AST" and protectedCount is 1.
        /// </summary>
        private string PreserveCriticalAcronymsForHighMatch(PendingSegment pending, string polishedContent, ref int protectedCount)
        {
            // Reset before any early return, so the caller's count is 0 whenever nothing is
            // changed.
            protectedCount = 0;
            if (pending == null || string.IsNullOrWhiteSpace(polishedContent))
            {
                return polishedContent;
            }

            // The whole guard is skipped unless ShouldApplyAcronymGuard accepts this segment.
            if (!ShouldApplyAcronymGuard(pending))
            {
                return polishedContent;
            }

            // Plain text is preferred when present; the tagged text is the fallback.
            var sourceAcronyms = ExtractParenthesizedAcronymMatches(pending.PlainSourceText ?? pending.SourceText);
            if (sourceAcronyms.Count == 0)
            {
                return polishedContent;
            }

            // Only acronyms that also occur in the source, compared case-insensitively, count as
            // ones to preserve.
            var sourceAcronymSet = new HashSet<string>(sourceAcronyms.Select(item => item.Token), StringComparer.OrdinalIgnoreCase);
            var targetAcronyms = ExtractParenthesizedAcronymMatches(pending.PlainTargetText ?? pending.TargetText);
            var polishedAcronyms = ExtractParenthesizedAcronymMatches(polishedContent);
            // With no acronyms on either side there is nothing to pair, so the output is returned
            // as is.
            if (targetAcronyms.Count == 0 || polishedAcronyms.Count == 0)
            {
                return polishedContent;
            }

            // Pairing is positional. Acronyms beyond the shorter list are ignored, so an extra
            // acronym added or dropped by the model is never touched.
            int pairCount = Math.Min(targetAcronyms.Count, polishedAcronyms.Count);
            var replacements = new List<AcronymTokenMatch>();
            for (int i = 0; i < pairCount; i++)
            {
                string expectedToken = targetAcronyms[i].Token;
                string polishedToken = polishedAcronyms[i].Token;
                // A target acronym that the source does not contain is not source-backed, so its
                // pair is left alone.
                if (!sourceAcronymSet.Contains(expectedToken))
                {
                    continue;
                }

                if (string.Equals(expectedToken, polishedToken, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // If the expected token already appears anywhere in the output, the acronym has
                // only moved. Overwriting here would duplicate it, so no replacement is made.
                if (!polishedAcronyms.Any(match => string.Equals(match.Token, expectedToken, StringComparison.OrdinalIgnoreCase)))
                {
                    replacements.Add(new AcronymTokenMatch
                    {
                        Token = expectedToken,
                        StartIndex = polishedAcronyms[i].StartIndex,
                        Length = polishedAcronyms[i].Length
                    });
                }
            }

            // Fallback when the positional pass finds nothing: exactly one distinct source-backed
            // acronym in the target and exactly one acronym in the output. Example: target "(XYZ)
            // … (ALT)", source has only ALT, output "(ALAT)". Position 0 pairs XYZ, which is not
            // in the source, so it is skipped; the fallback then replaces ALAT with ALT.
            if (replacements.Count == 0)
            {
                var distinctSourceTokens = targetAcronyms.Select(match => match.Token)
                    .Where(token => sourceAcronymSet.Contains(token))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (distinctSourceTokens.Count == 1 && polishedAcronyms.Count == 1)
                {
                    var expectedToken = distinctSourceTokens[0];
                    if (!string.Equals(expectedToken, polishedAcronyms[0].Token, StringComparison.OrdinalIgnoreCase))
                    {
                        replacements.Add(new AcronymTokenMatch
                        {
                            Token = expectedToken,
                            StartIndex = polishedAcronyms[0].StartIndex,
                            Length = polishedAcronyms[0].Length
                        });
                    }
                }
            }

            if (replacements.Count == 0)
            {
                return polishedContent;
            }

            // Replacements run from the highest StartIndex down, so a token of a different length
            // never shifts the offsets of spans still to be replaced.
            var sb = new StringBuilder(polishedContent);
            foreach (var replacement in replacements.OrderByDescending(item => item.StartIndex))
            {
                sb.Remove(replacement.StartIndex, replacement.Length);
                sb.Insert(replacement.StartIndex, replacement.Token);
                protectedCount++;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns the acronym-like tokens captured by group 1 of ParenthesizedAcronymRegex, left
        /// to right. StartIndex and Length are those of the captured group in the given text, so
        /// they can be used directly on that same string. The stored Token is trimmed, but the span
        /// still covers the untrimmed group.
        /// </summary>
        private static List<AcronymTokenMatch> ExtractParenthesizedAcronymMatches(string text)
        {
            var results = new List<AcronymTokenMatch>();
            // Blank or null text yields an empty list, never null, so callers can test Count
            // directly.
            if (string.IsNullOrWhiteSpace(text))
            {
                return results;
            }

            foreach (Match match in ParenthesizedAcronymRegex.Matches(text))
            {
                // Matches without a first capture group are skipped, because the span comes from
                // that group.
                if (!match.Success || match.Groups.Count < 2)
                {
                    continue;
                }

                var tokenGroup = match.Groups[1];
                string token = (tokenGroup.Value ?? string.Empty).Trim();
                // Captures that fail the acronym test, such as ordinary parenthesized words, are
                // dropped here.
                if (!IsLikelyAcronym(token))
                {
                    continue;
                }

                results.Add(new AcronymTokenMatch
                {
                    Token = token,
                    StartIndex = tokenGroup.Index,
                    Length = tokenGroup.Length
                });
            }

            return results;
        }

        /// <summary>
        /// Accepts 2 to 24 characters made only of letters, digits, '+', '-' or '/', with at least
        /// one uppercase letter and no lowercase letter. Examples: "IL-6" and "CD4+" pass; "Il-6"
        /// fails on its lowercase letter; "12" fails with no letter; "A" is too short. Letters
        /// without case count as letters but set neither flag, so a token of only such letters
        /// fails.
        /// </summary>
        private static bool IsLikelyAcronym(string token)
        {
            if (string.IsNullOrWhiteSpace(token) || token.Length < 2 || token.Length > 24)
            {
                return false;
            }

            bool hasLetter = false;
            bool hasUpper = false;
            bool hasLower = false;
            foreach (char ch in token)
            {
                if (char.IsLetter(ch))
                {
                    hasLetter = true;
                    if (char.IsUpper(ch)) hasUpper = true;
                    if (char.IsLower(ch)) hasLower = true;
                    continue;
                }

                // Any other character, such as a space, dot or comma, rejects the token at once.
                if (!char.IsDigit(ch) && ch != '+' && ch != '-' && ch != '/')
                {
                    return false;
                }
            }

            return hasLetter && hasUpper && !hasLower;
        }

        /// <summary>
        /// Removes internal tool debug logs that must not enter target documents.
        /// </summary>
        private static string RemoveInternalDebugLines(string content)
        {
            // Drops every line whose text, after leading whitespace is removed, starts
            // case-insensitively with one of the internal log prefixes. Null, empty or
            // whitespace-only input is returned unchanged.
            if (string.IsNullOrWhiteSpace(content)) return content;

            var internalPrefixes = new[]
            {
                "[DEBUG]",
                "[UI ",
                "[UI]",
                "[Batch]",
                "[Payload",
                "[TB ",
                "[TB]",
                "[StyleGuide",
                "[LLM "
            };

            // CRLF and LF both split lines here; a lone CR does not split.
            var lines = content.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            var kept = new List<string>(lines.Length);

            foreach (var line in lines)
            {
                var trimmed = (line ?? string.Empty).TrimStart();
                var isInternalLog = internalPrefixes.Any(prefix =>
                    trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

                if (!isInternalLog)
                {
                    kept.Add(line);
                }
            }

            // Kept lines are rejoined with LF only, so CRLF line endings in the input come back as
            // LF.
            return string.Join("\n", kept);
        }

        /// <summary>
        /// Context-aware: collects the source text of up to two neighbouring segments on each side, in document order, as a context hint.
        /// </summary>
        private void BuildContextHints()
        {
            // Every hint is cleared first, so hints from an earlier run do not survive when
            // context is switched off or the list is rebuilt.
            foreach (var seg in _pendingSegments)
            {
                seg.ContextHint = "";
            }

            if (!_settings.UseContext || _pendingSegments.Count == 0)
                return;

            // For each segment, the source texts of up to ContextWindowSize neighbours on each
            // side are gathered in document order, skipping the segment itself. The window is
            // clipped at both list ends, so the first segment gets only following neighbours.
            for (int i = 0; i < _pendingSegments.Count; i++)
            {
                var seg = _pendingSegments[i];
                int start = Math.Max(0, i - ContextWindowSize);
                int end = Math.Min(_pendingSegments.Count - 1, i + ContextWindowSize);

                // The character budget is per segment. Each added line costs its length plus 1 for
                // the joining newline.
                int remainingChars = ContextMaxChars;
                var contextParts = new List<string>();

                for (int j = start; j <= end; j++)
                {
                    if (j == i) continue;

                    // Tag placeholders are stripped and whitespace collapsed, and neighbours that
                    // end up blank are skipped without using budget.
                    string ctxText = NormalizeContextText(_pendingSegments[j].SourceText);
                    if (string.IsNullOrWhiteSpace(ctxText)) continue;

                    // A single neighbour longer than ContextLineMaxChars is cut to that length,
                    // and "..." is appended.
                    if (ctxText.Length > ContextLineMaxChars)
                    {
                        ctxText = ctxText.Substring(0, ContextLineMaxChars) + "...";
                    }

                    string line = "[Context] " + ctxText;
                    if (remainingChars <= 0)
                    {
                        break;
                    }

                    // A line that does not fit ends the collection. It is still added in shortened
                    // form when more than 10 characters of budget remain. Example: with 40 left, a
                    // 60-character line becomes its first 39 characters plus "...". With 10 or
                    // fewer left, it is dropped.
                    if (line.Length + 1 > remainingChars)
                    {
                        if (remainingChars > 10)
                        {
                            line = line.Substring(0, remainingChars - 1) + "...";
                            contextParts.Add(line);
                        }
                        remainingChars = 0;
                        break;
                    }

                    contextParts.Add(line);
                    remainingChars -= (line.Length + 1);
                }

                if (contextParts.Count > 0)
                {
                    // The header and a trailing blank line are added only when at least one
                    // neighbour was collected; otherwise the hint stays empty.
                    seg.ContextHint = "[Context Reference]:\n" + string.Join("\n", contextParts) + "\n\n";
                }
            }
        }

        /// <summary>
        /// Document-structure awareness: reads the paragraph unit contexts for paragraph, heading, table, and list information.
        /// </summary>
        private string BuildStructureHint(ISegmentPair segmentPair)
        {
            // Returns an empty string when structure hints are disabled or no segment pair is
            // given, so the prompt is built without a location line.
            if (!_settings.UseDocStructure || segmentPair == null)
                return "";

            try
            {
                string structureType = Localize("No special structure (normal paragraph)", "无特殊结构 (普通段落)");

                // The structure context is read from the paragraph unit properties.
                var paraProps = segmentPair.GetParagraphUnitProperties();

                // Contexts are taken in the order the paragraph unit lists them, and their labels
                // are joined with " > ". Example: TBL, TR, TC gives "Table > Table Row > Table
                // Cell". With no usable context the default "normal paragraph" label is kept.
                if (paraProps?.Contexts?.Contexts != null)
                {
                    var foundContexts = new List<string>();
                    foreach (var ctx in paraProps.Contexts.Contexts)
                    {
                        // Location contexts carry position data rather than structure, so they are
                        // left out of the chain.
                        if (ctx.ContextType == "LocationDetails" || ctx.ContextType == "sdl:location") continue; 
                        
                        string rawType = !string.IsNullOrEmpty(ctx.DisplayCode) ? ctx.DisplayCode : ctx.ContextType;
                        // The prefixes are removed wherever they occur, and the result is
                        // uppercased so the case labels below match regardless of input case.
                        rawType = rawType.Replace("x-tm-", "").Replace("sdl:", "").ToUpperInvariant(); 
                        
                        switch(rawType)
                        {
                            case "P": rawType = Localize("Paragraph", "正文段落"); break;
                            case "TC": rawType = Localize("Table Cell", "表格单元格"); break;
                            case "TR": rawType = Localize("Table Row", "表格行"); break;
                            case "TBL": rawType = Localize("Table", "表格整体"); break;
                            case "LI": rawType = Localize("List Item", "列表项"); break;
                            case "H": rawType = Localize("Heading", "标题"); break;
                            default:
                                // Codes of the form H plus one digit, such as "H2", become a
                                // numbered heading label. Any other unknown code is kept in its
                                // uppercased raw form.
                                if (rawType.StartsWith("H") && rawType.Length == 2 && char.IsDigit(rawType[1]))
                                    rawType = Localize("Heading " + rawType[1], rawType[1] + "级标题");
                                break;
                        }

                        // "NORMAL" marks no special structure, so it is not shown as a level.
                        if (!string.IsNullOrEmpty(rawType) && rawType != "NORMAL") 
                        {
                            foundContexts.Add(rawType);
                        }
                    }

                    if (foundContexts.Count > 0)
                    {
                        structureType = string.Join(" > ", foundContexts);
                    }
                }

                return Localize("Segment location in file", "句段在文件中的位置") + ": " + structureType + "\n\n"; 
            }
            catch (Exception ex)
            {
                // Any failure while reading the contexts is logged and yields an empty hint, so
                // one bad paragraph unit does not stop the prompt from being built.
                LocalLogger.AppendBatchLog(Localize("[Context] Document-structure extraction failed: " + ex.Message, "[Context] 文档结构提取失败: " + ex.Message));
                return "";
            }
        }

        /// <summary>
        /// Returns "N/A" when the properties are missing, the id is blank, or reading it throws, so
        /// log lines always have an id to show.
        /// </summary>
        private static string GetSegmentId(ISegmentPair segmentPair)
        {
            try
            {
                if (segmentPair?.Properties == null) return "N/A";
                var id = segmentPair.Properties.Id.Id;
                return string.IsNullOrWhiteSpace(id) ? "N/A" : id;
            }
            catch
            {
                return "N/A";
            }
        }

        /// <summary>
        /// Logs at most one sample: the first non-blank value, normalized and shortened with
        /// ContextLineMaxChars as the limit. A null or all-blank sequence logs nothing.
        /// </summary>
        private void LogPayloadHintSample(string category, IEnumerable<string> values)
        {
            if (values == null)
            {
                return;
            }

            var first = values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
            if (string.IsNullOrWhiteSpace(first))
            {
                return;
            }

            first = NormalizeContextText(first);
            LocalLogger.AppendBatchLog("[PayloadSample] " + category + "=" + LocalLogger.ToReviewSafeInline(first, ContextLineMaxChars));
        }

        /// <summary>
        /// Removes "[#TAGn#]" and "[#/TAG#]" placeholders and collapses whitespace runs to single
        /// spaces. Example: "Dose [#TAG1#]100 mg[#/TAG#]\n  daily" becomes "Dose 100 mg daily".
        /// </summary>
        private static string NormalizeContextText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";

            string cleanText = Regex.Replace(text ?? "", @"\[#TAG\d+#\]|\[#/TAG#\]", "");
            return Regex.Replace(cleanText, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Each call bumps its tier's counter atomically; any tier other than tier1 or tier2 is
        /// counted with tier3. Only the first TierRouteSampleLimit calls per tier write a log line.
        /// The counters keep rising after that, so the limit holds for the life of the counters.
        /// </summary>
        private void LogTierRouteSample(ISegmentPair segmentPair, string tier, int matchPercent, bool isContextMatch, bool isHundredPercent, string decisionNote = null)
        {
            int sampleCount;
            switch (tier)
            {
                case "tier1":
                    sampleCount = Interlocked.Increment(ref _tier1RouteSamples);
                    break;
                case "tier2":
                    sampleCount = Interlocked.Increment(ref _tier2RouteSamples);
                    break;
                default:
                    sampleCount = Interlocked.Increment(ref _tier3RouteSamples);
                    break;
            }

            if (sampleCount > TierRouteSampleLimit)
            {
                return;
            }

            // The source is normalized and shortened with FlushSegmentThreshold as the limit
            // before logging.
            string src = segmentPair?.Source?.ToString() ?? "";
            string clean = LocalLogger.ToReviewSafeInline(NormalizeContextText(src), FlushSegmentThreshold);
            string reasonSuffix = string.IsNullOrWhiteSpace(decisionNote) ? "" : ", Reason=" + decisionNote;
            LocalLogger.AppendBatchLog($"[TierRoute] {tier} <- Match={matchPercent}%, CM={isContextMatch}, 100%={isHundredPercent}{reasonSuffix}, Src={clean}");
        }

        /// <summary>
        /// Writes back the LLM result, records token usage and cost, and restores the original target if the write-back fails.
        /// </summary>
        private void WriteBackResult(PendingSegment pending)
        {
            // A failed response counts as an error and is logged. A null response returns without
            // counting or logging.
            var response = pending.Response;
            if (response == null || !response.IsSuccess)
            {
                if (response != null)
                {
                    _errorCount++;
                    LocalLogger.AppendBatchLog(Localize("[LLM Error] Tier " + pending.Tier + " failed: " + response.ErrorMessage, "[LLM Error] Tier " + pending.Tier + " 失败：" + response.ErrorMessage));
                }
                return;
            }

            // Token totals are added before the content checks, so empty, unchanged or skipped
            // results still count in the usage totals.
            Interlocked.Add(ref _totalPromptTokens, response.PromptTokens);
            Interlocked.Add(ref _totalCompletionTokens, response.CompletionTokens);
            
            double inPrice = _settings.InputTokenPrice;
            double inCachePrice = _settings.InputCacheHitTokenPrice;
            double outPrice = _settings.OutputTokenPrice;
            int hit = response.PromptCacheHitTokens;
            // Cache misses are the prompt tokens not served from cache, clamped at 0 in case the
            // hit count exceeds the prompt count.
            int miss = response.PromptTokens - hit;
            if (miss < 0) miss = 0;

            Interlocked.Add(ref _totalPromptCacheHitTokens, hit);
            Interlocked.Add(ref _totalPromptCacheMissTokens, miss);

            // Prices are per million tokens. Example: 800 miss tokens at 2, 200 hit tokens at 0.5
            // and 100 completion tokens at 8 cost 0.0016 + 0.0001 + 0.0008 = 0.0025.
            double cost = ((miss * inPrice) / 1000000.0) + ((hit * inCachePrice) / 1000000.0) + ((response.CompletionTokens * outPrice) / 1000000.0);
            _totalEstimatedCost += cost;

            // Usage logging is wrapped so that a tracker failure never blocks the write-back.
            if (_settings.EnableTokenTracking)
            {
                try
                {
                    _tokenTracker.LogUsage(new TokenUsage
                    {
                        Timestamp = DateTime.Now,
                        ProjectId = _projectId,
                        ProjectName = _projectName,
                        Mode = "batch-" + pending.Tier,
                        PromptTokens = response.PromptTokens,
                        PromptCacheHitTokens = hit,
                        PromptCacheMissTokens = Math.Max(0, miss),
                        CompletionTokens = response.CompletionTokens,
                        ModelName = _endpointConfig?.ModelName ?? _settings.ModelName,
                        EstimatedCost = cost
                    });
                }
                catch {  }
            }

            // Blank model output is skipped after being billed, leaving the target untouched.
            if (string.IsNullOrWhiteSpace(response.Content))
            {
                LocalLogger.AppendBatchLog(Localize("[LLM Warning] Tier " + pending.Tier + " returned empty content; skipped write-back.", "[LLM Warning] Tier " + pending.Tier + " 返回空内容，跳过写入"));
                return;
            }

            // These hold the pre-write snapshot. They are declared outside the try so the catch
            // block can restore them.
            IAbstractMarkupDataContainer targetContainer = null;
            IEnumerable<IAbstractMarkupData> originalTargetItems = null;
            ConfirmationLevel originalConfirmationLevel = ConfirmationLevel.Unspecified;
            ITranslationOrigin originalTranslationOrigin = null;
            bool targetCleared = false;

            try
            {
                var segmentPair = pending.SegmentPair;
                var tagDict = pending.TagDict;
                int tagLayoutRestored = 0;
                // Order matters. Placeholder markers are stripped first, the acronym guard runs on
                // that text, and tag layout is restored last. Terminology adoption is tracked on
                // the text before tag restoration.
                string polishedContent = IxdeVelTagProtection.RemovePlaceholderMarkers(response.Content);
                int acronymProtected = 0;
                polishedContent = PreserveCriticalAcronymsForHighMatch(pending, polishedContent, ref acronymProtected);
                if (acronymProtected > 0)
                {
                    LocalLogger.AppendBatchLog(Localize(
                        $"[Guard] Segment={pending.SegmentId} Tier {pending.Tier} preserved critical acronyms: {acronymProtected}",
                        $"[Guard] Segment={pending.SegmentId} Tier {pending.Tier} 保留关键缩写：{acronymProtected}"));
                }
                string polishedContentToWrite = EnsureTagPlaceholders(polishedContent, pending.SourceText, pending.TargetText, ref tagLayoutRestored);
                TrackTerminologyAdoption(pending, polishedContent);
                // The unchanged check ignores ordinary spaces and compares marker-free text. A
                // result that differs from the current target only in spacing counts as unchanged.
                string oldTargetText = (pending.PlainTargetText ?? IxdeVelTagProtection.RemovePlaceholderMarkers(pending.TargetText)).Replace(" ", "");
                string newTargetText = IxdeVelTagProtection.RemovePlaceholderMarkers(polishedContentToWrite).Replace(" ", "");

                if (tagLayoutRestored > 0)
                {
                    LocalLogger.AppendBatchLog(Localize($"[Tag] Tier {pending.Tier} restored tag layout locally: +{tagLayoutRestored}", $"[Tag] Tier {pending.Tier} 本地恢复标签布局：+{tagLayoutRestored}"));
                }

                if (tagLayoutRestored > 0)
                {
                    LocalLogger.AppendBatchLog(Localize("[Tag] Tier " + pending.Tier + " tag-heavy segment will still use diff writeback for existing targets.", "[Tag] Tier " + pending.Tier + " 标签密集句段仍会对已有译文走 diff 写回。"));
                }

                // Identical text with no restored tags is skipped, so the segment's target,
                // confirmation level and origin are left as they were.
                if (oldTargetText == newTargetText && tagLayoutRestored == 0)
                {
                    LocalLogger.AppendBatchLog(Localize("[LLM] Segment=" + pending.SegmentId + " Tier " + pending.Tier + " result is unchanged; skipped write-back.", "[LLM] Segment=" + pending.SegmentId + " Tier " + pending.Tier + " 结果与原文一致，跳过写入"));
                    return;
                }

                string markupSkipReason;
                // The markup guard runs before anything is modified. A rejection is counted as an
                // unsafe-markup skip and leaves the target intact.
                if (ShouldSkipAIPolishWriteback(segmentPair, pending.SourceText, pending.TargetText, polishedContentToWrite, out markupSkipReason))
                {
                    Interlocked.Increment(ref _skippedUnsafeMarkupCount);
                    LocalLogger.AppendBatchLog(Localize("[Guard] Segment=" + pending.SegmentId + " Tier " + pending.Tier + " skipped write-back: " + markupSkipReason, "[Guard] Segment=" + pending.SegmentId + " Tier " + pending.Tier + " 跳过写入：" + markupSkipReason));
                    return;
                }

                // The revision author is read from the saved configuration on each write-back.
                string revAuthor = SettingsManager.LoadConfig().RevisionAuthor;

                // The snapshot is taken just before clearing: cloned target items, the
                // confirmation level, and the origin cloned through ICloneable. A null origin
                // stays null.
                targetContainer = segmentPair.Target;
                originalTargetItems = IxdeVelTagProtection.CloneItems(targetContainer);
                originalConfirmationLevel = segmentPair.Properties.ConfirmationLevel;
                originalTranslationOrigin = (ITranslationOrigin)((ICloneable)segmentPair.Properties.TranslationOrigin)?.Clone();

                // The flag is set before Clear, so an exception thrown by Clear itself also leads
                // to restoration in the catch block.
                targetCleared = true;
                ((ICollection<IAbstractMarkupData>)targetContainer).Clear();

                // Empty targets receive the full polished text; existing targets receive a diff revision.
                if (IsPlainTargetEmpty(pending.TargetText))
                {
                    // An empty target receives the whole polished text as one inserted revision. A
                    // non-empty target receives a diff between its tagged text and the new text,
                    // so only the changed parts are marked as revisions.
                    InsertTextWithRevision(polishedContentToWrite, segmentPair.Target, revAuthor, tagDict);
                }
                else
                {
                    var diffString = GenerateDiffString(pending.TargetText, polishedContentToWrite);
                    InsertTextWithDiffRevision(diffString, segmentPair.Target, revAuthor, tagDict);
                }

                string restoreError;
                // Validation compares the result with the expected tag fingerprint and is given
                // the original items to restore with. On failure this path only counts and logs.
                // Confirmation level and origin have not been changed yet at this point, so they
                // need no rollback here.
                if (!IxdeVelTagProtection.ValidateOrRestore(pending.ExpectedTagFingerprint, segmentPair.Target, originalTargetItems, out restoreError))
                {
                    Interlocked.Increment(ref _skippedUnsafeMarkupCount);
                    LocalLogger.AppendBatchLog("[Guard] Segment=" + pending.SegmentId + " Tier " + pending.Tier + " rolled back after tag validation: " + restoreError);
                    return;
                }

                // Unless settings keep the current status, a written segment is set to Draft.
                if (!_settings.KeepConfirmationLevel)
                {
                    segmentPair.Properties.ConfirmationLevel = ConfirmationLevel.Draft;
                }

                ApplyOriginOverride(segmentPair);
                string cacheStr = $" (Hit={hit}, Miss={miss})";
                LocalLogger.AppendBatchLog(Localize($"[LLM] Segment={pending.SegmentId} Tier {pending.Tier} Match={pending.MatchPercent}% wrote successfully: {response.PromptTokens}+{response.CompletionTokens} tokens{cacheStr}, ${cost:F6}",
                    $"[LLM] Segment={pending.SegmentId} Tier {pending.Tier} Match={pending.MatchPercent}% 成功写入：{response.PromptTokens}+{response.CompletionTokens} tokens{cacheStr}, ${cost:F6}"));
            }
            catch (Exception ex)
            {
                // Every exception counts as an error. If the target had already been cleared, its
                // items, confirmation level and origin are put back from the snapshot.
                _errorCount++;

                if (targetCleared)
                {
                    try
                    {
                        IxdeVelTagProtection.RestoreItems(targetContainer, originalTargetItems);
                        pending.SegmentPair.Properties.ConfirmationLevel = originalConfirmationLevel;
                        pending.SegmentPair.Properties.TranslationOrigin = originalTranslationOrigin;
                        LocalLogger.AppendBatchLog(Localize("[Guard] AI Polish write-back failed after clearing the target; the original target was restored.", "[Guard] AI Polish 写回在清空译文后失败，已恢复原译文。"));
                    }
                    catch (Exception restoreEx)
                    {
                        LocalLogger.AppendBatchLog(Localize("[Guard] AI Polish write-back failed and the original target could not be restored: " + restoreEx.Message, "[Guard] AI Polish 写回失败且无法恢复原译文：" + restoreEx.Message));
                        // If the restore also fails, both exceptions are rethrown together, so a
                        // cleared target is never silently left behind.
                        throw new InvalidOperationException("AI Polish write-back failed after clearing the target and rollback could not be restored.", new AggregateException(ex, restoreEx));
                    }
                }

                // Reached when nothing was cleared or the restore succeeded; the failure is logged
                // and processing continues with the next segment.
                LocalLogger.AppendBatchLog(Localize("[LLM Error] Write-back failed: " + ex.Message, "[LLM Error] 写入失败：" + ex.Message));
            }
        }

        // ================= Trados native entry points =================

        public override void FileComplete()
        {
            // Log lines bracket the base call, so a missing "finished" line means
            // base.FileComplete threw.
            LocalLogger.AppendBatchLog(Localize("[DEBUG] FileComplete() called, file: " + _fileName, "[DEBUG] FileComplete() 被调用，文件：" + _fileName));
            base.FileComplete();
            LocalLogger.AppendBatchLog(Localize("[DEBUG] FileComplete() finished.", "[DEBUG] FileComplete() 执行完毕"));
        }

        /// <summary>
        /// Selects the prompt for the tier and appends the tier-specific policy block. Tier 3 also passes its role prompt.
        /// </summary>
        private string GetPromptForTier(string tier, string targetLang)
        {
            // The tier switch is case-sensitive, so any other spelling gets the tier3 prompt. The
            // policy block and role prompt are chosen by case-insensitive comparison.
            string basePrompt;
            switch (tier)
            {
                case "tier1": basePrompt = _settings.PromptTier1; break;
                case "tier2": basePrompt = _settings.PromptTier2; break;
                case "tier3": basePrompt = _settings.PromptTier3; break;
                default: basePrompt = _settings.PromptTier3; break;
            }
            
            // A null prompt becomes empty, and every "{TargetLang}" placeholder is replaced with
            // the target language.
            basePrompt = (basePrompt ?? string.Empty).Replace("{TargetLang}", targetLang);
            
            // Append the tier policy block when the tier has one.
            var enhancedTierPrompt = string.IsNullOrWhiteSpace(BuildTierPolicyBlock(tier))
                ? basePrompt
                : basePrompt + "\n\n" + BuildTierPolicyBlock(tier);

            // Only tier3 passes a role prompt; every other tier passes an empty one.
            var rolePrompt = string.Equals(tier, "tier3", StringComparison.OrdinalIgnoreCase)
                ? (_settings.PromptRoleTier3 ?? string.Empty)
                : string.Empty;

            return GlobalPromptManager.BuildPrompt(enhancedTierPrompt, targetLang, rolePrompt);
        }

        /// <summary>
        /// Returns fixed policy text for tier1, tier2 and tier3, compared case-insensitively, in
        /// English and Chinese forms. Any other tier gets an empty string, and GetPromptForTier
        /// then appends nothing.
        /// </summary>
        private static string BuildTierPolicyBlock(string tier)
        {
            if (string.Equals(tier, "tier1", StringComparison.OrdinalIgnoreCase))
            {
                return Localize(
@"Tier 1 - 100%/CM/PM high-quality match:
Goal: protect the existing high-quality target. Return the current target unchanged by default.
Only fix unambiguous hard errors: objective errors in numbers, units, dates, negation, tags, proper names, drug names, key terminology, missing critical information, or obvious mistranslation.
Do not perform style polishing, smoothing, synonym changes, title nominalization, terminology preference changes, or rewrites for naturalness.
Parenthesized English acronyms such as ALT, AST, and IL-6 must match the source exactly; do not replace or expand them by guesswork.
Document structure is boundary context only. Even for headings, tables, or lists, do not rewrite for preference alone.
Example: if a 100% segment differs only by a harmless preference such as dosing/treatment wording, return it unchanged; only fix errors such as 100 mg mistranslated as 10 mg.",
@"【Tier 1 - 100%/CM/PM 高质量匹配】:
目标：保护既有高质量译文。默认原样返回现有译文。
只允许修正无歧义硬伤：数字/单位/日期/否定/标签/专名/药名/关键术语客观错误、关键信息漏译或明显错译。
禁止：风格优化、顺句、同义替换、标题名词化、术语偏好替换、为更自然而重写。
括号内英文缩写（如 ALT、AST、IL-6）必须与原文一致，不得自行替换或猜测扩写。
文档结构仅作边界参考：即使是 Heading/Table/List，也不得仅因表达偏好改写。
示例：若 100% 句段只是“给药/治疗”偏好差异且不影响准确性，原样返回；若 100 mg 被写成 10 mg，才可修改。");
            }

            if (string.Equals(tier, "tier2", StringComparison.OrdinalIgnoreCase))
            {
                return Localize(
@"Tier 2 - Fuzzy-match delta revision:
Goal: first identify differences between the current source and the old match; edit only the corresponding target fragments and clear errors.
95%-99% matches require minimal edits. If the current target already covers the source meaning, return it unchanged.
70%-94% matches may receive local smoothing and terminology alignment in the changed fragments, but whole-segment rewrites, unrelated edits, additions, or deletions remain forbidden.
Parenthesized English acronyms such as ALT, AST, and IL-6 must match the source exactly; do not replace them.
Document-structure rules: headings should be concise and nominal where appropriate; table cells should be short, aligned, and avoid unnecessary added words; list items should keep parallel structure. Use these rules only where needed and do not expand the edit scope.
Example: in a 95% segment, fix only the date, study number, dosage, or one new condition; do not rewrite the full segment. If a heading truly needs adjustment, make it a concise nominal phrase without explanation.",
@"【Tier 2 - Fuzzy Match 差异修订】:
目标：先识别源文与旧匹配的差异，只修改差异对应片段和明显错误。
95%-99% 匹配：必须最小改动。若现有译文已覆盖源文含义，原样返回。
70%-94% 匹配：可在差异相关片段做局部顺句和术语统一，但仍禁止整句重写、无关改写或信息增删。
括号内英文缩写（如 ALT、AST、IL-6）必须与原文一致，不得自行替换。
文档结构规则：Heading/标题应尽量简洁、名词性；Table Cell/表格单元格应短、对齐、少补字；List Item/列表项应保持并列结构。但这些规则只能用于必要片段，不得扩大改写范围。
示例：95% 句段只把日期、研究编号、剂量或一处新增条件改对，不重写全句；标题若确需调整，改成名词性短语，不加解释。");
            }

            if (string.Equals(tier, "tier3", StringComparison.OrdinalIgnoreCase))
            {
                return Localize(
@"Tier 3 - No match / low match full polish:
Full polishing is allowed, but the result must stay faithful to the source and preserve numbers, tags, proper names, terminology consistency, and logical relationships.
Adapt expression according to document structure: headings should use concise nominal structures; table cells should stay short and format-aligned; list items should remain parallel.",
@"【Tier 3 - No Match/低匹配 完整润色】:
可进行完整润色，但必须忠实原文，保留数字、标签、专名、术语一致性和逻辑关系。
按文档结构调整表达：标题用简洁名词性结构；表格单元格保持短句和格式一致；列表项保持并列。");
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds a short block for the prompt. Example: "Match information", then "Tier=tier2;
        /// MatchPercent=96%; ContextMatch=False; HundredPercent=False" and a blank line. A null
        /// segment gives an empty string.
        /// </summary>
        private static string BuildMatchInfoSection(PendingSegment pending)
        {
            if (pending == null)
            {
                return string.Empty;
            }

            return Localize("Match information", "匹配信息")
                + $"\nTier={pending.Tier}; MatchPercent={pending.MatchPercent}%; ContextMatch={pending.IsContextMatch}; HundredPercent={pending.IsHundredPercent}\n\n";
        }

        /// <summary>
        /// Checks run in order: tier1 first, then tier2 at 95% or more, then tier2 with a TM hint.
        /// Each of these returns its instruction followed by the tag-dense directive. Anything
        /// else, such as tier2 at 85% with no TM hint or any tier3 segment, gets only the tag-dense
        /// directive, which may be empty.
        /// </summary>
        private static string BuildTierUserInstruction(PendingSegment pending)
        {
            if (pending == null)
            {
                return string.Empty;
            }

            string tagDenseDirective = BuildTagDenseSegmentDirective(pending);

            if (string.Equals(pending.Tier, "tier1", StringComparison.OrdinalIgnoreCase))
            {
                return Localize(
                    "Segment instruction: this is a 100%/CM/PM high-quality match. Return the existing target exactly by default; edit only when there is an unambiguous hard error in numbers, units, negation, tags, proper names, drug names, key terminology, or critical meaning. Parenthesized English acronyms must match the source exactly and must not be replaced.\n\n",
                    "【本句执行原则】这是 100%/CM/PM 高质量匹配。默认逐字返回现有译文；只有数字、单位、否定、标签、专名、药名、关键术语或关键信息存在无歧义硬伤时才修改。括号内英文缩写必须与原文一致，不得自行替换。\n\n") + tagDenseDirective;
            }

            if (string.Equals(pending.Tier, "tier2", StringComparison.OrdinalIgnoreCase)
                && pending.MatchPercent >= 95)
            {
                return Localize(
                    "Segment instruction: this is a 95%-99% high fuzzy match. First locate source differences, then edit only the corresponding target positions and clear errors. If the current target is accurate, return it unchanged and do not rewrite the whole segment. If a TM reference is provided, use the current-source vs. TM-source diff summary to locate the edit scope. Parenthesized English acronyms must match the source exactly and must not be replaced.\n\n",
                    "【本句执行原则】这是 95%-99% 高模糊匹配。先定位源文差异，只改差异对应位置和明显错误；如果现有译文已准确，必须原样返回，不要整句重写。若提供 TM 参考，优先依据“当前原文 vs TM原文差异摘要”定位改动范围。括号内英文缩写必须与原文一致，不得自行替换。\n\n") + tagDenseDirective;
            }

            if (string.Equals(pending.Tier, "tier2", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(pending.TranslationMemoryHint))
            {
                return Localize(
                    "Segment instruction: this is a fuzzy match. Treat the TM source/target as the old-match reference. First review the current-source vs. TM-source diff summary, then edit only the parts of the current target affected by those differences. Do not rewrite the whole segment.\n\n",
                    "【本句执行原则】这是 fuzzy 匹配。请把 TM 原文/译文作为旧匹配参考，先看“当前原文 vs TM原文差异摘要”，只改当前译文中受这些差异影响的位置；不要整句重写。\n\n") + tagDenseDirective;
            }

            return tagDenseDirective;
        }

        /// <summary>
        /// Returns the minimal-edit directive only for segments that IsTagDenseSegment accepts, and
        /// an empty string otherwise. The trailing blank line keeps it apart from whatever follows
        /// in the prompt.
        /// </summary>
        private static string BuildTagDenseSegmentDirective(PendingSegment pending)
        {
            if (!IsTagDenseSegment(pending))
            {
                return string.Empty;
            }

            return Localize(
                "Tag-dense segment: keep unchanged fragments intact and make only the smallest clearly necessary local edits. Do not rewrite surrounding clauses just because tags are present.\n\n",
                "【标签密集句段】请尽量保留未出错片段，只做最小、明确必要的局部修改；不要因为标签多就顺手重写上下文句子。\n\n");
        }
    }
}
