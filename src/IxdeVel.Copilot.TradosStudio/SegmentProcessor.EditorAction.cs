/*
 * Runs one AI action on the active segment pair of an editor document. Mode "polish" rewrites or
 * translates the target, "lqa" reviews it, and any other mode asks for an explanation. The method
 * guards against reentry and resets shared tag and debug state. It then extracts tagged and pure
 * text, spends one call from the feature quota, picks a prompt by mode and by whether the target
 * is effectively empty, and sends prompt plus built context to the LLM. The reply is logged and
 * routed to a dialog or written back into the segment. A finally block closes the loading dialog
 * and clears the busy flag.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sdl.FileTypeSupport.Framework.IntegrationApi;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.ProjectAutomation.Core;
using Sdl.ProjectAutomation.FileBased;
using Sdl.Terminology.TerminologyProvider.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class SegmentProcessor
    {
        // ================= 核心企业级动作方法 (传入文档上下文) =================
        public async Task ExecuteBilingualAction(string mode, dynamic document, Action onComplete = null)
        {
            // A second call while one is running returns immediately and silently; the flag is
            // cleared only by the finally block below.
            if (_isProcessing) return;
            // Resolving the segment before setting the flag means a missing segment leaves all
            // shared state untouched.
            var segmentPair = ResolveActiveSegmentPair(document);
            if (segmentPair == null) return;
            // The ID becomes the ExplainMemory key for explain results.
            string segmentId = SafeGetSegmentId(segmentPair);

            // From here on every exit, including early returns inside the try, passes through the
            // finally block that resets this flag.
            _isProcessing = true;
            // Tag counter and maps restart per action, so tag state from an earlier segment does
            // not carry into this extraction.
            _tagCount = 1;
            _tagDict.Clear();
            _tagIdMap.Clear();
            _debugMessages.Clear();

            LoadingDialog loading = new LoadingDialog();
            loading.Show();
            // Pumps the message queue so the loading dialog paints before the synchronous
            // extraction work below holds the UI thread.
            Application.DoEvents();

            try
            {
                dynamic seg = SafeGetSegmentContent(segmentPair, sourceSide: true);
                dynamic targetSeg = SafeGetSegmentContent(segmentPair, sourceSide: false);

                // Either side being null means the active item is not a normal segment pair.
                if (seg == null || targetSeg == null)
                {
                    MessageBox.Show(
                        UiLanguageService.T(
                            "The active editor item is not a normal segment pair. Move the cursor into a translatable segment and try again.",
                            "当前 Editor 项不是普通双语句段。请把光标放到可翻译句段内后重试。"),
                        UiLanguageService.T("AI action skipped", "AI 操作已跳过"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                string taggedSourceText = ExtractTextAndTags(seg);
                string taggedTargetText = ExtractTextAndTags(targetSeg);
                // True when the source text holds a "[#TAG" marker but the target holds none, for
                // example when the target was typed without its inline tags.
                bool sourceTagsMissingFromTarget = taggedSourceText.Contains("[#TAG") && !taggedTargetText.Contains("[#TAG");
                bool usedProtectedEmptyTarget = false;
                string protectedSourceText = "";

                // Only polish uses this. Despite its name, protectedSourceText receives the
                // target's pure text and travels with the flag into content building.
                if (mode == "polish" && sourceTagsMissingFromTarget)
                {
                    protectedSourceText = ExtractPureText(targetSeg);
                    usedProtectedEmptyTarget = true;
                }

                string pureSourceText = ExtractPureText(seg);
                string pureTargetText = ExtractPureText(targetSeg);

                // This check runs before quota consumption, so blank source segments do not spend
                // a call.
                if (string.IsNullOrWhiteSpace(pureSourceText))
                {
                    MessageBox.Show(UiLanguageService.T(
                        "Source text is empty. No AI action needed.",
                        "原文为空，无需 AI 处理！"),
                        UiLanguageService.T("Notice", "提示"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                var editorConfig = SettingsManager.LoadConfig();
                var editorPolicy = FeaturePolicyResolver.GetCurrentPolicy(editorConfig);
                string consumeMessage = "";
                // The quota is spent here, before the API call; a later API error or exception
                // does not refund it in this method.
                if (!editorPolicy.TryConsumeEditorCall(mode, out consumeMessage))
                {
                    MessageBox.Show(
                        consumeMessage,
                        UiLanguageService.T("Feature limit reached", "功能额度已用完"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                string prompt = "";
                bool isEmptyTargetTranslation = false;
                _debugMessages.Add($"[DEBUG CONFIG] UseTermbase={editorConfig.UseTermbase}, UseTranslationMemory={editorConfig.UseTranslationMemory}, UseDocStructure={editorConfig.UseDocStructure}, UseContext={editorConfig.UseContext}");
                _debugMessages.Add("[DEBUG POLICY] " + editorPolicy.BuildPolicySummary());

                // 🔥 在调用 API 前获取目标语言，注入到 prompt 中，解决 LLM 不知道目标语言导致的语种错误
                string currentTargetLang = "unknown";
                try
                {
                    var projectInfo = document.Project?.GetProjectInfo();
                    currentTargetLang = GetPreferredTargetLanguageName(document, projectInfo);
                    _debugMessages.Add("[DEBUG LANG] 当前目标语言 = '" + currentTargetLang + "'");
                }
                catch (Exception langEx)
                {
                    _debugMessages.Add($"[DEBUG LANG] 获取目标语言失败: {langEx.Message}");
                }
                if (mode == "polish")
                {
                    // 🔥 核心神级修复：如果原文和译文的纯文本内容（剔除标签后）完全一样
                    // 说明目标译文是空的，这是一个纯粹的“翻译”任务，绝对不能用校对（Polish）！
                    string cleanOrig = Regex.Replace(pureSourceText, @"\[#.*?#\]", "").Replace(" ", "");
                    string cleanTrans = Regex.Replace(pureTargetText, @"\[#.*?#\]", "").Replace(" ", "");

                    // Either an empty target or a target equal to the source switches polish to a
                    // plain translation prompt.
                    if (string.IsNullOrWhiteSpace(cleanTrans) || cleanOrig == cleanTrans)
                    {
                        isEmptyTargetTranslation = true;
                        // 发送专属纯净翻译指令
                        string transPrompt = editorConfig.TranslatePrompt;
                        // The true flag asks for the translation variant of the polish-mode
                        // directive.
                        transPrompt += "\n" + BuildEditorPolishModeDirective(editorConfig.EditorPolishMode, true);
                        prompt = GlobalPromptManager.BuildPrompt(transPrompt, currentTargetLang);
                    }
                    else
                    {
                        string polishPrompt = editorConfig.PolishPrompt;
                        polishPrompt += "\n" + BuildEditorPolishModeDirective(editorConfig.EditorPolishMode, false);
                        prompt = GlobalPromptManager.BuildPrompt(polishPrompt, currentTargetLang);
                    }
                }
                else if (mode == "lqa")
                {
                    prompt = GlobalPromptManager.BuildPrompt(editorConfig.LQAPrompt, currentTargetLang);
                }
                else
                {
                    // Every mode other than polish and lqa lands here, so explain is the default,
                    // and it gets no target language.
                    prompt = GlobalPromptManager.BuildExplainPrompt(editorConfig.ExplainPrompt);
                }

                // 调用上下文透视引擎构建最终 User 内容
                string content = await BuildAdvancedPromptContentAsync(
                    document,
                    segmentPair,
                    editorConfig,
                    editorPolicy,
                    pureSourceText,
                    pureTargetText,
                    mode,
                    isEmptyTargetTranslation,
                    usedProtectedEmptyTarget,
                    protectedSourceText);

                // Errors arrive as a string beginning with "[API Error]" rather than as an
                // exception; that prefix is checked just below.
                string apiResult = await LLMService.CallAPI(prompt, content);
                // The log label becomes "translate" when polish was switched to translation. Debug
                // messages are appended to the logged result only when any were collected.
                if (_debugMessages.Count > 0)
                    LocalLogger.WriteLog(
                        isEmptyTargetTranslation ? "translate" : mode,
                        content,
                        pureTargetText,
                        apiResult + "\n\n[调试探针] " + string.Join(" | ", _debugMessages));
                else
                    LocalLogger.WriteLog(
                        isEmptyTargetTranslation ? "translate" : mode,
                        content,
                        pureTargetText,
                        apiResult);

                if (apiResult.StartsWith("[API Error]"))
                {
                    MessageBox.Show(apiResult,
                        UiLanguageService.T("Error", "错误"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }

                // The cache stores the reply with Markdown symbols removed, while the dialog
                // receives the raw reply.
                if (mode == "explain")
                {
                    // 🔥 自动剔除 AI 可能擅自加上的 Markdown 标记 (**、*、#、`)
                    string cleanExplain = Regex.Replace(apiResult, @"(\*\*|\*|#|`)", "");
                    ExplainMemory[segmentId] = cleanExplain;

                    ExplainDialog newExplainDialog = new ExplainDialog(apiResult);
                    newExplainDialog.Show();
                    return;
                }

                // 再生成覆盖使用
                string finalResult = IxdeVelTagProtection.ReapplyTagLayoutFromBestTemplate(
                    apiResult,
                    taggedSourceText,
                    taggedTargetText,
                    out int restoredInlineTags);

                // finalResult is the API text with inline tag layout rebuilt from the tagged
                // source or target; the restored marker count is only logged, and only when
                // positive.
                if (restoredInlineTags > 0)
                    LocalLogger.AppendDebugLog("[EditorAction] Restored inline tag layout locally: markers=" + restoredInlineTags);

                // 终极判定：纯粹是清洁化的正文，没有任何特殊标签！
                string cleanOrigCheck = pureTargetText.Replace(" ", "");
                // Placeholder markers and spaces are removed before comparing. For example, target
                // "Bon jour" and result "Bonjour" compare equal and count as unchanged.
                string cleanResultCheck = IxdeVelTagProtection.RemovePlaceholderMarkers(finalResult).Replace(" ", "");

                if (mode == "polish")
                {
                    // An effectively empty target gets the translation written directly, with no
                    // diff against the old text.
                    if (isEmptyTargetTranslation)
                    {
                        AppendTranslationToTargetSegment(document, segmentPair, finalResult);
                    }
                    else
                    {
                        // A reply containing "未见错误" or one matching the current target after
                        // normalisation means nothing changes in the segment.
                        if (apiResult.Contains("未见错误") || cleanOrigCheck == cleanResultCheck)
                        {
                            MessageBox.Show(UiLanguageService.T(
                                "Current translation already looks good. No polish needed.",
                                "✨ 当前译文已经非常地道，无需润色。"),
                                UiLanguageService.T("Polish Result", "润色结果"),
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                        }
                        else
                        {
                            // The diff is taken against the tagged target, so the revision keeps
                            // tag markers alongside the changes.
                            string finalWithDiff = GenerateDiffString(taggedTargetText, finalResult);
                            AppendRevisionToTargetSegment(document, segmentPair, finalWithDiff);
                        }
                    }
                }
                else if (mode == "lqa")
                {
                    // This uses the same no-change test as polish; on a match only the message is
                    // shown and no lookups run.
                    if (apiResult.Contains("未见错误") || cleanOrigCheck == cleanResultCheck)
                    {
                        MessageBox.Show(UiLanguageService.T(
                            "No grammar or spelling issues found.",
                            "✨ 完美！未发现任何语法或拼写错误。"),
                            UiLanguageService.T("LQA Result", "LQA 结果"),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                        return;
                    }

                    string revisedString = GenerateDiffString(taggedTargetText, finalResult);
                    List<string> tbHits = new List<string>();
                    List<string> tmHits = new List<string>();

                    // Both lookups are started before either is awaited, so termbase and TM
                    // queries overlap; a null task marks a disabled source.
                    Task<List<string>> fetchingTb = null;
                    Task<List<string>> fetchingTm = null;

                    if (editorConfig.UseTermbase)
                        fetchingTb = GetTermbaseMatchesAsync(document, segmentPair);
                    else
                        _debugMessages.Add("[DEBUG TB-LQA] UseTermbase=false，LQA 术语库匹配已跳过");

                    if (editorConfig.UseTranslationMemory)
                        fetchingTm = GetTranslationMemoryMatchesAsync(document, segmentPair);
                    else
                        _debugMessages.Add("[DEBUG TM-LQA] UseTranslationMemory=false，LQA 记忆库匹配已跳过");

                    if (fetchingTb != null)
                    {
                        var tbResult = await fetchingTb;
                        // Hits are trimmed to the policy's editor limits before display.
                        tbHits = CapReferenceHits(tbResult, editorPolicy.EditorTermbaseHits);
                    }

                    if (fetchingTm != null)
                    {
                        var tmResult = await fetchingTm;
                        tmHits = CapReferenceHits(tmResult, editorPolicy.EditorTmHits);
                    }

                    // The callback captures document and segmentPair, so applying text from the
                    // dialog writes into this segment even after this method has returned.
                    LQADialog lqaDialog = new LQADialog(
                        revisedString,
                        tbHits,
                        tmHits,
                        finalResult,
                        text => UpdateTargetSegmentText(document, segmentPair, text));
                    lqaDialog.Show();
                }

            }
            catch (Exception ex)
            {
                // The full exception, including the stack trace, goes to the debug log, and only
                // the message is shown to the user.
                LocalLogger.AppendDebugLog("[EditorAction] Failed: " + ex);
                MessageBox.Show(UiLanguageService.T("AI action failed: ", "AI 操作失败：") + ex.Message,
                    UiLanguageService.T("AI action failed", "AI 操作失败"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                // Null-conditional calls are used, although the dialog is always created before
                // the try.
                loading?.Close();
                loading?.Dispose();
                _isProcessing = false;
            }
        }
    }
}
