/*
 * Finds translation memory matches for the current segment. It takes the segment's source text and
 * reads the project's translation provider configuration, trying the active target language's
 * configuration first and the project-level one second. It then searches each enabled local .sdltm
 * memory that supports the language pair. Hits have their numbered tag markers removed and become
 * "source -> target (score%)" strings, with at most three kept across all memories. Each step
 * writes to the shared _debugMessages list, and exceptions are logged and turned into an empty or
 * partial result instead of being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using System.IO;
using Sdl.Desktop.IntegrationApi;
using Sdl.Core.Globalization;
using System.Threading.Tasks;
using Sdl.TranslationStudioAutomation.IntegrationApi;
using Sdl.FileTypeSupport.Framework.BilingualApi;
using Sdl.LanguagePlatform.Core;
using Newtonsoft.Json;
using System.Collections.Concurrent;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class SegmentProcessor
    {
        /// <summary>
        /// Returns up to three formatted matches. It returns an empty list when the project is
        /// null, the search text is blank, the configuration has no entries, or an exception
        /// reaches the outer catch.
        /// </summary>
        private async Task<List<string>> GetTranslationMemoryMatchesAsync(
            dynamic document,
            Sdl.FileTypeSupport.Framework.BilingualApi.ISegmentPair segmentPair)
        {
            var matches = new List<string>();
            // The document is dynamic, so Project and the calls made on it are bound at runtime. A
            // null document and a null project both lead to the early empty return.
            var project = document?.Project;
            if (project == null)
            {
                _debugMessages.Add("[DEBUG TM] document.Project 为 null，无法获取翻译记忆库");
                return matches;
            }

            var projectInfo = project.GetProjectInfo();
            string currentProjectId = projectInfo?.Id.ToString() ?? "unknown";
            string projectSrcLang = projectInfo?.SourceLanguage?.CultureInfo?.Name
                ?? "unknown";
            // The source language always comes from the project, while the target comes from the
            // active target locale, so the pair follows whichever target language is currently
            // open.
            string tgtLang = GetActiveTargetLocaleName(document, projectInfo);
            string srcLang = projectSrcLang;

            // Text is extracted only when the content is a sequence of IAbstractMarkupData. Runs
            // of whitespace are collapsed and the ends trimmed, so "Save\n   file " becomes "Save
            // file". Any other content gives an empty string, which stops the search at the blank
            // check below.
            var searchText = SafeGetSegmentContent(segmentPair, true) is System.Collections.Generic.IEnumerable<Sdl.FileTypeSupport.Framework.BilingualApi.IAbstractMarkupData> contentColl
                ? System.Text.RegularExpressions.Regex.Replace(ExtractPureText(contentColl), @"\s+", " ").Trim()
                : string.Empty;

            _debugMessages.Add($"[DEBUG TM] 语言对: src={srcLang}, tgt={tgtLang}, 搜索文本='{searchText}'");

            if (string.IsNullOrWhiteSpace(searchText))
            {
                _debugMessages.Add("[DEBUG TM] 搜索文本为空，跳过翻译记忆库搜索");
                return new List<string>();
            }

            try
            {
                dynamic config = null;
                // If the target language cannot be resolved, or reading its configuration throws,
                // config stays null and the project-level configuration is used instead.
                var targetLanguage = ResolveActiveProjectTargetLanguage(document, projectInfo);
                if (targetLanguage != null)
                {
                    try
                    {
                        // The cast to dynamic lets the matching overload be chosen at runtime from
                        // the resolved language object.
                        config = project.GetTranslationProviderConfiguration((dynamic)targetLanguage);
                        string targetLanguageName = targetLanguage?.CultureInfo?.Name
                            ?? targetLanguage?.DisplayName
                            ?? "unknown";
                        _debugMessages.Add("[DEBUG TM] 使用当前目标语言的TM配置: " + targetLanguageName);
                    }
                    catch (Exception traceEx)
                    {
                        _debugMessages.Add("[DEBUG TM] 读取目标语言级TM配置失败，回退项目级配置: " + traceEx.Message);
                    }
                }

                if (config == null)
                {
                    config = project.GetTranslationProviderConfiguration();
                    _debugMessages.Add("[DEBUG TM] 使用项目级TM配置");
                }

                // The Entries count is checked after the null tests, so a configuration with no
                // Entries collection gets logged instead of throwing.
                if (config == null || config.Entries == null || config.Entries.Count == 0)
                {
                    _debugMessages.Add($"[DEBUG TM] TM配置为空: tmConfig={config != null}, Entries={(config?.Entries != null ? config.Entries.Count.ToString() : "null")}");
                    return new List<string>();
                }
                _debugMessages.Add($"[DEBUG TM] 找到 {config.Entries.Count} 个翻译记忆库配置");

                // 创建语言对
                Sdl.LanguagePlatform.Core.LanguagePair languagePair = TradosLanguageCompat.CreateLanguagePair(srcLang, tgtLang);
                _debugMessages.Add($"[DEBUG TM] 创建语言对: {srcLang} -> {tgtLang}");

                // Each entry has its own try block, so an exception in one entry is logged and the
                // loop moves on to the next entry.
                foreach (var entry in config.Entries)
                {
                    try
                    {
                        // Receives the resolved file path from TryResolveSdltmFilePath. That path
                        // is then checked for existence and used to open the memory.
                        string searchedSpec = null;
                        var providerUris = CollectTranslationProviderUriCandidates(entry);
                        if (providerUris.Count == 0)
                        {
                            _debugMessages.Add("[DEBUG TM] TM条目没有可读取的 provider URI，跳过");
                            continue;
                        }

                        // Deduplication is case-insensitive and applies per entry. A URI listed
                        // twice under one entry is searched once, but the same URI under two
                        // different entries is searched again.
                        var searchedUris = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var providerUri in providerUris)
                        {
                            var uri = providerUri.Uri;
                            // Empty URI strings are skipped before Add, so they never enter the
                            // set.
                            string uriStr = uri?.OriginalString ?? uri?.ToString() ?? string.Empty;
                            if (string.IsNullOrWhiteSpace(uriStr) || !searchedUris.Add(uriStr))
                                continue;

                            _debugMessages.Add($"[DEBUG TM] TM条目: Role={providerUri.Role}, Uri={uri?.OriginalString ?? "null"}, IsFile={uri?.IsFile.ToString() ?? "N/A"}");

                            // 检查TM是否启用
                            if (!providerUri.Enabled)
                            {
                                _debugMessages.Add($"[DEBUG TM] {providerUri.Role} 已禁用，跳过");
                                continue;
                            }

                            if (!providerUri.PerformNormalSearch)
                            {
                                _debugMessages.Add($"[DEBUG TM] {providerUri.Role} 未启用 NormalSearch，跳过");
                                continue;
                            }

                            // Only URIs that resolve to a local file path, relative to the project
                            // folder when needed, go on to a search. Every other provider is
                            // logged and skipped.
                            if (!TryResolveSdltmFilePath(uri, projectInfo?.LocalProjectFolder ?? string.Empty, out searchedSpec))
                            {
                                _debugMessages.Add($"[DEBUG TM] {providerUri.Role} 不是本地 .sdltm 或项目TM文件，当前版本不直接查找服务器/云端 provider");
                                continue;
                            }
                            else if (!File.Exists(searchedSpec))
                            {
                                _debugMessages.Add($"[DEBUG TM] 已解析 .sdltm 路径但文件不存在: {searchedSpec}");
                                continue;
                            }

                            // 使用TranslationMemory.FileBasedTranslationMemory类
                            Sdl.LanguagePlatform.TranslationMemoryApi.FileBasedTranslationMemory tm;
                            try
                            {
                                // A load failure is logged and the loop continues with the next
                                // URI, not the next entry.
                                tm = new Sdl.LanguagePlatform.TranslationMemoryApi.FileBasedTranslationMemory(searchedSpec);
                                _debugMessages.Add($"[DEBUG TM] 成功加载文件型TM: {searchedSpec}");
                            }
                            catch (Exception ex)
                            {
                                _debugMessages.Add($"[DEBUG TM] 加载TM文件失败: {ex.Message}");
                                continue;
                            }

                            // A null direction means this memory does not hold srcLang -> tgtLang,
                            // so it is skipped.
                            var languageDirection = tm.GetLanguageDirection(languagePair);

                            if (languageDirection == null)
                            {
                                _debugMessages.Add($"[DEBUG TM] 翻译记忆库不支持语言对 {srcLang} -> {tgtLang}");
                                continue; // 跳过不支持当前语言对的TM
                            }
                            else
                            {
                                _debugMessages.Add($"[DEBUG TM] 成功获取语言方向");
                            }

                            // 执行搜索
                            var searchSettings = new Sdl.LanguagePlatform.TranslationMemory.SearchSettings
                            {
                                MaxResults = 3,
                                MinScore = 70,
                                Mode = Sdl.LanguagePlatform.TranslationMemory.SearchMode.NormalSearch
                            };
                            // Scores below 70 are excluded and at most three results are requested
                            // from each memory. This log text repeats the literal values, so
                            // update it together with the settings.
                            _debugMessages.Add($"[DEBUG TM] 搜索设置: MaxResults=3, MinScore=70, Mode=NormalSearch");

                            // 在后台线程执行搜索，避免阻塞 UI
                            var searchResults = await System.Threading.Tasks.Task.Run(() =>
                            {
                                // Exceptions are caught inside the task, so awaiting it yields
                                // null instead of faulting. That null is handled separately from
                                // an empty result below.
                                try
                                {
                                    _debugMessages.Add($"[DEBUG TM] 调用 SearchText()...");
                                    return languageDirection.SearchText(searchSettings, searchText);
                                }
                                catch (Exception searchEx)
                                {
                                    _debugMessages.Add($"[DEBUG TM] SearchText() 抛出异常: {searchEx.Message}");
                                    return null;
                                }
                            });

                            if (searchResults == null)
                            {
                                _debugMessages.Add($"[DEBUG TM] SearchText() 返回 null");
                            }
                            else if (searchResults.Count == 0)
                            {
                                _debugMessages.Add($"[DEBUG TM] SearchText() 返回 0 条结果");
                            }
                            else
                            {
                                _debugMessages.Add($"[DEBUG TM] SearchText() 返回 {searchResults.Count} 条结果");
                                foreach (var result in searchResults)
                                {
                                    // Results without a memory translation unit are skipped and do
                                    // not count toward the three-match limit.
                                    if (result.MemoryTranslationUnit != null)
                                    {
                                        // A missing source segment falls back to the query text,
                                        // and a missing target segment falls back to an empty
                                        // string.
                                        var sourceText = result.MemoryTranslationUnit.SourceSegment?.ToString() ?? searchText;
                                        var targetText = result.MemoryTranslationUnit.TargetSegment?.ToString() ?? "";
                                        var matchRate = result.ScoringResult.Match;

                                        // 清洗 Trados 内部标记 <1>...</1>
                                        sourceText = System.Text.RegularExpressions.Regex.Replace(sourceText, @"<\d+[^>]*>", "");
                                        // 额外清洗闭标记：确保 </N> 也被移除
                                        sourceText = System.Text.RegularExpressions.Regex.Replace(sourceText, @"</?\d+[^>]*>", "");
                                        // The pattern removes opening and closing numbered
                                        // markers, so "<1>Save</1> file" becomes "Save file". Tags
                                        // that do not start with a digit, such as "<b>", are left
                                        // in place.
                                        targetText = System.Text.RegularExpressions.Regex.Replace(targetText, @"</?\d+[^>]*>", "");

                                        _debugMessages.Add($"[DEBUG TM] 匹配项(已清洗): src='{sourceText}', tgt='{targetText}', match={matchRate}%");
                                        // For example, with a score of 85 the entry reads "Save
                                        // file -> Datei speichern (85%)".
                                        matches.Add($"{sourceText} -> {targetText} ({matchRate}%)");

                                        // 最多返回3个匹配
                                        if (matches.Count >= 3)
                                            break;
                                    }
                                }
                            }

                            // 已满3个匹配时，不再继续搜索其他TM
                            if (matches.Count >= 3)
                                break;
                        }

                        // 已满3个匹配时，不再继续搜索其他TM
                        if (matches.Count >= 3)
                            break;
                    }
                    catch (Exception ex)
                    {
                        // Only the current entry is abandoned. Matches collected so far stay in
                        // the list and the next entry is tried.
                        _debugMessages.Add($"[DEBUG TM] 翻译记忆库搜索时发生异常: {ex.Message}");
                    }
                }

                _debugMessages.Add($"[DEBUG TM] 翻译记忆库搜索完成，共 {matches.Count} 条匹配");
                // Matches come back in search order: entry order, then URI order, then result
                // order within each memory.
                return matches;
            }
            catch (Exception ex)
            {
                // This catch returns a fresh empty list, so any matches gathered before the
                // exception are dropped.
                _debugMessages.Add($"[DEBUG TM] GetTranslationMemoryMatchesAsync 方法异常: {ex.Message}");
                return new List<string>();
            }
        }
    }
}
