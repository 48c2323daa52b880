/*
 * Resolves translation memory (.sdltm) file paths from provider URIs and builds two kinds of
 * prompt hint text: a TM fuzzy-match block with a token-level source diff, and a list of termbase
 * term pairs. Path resolution runs TryResolveSdltmFilePath, then NormalizeSdltmPathCandidate on
 * each candidate string, then ResolveSdltmPathAgainstProject for the first candidate that ends in
 * .sdltm. The TM hint comes from BuildSourceDiffSummary, which tokenizes both sources and takes
 * multiset differences, wrapped by BuildTranslationMemoryPromptHint. GetTerminologyHint cleans the
 * source, resolves project and provider languages, queries each termbase provider and merges
 * "source→target" pairs, capped at ten. Most failures are caught and turned into empty or default
 * results, and the methods read shared instance state such as _settings, _termProviders, _project,
 * _targetLanguage and the TM log counter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Sdl.FileTypeSupport.Framework.BilingualApi;
using Sdl.FileTypeSupport.Framework.NativeApi;
using Sdl.ProjectAutomation.Core;
using Sdl.Terminology.TerminologyProvider.Core;
using Newtonsoft.Json;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class AIBatchBilingualProcessor : AbstractBilingualContentProcessor
    {
        /// <summary>
        /// Reads the Uri member of a late-bound provider reference. A binding failure such as a
        /// missing member is caught, and a value that is not a Uri becomes null through the "as"
        /// cast, so callers only ever get a Uri or null.
        /// </summary>
        private static Uri TryGetTranslationProviderUri(dynamic providerReference)
        {
            try
            {
                if (providerReference == null) return null;

                var uriValue = providerReference.Uri;
                return uriValue as Uri;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Looks up a bool member by reflection, trying a public property first and then a public
        /// field of the same name. It returns defaultValue when the object is null, neither member
        /// exists, the member's value is not a bool, or reflection throws.
        /// </summary>
        private static bool TryGetDynamicBool(dynamic value, string memberName, bool defaultValue)
        {
            try
            {
                if (value == null) return defaultValue;
                var valueType = value.GetType();
                var property = valueType.GetProperty(memberName);
                if (property != null)
                {
                    object propObj = property.GetValue(value, null);
                    if (propObj is bool propBool) return propBool;
                }
            }
            catch
            {
            }

            // The field lookup is reached only when the property step did not return a bool.
            try
            {
                if (value == null) return defaultValue;
                var valueType = value.GetType();
                var field = valueType.GetField(memberName);
                if (field != null)
                {
                    object fieldObj = field.GetValue(value);
                    if (fieldObj is bool fieldBool) return fieldBool;
                }
            }
            catch
            {
            }

            return defaultValue;
        }

        /// <summary>
        /// Gathers candidate strings from the URI in priority order: LocalPath for file URIs, then
        /// OriginalString, then LocalPath again. Each read has its own try because IsFile and
        /// LocalPath throw on relative URIs, and OriginalString must still be collected in that
        /// case.
        /// </summary>
        private static bool TryResolveSdltmFilePath(Uri tmUri, string projectLocalFolder, out string tmPath)
        {
            tmPath = null;
            if (tmUri == null) return false;

            var candidates = new List<string>();
            try
            {
                if (tmUri.IsFile)
                {
                    candidates.Add(tmUri.LocalPath);
                }
            }
            catch
            {
            }

            try
            {
                var original = tmUri.OriginalString ?? tmUri.ToString();
                if (!string.IsNullOrWhiteSpace(original))
                {
                    candidates.Add(original);
                }
            }
            catch
            {
            }

            try
            {
                var local = tmUri.LocalPath;
                if (!string.IsNullOrWhiteSpace(local))
                {
                    candidates.Add(local);
                }
            }
            catch
            {
            }

            foreach (var raw in candidates.Where(candidate => !string.IsNullOrWhiteSpace(candidate)))
            {
                var normalized = NormalizeSdltmPathCandidate(raw);
                if (string.IsNullOrWhiteSpace(normalized)) continue;
                if (!normalized.EndsWith(".sdltm", StringComparison.OrdinalIgnoreCase)) continue;

                // No file-existence check is made, so true only means that a .sdltm-shaped path
                // was produced.
                tmPath = ResolveSdltmPathAgainstProject(normalized, projectLocalFolder);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns drive-letter or UNC paths as they are. Any other path is joined to the project
        /// folder, and GetFullPath collapses ".." segments, so "..\TM\a.sdltm" with the folder
        /// "D:\Proj\Sub" becomes "D:\Proj\TM\a.sdltm". Blank input returns an empty string.
        /// </summary>
        internal static string ResolveSdltmPathAgainstProject(string candidate, string projectLocalFolder)
        {
            var resolved = (candidate ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(resolved)) return string.Empty;

            if (IsFullyQualifiedPath(resolved))
            {
                return resolved;
            }

            // Leading separators are stripped because Path.Combine treats "\a.sdltm" as rooted and
            // would otherwise drop the project folder.
            var relativeTail = resolved.TrimStart('\\', '/');
            if (string.IsNullOrWhiteSpace(projectLocalFolder))
            {
                // With no project folder, the relative tail is returned. If stripping the
                // separators left nothing (input "/"), the original text is returned instead.
                return string.IsNullOrWhiteSpace(relativeTail) ? resolved : relativeTail;
            }

            try
            {
                return Path.GetFullPath(Path.Combine(projectLocalFolder, relativeTail));
            }
            catch
            {
                // GetFullPath can throw on malformed paths. In that case the joined path is
                // returned without normalization.
                return Path.Combine(projectLocalFolder, relativeTail);
            }
        }

        /// <summary>
        /// Recognizes only Windows forms: a "\\" UNC prefix, or a drive letter followed by a colon
        /// and a separator. Drive-relative "C:foo" and "/usr/x" both count as relative.
        /// </summary>
        private static bool IsFullyQualifiedPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            if (path.StartsWith(@"\\", StringComparison.Ordinal)) return true;
            return path.Length >= 3
                && char.IsLetter(path[0])
                && path[1] == ':'
                && (path[2] == '\\' || path[2] == '/');
        }

        internal static string NormalizeSdltmPathCandidate(string rawCandidate)
        {
            var resolved = (rawCandidate ?? string.Empty).Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(resolved)) return string.Empty;

            // The text is cut before unescaping, so an encoded %23 or %3F in a file name becomes a
            // literal character rather than being taken as a fragment or query marker.
            var queryIndex = resolved.IndexOfAny(new[] { '?', '#' });
            if (queryIndex >= 0)
            {
                resolved = resolved.Substring(0, queryIndex);
            }

            if (resolved.StartsWith("sdltm.file:///", StringComparison.OrdinalIgnoreCase))
            {
                resolved = resolved.Substring("sdltm.file:///".Length);
            }
            else if (resolved.StartsWith("sdltm.file://", StringComparison.OrdinalIgnoreCase))
            {
                resolved = resolved.Substring("sdltm.file://".Length);
            }
            else if (resolved.StartsWith("file:///", StringComparison.OrdinalIgnoreCase))
            {
                resolved = resolved.Substring("file:///".Length);
            }
            else if (resolved.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                resolved = resolved.Substring("file://".Length);
            }

            try
            {
                // If decoding fails, the text is kept in its undecoded form.
                resolved = Uri.UnescapeDataString(resolved);
            }
            catch
            {
            }

            resolved = resolved.Replace('/', '\\').Trim();
            // Drops a single backslash that comes before a drive spec, so "\C:\TM\a.sdltm" becomes
            // "C:\TM\a.sdltm" and IsFullyQualifiedPath later treats it as absolute.
            if (resolved.Length >= 4 && resolved[0] == '\\' && char.IsLetter(resolved[1]) && resolved[2] == ':' && resolved[3] == '\\')
            {
                resolved = resolved.Substring(1);
            }

            return resolved.TrimEnd('\\');
        }

        /// <summary>
        /// Builds a prompt block with the match percent, the truncated TM source and target, the
        /// diff summary and an instruction to edit only the affected parts. Each label is passed to
        /// Localize in English and Chinese, and the block ends with a blank line to separate it
        /// from the text that follows. A null match yields an empty string.
        /// </summary>
        private static string BuildTranslationMemoryPromptHint(TranslationMemoryMatchInfo match, string diffSummary)
        {
            if (match == null) return "";

            var sb = new StringBuilder();
            sb.AppendLine(Localize("TM fuzzy reference", "【TM fuzzy 参考】"));
            sb.AppendLine("Match=" + match.MatchPercent + "%");
            sb.AppendLine(Localize("TM source: ", "TM原文: ") + TruncatePromptText(match.SourceText, TmPromptTextMaxChars));
            sb.AppendLine(Localize("TM target: ", "TM译文: ") + TruncatePromptText(match.TargetText, TmPromptTextMaxChars));
            sb.AppendLine(Localize("Current source vs. TM source diff summary", "【当前原文 vs TM原文差异摘要】"));
            sb.AppendLine(diffSummary);
            sb.AppendLine(Localize("Execution requirement: use the TM target as the old-match reference. Edit only the parts of the current target affected by the source differences above; do not rewrite the whole segment for style preference.",
                                   "执行要求：以 TM译文作为旧译参考，只改当前译文中受上述源文差异影响的位置；不要因风格偏好整句重写。"));
            sb.AppendLine();
            return sb.ToString();
        }

        /// <summary>
        /// Produces an order-insensitive token diff: "added" is the current-source tokens not
        /// matched in the TM source, and "removed" is the reverse. Each list is made distinct
        /// without regard to case and capped at TmDiffTokenLimit. For example, current "Press OK
        /// twice" against TM "Press Cancel" gives added "OK / twice" and removed "Cancel".
        /// </summary>
        private static string BuildSourceDiffSummary(string currentSource, string tmSource)
        {
            var currentTokens = TokenizeForSourceDiff(currentSource);
            var tmTokens = TokenizeForSourceDiff(tmSource);
            var added = MultisetDifference(currentTokens, tmTokens).Distinct(StringComparer.OrdinalIgnoreCase).Take(TmDiffTokenLimit).ToList();
            var removed = MultisetDifference(tmTokens, currentTokens).Distinct(StringComparer.OrdinalIgnoreCase).Take(TmDiffTokenLimit).ToList();

            // Reordered words, case-only changes, punctuation-only changes and two empty sources
            // all fall into this "identical" branch.
            if (added.Count == 0 && removed.Count == 0)
            {
                return Localize("Diff summary: the current source and TM source are essentially identical. If the current target is accurate, make minimal edits or return it unchanged.",
                                "差异摘要：当前原文与 TM 原文基本一致；如当前译文已准确，应最小改动或原样返回。");
            }

            var addedText = added.Count > 0 ? string.Join(" / ", added) : Localize("no clear addition", "无明显新增");
            var removedText = removed.Count > 0 ? string.Join(" / ", removed) : Localize("no clear deletion", "无明显删除");
            return Localize("Current source additions/differences: " + addedText + "\nTM source old/different content: " + removedText,
                            "当前原文新增/不同：" + addedText + "\nTM原文旧有/不同：" + removedText);
        }

        private static List<string> TokenizeForSourceDiff(string text)
        {
            var tokens = new List<string>();
            if (string.IsNullOrWhiteSpace(text)) return tokens;

            // Each match is a run of letters, a number with optional "." or "," groups ("1,234.5"
            // is one token), or any other single non-space character. Unspaced CJK text is all
            // letters, so a whole Chinese phrase becomes one token.
            foreach (Match m in Regex.Matches(text, @"\p{L}+|\p{N}+(?:[.,]\p{N}+)*|[^\s]", RegexOptions.Singleline))
            {
                var token = (m.Value ?? string.Empty).Trim();
                // Only single punctuation characters are discarded. Symbols such as "+" or "$" are
                // not punctuation to char.IsPunctuation, so they stay as tokens.
                if (token.Length == 0 || IsLowValueDiffToken(token)) continue;
                tokens.Add(token);
            }
            return tokens;
        }

        /// <summary>
        /// Subtracts right from left as multisets, ignoring case and keeping left's order, where
        /// each occurrence in right cancels one occurrence in left. For example, [a, a, b] minus
        /// [A] gives [a, b]. A null list is treated as empty.
        /// </summary>
        private static List<string> MultisetDifference(List<string> left, List<string> right)
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in right ?? new List<string>())
            {
                if (counts.ContainsKey(item)) counts[item]++;
                else counts[item] = 1;
            }

            var result = new List<string>();
            foreach (var item in left ?? new List<string>())
            {
                if (counts.TryGetValue(item, out int n) && n > 0)
                {
                    counts[item] = n - 1;
                }
                else
                {
                    result.Add(item);
                }
            }
            return result;
        }

        private static bool IsLowValueDiffToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return true;
            if (token.Length == 1 && char.IsPunctuation(token[0])) return true;
            return false;
        }

        /// <summary>
        /// The cleaned text is cut at TmSearchSourceMaxChars with a plain Substring, which can
        /// split a word.
        /// </summary>
        private static string CleanTextForTmSearch(string text)
        {
            var cleaned = CleanTmSegmentText(text);
            if (cleaned.Length > TmSearchSourceMaxChars)
            {
                cleaned = cleaned.Substring(0, TmSearchSourceMaxChars);
            }
            return cleaned;
        }

        private static string CleanTmSegmentText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            // Remove custom xliff placeholder tags e.g. [#TAG0#], [#/TAG#]
            var cleaned = Regex.Replace(text, @"\[#TAG\d+#\]|\[#/TAG#\]", " ");
            // Remove inline tags e.g. <0>, </0>
            cleaned = Regex.Replace(cleaned, @"</?\d+[^>]*>", " ");
            // Remove HTML tags if present
            cleaned = Regex.Replace(cleaned, @"<[^>]+>", " ");
            // Collapse whitespace
            cleaned = Regex.Replace(cleaned, @"\s+", " ").Trim();
            // Tags are replaced with spaces rather than deleted so that words on either side do
            // not merge, and the final collapse then squeezes the extra spaces.
            return cleaned;
        }

        /// <summary>
        /// Keeps the result within maxChars by reserving three characters for "...": with maxChars
        /// 10, "abcdefghijkl" becomes "abcdefg...". With maxChars below 3, Math.Max prevents a
        /// negative length and the result is just "...".
        /// </summary>
        private static string TruncatePromptText(string text, int maxChars)
        {
            var normalized = (text ?? string.Empty).Trim();
            if (normalized.Length <= maxChars) return normalized;
            return normalized.Substring(0, Math.Max(0, maxChars - 3)) + "...";
        }

        /// <summary>
        /// Once _tmSearchErrorSampleLogs reaches TmSearchErrorSampleLimit, further messages are
        /// dropped. Nothing in this method resets the counter.
        /// </summary>
        private void LogTmSearchIssue(string message)
        {
            if (_tmSearchErrorSampleLogs >= TmSearchErrorSampleLimit) return;
            _tmSearchErrorSampleLogs++;
            LocalLogger.AppendBatchLog(message);
        }

        /// <summary>
        /// Returns comma-separated "source→target" pairs for termbase terms found in the source,
        /// with at most ten hints across all providers. It returns an empty string when the
        /// termbase setting is off, there are no providers, the cleaned text is blank, the project
        /// languages are missing, or nothing matches.
        /// </summary>
        private string GetTerminologyHint(string sourceText)
        {
            if (!_settings.UseTermbase) return "";
            if (_termProviders == null || _termProviders.Count == 0 || string.IsNullOrWhiteSpace(sourceText)) return "";

            // Unlike CleanTmSegmentText, any [#...#] placeholder is deleted outright here, and
            // only angle-bracket tags are replaced with spaces.
            var cleanText = Regex.Replace(sourceText, @"\[#.*?#\]", "").Trim();
            cleanText = Regex.Replace(cleanText, @"<[^>]+>", " ");
            cleanText = Regex.Replace(cleanText, @"\s+", " ").Trim();
            if (cleanText.Length > TermSearchSourceMaxChars)
            {
                cleanText = cleanText.Substring(0, TermSearchSourceMaxChars);
            }
            if (string.IsNullOrWhiteSpace(cleanText)) return "";

            var hints = new List<string>();
            try
            {
                var projectInfo = _project?.GetProjectInfo();
                var sourceLangObj = TradosLanguageCompat.GetPropertyValueSafe(projectInfo, "SourceLanguage");
                var targetLangsObj = TradosLanguageCompat.ToObjectArray(
                    TradosLanguageCompat.GetPropertyValueSafe(projectInfo, "TargetLanguages"));
                // A missing source language or an empty target language list ends the search with
                // no hint.
                if (sourceLangObj == null || targetLangsObj.Length == 0) return "";

                var sourceCultureName = TradosLanguageCompat.GetCultureName(sourceLangObj);
                // Uses the project target language that matches _targetLanguage, or the first
                // target language if none matches.
                var targetLangObj = targetLangsObj.FirstOrDefault(lang => IsProjectLanguageMatch(lang, _targetLanguage)) ?? targetLangsObj[0];
                var targetCultureName = TradosLanguageCompat.GetCultureName(targetLangObj);
                var sourceDefinitionLanguage = new DefinitionLanguage { Name = TradosLanguageCompat.GetPreferredLanguageName(sourceLangObj, sourceCultureName) };
                var targetDefinitionLanguage = new DefinitionLanguage { Name = TradosLanguageCompat.GetPreferredLanguageName(targetLangObj, targetCultureName) };
                var tbTargetLangName = targetDefinitionLanguage.Name;

                foreach (var provider in _termProviders)
                {
                    // The ten-hint cap is checked before each provider and again before each
                    // result, so later providers are skipped once the cap is reached.
                    if (hints.Count >= 10) break;
                    var providerName = SafeGetProviderName(provider);
                    try
                    {
                        // Providers are initialized on first use. Any exception here or in the
                        // search is caught by the per-provider catch, so one failing provider does
                        // not stop the rest.
                        if (!IsProviderInitialized(provider))
                        {
                            TryInitializeProvider(provider);
                        }
                        if (!provider.SearchEnabled) continue;

                        // A provider-specific language object is preferred, and the
                        // DefinitionLanguage built from the project is used when the provider
                        // offers none.
                        var providerSourceLanguage = ResolveProviderLanguage(provider, sourceCultureName, sourceDefinitionLanguage.Name) ?? sourceDefinitionLanguage;
                        var providerTargetLanguage = ResolveProviderLanguage(provider, targetCultureName, targetDefinitionLanguage.Name) ?? targetDefinitionLanguage;
                        var searchResults = provider.Search(cleanText, providerSourceLanguage, providerTargetLanguage, 10, SearchMode.Normal, true);
                        if (searchResults == null || searchResults.Count == 0) continue;

                        foreach (var result in searchResults)
                        {
                            if (hints.Count >= 10) break;
                            if (result == null || string.IsNullOrEmpty(result.Text)) continue;
                            string sourceTerm = result.Text;
                            if (!IsRelevantTermForSource(cleanText, sourceTerm)) continue;
                            string targetTerm = "";

                            // Retrieve target entry for this result
                            if (result.Id > 0)
                            {
                                try
                                {
                                    var entry = provider.GetEntry(result.Id);
                                    if (entry != null && entry.Languages != null)
                                    {
                                        // The target term is found in three passes: an entry
                                        // language whose locale matches the project target
                                        // culture, then one whose Name equals the termbase target
                                        // name, then simply the entry's second language. In each
                                        // pass, the first term of the chosen language is used.
                                        foreach (var entryLang in entry.Languages)
                                        {
                                            if (entryLang != null && IsSameLocale(entryLang.Locale, targetCultureName) && entryLang.Terms != null && entryLang.Terms.Count > 0)
                                            {
                                                targetTerm = entryLang.Terms[0].Value ?? "";
                                                break;
                                            }
                                        }

                                        if (string.IsNullOrEmpty(targetTerm))
                                        {
                                            foreach (var entryLang in entry.Languages)
                                            {
                                                if (entryLang != null && entryLang.Name == tbTargetLangName && entryLang.Terms != null && entryLang.Terms.Count > 0)
                                                {
                                                    targetTerm = entryLang.Terms[0].Value ?? "";
                                                    break;
                                                }
                                            }
                                        }

                                        if (string.IsNullOrEmpty(targetTerm) && entry.Languages.Count >= 2)
                                        {
                                            var fallbackLang = entry.Languages[1];
                                            if (fallbackLang != null && fallbackLang.Terms != null && fallbackLang.Terms.Count > 0)
                                            {
                                                targetTerm = fallbackLang.Terms[0].Value ?? "";
                                            }
                                        }
                                    }
                                }
                                catch (Exception getEntryEx)
                                {
                                    // A failed entry lookup leaves targetTerm empty, so the result
                                    // can still fall through to the to-verify branch below.
                                    LogTermSearchIssue(
                                        Localize("[TB] GetEntry failed: Provider=" + providerName + ", EntryId=" + result.Id + ", Error=" + getEntryEx.Message,
                                          "[TB] GetEntry 异常: Provider=" + providerName + ", EntryId=" + result.Id + ", Error=" + getEntryEx.Message));
                                }
                            }

                            if (!string.IsNullOrEmpty(targetTerm))
                            {
                                // Merges target terms from several providers for the same source term.
                                int existingIndex = hints.FindIndex(m => m.StartsWith(sourceTerm + "→"));
                                // Merging happens only when more than one provider is configured.
                                // For example, an existing "server→服务器" plus a second provider's
                                // "主机" becomes "server→服务器/主机". A target that already appears as a
                                // substring is not appended again.
                                if (existingIndex >= 0 && _termProviders.Count > 1)
                                {
                                    string existingHint = hints[existingIndex];
                                    if (!existingHint.Contains(targetTerm))
                                    {
                                        int arrowIdx = existingHint.IndexOf('→');
                                        string existingTargets = existingHint.Substring(arrowIdx + 1);
                                        hints[existingIndex] = sourceTerm + "→" + existingTargets + "/" + targetTerm;
                                    }
                                }
                                else
                                {
                                    hints.Add(sourceTerm + "→" + targetTerm);
                                }
                            }
                            else if (result.Score >= FlushSegmentThreshold)
                            {
                                // When no target term was found, the source term is still listed
                                // with a to-verify marker, but only if its score reaches
                                // FlushSegmentThreshold.
                                hints.Add(sourceTerm + "→" + Localize("[to verify]", "[待确认]"));
                            }
                        }
                    }
                    catch (Exception provEx)
                    {
                        LogTermSearchIssue(Localize("[TB] Terminology search failed: Provider=" + providerName + ", Error=" + provEx.Message,
                                             "[TB] 术语搜索异常: Provider=" + providerName + ", Error=" + provEx.Message));
                    }
                }
            }
            catch (Exception ex)
            {
                LogTermSearchIssue(Localize("[TB] GetTerminologyHint failed: " + ex.Message, "[TB] GetTerminologyHint 异常: " + ex.Message));
            }

            return hints.Count > 0 ? string.Join(", ", hints) : "";
        }

        /// <summary>
        /// Picks the provider's language in this order: an exact locale-name match, then a locale
        /// with the same language prefix, then a case-insensitive name match with fallbackName,
        /// then the first non-null language. It returns null when the provider has no languages or
        /// any call throws. It is used for both the source and target sides despite the parameter
        /// name.
        /// </summary>
        private ILanguage ResolveProviderLanguage(ITerminologyProvider provider, string targetLocaleName, string fallbackName)
        {
            if (provider == null) return null;

            try
            {
                var providerLanguages = provider.GetLanguages();
                if (providerLanguages == null || providerLanguages.Count == 0) return null;

                if (!string.IsNullOrWhiteSpace(targetLocaleName))
                {
                    var exact = providerLanguages.FirstOrDefault(lang => lang != null && IsSameLocale(lang.Locale, targetLocaleName));
                    if (exact != null) return exact;

                    var normalizedTarget = targetLocaleName ?? "";
                    var idx = normalizedTarget.IndexOf('-');
                    if (idx > 0)
                    {
                        string prefix = normalizedTarget.Substring(0, idx);
                        // The prefix is the text before the first hyphen, so "de-DE" can match a
                        // provider's "de-AT", and "zh-Hans-CN" matches any "zh-" locale. A locale
                        // with no hyphen skips this step.
                        var byPrefix = providerLanguages.FirstOrDefault(lang => lang != null && lang.Locale != null && !string.IsNullOrWhiteSpace(GetLocaleName(lang.Locale)) && GetLocaleName(lang.Locale).StartsWith(prefix + "-", StringComparison.OrdinalIgnoreCase));
                        if (byPrefix != null) return byPrefix;
                    }
                }

                if (!string.IsNullOrWhiteSpace(fallbackName))
                {
                    var byName = providerLanguages.FirstOrDefault(lang => lang != null && string.Equals((lang.Name ?? "").Trim(), fallbackName.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (byName != null) return byName;
                }

                return providerLanguages.FirstOrDefault(lang => lang != null);
            }
            catch
            {
                return null;
            }
        }

        private static bool IsProjectLanguageMatch(object language, string targetLanguage)
        {
            return TradosLanguageCompat.IsLanguageMatch(language, targetLanguage);
        }

        /// <summary>
        /// Compares case-insensitively, so "en-us" equals "en-US".
        /// </summary>
        private static bool IsSameLocale(object left, string rightLocaleName)
        {
            if (left == null || string.IsNullOrWhiteSpace(rightLocaleName)) return false;
            try
            {
                var leftName = GetLocaleName(left);
                var rightName = rightLocaleName ?? "";
                return string.Equals(leftName, rightName, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the Name property by reflection so that any locale object type with a Name works.
        /// A missing property, a null value or an exception gives an empty string, which
        /// IsSameLocale never treats as equal to a non-blank name.
        /// </summary>
        private static string GetLocaleName(object locale)
        {
            if (locale == null) return string.Empty;

            try
            {
                var type = locale.GetType();
                var nameProperty = type.GetProperty("Name");
                if (nameProperty == null) return string.Empty;
                var value = nameProperty.GetValue(locale);
                return value == null ? string.Empty : value.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns a placeholder label for null, blank or throwing providers, so building a log
        /// message never fails on reading the provider's Name.
        /// </summary>
        private static string SafeGetProviderName(ITerminologyProvider provider)
        {
            if (provider == null) return "(null)";
            try
            {
                return string.IsNullOrWhiteSpace(provider.Name) ? "(Unnamed Provider)" : provider.Name;
            }
            catch
            {
                return "(Unknown Provider)";
            }
        }
    }
}
