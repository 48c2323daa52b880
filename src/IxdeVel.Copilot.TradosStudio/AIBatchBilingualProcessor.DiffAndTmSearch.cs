/*
 * Builds two kinds of support text for batch prompts: a token diff marked up with <ins> and <del>,
 * and a translation-memory hint for tier2 segments. GenerateDiffString fills a
 * longest-common-subsequence table over the tokens of both texts, walks it back into Equal, Insert
 * and Delete items, and then merges runs of the same kind into markup, keeping tag tokens outside
 * any markup. GetTranslationMemoryHint checks _settings and the tier, counts the lookup in
 * _tmLookupAttemptCount, and asks FindBestTranslationMemoryMatch for the highest-scoring unit
 * across all configured memories before building the hint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sdl.Core.Globalization;
using Sdl.FileTypeSupport.Framework.BilingualApi;
using Sdl.FileTypeSupport.Framework.NativeApi;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class AIBatchBilingualProcessor : AbstractBilingualContentProcessor
    {
        #region Diff Logic

        private string GenerateDiffString(string oldText, string newText)
        {
            var oldTokens = Tokenize(oldText);
            var newTokens = Tokenize(newText);

            var n = oldTokens.Count;
            var m = newTokens.Count;
            // dp[i, j] holds the length of the longest common subsequence of the first i old
            // tokens and the first j new tokens; row and column zero stay 0.
            var dp = new int[n + 1, m + 1];

            for (var i = 0; i < n; i++)
            {
                for (var j = 0; j < m; j++)
                {
                    // Any two whitespace-only tokens count as a match even when they differ, so "
                    // " against "  " is Equal; the backtrack at the next match test uses the same
                    // rule so both passes agree.
                    var isMatch = (oldTokens[i] == newTokens[j]) || (string.IsNullOrWhiteSpace(oldTokens[i]) && string.IsNullOrWhiteSpace(newTokens[j]));
                    dp[i + 1, j + 1] = isMatch ? dp[i, j] + 1 : Math.Max(dp[i + 1, j], dp[i, j + 1]);
                }
            }

            var diffs = new List<DiffItem>();
            int x = n, y = m;
            // Items are collected from the end of both lists backwards, which is why the list is
            // reversed afterwards.
            while (x > 0 || y > 0)
            {
                var isMatch = false;
                if (x > 0 && y > 0)
                {
                    isMatch = (oldTokens[x - 1] == newTokens[y - 1]) || (string.IsNullOrWhiteSpace(oldTokens[x - 1]) && string.IsNullOrWhiteSpace(newTokens[y - 1]));
                }

                if (isMatch)
                {
                    diffs.Add(new DiffItem { Type = DiffType.Equal, Text = oldTokens[x - 1] });
                    x--; y--;
                }
                else
                {
                    // On a tie the insertion is taken first. For old "a" and new "b" every cell is
                    // 0, so "b" is inserted, then "a" deleted; after reversal this gives
                    // "<del>a</del><ins>b</ins>".
                    if (y > 0 && (x == 0 || dp[x, y - 1] >= dp[x - 1, y]))
                    {
                        diffs.Add(new DiffItem { Type = DiffType.Insert, Text = newTokens[y - 1] });
                        y--;
                    }
                    else if (x > 0 && (y == 0 || dp[x, y - 1] < dp[x - 1, y]))
                    {
                        diffs.Add(new DiffItem { Type = DiffType.Delete, Text = oldTokens[x - 1] });
                        x--;
                    }
                }
            }

            diffs.Reverse();

            var sb = new StringBuilder();
            DiffType? currentType = null;

            foreach (var diff in diffs)
            {
                // TAGS CANNOT BE MODIFIED. They must always be equal strings.
                // If it's a tag, we force it to render as unchanged (Type.Equal).
                if (diff.Text.StartsWith("[#TAG") || diff.Text == "[#/TAG#]")
                {
                    // Closes any open run and clears currentType so the next non-tag token opens
                    // fresh markup; the tag text is written as is whatever its diff type.
                    if (currentType == DiffType.Insert) sb.Append("</ins>");
                    else if (currentType == DiffType.Delete) sb.Append("</del>");
                    currentType = null;
                    
                    sb.Append(diff.Text);
                    continue;
                }

                // Consecutive items of one type share a single element; Equal items get no
                // wrapper.
                if (diff.Type != currentType)
                {
                    if (currentType == DiffType.Insert) sb.Append("</ins>");
                    else if (currentType == DiffType.Delete) sb.Append("</del>");

                    if (diff.Type == DiffType.Insert) sb.Append("<ins>");
                    else if (diff.Type == DiffType.Delete) sb.Append("<del>");

                    currentType = diff.Type;
                }
                sb.Append(diff.Text);
            }

            // Closes the last run if the text ends inside an insertion or deletion.
            if (currentType == DiffType.Insert) sb.Append("</ins>");
            else if (currentType == DiffType.Delete) sb.Append("</del>");

            return sb.ToString();
        }

        #endregion

        #region Translation Memory Helper

        private string GetTranslationMemoryHint(string sourceText, string tier)
        {
            // An empty string means no hint is added.
            if (!_settings.UseTranslationMemory) return "";

            // Only apply fuzzy match hint for tier2 (new or changed segments)
            if (!string.Equals(tier, "tier2", StringComparison.OrdinalIgnoreCase)) return "";

            // The query uses one cleaning routine, while the diff below uses CleanTmSegmentText,
            // the same routine applied to memory segments, so both sides of the diff are cleaned
            // alike.
            var cleanSource = CleanTextForTmSearch(sourceText);
            if (string.IsNullOrWhiteSpace(cleanSource)) return "";

            // Counts only lookups that pass every gate, whether or not a match is then found.
            _tmLookupAttemptCount++;
            var bestMatch = FindBestTranslationMemoryMatch(cleanSource);
            if (bestMatch == null) return "";

            var cleanCurrentSource = CleanTmSegmentText(sourceText);
            var sourceDiff = BuildSourceDiffSummary(cleanCurrentSource, bestMatch.SourceText);
            return BuildTranslationMemoryPromptHint(bestMatch, sourceDiff);
        }

        private TranslationMemoryMatchInfo FindBestTranslationMemoryMatch(string searchText)
        {
            var sources = GetTranslationMemorySources();
            if (sources.Count == 0) return null;

            TranslationMemoryMatchInfo bestMatch = null;
            // Clamps the fuzzy lower bound into 50..99: 30 becomes 50, 100 becomes 99, 75 stays
            // 75.
            var minScore = Math.Max(50, Math.Min(99, _settings.FuzzyLowerBound));

            foreach (var source in sources)
            {
                // Sources without a memory or language pair are skipped.
                if (source?.Memory == null || source.LanguagePair == null) continue;

                try
                {
                    var langDirection = source.Memory.GetLanguageDirection(source.LanguagePair);
                    if (langDirection == null) continue;

                    // MaxResults 1 means each memory contributes at most its top hit.
                    var searchSettings = new SearchSettings
                    {
                        MaxResults = 1,
                        MinScore = minScore,
                        Mode = SearchMode.NormalSearch
                    };

                    var searchResults = langDirection.SearchText(searchSettings, searchText);
                    if (searchResults == null || searchResults.Count == 0) continue;

                    // Only take the top overall match
                    foreach (var result in searchResults)
                    {
                        if (result?.MemoryTranslationUnit == null) continue;

                        var matchPercent = result.ScoringResult.Match;
                        var sourceSegment = CleanTmSegmentText(result.MemoryTranslationUnit.SourceSegment?.ToString() ?? "");
                        var targetSegment = CleanTmSegmentText(result.MemoryTranslationUnit.TargetSegment?.ToString() ?? "");

                        // Units that clean down to blank text are ignored.
                        if (string.IsNullOrWhiteSpace(sourceSegment) || string.IsNullOrWhiteSpace(targetSegment)) continue;

                        // Track the best match across all memories
                        if (bestMatch == null || matchPercent > bestMatch.MatchPercent)
                        {
                            bestMatch = new TranslationMemoryMatchInfo
                            {
                                SourceText = sourceSegment,
                                TargetText = targetSegment,
                                MatchPercent = matchPercent,
                                Role = source.Role,
                                Path = source.Path
                            };
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failing memory is logged in two languages and the search moves on to the
                    // next source.
                    LogTmSearchIssue(Localize($"[TM] Search failed: Role={source.Role}, Path={source.Path}, Error={ex.Message}", $"[TM] 搜索异常: Role={source.Role}, Path={source.Path}, Error={ex.Message}"));
                }
            }

            // Null when there are no sources or no usable result.
            return bestMatch;
        }
        #endregion
    }
}
