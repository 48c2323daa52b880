/*
 * Builds the list of local file-based translation memories that serve as fuzzy-match references,
 * using the Trados project's translation provider configuration. It resolves the project's source
 * culture and a target language, and prefers the target-language provider configuration, falling
 * back to the project-level one. It then walks each entry's URI candidates and keeps enabled,
 * normal-search .sdltm files that exist and support the language pair. The list is cached in
 * _tmSources behind _tmSourcesResolved, so later calls return it without reopening files. Failures
 * are logged, and any sources already collected are kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sdl.FileTypeSupport.Framework.BilingualApi;
using Sdl.ProjectAutomation.Core;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemoryApi;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class AIBatchBilingualProcessor : AbstractBilingualContentProcessor
    {
        private List<TranslationMemoryLookupSource> GetTranslationMemorySources()
        {
            if (_tmSourcesResolved)
            {
                return _tmSources;
            }

            // The flag is set before any lookup, so a disabled setting, a missing project or a
            // failed resolution still caches an empty or partial list, and later calls do not
            // retry.
            _tmSourcesResolved = true;
            _tmSources = new List<TranslationMemoryLookupSource>();

            if (!_settings.UseTranslationMemory || _project == null)
            {
                return _tmSources;
            }

            try
            {
                ProjectInfo projectInfo = _project.GetProjectInfo();
                object sourceLanguage = TradosLanguageCompat.GetPropertyValueSafe(projectInfo, "SourceLanguage");
                // Language objects are read by property name through TradosLanguageCompat rather
                // than typed access; a missing TargetLanguages value ends up as an empty array
                // here.
                object[] targetLanguages = TradosLanguageCompat.ToObjectArray(TradosLanguageCompat.GetPropertyValueSafe(projectInfo, "TargetLanguages"));
                if (sourceLanguage == null || targetLanguages.Length == 0)
                {
                    return _tmSources;
                }

                string sourceCulture = TradosLanguageCompat.GetCultureName(sourceLanguage);
                // If no project target matches _targetLanguage, the first project target is used,
                // so a project with targets de-DE and fr-FR and no match resolves to de-DE.
                object matchedTargetLanguage = targetLanguages.FirstOrDefault(lang => IsProjectLanguageMatch(lang, _targetLanguage)) ?? targetLanguages[0];
                string currentTargetCulture = TradosLanguageCompat.GetCultureName(matchedTargetLanguage);
                if (string.IsNullOrWhiteSpace(sourceCulture) || string.IsNullOrWhiteSpace(currentTargetCulture))
                {
                    LogTmSearchIssue(Localize($"[TM] Could not resolve project language pair: src={sourceCulture}, tgt={currentTargetCulture}", $"[TM] 无法解析项目语言对: src={sourceCulture}, tgt={currentTargetCulture}"));
                    return _tmSources;
                }

                dynamic projectTmConfig = null;
                var usedTargetLevelTm = false;
                try
                {
                    // This call is made dynamically. If it throws, projectTmConfig stays null and
                    // usedTargetLevelTm stays false, which routes to the project-level read below.
                    projectTmConfig = ((dynamic)_project).GetTranslationProviderConfiguration((dynamic)matchedTargetLanguage);
                    usedTargetLevelTm = true;
                    LocalLogger.AppendBatchLog(Localize($"[TM] Using target-language TM configuration: {currentTargetCulture}",
                                                        $"[TM] 使用目标语言级 TM 配置: {currentTargetCulture}"));
                }
                catch (Exception targetTmEx)
                {
                    LocalLogger.AppendBatchLog(Localize($"[TM] Failed to read target-language TM configuration; falling back to project-level configuration: {targetTmEx.Message}",
                                                        $"[TM] 读取目标语言级 TM 配置失败，回退项目级配置: {targetTmEx.Message}"));
                }

                // The project-level configuration is read when the target-level read threw, or
                // when HasTranslationProviderEntries rejects what it returned. usedTargetLevelTm
                // only decides whether the fallback reason is logged.
                if (!HasTranslationProviderEntries(projectTmConfig))
                {
                    if (usedTargetLevelTm)
                    {
                        LocalLogger.AppendBatchLog(Localize($"[TM] Target-language TM configuration has no entries; falling back to project-level configuration: {currentTargetCulture}",
                                                            $"[TM] 目标语言级 TM 配置无条目，回退项目级配置: {currentTargetCulture}"));
                    }

                    try
                    {
                        projectTmConfig = ((dynamic)_project).GetTranslationProviderConfiguration();
                        LocalLogger.AppendBatchLog(Localize("[TM] Using project-level TM configuration.",
                                                            "[TM] 使用项目级 TM 配置"));
                    }
                    catch (Exception projectTmEx)
                    {
                        LogTmSearchIssue(Localize($"[TM] Failed to read project TM configuration: {projectTmEx.Message}",
                                                  $"[TM] 读取项目 TM 配置失败: {projectTmEx.Message}"));
                        return _tmSources;
                    }
                }

                // Checked again because the project-level configuration can also be empty.
                if (!HasTranslationProviderEntries(projectTmConfig))
                {
                    LocalLogger.AppendBatchLog(Localize("[TM] No project TM configuration entries found.", "[TM] 未找到项目 TM 配置条目"));
                    return _tmSources;
                }

                var sourcePair = TradosLanguageCompat.CreateLanguagePair(sourceCulture, currentTargetCulture);
                string projectFolder = TradosLanguageCompat.GetStringPropertyValue(projectInfo, "LocalProjectFolder");
                // Deduplicates resolved paths without regard to case, so entries resolving to
                // C:\TM\a.sdltm and c:\tm\A.SDLTM open only one memory.
                var addedSdltmPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (dynamic configObj in (System.Collections.IEnumerable)projectTmConfig.Entries)
                {
                    foreach (dynamic candidateObj in (System.Collections.IEnumerable)CollectTranslationProviderUriCandidates(configObj))
                    {
                        // Candidates that are disabled or excluded from normal search are skipped
                        // before any path resolution.
                        if (candidateObj == null || !candidateObj.Enabled || !candidateObj.PerformNormalSearch)
                        {
                            continue;
                        }

                        // Because of short-circuiting, a path is added to the set only after it
                        // resolves. A path is recorded before the existence check, so a missing
                        // file is logged once, not once per entry.
                        if (!TryResolveSdltmFilePath(candidateObj.Uri, projectFolder, out string sdltmPath) || !addedSdltmPaths.Add(sdltmPath))
                        {
                            continue;
                        }

                        if (!File.Exists(sdltmPath))
                        {
                            LogTmSearchIssue(Localize("[TM] Resolved .sdltm path does not exist: " + sdltmPath, "[TM] 已解析 .sdltm 路径但文件不存在: " + sdltmPath));
                            continue;
                        }

                        try
                        {
                            var tmMemory = new FileBasedTranslationMemory(sdltmPath);
                            // A null direction means the memory holds no direction for this
                            // source-target pair, so it is not used.
                            if (tmMemory.GetLanguageDirection(sourcePair) == null)
                            {
                                LogTmSearchIssue(Localize($"[TM] TM does not support language pair {sourceCulture}->{currentTargetCulture}: {sdltmPath}",
                                                          $"[TM] TM 不支持语言对 {sourceCulture}->{currentTargetCulture}: {sdltmPath}"));
                                continue;
                            }

                            // tmSources is the same list object as _tmSources, so the add below
                            // updates the cached list.
                            var tmSources = _tmSources;
                            var tmSource = new TranslationMemoryLookupSource();
                            // Role is copied from the candidate as a string for callers that
                            // distinguish entries by role.
                            tmSource.Role = (string)candidateObj.Role;
                            tmSource.Path = sdltmPath;
                            tmSource.LanguagePair = sourcePair;
                            tmSource.Memory = tmMemory;
                            tmSources.Add(tmSource);

                            // At most five memories are kept, in configuration order. For example,
                            // seven valid candidates yield the first five. This break only leaves
                            // the inner loop.
                            if (_tmSources.Count >= 5)
                            {
                                break;
                            }
                        }
                        catch (Exception tmOpenEx)
                        {
                            LogTmSearchIssue(Localize("[TM] Failed to load .sdltm: " + sdltmPath + ", Error=" + tmOpenEx.Message, "[TM] 加载 .sdltm 失败: " + sdltmPath + ", Error=" + tmOpenEx.Message));
                        }
                    }

                    // Leaves the outer loop once the cap is reached inside the inner loop.
                    if (_tmSources.Count >= 5)
                    {
                        break;
                    }
                }

                LocalLogger.AppendBatchLog(Localize($"[TM] Local .sdltm count available for fuzzy reference: {_tmSources.Count}",
                                                    $"[TM] 可用于 fuzzy 参考的本地 .sdltm 数量: {_tmSources.Count}"));
            }
            catch (Exception tmEx)
            {
                // Any unexpected failure falls through to the return below, so sources loaded
                // before the failure remain cached.
                LogTmSearchIssue(Localize("[TM] Failed to resolve TM sources: " + tmEx.Message, "[TM] 解析 TM 来源失败: " + tmEx.Message));
            }

            return _tmSources;
        }
    }
}
