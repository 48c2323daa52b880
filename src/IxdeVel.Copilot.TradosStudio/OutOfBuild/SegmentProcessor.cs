/*
 * Runs one AI action on the segment under the cursor in the Trados Studio editor.
 * ProcessSegmentAsync reads the active pair and flattens its source and target into text, with
 * placeholders standing in for tags. It then picks translate, polish, explain or a ghost-clone
 * merge, and builds a prompt from document structure, nearby segments, termbase and memory hits.
 * It cleans the reply and checks its tags against the shared _tagDict/_tagIdMap tables before
 * writing back or showing a dialog. Debug lines collect in _debugMessages during the run and are
 * shown in the dialogs at the end. The helpers below the main flow check tag IDs shared across
 * segment boundaries and serialized SDLXLIFF markup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Sdl.Core.Globalization;
using Sdl.ProjectAutomation.Core;
// 🌟 [必须引入] Trados 底层获取标签视觉盾牌接口
using Sdl.FileTypeSupport.Framework.NativeApi;
// Trados 核心 API
using Sdl.FileTypeSupport.Framework.BilingualApi;
using Sdl.TranslationStudioAutomation.IntegrationApi;
// Trados 核心候选数据包
using Sdl.LanguagePlatform.TranslationMemory;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class SegmentProcessor
    {
        /// <summary>
        /// Takes the document as dynamic, so a missing member or binder error is caught and treated
        /// the same as having no active segment.
        /// </summary>
        private static ISegmentPair ResolveActiveSegmentPair(dynamic document)
        {
            try
            {
                if (document == null)
                    return null;

                // The "as" cast turns any non-ISegmentPair value into null rather than throwing.
                return document.ActiveSegmentPair as ISegmentPair;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Always returns a string: "unknown" stands for a null pair, a null Properties, a null id
        /// or any exception. Every pair without a readable id therefore shares the same "unknown"
        /// key.
        /// </summary>
        private static string SafeGetSegmentId(ISegmentPair segmentPair)
        {
            if (segmentPair == null)
                return "unknown";
            try
            {
                return segmentPair.Properties?.Id.Id ?? "unknown";
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Writes failures to _debugMessages, so it must only run after ProcessSegmentAsync has
        /// created that list for the current call.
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
        /// Never returns null. A null document or a failed read gives an empty or partial list, and
        /// null entries are dropped.
        /// </summary>
        private List<ISegmentPair> ResolveDocumentSegmentPairs(dynamic document)
        {
            List<ISegmentPair> resolved = new List<ISegmentPair>();
            try
            {
                object segmentPairs = document?.SegmentPairs;
                // The fast path is for a strongly typed sequence. The loop below handles a
                // non-generic enumerable by testing each item's type, so items of other types are
                // skipped.
                if (segmentPairs is IEnumerable<ISegmentPair> typedPairs)
                {
                    resolved.AddRange(typedPairs.Where(pair => pair != null));
                    return resolved;
                }

                if (segmentPairs is System.Collections.IEnumerable dynamicPairs)
                {
                    foreach (object item in dynamicPairs)
                    {
                        if (item is ISegmentPair pair)
                            resolved.Add(pair);
                    }
                }
            }
            catch (Exception ex)
            {
                _debugMessages.Add($"[DEBUG CONTEXT] SegmentPairs 读取失败: {ex.Message}");
            }

            return resolved;
        }

        /// <summary>
        /// Uses these mode strings: "showDeepL", "translate", "polish" and "explain". Configuration
        /// is reloaded on every call, so settings changes apply to the next run without a restart.
        /// </summary>
        public async Task ProcessSegmentAsync(dynamic document, string mode)
        {
            ConfigManager.ReloadConfig();
            ConfigManager.ApplyFeatureMatrix();
            AppConfig config = ConfigManager.CurrentConfig;
            FeaturePolicy featurePolicy = FeaturePolicyResolver.GetCurrentPolicy(config);

            // 初始化本轮的探针日志列表
            _debugMessages = new List<string>();

            // Any exception from here down ends in the error dialog at the bottom, so the editor
            // is left unchanged unless writeback has already happened.
            try
            {
                // 1. 获取当前句段（原文 + 双轨修订转换对象）
                dynamic activeSegmentPair = ResolveActiveSegmentPair(document);
                // With no active segment the call ends silently, with no dialog.
                if (activeSegmentPair == null) return;

                // These reads go through dynamic dispatch because activeSegmentPair is declared
                // dynamic.
                IEnumerable<IAbstractMarkupData> sourceContent = activeSegmentPair.Source;
                IEnumerable<IAbstractMarkupData> targetContent = activeSegmentPair.Target;

                // Source is flattened first, so its tags get the lowest placeholder numbers. The
                // same call also registers each tag in _tagIdMap and _tagDict, which the later
                // rehydration steps use.
                string sourceText = ExtractTextAndTags(sourceContent);
                // 2. 处理不需要 AI 干预的模式 (如查看 DeepL 译文)
                if (mode == "showDeepL")
                {
                    // This branch needs only the source text and returns before the target is read
                    // or any AI call is made.
                    await ProcessShowDeepLModeAsync(document, sourceText, config);
                    return;
                }
                // 3. 准备进入 AI 嘴里嚼的状态
                string targetText = ExtractTextAndTags(targetContent);
                // Three flags steer everything after this point. isTranslation means the reply is
                // a full translation. triggeredGhostClone means the existing target is merged with
                // the source. isPolishFromExistingTarget exempts the reply from the
                // trailing-terminator trimming.
                bool isTranslation = false;
                bool triggeredGhostClone = false;
                bool isPolishFromExistingTarget = false;
                string originalTargetTextRef = "";

                // 🎯 动态澄清模式 mode 状态
                if ((mode == "polish" || mode == "explain") && string.IsNullOrWhiteSpace(targetText) && !string.IsNullOrWhiteSpace(sourceText))
                {
                    isTranslation = true;
                    _debugMessages.Add($"[DEBUG MODE] 润色/澄清模式下译文为空 -> 自动切换为翻译模式。");
                }
                else if (mode == "translate")
                {
                    // Whitespace-only target text counts as empty here.
                    bool hasPreExistingTarget = !string.IsNullOrWhiteSpace(targetText);
                    if (!hasPreExistingTarget || config.EditorTranslateAction == "Replace")
                    {
                        isTranslation = true;
                        _debugMessages.Add(!hasPreExistingTarget ? "[DEBUG MODE] 译文为空 -> 执行 AI 翻译。" : "[DEBUG MODE] EditorTranslateAction=Replace -> 执行 AI 翻译。");
                    }
                    else
                    {
                        triggeredGhostClone = true;
                        originalTargetTextRef = targetText;
                        isPolishFromExistingTarget = true;
                        _debugMessages.Add("[DEBUG MODE] 译文已存在 -> 影子克隆融合（双轨修订润色）。");
                    }
                }
                else if (mode == "polish" && !config.DisableGhostClone)
                {
                    triggeredGhostClone = true;
                    originalTargetTextRef = targetText;
                    isPolishFromExistingTarget = true;
                    _debugMessages.Add("[DEBUG MODE] 显式润色 -> 影子克隆融合（双轨修订润色）。");
                }

                // Builds the user message. The system prompt below depends on the same flags, so
                // both must agree on the chosen path.
                string payload = await BuildAdvancedPromptContentAsync(document, activeSegmentPair, config, featurePolicy, sourceText, targetText, mode, isTranslation, triggeredGhostClone, originalTargetTextRef);

                // 5. HTTP 请求给智能体解析
                string systemPrompt;
                // The ghost-clone path asks for tracked-change output. A short Chinese explanation
                // is requested only when the UI is Chinese and the target language is not Chinese.
                if (triggeredGhostClone)
                {
                    string editorPolishDirective = GetProofreadingLevelTranslationDirective(config);
                    string editorRetentionDirective = GetEditRetentionPromptDirective(config);
                    systemPrompt = AgentMessageLibrary.Build(
                        config.TargetLanguage,
                        AgentCapability.Polish,
                        AgentScenario.EditorTrackedChanges,
                        biTahweelExplanation: config.UseUiChinese && !ConfigManager.IsChineseTargetLanguage(config.TargetLanguage)
                            ? "A very short Chinese explanation, no more than 18 Chinese characters, starting with 原文："
                            : "",
                        extraDirectives: new[] { editorPolishDirective, editorRetentionDirective });
                }
                else
                {
                    // The non-ghost path picks Translate or Polish from isTranslation. An
                    // explanation is only requested in explain mode.
                    string editorModeDirective = BuildEditorPolishModeDirective(config.EditorPolishMode, isTranslation);
                    string editorRetentionDirective = GetEditRetentionPromptDirective(config);
                    systemPrompt = AgentMessageLibrary.Build(
                        config.TargetLanguage,
                        isTranslation ? AgentCapability.Translate : AgentCapability.Polish,
                        AgentScenario.EditorReplace,
                        explanation: mode == "explain" ? "A very short Chinese explanation (plain text, no quotes) about translation methodology or background." : "",
                        extraDirectives: new[] { editorModeDirective, editorRetentionDirective });
                }

                string responseText = await AiService.PostChatApiAsync(systemPrompt, payload, config);
                // An empty or whitespace reply stops the run with a warning and writes nothing
                // back.
                if (string.IsNullOrWhiteSpace(responseText))
                {
                    MessageBox.Show(UiLanguageService.T("AI API returned an empty response. Please check the feature matrix, API settings, and request log.", "AI 接口未返回内容，请检查功能矩阵、API 配置和请求日志。"), UiLanguageService.T("AI API returned no content", "AI 接口未返回内容"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // ✨✨✨ 核心检查点：AI 返回没？返回的到底是不是干净的文本？
                _debugMessages.Add($"[DEBUG 大脑返回提纯结果 - 顶号消息]: {responseText}"); // 加入专属探针队列

                // 6. 智能清洗协议
                if (isTranslation)
                {
                    // Translation replies get only this cleaner. The JSON, explanation and
                    // tag-check chain in the else branch is skipped for them.
                    responseText = AgentTextSafety.CleanTranslation(responseText);
                }
                else
                {
                    try
                    {
                        // Example: "```json\n[...]\n```" becomes "[...]". The fences are stripped
                        // only when the "```json" marker is present; a bare ``` fence is left in
                        // place.
                        string fixedJsonStr = responseText.Trim();
                        // 兼容大模型有时会带 Markdown 代码块包裹 JSON 的情况
                        if (fixedJsonStr.Contains("```json"))
                        {
                            fixedJsonStr = fixedJsonStr.Replace("```json", "").Replace("```", "").Trim();
                        }

                        _debugMessages.Add($"   📜 [清洗链 1] 提取提纯 JSON 清单 -> {fixedJsonStr}");

                        // 仅当洗后的内容是合法的 JSON 格式时才执行替换
                        if (RemoteJsonService.LooksLikeJsonArray(fixedJsonStr))
                        {
                            // The JSON replacements are applied to targetText, which still carries
                            // the [#TAGn#] placeholders, so the result stays in placeholder form
                            // until rehydration. The callback sends each step's log line into
                            // _debugMessages.
                            responseText = AgentTextSafety.ApplyReplacementsJson(fixedJsonStr, targetText, "[DEBUG CLEAN STEP2-JSON]", _debugMessages.Add);
                        }
                        else
                        {
                            responseText = AgentTextSafety.StripLeavedPlaceholders(responseText);
                        }
                    }
                    catch (Exception ex)
                    {
                        _debugMessages.Add($"   📜 [清洗链 1 异常/回退] JSON 解析异常 -> {ex.Message}");
                        // A parse failure falls back to treating the whole reply as plain text,
                        // the same as the non-JSON branch.
                        responseText = AgentTextSafety.StripLeavedPlaceholders(responseText);
                        _debugMessages.Add($"   📜 [清洗链 1.2 残余剔除后] -> {responseText}");
                    }

                    // The bilingual explanation normalizer is skipped for ghost-clone replies.
                    if (!triggeredGhostClone) responseText = AgentTextSafety.NormalizeBilingualExplanation(responseText, config);

                    // Each cleaning stage keeps its own result, so the log only records a stage
                    // when it actually changed the text (ordinal comparison).
                    string processedByChineseDecoder = AgentTextSafety.NormalizeDecodedChineseExplanation(config, responseText);
                    if (!string.Equals(responseText, processedByChineseDecoder, StringComparison.Ordinal))
                    {
                        _debugMessages.Add($"   📜 [清洗链 2] 分析说明清洗 -> {responseText}IMPLICIT_ARROW {processedByChineseDecoder}");
                    }
                    string processedByTelegramDecoder = AgentTextSafety.StripTelegramExplanationFormatting(processedByChineseDecoder);
                    if (!string.Equals(processedByChineseDecoder, processedByTelegramDecoder, StringComparison.Ordinal))
                    {
                        _debugMessages.Add($"   📜 [清洗链 3] AI 术语解释翻译 -> {processedByChineseDecoder} IMPLICIT_ARROW {processedByTelegramDecoder}");
                    }
                    responseText = processedByTelegramDecoder;
                    responseText = AgentTextSafety.StripExplanationNotes(responseText);
                    // Example: if the source does not end with a sentence terminator and the reply
                    // was not a polish of an existing target, source and reply are both passed to
                    // StripModelAddedTrailingTerminator.
                    if (!isPolishFromExistingTarget && !AgentTextSafety.EndsWithSentenceTerminatorLoosely(sourceText))
                    {
                        responseText = AgentTextSafety.StripModelAddedTrailingTerminator(sourceText, responseText);
                    }

                    // Tag checking runs only for non-translation results that are written back, not
                    // for explanations. The set of placeholders registered during extraction must
                    // match the tags found after rehydration exactly.
                    if (!isTranslation && mode != "explain")
                    {
                        // Snapshot of every placeholder registered during extraction, compared
                        // ordinally after rehydration. It is taken before the repair loop
                        // re-extracts the target, so the expected set stays fixed.
                        var preRehydrateTags = new SortedSet<string>(_tagDict.Keys, System.StringComparer.Ordinal);
                        responseText = AgentTextSafety.RehydrateTags(responseText, _tagDict);
                        var postRehydrateTags = AgentTextSafety.FindTaggedContent(responseText);
                        // Up to four repair passes. Each pass re-flattens the current target (tags
                        // with a known TagId, and locked content, get their earlier placeholders
                        // back) and asks RepairMissingTags to restore what is missing. A pass that
                        // changes nothing ends the loop early.
                        int restorePasses = 0;
                        while (AgentTextSafety.HasDifferentTags(preRehydrateTags, postRehydrateTags) && restorePasses < 4)
                        {
                            string repaired = AgentTextSafety.RepairMissingTags(
                                ExtractTextAndTags(targetContent),
                                responseText,
                                _tagDict);
                            if (string.Equals(repaired, responseText, StringComparison.Ordinal))
                            {
                                break;
                            }

                            responseText = repaired;
                            postRehydrateTags = AgentTextSafety.FindTaggedContent(responseText);
                            restorePasses++;
                        }

                        // If the tags still differ after repair, the user sees a damage report and
                        // nothing is written back.
                        if (AgentTextSafety.HasDifferentTags(preRehydrateTags, postRehydrateTags))
                        {
                            MessageBox.Show(AgentTextSafety.BuildTagDamageMessage(_tagDict, preRehydrateTags, postRehydrateTags, responseText), UiLanguageService.T("Tag damage detected", "标签已损坏"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                    }
                }

                // 7. 处理写回模式 (纯数据驱动更新，复刻原油版绝不重置 AI 常驻面板)
                if (mode == "translate" && string.IsNullOrWhiteSpace(targetText))
                {
                    // In translate mode an existing target is never kept in front of the reply. When
                    // the target was empty, this simply yields the reply on its own.
                    responseText = targetText + responseText;
                }

                // Explain mode only shows dialogs and returns without touching the segment. The
                // debug log appears first if it has entries.
                if (mode == "explain" && !isTranslation)
                {
                    if (_debugMessages.Count > 0) MessageBox.Show(string.Join("\n", _debugMessages), UiLanguageService.T("Translation context diagnostics", "翻译上下文诊断"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    var checkPureTagData = AgentTextSafety.FindTaggedContent(responseText);
                    // When the reply has tagged content covering every registered tag id, the
                    // damage dialog is shown. Otherwise the explanation is shown with its
                    // placeholders rehydrated.
                    if (checkPureTagData.Count > 0 && checkPureTagData.IsSupersetOf(TagRehydrator.GetTagIds(_tagDict)))
                    {
                        MessageBox.Show(AgentTextSafety.BuildTagDamageMessage(_tagDict, TagRehydrator.GetTagIds(_tagDict), checkPureTagData, responseText), UiLanguageService.T("Tag damage detected", "标签已损坏"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                    {
                        MessageBox.Show(AgentTextSafety.RehydrateTags(responseText, _tagDict), UiLanguageService.T("AI explanation", "AI 解释"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    return;
                }
                else if (mode == "polish" || mode == "translate")
                {
                    // 🎯 无论是普通润色还是翻译，如果开启了影子克隆，优先触发影子写回！
                    if (triggeredGhostClone && !isTranslation)
                    {
                        if (_debugMessages.Count > 0) MessageBox.Show(string.Join("\n", _debugMessages), UiLanguageService.T("Polish diagnostics", "润色诊断"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        dynamic mainActiveDoc = document;
                        if (await ApplyEditorWritebackAsync(
                            mainActiveDoc,
                            activeSegmentPair,
                            responseText,
                            config,
                            EditorSegmentWriteMode.Seamless,
                            preserveEditorContent: true,
                            allowSourceFallback: false))
                        {
                            HandleWritebackStatus(mainActiveDoc, activeSegmentPair, responseText, config);
                        }
                        return;
                    }

                    // 非影子模式下的普通写回
                    dynamic editDoc = document;
                    // Normal writeback uses the configured write mode and does not keep the
                    // existing editor content.
                    if (await ApplyEditorWritebackAsync(
                        editDoc,
                        activeSegmentPair,
                        responseText,
                        config,
                        GetEditorSegmentWriteMode(config),
                        preserveEditorContent: false,
                        allowSourceFallback: false))
                    {
                        HandleWritebackStatus(editDoc, activeSegmentPair, responseText, config);
                        return;
                    }
                    else if (_debugMessages.Count > 0)
                    {
                        MessageBox.Show(string.Join("\n", _debugMessages) + UiLanguageService.T("\n\n[Diagnostic complete] All target writeback strategies failed", "\n\n[诊断完毕] 所有的目标写回策略均失败"), UiLanguageService.T("Writeback failure diagnostics", "写回失败诊断"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                // The dialog shows both the message and the full exception text, including the
                // stack trace.
                MessageBox.Show($"IxdeVel Editor Failure: {ex.Message}\n{ex.ToString()}", UiLanguageService.T("IxdeVel Plugin Failure", "IxdeVel 插件异常"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds the translator-mode line of the system prompt. Its language follows the UI
        /// language, not the target language.
        /// </summary>
        private static string BuildEditorPolishModeDirective(string editorPolishMode, bool isTranslation)
        {
            bool isChinese = UiLanguageService.IsChinese;
            // Blank or null falls back to "Standard", and the value is trimmed. For example, "
            // enhanced " matches Enhanced because the comparisons ignore case. Any unrecognized
            // value also ends up at the Standard text.
            string mode = string.IsNullOrWhiteSpace(editorPolishMode) ? "Standard" : editorPolishMode.Trim();
            if (string.Equals(mode, "Conservative", StringComparison.OrdinalIgnoreCase))
            {
                if (isChinese)
                {
                    return isTranslation
                        ? "【译员模式】：保守。优先忠实原文、术语和结构，不做营销化扩写。"
                        : "【译员模式】：保守。只修正明确错误、硬伤、术语/数字/标签问题；可接受译文不要改写。";
                }
                return isTranslation
                    ? "[Translator mode]: Conservative. Prioritize source fidelity, terminology, and structure. Do not expand marketing-style."
                    : "[Translator mode]: Conservative. Fix only clear errors, terminology/number/tag issues, or objective defects. Leave acceptable translations unchanged.";
            }

            if (string.Equals(mode, "Enhanced", StringComparison.OrdinalIgnoreCase))
            {
                if (isChinese)
                {
                    return isTranslation
                        ? "【译员模式】：增强。在忠实原文前提下，让译文更自然、更符合目标语言表达。"
                        : "【译员模式】：增强。在不改变含义、数字、术语和标签的前提下，可提升流畅度和地道程度。";
                }
                return isTranslation
                    ? "[Translator mode]: Enhanced. Keep source meaning accurate while making the target more natural."
                    : "[Translator mode]: Enhanced. Improve fluency and idiomatic style without changing meaning, numbers, terms, or tags.";
            }

            return isChinese
                ? "【译员模式】：标准。平衡准确性、自然度和改动幅度，避免无意义改写。"
                : "[Translator mode]: Standard. Balance accuracy, naturalness, and edit distance. Avoid unnecessary rewrites.";
        }

        // ==========================================
        // 🎯 构建高级 Payload 提示词上下文
        // ==========================================
        private async Task<string> BuildAdvancedPromptContentAsync(dynamic document, ISegmentPair currentSegment, AppConfig config, FeaturePolicy featurePolicy, string sourceText, string targetText, string mode, bool isTranslation, bool triggeredGhostClone, string originalTargetTextRef)
        {
            // The payload is built in a fixed order: document location, neighbouring segments,
            // termbase hits, memory hits, the stored explanation, then the source/target block
            // that tells the model what to do.
            string payload = "";
            // Falls back to resolving the policy itself when the caller passes null.
            featurePolicy = featurePolicy ?? FeaturePolicyResolver.GetCurrentPolicy(config);

            // 1. 提取文件位置
            if (config.UseDocStructure)
            {
                string docLocation = "无特殊结构 (普通段落)";
                var paraProps = currentSegment.GetParagraphUnitProperties();
                if (paraProps?.Contexts?.Contexts != null)
                {
                    List<string> roles = new List<string> { };
                    foreach (IContextInfo context in paraProps.Contexts.Contexts)
                    {
                        // Location contexts are skipped; only structural roles are kept.
                        if (context.ContextType != "LocationDetails" && context.ContextType != "sdl:location")
                        {
                            string role = !string.IsNullOrEmpty(context.DisplayCode) ? context.DisplayCode : context.ContextType;
                            // Example: a context code "x-tm-h2" loses its prefix and becomes "H2".
                            // The default case below then turns it into "Heading 2".
                            role = role.Replace("x-tm-", "").Replace("sdl:", "").ToUpper();
                            bool isChinese = UiLanguageService.IsChinese;
                            switch (role)
                            {
                                case "P":   role = isChinese ? "Paragraph (正文段落)" : "Paragraph"; break;
                                case "TC":  role = isChinese ? "Table Cell (表格单元格)" : "Table Cell"; break;
                                case "TR":  role = isChinese ? "Table Row (表格行)" : "Table Row"; break;
                                case "TBL": role = isChinese ? "Table (表格整体)" : "Table"; break;
                                case "LI":  role = isChinese ? "List Item (列表项)" : "List Item"; break;
                                case "H":   role = isChinese ? "Heading (标题)" : "Heading"; break;
                                default:
                                    if (role.StartsWith("H") && role.Length == 2 && char.IsDigit(role[1]))
                                        role = isChinese ? $"Heading {role[1]} ({role[1]}级标题)" : $"Heading {role[1]}";
                                    break;
                            }
                            // A "NORMAL" role adds nothing to the path. Roles are joined with " >
                            // " in the order the contexts are listed, for example "Table Cell >
                            // Paragraph".
                            if (!string.IsNullOrEmpty(role) && role != "NORMAL")
                            {
                                roles.Add(role);
                            }
                        }
                    }
                    if (roles.Count > 0)
                    {
                        docLocation = string.Join(" > ", roles);
                    }
                }
                payload += $"{UiLanguageService.T("[Document location]", "【句段在文件中的位置】")}: {docLocation}\n\n";
            }

            // 2. 结构化上下文窗口
            if (config.UseContext)
            {
                List<ISegmentPair> allSegments = ResolveDocumentSegmentPairs(document);
                string currentSegmentId = SafeGetSegmentId(currentSegment);
                // The current segment is found by ordinal id match. If ids cannot be read, both
                // sides are "unknown" and the first pair without a readable id is taken.
                int currentIndex = allSegments.FindIndex(s => string.Equals(SafeGetSegmentId(s), currentSegmentId, StringComparison.Ordinal));
                if (currentIndex != -1)
                {
                    payload += UiLanguageService.T("[Context reference]:\n", "【上下文背景参考】:\n");
                    // Example: current index 1, window 3, 10 segments. The start clamps to 0 and
                    // the end to 4, so segments 0, 2, 3 and 4 are added. A window of zero or less
                    // adds only the header.
                    int windowSize = Math.Max(0, featurePolicy.EditorContextWindowSegments);
                    int startIndex = Math.Max(0, currentIndex - windowSize);
                    int endIndex = Math.Min(allSegments.Count - 1, currentIndex + windowSize);
                    for (int i = startIndex; i <= endIndex; i++)
                    {
                        if (i != currentIndex)
                        {
                            IEnumerable<IAbstractMarkupData> ctxSource = SafeGetSegmentContent(allSegments[i], true);
                            if (ctxSource == null) continue;
                            // Context lines use pure text, so neighbouring segments do not
                            // register any tag placeholders.
                            string pureText = ExtractPureText(ctxSource);
                            payload += $"{UiLanguageService.T("[Segment]", "[段落]")} {pureText}\n";
                        }
                    }
                    payload += "\n";
                }
            }

            // 3. 术语库匹配项
            if (config.UseTermbase)
            {
                // Hits are cut to the policy limit. When there are zero hits, a debug line is
                // logged instead of an empty heading.
                List<string> tbMatches = CapReferenceHits(await GetTermbaseMatchesAsync(document, currentSegment), featurePolicy.EditorTermbaseHits);
                if (tbMatches.Count > 0)
                {
                    payload += UiLanguageService.T("[Termbase matches]:\n", "【参考术语库匹配项】:\n");
                    foreach (string match in tbMatches) payload += $"- {match}\n";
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

            // 4. 记忆库匹配项
            if (config.UseTranslationMemory)
            {
                // Same cap and logging rule as the termbase block, using the memory-hit limit.
                List<string> tmMatches = CapReferenceHits(await GetTranslationMemoryMatchesAsync(document, currentSegment), featurePolicy.EditorTmHits);
                if (tmMatches.Count > 0)
                {
                    payload += UiLanguageService.T("[Translation memory matches]:\n", "【参考记忆库匹配项】:\n");
                    foreach (string match in tmMatches) payload += $"- {match}\n";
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

            // 5. AI 白话大白话解释记忆库
            string segId = SafeGetSegmentId(currentSegment);
            // An explanation stored in ExplainMemory under this segment's id is fed back only to
            // polish or translation requests, not to explain requests.
            if ((mode == "polish" || isTranslation) && SegmentProcessor.ExplainMemory.ContainsKey(segId))
            {
                payload += $"{UiLanguageService.T("[Previous AI explanation for context]", "【AI 之前为您提供的大白话背景参考】")}:\n{SegmentProcessor.ExplainMemory[segId]}\n\n";
            }

            // 6. 语境合成指令
            if (triggeredGhostClone)
            {
                payload += $"{UiLanguageService.T("[Source text to translate]", "【需处理原文】")}:\n{sourceText}\n\n";
                payload += $"{UiLanguageService.T("[Original reference translation; use meaning only]", "【原始参考译文（仅供参考语义）】")}:\n{originalTargetTextRef}\n\n";
                payload += UiLanguageService.T("[System instruction]: Merge the meaning of the reference translation into the source text and output one final plain-text translation. Inline formatting will be restored locally.",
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
                payload += $"{UiLanguageService.T("[Source text to process]", "【需处理原文】")}:\n{sourceText}\n\n{UiLanguageService.T("[Current translation to process]", "【需处理当前译文】")}:\n{targetText}";
            }

            return payload;
        }

        /// <summary>
        /// Never returns null. A null list or a non-positive limit both give a new empty list.
        /// Otherwise it takes the first maxItems entries, for example the first 5 of 7.
        /// </summary>
        private static List<string> CapReferenceHits(List<string> values, int maxItems)
        {
            if (values == null)
            {
                return new List<string>();
            }

            if (maxItems <= 0)
            {
                return new List<string>();
            }

            return values.Take(maxItems).ToList();
        }

        /// <summary>
        /// Flattens markup into text and changes state: each tag is registered in _tagIdMap (key to
        /// placeholder) and _tagDict (placeholder to cloned markup). Example: "Press " plus a tag
        /// pair around "OK", with _tagCount at 0, gives "Press [#TAG0#]OK[#/TAG#]".
        /// </summary>
        private string ExtractTextAndTags(IEnumerable<IAbstractMarkupData> container)
        {
            string extracted = "";
            foreach (var item in container)
            {
                if (item is IText text) extracted += text.Properties.Text;
                else if (item is IRevisionMarker revisionMarker)
                {
                    // Only inserted or unchanged revision content counts, so deleted tracked text
                    // never reaches the prompt.
                    if (revisionMarker.Properties.RevisionType == RevisionType.Insert || revisionMarker.Properties.RevisionType == RevisionType.Unchanged)
                        extracted += ExtractTextAndTags(revisionMarker);
                }
                else if (item is ICommentMarker commentMarker) extracted += ExtractTextAndTags(commentMarker);
                else if (item is ITagPair tagPair)
                {
                    var tagId = tagPair.TagProperties.TagId;
                    string cacheKey = tagId.Id;
                    // 容错健壮绑定 TagId，同一标签始终复用同一占位符
                    string shortPlaceholder;
                    // A TagId already seen in source or target reuses its placeholder. This keeps
                    // a tag pair that appears on both sides mapped to one number.
                    if (_tagIdMap.ContainsKey(cacheKey))
                    {
                        shortPlaceholder = _tagIdMap[cacheKey];
                    }
                    else
                    {
                        shortPlaceholder = $"[#TAG{_tagCount++}#]";
                        _tagIdMap[cacheKey] = shortPlaceholder;
                    }
                    if (!_tagDict.ContainsKey(shortPlaceholder))
                    {
                        // The stored clone has its children cleared, so _tagDict keeps only the
                        // tag shell. The inner text is carried inline between the placeholder and
                        // [#/TAG#].
                        var cloned = (IAbstractMarkupData)((ICloneable)item).Clone();
                        if (cloned is IAbstractMarkupDataContainer clonedContainer) clonedContainer.Clear();
                        _tagDict[shortPlaceholder] = cloned;
                    }
                    string tagContent = ExtractTextAndTags(tagPair);
                    extracted += $"{shortPlaceholder}{tagContent}[#/TAG#]";
                }
                else if (item is IPlaceholderTag placeholderTag)
                {
                    var tagId = placeholderTag.TagProperties.TagId;
                    string cacheKey = tagId.Id;
                    string shortPlaceholder;
                    if (_tagIdMap.ContainsKey(cacheKey))
                    {
                        shortPlaceholder = _tagIdMap[cacheKey];
                    }
                    else
                    {
                        shortPlaceholder = $"[#TAG{_tagCount++}#]";
                        _tagIdMap[cacheKey] = shortPlaceholder;
                    }
                    // Placeholder tags have no children, so the whole clone is stored. Only the
                    // first clone per placeholder is kept.
                    if (!_tagDict.ContainsKey(shortPlaceholder)) _tagDict[shortPlaceholder] = (IAbstractMarkupData)((ICloneable)item).Clone();
                    extracted += shortPlaceholder;
                }
                else if (item is ILockedContent || item is IOtherMarker)
                {
                    // Other markers get a new number every time, because they have no TagId to
                    // reuse. Locked content is keyed by its text instead, so the same locked item
                    // in source and target shares one placeholder.
                    string lockedKey = item is ILockedContent lockedContent ? "locked:" + ExtractPureText(lockedContent.Content) : null;
                    // Other markers have no lookup key (lockedKey is null), so each one uses
                    // _tagCount++ and gets a fresh number on every extraction.
                    string shortPlaceholder = lockedKey != null && _tagIdMap.ContainsKey(lockedKey) ? _tagIdMap[lockedKey] : $"[#TAG{_tagCount++}#]";
                    if (lockedKey != null) _tagIdMap[lockedKey] = shortPlaceholder;
                    if (!_tagDict.ContainsKey(shortPlaceholder)) _tagDict[shortPlaceholder] = (IAbstractMarkupData)((ICloneable)item).Clone();
                    extracted += shortPlaceholder;
                }
                else if (item is IAbstractMarkupDataContainer innerContainer) extracted += ExtractTextAndTags(innerContainer);
            }
            return extracted;
        }

        /// <summary>
        /// Same walk as ExtractTextAndTags but with no placeholders and no writes to the tag
        /// tables. Anything that is neither text nor a container adds nothing.
        /// </summary>
        private string ExtractPureText(IEnumerable<IAbstractMarkupData> container)
        {
            string extracted = "";
            foreach (var item in container)
            {
                if (item is IText text) extracted += text.Properties.Text;
                else if (item is IRevisionMarker revisionMarker)
                {
                    if (revisionMarker.Properties.RevisionType == RevisionType.Insert || revisionMarker.Properties.RevisionType == RevisionType.Unchanged)
                        extracted += ExtractPureText(revisionMarker);
                }
                else if (item is IAbstractMarkupDataContainer innerContainer) extracted += ExtractPureText(innerContainer);
            }
            return extracted;
        }

        /// <summary>
        /// Null container or null item is ignored instead of throwing.
        /// </summary>
        private static void AddMarkupData(IAbstractMarkupDataContainer container, IAbstractMarkupData item)
        {
            if (container == null || item == null) return;
            container.Add(item);
        }

        /// <summary>
        /// Checks run in order and the first hit wins: a TagId shared across the segment boundary,
        /// then serialized SDLXLIFF markup in the candidate text. When neither applies, reason is
        /// empty.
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
            // Blank text returns false without running the regex.
            return !string.IsNullOrWhiteSpace(text) && SerializedSdlXliffMarkupRegex.IsMatch(text);
        }

        private static bool HasTagIdReusedAcrossSegmentBoundary(ISegmentPair segmentPair)
        {
            // The pair counts as affected if either its source or its target has a shared TagId; a
            // null pair is false for both.
            return HasTagIdReusedAcrossSegmentBoundary(segmentPair?.Source) || HasTagIdReusedAcrossSegmentBoundary(segmentPair?.Target);
        }

        /// <summary>
        /// Example: this segment holds a tag with id "12" and another tag under the same parent,
        /// outside this segment, also has id "12", so the result is true. A segment with no parent
        /// or no tag ids is false.
        /// </summary>
        private static bool HasTagIdReusedAcrossSegmentBoundary(ISegment segment)
        {
            if (segment == null)
                return false;

            IAbstractMarkupData segmentData = segment;
            if (segmentData.Parent == null)
                return false;

            HashSet<string> segmentIds = CollectTagIds(segment);
            if (segmentIds.Count == 0)
                return false;

            IEnumerable<IAbstractMarkupData> documentItems = segmentData.Parent.AllSubItems;
            foreach (IAbstractMarkupData item in documentItems)
            {
                // Items inside this segment are skipped, so a tag never matches itself.
                if (item == null || IsInsideContainer(item, segmentData))
                    continue;

                string itemId = TryGetTagId(item);
                if (!string.IsNullOrWhiteSpace(itemId) && segmentIds.Contains(itemId))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Blank ids are left out. The set is ordinal, so ids differing only in case count as
        /// different.
        /// </summary>
        private static HashSet<string> CollectTagIds(IAbstractMarkupDataContainer container)
        {
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);

            if (container == null)
                return ids;

            foreach (IAbstractMarkupData item in container.AllSubItems)
            {
                string id = TryGetTagId(item);
                if (!string.IsNullOrWhiteSpace(id))
                    ids.Add(id);
            }

            return ids;
        }

        /// <summary>
        /// Climbs the Parent chain starting at the item itself, comparing by reference. The climb
        /// ends when a parent is not IAbstractMarkupData.
        /// </summary>
        private static bool IsInsideContainer(IAbstractMarkupData item, IAbstractMarkupData container)
        {
            for (IAbstractMarkupData current = item; current != null; current = current.Parent as IAbstractMarkupData)
            {
                if (ReferenceEquals(current, container))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns "" for anything that is not a tag, and for any exception while reading the
        /// properties, so callers only need a blank check.
        /// </summary>
        private static string TryGetTagId(IAbstractMarkupData item)
        {
            try
            {
                if (item is ITagPair tagPair)
                {
                    // For a tag pair the start-tag id is preferred; the general tag properties are
                    // used only when it is blank.
                    string id = tagPair.StartTagProperties?.TagId.Id;
                    if (string.IsNullOrWhiteSpace(id))
                        id = tagPair.TagProperties?.TagId.Id;
                    return id;
                }

                if (item is IPlaceholderTag placeholder)
                    return placeholder.TagProperties?.TagId.Id;
            }
            catch
            {
                return "";
            }

            return "";
        }

        /// <summary>
        /// The reason, when present, is added below the fixed warning text after a blank line.
        /// </summary>
        private static void ShowUnsafeWritebackSkippedMessage(string reason)
        {
            string message = UiLanguageService.T("This segment contains SDLXLIFF structure that is unsafe for automatic writeback. The original target was left unchanged.", "当前句段包含高风险 SDLXLIFF 结构，AI 写回已跳过，原译文保持不变。");
            if (!string.IsNullOrWhiteSpace(reason))
            {
                message += Environment.NewLine + Environment.NewLine + reason;
            }

            MessageBox.Show(message, UiLanguageService.T("AI writeback skipped", "AI 写回已跳过"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
