/*
 * Collects up to five termbase hits for the active segment from Trados Studio's term recognition
 * results and returns them as display strings of the form source ➔ target (score%) [termbase]. It
 * reaches the editor controller through the application host, then reads the term results
 * controller by reflection and works on it through dynamic calls. Each term's target text comes
 * from its entry's language groups, matched against the active target locale first and the term's
 * TargetIndex name second. Every step and failure is logged to _debugMessages.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading.Tasks;
using Sdl.Core.PluginFramework;
using Sdl.Core.Settings;
using Sdl.FileTypeSupport.Framework.BilingualApi;
using IxdeVel.Shared;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class SegmentProcessor
    {
        /// <summary>
        /// Never returns null; every early exit returns the list built so far, which is empty
        /// unless the exception path interrupts the loop.
        /// </summary>
        private async Task<List<string>> GetTermbaseMatchesAsync(dynamic document, ISegmentPair segmentPair)
        {
            var hit = new List<string>();
            try
            {
                var ec = Sdl.Desktop.IntegrationApi.ApplicationHost<Sdl.TranslationStudioAutomation.IntegrationApi.Internal.SdlTradosStudioApplication>.Application.GetController<Sdl.TranslationStudioAutomation.IntegrationApi.EditorController>();
                if (ec == null) { _debugMessages.Add("[DEBUG TB] EditorController 为 null"); return hit; }
                // Looked up by name, so a missing property gives null and an early empty return
                // rather than an exception.
                var termControllerProperty = ec.GetType().GetProperty("TermRecognitionResultsController");
                dynamic termController = termControllerProperty != null ? termControllerProperty.GetValue(ec, null) : null;
                if (termController == null) { _debugMessages.Add("[DEBUG TB] TermRecognitionResultsController 为 null"); return hit; }
                if (!termController.HasTermRecognitionResults()) { _debugMessages.Add("[DEBUG TB] HasTermRecognitionResults=false，当前句段无术语识别结果"); return hit; }
                var termResults = termController.GetTermRecognitionResults();
                if (termResults == null || termResults.Count == 0) { _debugMessages.Add("[DEBUG TB] GetTermRecognitionResults 返回空列表"); return hit; }
                _debugMessages.Add($"[DEBUG TB] Trados 术语识别返回 {termResults.Count} 条命中");
                var proj = document?.Project;
                var projInfo = proj?.GetProjectInfo();
                string projectId = (string)(projInfo?.Id.ToString() ?? "unknown");
                string srcCode = (string)((projInfo as dynamic)?.SourceLanguage?.CultureInfo?.Name ?? "unknown");
                // The target locale code and display name feed IsTermLanguageMatch when the
                // language groups are searched below.
                string tgtCode = this.GetActiveTargetLocaleName(document, projInfo);
                string tgtName = this.GetActiveTargetDisplayName(document, projInfo);

                foreach (var term in termResults)
                {
                    // Terms without text are skipped and do not count toward the five-entry cap.
                    if (term == null || string.IsNullOrEmpty((string)term.Text)) continue;
                    string sourceTermText = (string)term.Text;
                    // If Score cannot be cast to int, the outer catch ends the loop and the
                    // remaining terms are dropped.
                    int score = (int)term.Score;
                    string termbaseSource = (string)(term.Termbase?.Name ?? "未知术语库");

                    // Log every term recognition entry
                    _debugMessages.Add($"[DEBUG TB] 识别术语: Source='{sourceTermText}', Score={score}, Termbase='{termbaseSource}'");

                    string targetText = "";
                    // The first matching language group that has at least one term wins, and only
                    // its first term's value is used.
                    if (term.Entry != null && term.Entry.Languages != null)
                    {
                        foreach (var entry in term.Entry.Languages)
                        {
                            if (entry != null && this.IsTermLanguageMatch(entry, tgtCode, tgtName) && entry.Terms != null && entry.Terms.Count > 0)
                            {
                                targetText = (string)(entry.Terms[0].Value ?? "");
                                _debugMessages.Add($"[DEBUG TB] 找到目标术语: '{targetText}' (语言={entry.Name})");
                                break;
                            }
                        }
                    }

                    // Fallback: take the language group whose name equals the TargetIndex name.
                    if (string.IsNullOrEmpty(targetText) && term.Entry != null && term.Entry.Languages != null)
                    {
                        // The fallback compares group names exactly with the TargetIndex name; an
                        // empty or missing index name skips it.
                        string targetIndexName = (string)(term.TargetIndex?.Name ?? "");
                        if (!string.IsNullOrEmpty(targetIndexName))
                        {
                            foreach (var entry in term.Entry.Languages)
                            {
                                if (entry != null && entry.Name == targetIndexName && entry.Terms != null && entry.Terms.Count > 0)
                                {
                                    targetText = (string)(entry.Terms[0].Value ?? "");
                                    _debugMessages.Add($"[DEBUG TB] 通过 TargetIndex 找到目标术语: '{targetText}' (语言={entry.Name})");
                                    break;
                                }
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(targetText))
                    {
                        // For example, source "pump", target "Pumpe", score 100 and termbase "TB1"
                        // give "pump ➔ Pumpe (100%) [TB1]".
                        hit.Add($"{sourceTermText} ➔ {targetText} ({score}%) [{termbaseSource}]");
                    }
                    else
                    {
                        // A term with no target text is still recorded with a placeholder marker,
                        // so it takes one of the five slots.
                        hit.Add($"{sourceTermText} ➔ [待确认] ({score}%) [{termbaseSource}]");
                        _debugMessages.Add($"[DEBUG TB] 未找到目标语言术语，仅记录源术语");
                    }
                    // The cap is checked after each add, so the list holds at most five entries,
                    // and any further results are ignored.
                    if (hit.Count >= 5) break;
                }
                _debugMessages.Add($"[DEBUG TB] 术语识别完成，共 {hit.Count} 条有效匹配");
            }
            catch (Exception ex) { _debugMessages.Add($"[DEBUG TB] GetTermbaseMatchesAsync 异常: {ex.Message}"); }
            // Entries added before an exception are kept in the returned list.
            return hit;
        }
    }
}
