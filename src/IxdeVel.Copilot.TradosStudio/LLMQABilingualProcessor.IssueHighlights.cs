using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Sdl.FileTypeSupport.Framework.BilingualApi;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class LLMQABilingualProcessor : AbstractBilingualContentProcessor
    {
        /// <summary>
        /// An English month name or abbreviation followed by a two-digit year, as in "Mar-24",
        /// "Mar 24" or "March'24".
        /// </summary>
        private static readonly Regex MonthYearTwoDigitRegex = new Regex(
            @"\b(?<mon>" + QACore.MonthNamePattern + @")\.?[\s\-/']{0,2}(?<yy>\d{2})\b(?![\-/.:]\d)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Dictionary<string, int> EnglishMonthMap = QACore.MonthMap;

        /// <summary>
        /// Sorts the ranges by Start, clips them to [0, textLength), drops empty ones and merges
        /// overlapping or touching ranges.
        /// </summary>
        private static List<HighlightSpan> MergeHighlights(List<HighlightSpan> spans, int textLength)
        {
            var merged = new List<HighlightSpan>();
            if (spans == null || textLength <= 0) return merged;
            foreach (var span in spans.Where(s => s != null).OrderBy(s => s.Start))
            {
                int start = Math.Max(0, span.Start);
                int end = Math.Min(textLength, span.Start + span.Length);
                if (end <= start) continue;
                var last = merged.Count == 0 ? null : merged[merged.Count - 1];
                if (last != null && start <= last.Start + last.Length)
                {
                    last.Length = Math.Max(last.Start + last.Length, end) - last.Start;
                    continue;
                }
                merged.Add(new HighlightSpan { Start = start, Length = end - start });
            }
            return merged;
        }

        /// <summary>
        /// Tag-free texts of the issue, with the evidence fragments found in them and the words
        /// the suggestion changes highlighted, plus a short "where to look" summary.
        /// </summary>
        private IssueVisualData BuildIssueVisualData(QaIssue issue)
        {
            string sourceText = RemoveTagMarkers(issue?.Source ?? "");
            string targetText = RemoveTagMarkers(issue?.Target ?? "");
            string suggestion = !string.IsNullOrWhiteSpace(issue?.SuggestedTarget) ? issue.SuggestedTarget : issue?.AiReviewSuggestedTarget;
            string suggestedText = RemoveTagMarkers(IxdeVelTagProtection.RemovePlaceholderMarkers(suggestion ?? ""));

            var fragments = ExtractEvidenceFragments(issue?.Evidence);
            var sourceSpans = FindFragmentSpans(sourceText, fragments);
            var targetSpans = FindFragmentSpans(targetText, fragments);
            var suggestedSpans = new List<HighlightSpan>();
            if (suggestedText.Length > 0 && !string.Equals(suggestedText.Trim(), targetText.Trim(), StringComparison.Ordinal))
            {
                AddChangedSpans(targetText, suggestedText, targetSpans, suggestedSpans);
            }

            sourceSpans = MergeHighlights(sourceSpans, sourceText.Length);
            targetSpans = MergeHighlights(targetSpans, targetText.Length);
            suggestedSpans = MergeHighlights(suggestedSpans, suggestedText.Length);

            var visual = new IssueVisualData
            {
                SourceText = sourceText,
                TargetText = targetText,
                SuggestedText = suggestedText,
                SourceFocusText = BuildFocusText(sourceText, sourceSpans),
                TargetFocusText = BuildFocusText(targetText, targetSpans),
                SuggestedFocusText = BuildFocusText(suggestedText, suggestedSpans),
                SourceHtml = BuildHighlightedHtml(sourceText, sourceSpans),
                TargetHtml = BuildHighlightedHtml(targetText, targetSpans),
                SuggestedHtml = BuildHighlightedHtml(suggestedText, suggestedSpans),
                SourceHighlights = sourceSpans,
                TargetHighlights = targetSpans,
                SuggestedHighlights = suggestedSpans
            };

            var parts = new List<string> { L("Segment ", "句段 ") + (issue?.SegmentId ?? "?"), issue?.IssueType ?? "Other" };
            if (visual.SourceFocusText.Length > 0) parts.Add(L("source: ", "源文: ") + visual.SourceFocusText);
            if (visual.TargetFocusText.Length > 0) parts.Add(L("target: ", "译文: ") + visual.TargetFocusText);
            if (visual.SuggestedFocusText.Length > 0) parts.Add(L("suggestion: ", "建议: ") + visual.SuggestedFocusText);
            if (parts.Count == 2) parts.Add(targetText.Trim().Length == 0 ? L("target is empty", "译文为空") : L("review the whole segment", "请通读整句"));
            visual.LocatorSummary = string.Join("; ", parts);
            return visual;
        }

        /// <summary>
        /// Candidate fragments named by the evidence: the items of "[a,b]" lists, quoted text, both
        /// sides of "x=>y/z" rules, and the evidence itself when it is short.
        /// </summary>
        private static List<string> ExtractEvidenceFragments(string evidence)
        {
            var fragments = new List<string>();
            string text = evidence ?? "";
            if (text.Trim().Length == 0) return fragments;
            foreach (Match m in Regex.Matches(text, @"\[([^\[\]]*)\]"))
            {
                fragments.AddRange(m.Groups[1].Value.Split(','));
            }
            foreach (Match m in Regex.Matches(text, "\"([^\"]{1,120})\"|“([^”]{1,120})”|「([^」]{1,120})」|‘([^’]{1,120})’"))
            {
                fragments.Add(m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value + m.Groups[4].Value);
            }
            foreach (Match m in Regex.Matches(text, @"(?:^|:\s*)([^:\r\n]+?)=>([^\r\n]+)"))
            {
                fragments.Add(m.Groups[1].Value);
                fragments.AddRange(m.Groups[2].Value.Split('/'));
            }
            var colon = text.IndexOf(": ", StringComparison.Ordinal);
            if (colon > 0 && colon < 40 && text.IndexOf("=>", StringComparison.Ordinal) < 0) fragments.Add(text.Substring(colon + 2));
            if (text.Length <= 120) fragments.Add(text);
            return fragments.Select(f => (f ?? "").Trim()).Where(f => f.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static List<HighlightSpan> FindFragmentSpans(string text, List<string> fragments)
        {
            var spans = new List<HighlightSpan>();
            if (string.IsNullOrEmpty(text)) return spans;
            foreach (var fragment in fragments)
            {
                // Numbers only match whole numbers, so "1" does not light up inside "10".
                string pattern = Regex.IsMatch(fragment, @"^[\d.,:%-]+$")
                    ? @"(?<![\d.,])" + Regex.Escape(fragment) + @"(?![\d])"
                    : Regex.Escape(fragment);
                foreach (Match m in Regex.Matches(text, pattern, RegexOptions.IgnoreCase))
                {
                    spans.Add(new HighlightSpan { Start = m.Index, Length = m.Length });
                }
            }
            return spans;
        }

        /// <summary>
        /// Token diff of target and suggestion: removed tokens are marked in the target, added ones
        /// in the suggestion. Whitespace-only changes are not marked.
        /// </summary>
        private static void AddChangedSpans(string oldText, string newText, List<HighlightSpan> oldSpans, List<HighlightSpan> newSpans)
        {
            var oldTokens = Tokenize(oldText);
            var newTokens = Tokenize(newText);
            if (oldTokens.Count > 2000 || newTokens.Count > 2000) return;
            var lcs = new int[oldTokens.Count + 1, newTokens.Count + 1];
            for (int i = oldTokens.Count - 1; i >= 0; i--)
            {
                for (int j = newTokens.Count - 1; j >= 0; j--)
                {
                    lcs[i, j] = oldTokens[i] == newTokens[j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
                }
            }
            int x = 0, y = 0, oldOffset = 0, newOffset = 0;
            while (x < oldTokens.Count || y < newTokens.Count)
            {
                if (x < oldTokens.Count && y < newTokens.Count && oldTokens[x] == newTokens[y])
                {
                    oldOffset += oldTokens[x++].Length;
                    newOffset += newTokens[y++].Length;
                }
                else if (y < newTokens.Count && (x == oldTokens.Count || lcs[x, y + 1] >= lcs[x + 1, y]))
                {
                    if (newTokens[y].Trim().Length > 0) newSpans.Add(new HighlightSpan { Start = newOffset, Length = newTokens[y].Length });
                    newOffset += newTokens[y++].Length;
                }
                else
                {
                    if (oldTokens[x].Trim().Length > 0) oldSpans.Add(new HighlightSpan { Start = oldOffset, Length = oldTokens[x].Length });
                    oldOffset += oldTokens[x++].Length;
                }
            }
        }

        private static string BuildFocusText(string text, List<HighlightSpan> spans)
        {
            var focus = spans.Select(s => text.Substring(s.Start, s.Length).Trim()).Where(s => s.Length > 0)
                .Distinct(StringComparer.Ordinal).ToList();
            return Truncate(string.Join(" | ", focus), 200);
        }

        private static string BuildHighlightedHtml(string text, List<HighlightSpan> spans)
        {
            if (string.IsNullOrEmpty(text)) return "<span class='empty'>(empty)</span>";
            var sb = new StringBuilder();
            int cursor = 0;
            foreach (var span in spans)
            {
                sb.Append(Html(text.Substring(cursor, span.Start - cursor)));
                sb.Append("<span class='hl'>").Append(Html(text.Substring(span.Start, span.Length))).Append("</span>");
                cursor = span.Start + span.Length;
            }
            sb.Append(Html(text.Substring(cursor)));
            return sb.ToString();
        }
    }
}
