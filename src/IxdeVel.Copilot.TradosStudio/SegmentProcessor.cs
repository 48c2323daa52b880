/*
 * Builds the text of an AI request for a Trados Studio editor segment, turns segment markup into
 * text with tag tokens, and decides whether an AI result may be written back into the segment.
 * BuildAdvancedPromptContentAsync assembles the request in a fixed order: document location,
 * neighbouring source segments, capped termbase and memory hits, any earlier explanation held in
 * ExplainMemory, then the text to work on. ExtractTextAndTags shares _tagIdMap, _tagDict and
 * _tagCount across calls, so a tag id keeps the token it was first given. The writeback check
 * refuses segments whose tag ids also occur elsewhere in the paragraph, and AI results that
 * contain serialized SDLXLIFF markup. ProcessSegmentAsync shows an information message and reads
 * nothing.
 */
using Newtonsoft.Json;
using Sdl.FileTypeSupport.Framework.BilingualApi;
using Sdl.FileTypeSupport.Framework.NativeApi;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.ProjectAutomation.Core;
using Sdl.Terminology.TerminologyProvider.Core;
using Sdl.TranslationStudioAutomation.IntegrationApi;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class SegmentProcessor
    {
        /// <summary>
        /// The document is dynamic, so any member lookup or conversion failure is caught and
        /// becomes null, as does a value that is not an ISegmentPair.
        /// </summary>
        private static ISegmentPair ResolveActiveSegmentPair(dynamic document)
        {
            try
            {
                return document?.ActiveSegmentPair as ISegmentPair;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Never throws: a null pair, a missing Properties or Id chain, or any exception all give
        /// "unknown". Callers compare ids by this string.
        /// </summary>
        private static string SafeGetSegmentId(ISegmentPair segmentPair)
        {
            if (segmentPair == null)
                return "unknown";

            try
            {
                return segmentPair.Properties?.Id?.Id ?? "unknown";
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Returns the Source or Target markup, or null when the pair is null or reading it throws.
        /// The failure is recorded in _debugMessages instead of being raised.
        /// </summary>
        private IEnumerable<IAbstractMarkupData> SafeGetSegmentContent(ISegmentPair segmentPair, bool sourceSide)
        {
            if (segmentPair == null)
                return null;

            try
            {
                return sourceSide ? segmentPair.Source : segmentPair.Target;
            }
            catch (Exception ex)
            {
                _debugMessages.Add($"[DEBUG SEGMENT] Unable to read {(sourceSide ? "Source" : "Target")}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Always returns a list, never null, and never throws; read errors are logged to
        /// _debugMessages. A strongly typed sequence is copied with nulls removed. A weakly typed
        /// IEnumerable is filtered by type, which also drops nulls and non-pair items.
        /// </summary>
        private List<ISegmentPair> ResolveDocumentSegmentPairs(dynamic document)
        {
            var result = new List<ISegmentPair>();

            try
            {
                var segmentPairs = document?.SegmentPairs;
                if (segmentPairs is IEnumerable<ISegmentPair> typedPairs)
                {
                    result.AddRange(typedPairs.Where(pair => pair != null));
                    return result;
                }

                if (segmentPairs is IEnumerable dynamicPairs)
                {
                    foreach (var item in dynamicPairs)
                    {
                        if (item is ISegmentPair pair)
                            result.Add(pair);
                    }
                }
            }
            catch (Exception ex)
            {
                _debugMessages.Add($"[DEBUG CONTEXT] SegmentPairs 读取失败: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Reads no segment and changes nothing; it only shows a bilingual information box. The
        /// awaited completed task keeps the async signature.
        /// </summary>
        public async Task ProcessSegmentAsync(dynamic document, string mode)
        {
            await System.Threading.Tasks.Task.CompletedTask;
            MessageBox.Show(
                UiLanguageService.T(
                    "Trados Studio's public GetTranslation API can retrieve translations, but it does not populate translation memory matches. Use the offline Python pipeline (Tools -> IxdeVel AIPolish) for memory-backed polishing.",
                    "Trados Studio 公共 GetTranslation API 只能提供译文结果，拿不到记忆库命中对象。该功能已停用，记忆库增强请改用独立 Python 管线（Tools -> IxdeVel AIPolish）。"),
                UiLanguageService.T("IxdeVel AIPolish", "IxdeVel AIPolish"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }


        /// <summary>
        /// The mode is trimmed and compared without regard to case, so " enhanced " selects
        /// Enhanced. Null, blank or unrecognised values fall through to the Standard text.
        /// isTranslation picks the wording for translating rather than for polishing an existing
        /// target.
        /// </summary>
        private static string BuildEditorPolishModeDirective(string editorPolishMode, bool isTranslation)
        {
            bool isZh = UiLanguageService.IsChinese;
            string normalizedMode = string.IsNullOrWhiteSpace(editorPolishMode) ? "Standard" : editorPolishMode.Trim();

            if (string.Equals(normalizedMode, "Conservative", StringComparison.OrdinalIgnoreCase))
            {
                if (isZh)
                {
                    return isTranslation
                        ? "【译员模式】：保守。优先忠实原文、术语和结构，不做营销化扩写。"
                        : "【译员模式】：保守。只修正明确错误、硬伤、术语/数字/标签问题；可接受译文不要改写。";
                }
                return isTranslation
                    ? "[Translator mode]: Conservative. Prioritize source fidelity, terminology, and structure. Do not expand marketing-style."
                    : "[Translator mode]: Conservative. Fix only clear errors, terminology/number/tag issues, or objective defects. Leave acceptable translations unchanged.";
            }

            if (string.Equals(normalizedMode, "Enhanced", StringComparison.OrdinalIgnoreCase))
            {
                if (isZh)
                {
                    return isTranslation
                        ? "【译员模式】：增强。在忠实原文前提下，让译文更自然、更符合目标语言表达。"
                        : "【译员模式】：增强。在不改变含义、数字、术语和标签的前提下，可提升流畅度和地道程度。";
                }
                return isTranslation
                    ? "[Translator mode]: Enhanced. Keep source meaning accurate while making the target more natural."
                    : "[Translator mode]: Enhanced. Improve fluency and idiomatic style without changing meaning, numbers, terms, or tags.";
            }

            return isZh
                ? "【译员模式】：标准。平衡准确性、自然度和改动幅度，避免无意义改写。"
                : "[Translator mode]: Standard. Balance accuracy, naturalness, and edit distance. Avoid unnecessary rewrites.";
        }

        /// <summary>
        /// Sections are appended only when their config flag is set, and always in this order. The
        /// final block, which depends on mode and flags, always comes last. A null featurePolicy is
        /// resolved from config before the context and hit limits are read.
        /// </summary>
        private async Task<string> BuildAdvancedPromptContentAsync(dynamic document, ISegmentPair currentSegment, AppConfig config, FeaturePolicy featurePolicy, string sourceText, string targetText, string mode, bool isTranslation, bool triggeredGhostClone, string originalTargetTextRef)
        {
            string payload = "";
            featurePolicy = featurePolicy ?? FeaturePolicyResolver.GetCurrentPolicy(config);
            if (config.UseDocStructure)
            {
                // Fallback label used when the paragraph has no contexts, or when every context is
                // filtered out.
                string structPath = "无特殊结构 (普通段落)";
                var paraProps = currentSegment.GetParagraphUnitProperties();
                if (paraProps?.Contexts?.Contexts != null)
                {
                    var pathList = new List<string>();
                    foreach (var ctx in paraProps.Contexts.Contexts)
                    {
                        // Location contexts are left out of the structure path; only structural
                        // contexts such as paragraphs, tables and lists are named.
                        if (ctx.ContextType != "LocationDetails" && ctx.ContextType != "sdl:location")
                        {
                            string ctxName = !string.IsNullOrEmpty(ctx.DisplayCode) ? ctx.DisplayCode : ctx.ContextType;
                            // The display code is preferred and normalised, so "sdl:tc" becomes
                            // "TC" and then "Table Cell". Contexts TBL, TR, TC in that order give
                            // "Table > Table Row > Table Cell".
                            ctxName = ctxName.Replace("x-tm-", "").Replace("sdl:", "").ToUpper();
                            bool isZh = UiLanguageService.IsChinese;
                            switch (ctxName)
                            {
                                case "P": ctxName = isZh ? "Paragraph (正文段落)" : "Paragraph"; break;
                                case "TC": ctxName = isZh ? "Table Cell (表格单元格)" : "Table Cell"; break;
                                case "TR": ctxName = isZh ? "Table Row (表格行)" : "Table Row"; break;
                                case "TBL": ctxName = isZh ? "Table (表格整体)" : "Table"; break;
                                case "LI": ctxName = isZh ? "List Item (列表项)" : "List Item"; break;
                                case "H": ctxName = isZh ? "Heading (标题)" : "Heading"; break;
                                default:
                                    // Numbered headings: "H2" becomes "Heading 2". Longer codes
                                    // such as "H10", or non-digit second characters, keep the bare
                                    // code.
                                    if (ctxName.StartsWith("H") && ctxName.Length == 2 && char.IsDigit(ctxName[1]))
                                        ctxName = isZh ? $"Heading {ctxName[1]} ({ctxName[1]}级标题)" : $"Heading {ctxName[1]}";
                                    break;
                            }
                            // A NORMAL context carries no structure and is dropped from the path.
                            if (!string.IsNullOrEmpty(ctxName) && ctxName != "NORMAL") pathList.Add(ctxName);
                        }
                    }
                    if (pathList.Count > 0) structPath = string.Join(" > ", pathList);
                }
                payload += UiLanguageService.T("[Document location]", "【句段在文件中的位置】") + $": {structPath}\n\n";
            }

            if (config.UseContext)
            {
                List<ISegmentPair> allSegments = ResolveDocumentSegmentPairs(document);
                string currentSegmentId = SafeGetSegmentId(currentSegment);
                // The current segment is found by its id string, not by reference. If no id
                // matches, the whole context section, header included, is left out.
                int currentIndex = allSegments.FindIndex(s => string.Equals(SafeGetSegmentId(s), currentSegmentId, StringComparison.Ordinal));
                if (currentIndex != -1)
                {
                    payload += UiLanguageService.T("[Context reference]:\n", "【上下文背景参考】:\n");
                    // Negative window sizes are clamped to 0. For index 5, window 2 and 10
                    // segments, indexes 3 to 7 are visited and 5 is skipped. At index 0 only 1 and
                    // 2 are used.
                    int contextWindow = Math.Max(0, featurePolicy.EditorContextWindowSegments);
                    int startIdx = Math.Max(0, currentIndex - contextWindow);
                    int endIdx = Math.Min(allSegments.Count - 1, currentIndex + contextWindow);
                    for (int i = startIdx; i <= endIdx; i++)
                    {
                        if (i == currentIndex) continue;
                        var seg = allSegments[i];
                        // Only the source side of each neighbour is sent, as plain text without
                        // tag tokens. Neighbours whose source cannot be read are skipped.
                        var container = SafeGetSegmentContent(seg, true);
                        if (container == null) continue;
                        string ctxText = ExtractPureText(container);
                        payload += $"{UiLanguageService.T("[Segment]", "[段落]")} {ctxText}\n";
                    }
                    payload += "\n";
                }
            }

            if (config.UseTermbase)
            {
                // Hits are cut to the policy limit before printing. When nothing remains, a debug
                // note replaces the section.
                var termMatches = CapReferenceHits(await GetTermbaseMatchesAsync(document, currentSegment), featurePolicy.EditorTermbaseHits);
                if (termMatches.Count > 0)
                {
                    payload += UiLanguageService.T("[Termbase matches]:\n", "【参考术语库匹配项】:\n");
                    foreach (var match in termMatches) payload += $"- {match}\n";
                    payload += "\n";
                }
                else
                {
                    _debugMessages.Add("[DEBUG TB] UseTermbase=true 但术语库搜索返回 0 条匹配，探针详情见上方");
                }
            }
            else
            {
                _debugMessages.Add("[DEBUG TB] UseTermbase=false，术语库提取已被跳过！请在高级设置中勾选【提交时参考已加载术语库】");
            }

            if (config.UseTranslationMemory)
            {
                // Same capping and empty-result handling as the termbase hits, using the
                // memory-hit limit.
                var tmMatches = CapReferenceHits(await GetTranslationMemoryMatchesAsync(document, currentSegment), featurePolicy.EditorTmHits);
                if (tmMatches.Count > 0)
                {
                    payload += UiLanguageService.T("[Translation memory matches]:\n", "【参考记忆库匹配项】:\n");
                    foreach (var match in tmMatches) payload += $"- {match}\n";
                    payload += "\n";
                }
                else
                {
                    _debugMessages.Add("[DEBUG TM] UseTranslationMemory=true 但记忆库搜索返回 0 条匹配，探针详情见上方");
                }
            }
            else
            {
                _debugMessages.Add("[DEBUG TM] UseTranslationMemory=false，记忆库提取已被跳过！请在高级设置中勾选【提交时参考已加载记忆库】");
            }

            string segmentId = SafeGetSegmentId(currentSegment);
            // A stored explanation for the same segment id is reused as background, but only for
            // polish or translation requests.
            if ((mode == "polish" || isTranslation) && ExplainMemory.ContainsKey(segmentId))
            {
                payload += $"{UiLanguageService.T("[Previous AI explanation for context]", "【AI 之前为您提供的大白话背景参考】")}:\n" + ExplainMemory[segmentId] + "\n\n";
            }

            // The ghost-clone branch wins over every mode. It sends the source plus the old target
            // as meaning-only reference, and asks for plain text because tags are put back
            // locally.
            if (triggeredGhostClone)
            {
                payload += $"{UiLanguageService.T("[Source text to translate]", "【需处理原文】")}:\n{sourceText}\n\n";
                payload += $"{UiLanguageService.T("[Original reference translation; use meaning only]", "【原始参考译文（仅供参考语义）】")}:\n{originalTargetTextRef}\n\n";
                payload += UiLanguageService.T(
                    "[System instruction]: Merge the meaning of the reference translation into the source text and output one final plain-text translation. Inline formatting will be restored locally.",
                    "【系统强指令】：请将上述参考译文的意思融入【需处理原文】，输出一条最终纯文本译文。内联格式由插件本地恢复。");
            }
            else if (mode == "explain")
            {
                payload += $"{UiLanguageService.T("[Source text to explain]", "【需解释原文】")}:\n{sourceText}";
            }
            else if (isTranslation)
            {
                payload += $"{UiLanguageService.T("[Source text to process]", "【需处理原文】")}:\n{sourceText}";
            }
            else
            {
                // Default (polish) case: both the source and the current target are sent, so the
                // model edits an existing translation.
                payload += $"{UiLanguageService.T("[Source text to process]", "【需处理原文】")}:\n{sourceText}\n\n{UiLanguageService.T("[Current translation to process]", "【需处理当前译文】")}:\n{targetText}";
            }

            return payload;
        }

        /// <summary>
        /// Null input or a limit of zero or less gives an empty list. Otherwise the first maxItems
        /// are kept in order, so 8 hits with a limit of 5 keep the first 5.
        /// </summary>
        private static List<string> CapReferenceHits(List<string> values, int maxItems)
        {
            if (values == null) return new List<string>();
            if (maxItems <= 0) return new List<string>();
            return values.Take(maxItems).ToList();
        }

        /// <summary>
        /// Flattens markup into text where tags become tokens. Each token's cloned markup is stored
        /// in _tagDict. Because _tagIdMap and _tagCount are not reset here, repeated calls reuse
        /// tokens for known tag ids and keep counting for new ones.
        /// </summary>
        private string ExtractTextAndTags(IEnumerable<IAbstractMarkupData> container)
        {
            string res = "";
            foreach (var item in container)
            {
                var textItem = item as IText;
                if (textItem != null) { res += textItem.Properties.Text; continue; }
                
                var revMarker = item as IRevisionMarker;
                if (revMarker != null)
                {
                    // Deleted revisions are dropped; only unchanged and inserted content counts as
                    // current text.
                    if (revMarker.Properties.RevisionType == RevisionType.Unchanged || revMarker.Properties.RevisionType == RevisionType.Insert)
                        res += ExtractTextAndTags(revMarker);
                    continue;
                }

                // Comment markers add nothing themselves; only the text they wrap is kept.
                var commentMarker = item as ICommentMarker; if (commentMarker != null) { res += ExtractTextAndTags(commentMarker); continue; }
                
                var tagPair = item as ITagPair;
                if (tagPair != null)
                {
                    string origId = tagPair.TagProperties.TagId.Id; string token;
                    // The first pair with a given TagId takes the next number: with _tagCount 0,
                    // id "5" gets "[#TAG0#]", and every later tag with id "5" reuses it.
                    if (_tagIdMap.ContainsKey(origId)) { token = _tagIdMap[origId]; } else { token = $"[#TAG{_tagCount++}#]"; _tagIdMap[origId] = token; }
                    if (!_tagDict.ContainsKey(token))
                    {
                        var cloned = (IAbstractMarkupData)((ICloneable)item).Clone();
                        // The stored clone is emptied, so _tagDict keeps only the tag pair shell.
                        // Its inner content is emitted as text between the opening token and
                        // "[#/TAG#]".
                        var clonedContainer = cloned as IAbstractMarkupDataContainer; if (clonedContainer != null) clonedContainer.Clear();
                        _tagDict[token] = cloned;
                    }
                    string innerText = ExtractTextAndTags(tagPair);
                    res +=  token + innerText + "[#/TAG#]";
                    continue;
                }
                
                var pTag = item as IPlaceholderTag;
                if (pTag != null)
                {
                    string origId = pTag.TagProperties.TagId.Id; string token;
                    if (_tagIdMap.ContainsKey(origId)) { token = _tagIdMap[origId]; } else { token = $"[#TAG{_tagCount++}#]"; _tagIdMap[origId] = token; }
                    // Placeholders have no content, so the whole clone is stored and a single
                    // token is emitted with no closing marker.
                    if (!_tagDict.ContainsKey(token)) { _tagDict[token] = (IAbstractMarkupData)((ICloneable)item).Clone(); }
                    res += token;
                    continue;
                }
                
                // Locked content and other markers are never looked up by id; each one gets a
                // fresh number. Their inner content is not emitted, since the clone under the
                // token carries it.
                if (item is ILockedContent || item is IOtherMarker)
                {
                    string token = $"[#TAG{_tagCount++}#]";
                    if (!_tagDict.ContainsKey(token)) { _tagDict[token] = (IAbstractMarkupData)((ICloneable)item).Clone(); }
                    res += token;
                    continue;
                }
                
                var subContainer = item as IAbstractMarkupDataContainer;
                if (subContainer != null) { res += ExtractTextAndTags(subContainer); }
            }
            return res;
        }
        
        /// <summary>
        /// Uses the same text and revision rules as ExtractTextAndTags but emits no tokens. Tag
        /// pairs and other containers are walked for their text, and placeholders contribute
        /// nothing. Shared tag state is not touched.
        /// </summary>
        private string ExtractPureText(IEnumerable<IAbstractMarkupData> container)
        {
            string res = "";
            foreach (var item in container)
            {
                var textItem = item as IText;
                if (textItem != null) { res += textItem.Properties.Text; continue; }
                
                var revMarker = item as IRevisionMarker;
                if (revMarker != null)
                {
                    if (revMarker.Properties.RevisionType == RevisionType.Unchanged || revMarker.Properties.RevisionType == RevisionType.Insert)
                        res += ExtractPureText(revMarker);
                    continue;
                }

                var subContainer = item as IAbstractMarkupDataContainer;
                if (subContainer != null) { res += ExtractPureText(subContainer); }
            }
            return res;
        }
        
        // IAbstractMarkupDataContainer 不是 IList 接口，不能通过 cast to IList 添加元素
        // 必须先 cast to ICollection<IAbstractMarkupData>，再调用 Add()
        private static void AddMarkupData(IAbstractMarkupDataContainer container, IAbstractMarkupData item)
        {
            // A null container or item makes this a no-op.
            if (container == null || item == null)
                return;

            ((ICollection<IAbstractMarkupData>)container).Add(item);
        }

        /// <summary>
        /// The tag-id check runs first, so its reason wins when both apply. On false the reason is
        /// an empty string, never null.
        /// </summary>
        private static bool ShouldSkipEditorWriteback(ISegmentPair segmentPair, string candidateText, out string reason)
        {
            if (HasTagIdReusedAcrossSegmentBoundary(segmentPair))
            {
                reason = "句段内标签与句段外标签复用同一 TagId。";
                return true;
            }

            if (ContainsSerializedSdlXliffMarkup(candidateText))
            {
                reason = "AI 结果中检测到 SDLXLIFF 结构标记。";
                return true;
            }

            reason = "";
            return false;
        }

        private static bool ContainsSerializedSdlXliffMarkup(string text)
        {
            // Null or blank text is reported as clean without running the regex.
            return !string.IsNullOrWhiteSpace(text) && SerializedSdlXliffMarkupRegex.IsMatch(text);
        }

        private static bool HasTagIdReusedAcrossSegmentBoundary(ISegmentPair segmentPair)
        {
            // A null pair or side yields false, so the result is true only if the source or target
            // has a reused id.
            return HasTagIdReusedAcrossSegmentBoundary(segmentPair?.Source) ||
                   HasTagIdReusedAcrossSegmentBoundary(segmentPair?.Target);
        }

        /// <summary>
        /// Compares the segment's tag ids with every tag id under its parent that lies outside the
        /// segment. If this segment has placeholder "3" and a sibling segment in the same paragraph
        /// has a tag pair starting with id "3", the result is true.
        /// </summary>
        private static bool HasTagIdReusedAcrossSegmentBoundary(ISegment segment)
        {
            if (segment == null)
                return false;

            var segmentMarkup = (IAbstractMarkupData)segment;
            // A detached segment, or one with no tags, has nothing to clash with.
            if (segmentMarkup?.Parent == null)
                return false;

            var segmentTagIds = CollectTagIds(segment);
            if (segmentTagIds.Count == 0)
                return false;

            foreach (var item in segmentMarkup.Parent.AllSubItems)
            {
                // Items inside this segment are skipped, because they would always match their own
                // ids.
                if (item == null || IsInsideContainer(item, segmentMarkup))
                    continue;

                var tagId = TryGetTagId(item);
                if (!string.IsNullOrWhiteSpace(tagId) && segmentTagIds.Contains(tagId))
                    return true;
            }

            return false;
        }

        private static HashSet<string> CollectTagIds(IAbstractMarkupDataContainer container)
        {
            // Ordinal comparison, so ids that differ only in case are kept apart.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            if (container == null)
                return ids;

            foreach (var item in container.AllSubItems)
            {
                var tagId = TryGetTagId(item);
                if (!string.IsNullOrWhiteSpace(tagId))
                    ids.Add(tagId);
            }

            return ids;
        }

        private static bool IsInsideContainer(IAbstractMarkupData item, IAbstractMarkupData container)
        {
            // The walk starts at the item itself, so the container counts as inside itself. It
            // stops at the first parent that is not markup data.
            for (var current = item; current != null; current = current.Parent as IAbstractMarkupData)
            {
                if (ReferenceEquals(current, container))
                    return true;
            }

            return false;
        }

        private static string TryGetTagId(IAbstractMarkupData item)
        {
            try
            {
                if (item is ITagPair tagPair)
                {
                    // A tag pair's start tag id is preferred, with its general tag properties as
                    // the fallback. Placeholders may yield null; callers discard null or blank
                    // ids.
                    var id = tagPair.StartTagProperties?.TagId?.Id;
                    if (string.IsNullOrWhiteSpace(id))
                        id = tagPair.TagProperties?.TagId?.Id;
                    return id;
                }

                if (item is IPlaceholderTag placeholderTag)
                    return placeholderTag.TagProperties?.TagId?.Id;
            }
            catch
            {
                // Errors while reading tag properties give an empty id, which callers ignore, as
                // they do for items that are not tags.
                return "";
            }

            return "";
        }

        private static void ShowUnsafeWritebackSkippedMessage(string reason)
        {
            var message = UiLanguageService.T(
                "This segment contains SDLXLIFF structure that is unsafe for automatic writeback. The original target was left unchanged.",
                "当前句段包含高风险 SDLXLIFF 结构，AI 写回已跳过，原译文保持不变。");
            // The specific reason is added after a blank line only when one was given; otherwise
            // the generic text stands alone.
            if (!string.IsNullOrWhiteSpace(reason))
                message += Environment.NewLine + Environment.NewLine + reason;

            MessageBox.Show(
                message,
                UiLanguageService.T("AI writeback skipped", "AI 写回已跳过"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }
}
