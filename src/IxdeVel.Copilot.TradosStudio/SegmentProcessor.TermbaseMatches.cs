/*
 * Reads the term recognition hits that Trados Studio holds for the active segment and turns up to
 * five of them into display strings of the form "source ➔ target (score%) [termbase]". The
 * editor's term results controller is reached by reflection and then called dynamically. For each
 * hit, a target term is chosen first by matching the entry's languages against the active target
 * locale and, failing that, by the hit's target index name. Each step appends to the shared
 * _debugMessages list, and an exception ends processing but still returns what was collected.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Sdl.Core.Globalization;
using Sdl.Desktop.IntegrationApi;
using Sdl.Desktop.IntegrationApi.Extensions;
using Sdl.FileTypeSupport.Framework.BilingualApi;
using Sdl.ProjectAutomation.Core;
using Sdl.ProjectAutomation.FileBased;
using Sdl.TranslationStudioAutomation.IntegrationApi;
using Sdl.TranslationStudioAutomation.IntegrationApi.Internal;
using Sdl.TranslationStudioAutomation.IntegrationApi.Presentation.DefaultLocations;
using System.Reflection;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class SegmentProcessor
    {
        /// <summary>
        /// 用 Sdl.Desktop.IntegrationApi (非弃用) 读取当前句段的术语命中
        /// </summary>
        private async Task<List<string>> GetTermbaseMatchesAsync(dynamic document, ISegmentPair segmentPair)
        {
            // Every exit path returns this list, so callers get an empty list rather than null
            // when nothing is found.
            var matchedTerms = new List<string>();
            try
            {
                var app = ApplicationHost<SdlTradosStudioApplication>.Application;
                var ctrl = app.GetController<EditorController>();

                if (ctrl == null) { _debugMessages.Add("[DEBUG TB] EditorController 为 null"); return matchedTerms; }

                // The property is looked up by name through reflection, so if it is absent the
                // chain yields null and the method returns early.
                var termCtrl = ctrl.GetType().GetProperty("TermRecognitionResultsController")
                    ?.GetValue(ctrl, null);
                if (termCtrl == null) { _debugMessages.Add("[DEBUG TB] TermRecognitionResultsController 为 null"); return matchedTerms; }

                // A false result here avoids fetching results at all, and the null or empty check
                // below covers a fetch that returns nothing.
                if (!((dynamic)termCtrl).HasTermRecognitionResults())
                {
                    _debugMessages.Add("[DEBUG TB] HasTermRecognitionResults=false，当前句段无术语识别结果");
                    return matchedTerms;
                }

                var results = ((dynamic)termCtrl).GetTermRecognitionResults();
                if (results == null || results.Count == 0) { _debugMessages.Add("[DEBUG TB] GetTermRecognitionResults 返回空列表"); return matchedTerms; }
                _debugMessages.Add($"[DEBUG TB] Trados 术语识别返回 {((dynamic)results).Count} 条命中");

                // 获取目标语言
                dynamic projectInfo = document?.Project?.GetProjectInfo();
                string docId = projectInfo?.Id.ToString() ?? "unknown";
                string srcName = projectInfo?.SourceLanguage?.CultureInfo?.Name ?? "unknown";
                // The target locale name and display name are handed to IsTermLanguageMatch for
                // each language in an entry.
                string targetLangName = GetActiveTargetLocaleName(document, projectInfo);
                string targetDisplayName = GetActiveTargetDisplayName(document, projectInfo);

                foreach (var result in results)
                {
                    // Hits with no source text are skipped without adding a string, so they do not
                    // count toward the five-entry limit.
                    if (result == null || string.IsNullOrEmpty(result.Text)) continue;

                    string sourceTerm = result.Text;
                    string targetTerm = "";
                    int score = result.Score;
                    string tbName = result.Termbase?.Name ?? "未知术语库";

                    _debugMessages.Add($"[DEBUG TB] 识别术语: Source='{sourceTerm}', Score={score}, Termbase='{tbName}'");

                    // 按目标语言过滤术语
                    if (result.Entry != null && result.Entry.Languages != null)
                    {
                        // The first language that matches the target and has at least one term
                        // wins, and only its first term is used.
                        foreach (var lang in result.Entry.Languages)
                        {
                            if (lang != null && IsTermLanguageMatch(lang, targetLangName, targetDisplayName)
                                && lang.Terms != null && lang.Terms.Count > 0)
                            {
                                targetTerm = lang.Terms[0].Value ?? "";
                                _debugMessages.Add($"[DEBUG TB] 找到目标术语: '{targetTerm}' (语言={lang.Name})");
                                break;
                            }
                        }
                    }

                    // This fallback runs only when the locale match found nothing, and it compares
                    // language names exactly against the hit's target index name.
                    if (string.IsNullOrEmpty(targetTerm) && result.Entry != null && result.Entry.Languages != null)
                    {
                        string targetIndexName = result.TargetIndex?.Name ?? "";
                        // An empty or missing target index name skips the fallback, leaving the
                        // placeholder output below.
                        if (!string.IsNullOrEmpty(targetIndexName))
                        {
                            foreach (var lang in result.Entry.Languages)
                            {
                                if (lang != null && lang.Name == targetIndexName
                                    && lang.Terms != null && lang.Terms.Count > 0)
                                {
                                    targetTerm = lang.Terms[0].Value ?? "";
                                    _debugMessages.Add($"[DEBUG TB] 通过 TargetIndex 找到目标术语: '{targetTerm}' (语言={lang.Name})");
                                    break;
                                }
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(targetTerm))
                    {
                        matchedTerms.Add($"{sourceTerm} ➔ {targetTerm} ({score}%) [{tbName}]");
                    }
                    else
                    {
                        // Hits without a target term are still listed with a placeholder so their
                        // source term, score and termbase stay visible.
                        matchedTerms.Add($"{sourceTerm} ➔ [待确认] ({score}%) [{tbName}]");
                        _debugMessages.Add($"[DEBUG TB] 未找到目标语言术语，仅记录源术语");
                    }

                    // The count is checked after each add, so the list never exceeds five entries.
                    // For example, eight results with two empty texts stop after the fifth added
                    // string.
                    if (matchedTerms.Count >= 5) break;
                }
                _debugMessages.Add($"[DEBUG TB] 术语识别完成，共 {matchedTerms.Count} 条有效匹配");
            }
            catch (Exception ex)
            {
                // Only the message is recorded, and entries added before the failure are still
                // returned below.
                _debugMessages.Add("[DEBUG TB] GetTermbaseMatchesAsync 异常: " + ex.Message);
            }
            return matchedTerms;
        }
    }
}
