/*
 * Computes a token-level diff between an old and a new string and returns it as runs marked
 * Unchanged, Removed or Added. BuildRuns splits both texts into whitespace runs, word runs and
 * single punctuation characters, with CJK characters split further into one token each. It then
 * fills a longest-common-subsequence table, walks it to emit one run per token, and merges
 * neighbouring runs of the same kind. When the table would be too large, it falls back to one
 * Removed run and one Added run. The old-value, new-value and summary views are all derived from
 * BuildRuns' output, and ToPlainText joins any run list back into a string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    public static class TmCleanerTextDiffService
    {
        /// <summary>
        /// Alternatives, tried in order: a run of whitespace, a run of letters, digits or
        /// underscores, or any single non-whitespace character. Because every character matches one
        /// of them, the tokens cover the whole text; for example "Hi, 42x" gives "Hi", ",", " ",
        /// "42x".
        /// </summary>
        private static readonly Regex TokenRegex = new Regex(@"\s+|[\p{L}\p{N}_]+|[^\s]", RegexOptions.Compiled | RegexOptions.Singleline);

        public static IReadOnlyList<TmCleanerTextDiffRun> BuildRuns(string oldValue, string newValue)
        {
            List<string> left = Tokenize(oldValue);
            List<string> right = Tokenize(newValue);
            if (left.Count == 0 && right.Count == 0)
            {
                return new List<TmCleanerTextDiffRun>();
            }
            // The LCS table holds (left+1)*(right+1) ints, capped at 2,500,000 cells. Two texts of
            // 1999 tokens each need 2000*2000 = 4,000,000 cells, so they take the simple
            // whole-string fallback. The multiplication is done in long.
            if ((long)(left.Count + 1) * (right.Count + 1) > 2500000L)
            {
                return BuildSimpleRuns(oldValue, newValue);
            }

            return MergeRuns(ComputeRuns(left, right));
        }

        public static IReadOnlyList<TmCleanerTextDiffRun> BuildOldValueRuns(string oldValue, string newValue)
        {
            // After Added runs are dropped, only Removed and Unchanged runs remain, in old-text
            // order, so joining them reproduces the old value. Runs are not merged again, so two
            // Unchanged runs that had an Added run between them now sit side by side.
            return BuildRuns(oldValue, newValue)
                .Where(x => x.Kind != TmCleanerTextDiffKind.Added)
                .Select(x => x.Kind == TmCleanerTextDiffKind.Removed
                    ? x
                    : new TmCleanerTextDiffRun(TmCleanerTextDiffKind.Unchanged, x.Text))
                .ToList();
        }

        public static IReadOnlyList<TmCleanerTextDiffRun> BuildNewValueRuns(string oldValue, string newValue)
        {
            // Mirror of BuildOldValueRuns: it keeps Added runs marked and the rest as Unchanged,
            // so the runs read as the new value.
            return BuildRuns(oldValue, newValue)
                .Where(x => x.Kind != TmCleanerTextDiffKind.Removed)
                .Select(x => x.Kind == TmCleanerTextDiffKind.Added
                    ? x
                    : new TmCleanerTextDiffRun(TmCleanerTextDiffKind.Unchanged, x.Text))
                .ToList();
        }

        public static IReadOnlyList<TmCleanerTextDiffRun> BuildSummaryRuns(string oldValue, string newValue)
        {
            IReadOnlyList<TmCleanerTextDiffRun> runs = BuildRuns(oldValue, newValue);
            if (!runs.Any(x => x.Kind != TmCleanerTextDiffKind.Unchanged))
            {
                // Reached when both inputs are empty or identical, since BuildRuns then yields no
                // changed run.
                return new[] { new TmCleanerTextDiffRun(TmCleanerTextDiffKind.Unchanged, "No text change.") };
            }

            List<TmCleanerTextDiffRun> result = new List<TmCleanerTextDiffRun>();
            string removed = CollapseChangedText(runs, TmCleanerTextDiffKind.Removed);
            string added = CollapseChangedText(runs, TmCleanerTextDiffKind.Added);
            if (removed.Length > 0)
            {
                result.Add(new TmCleanerTextDiffRun(TmCleanerTextDiffKind.Unchanged, "Removed: "));
                result.Add(new TmCleanerTextDiffRun(TmCleanerTextDiffKind.Removed, TruncateSummaryFragment(removed)));
            }
            if (removed.Length > 0 && added.Length > 0)
            {
                result.Add(new TmCleanerTextDiffRun(TmCleanerTextDiffKind.Unchanged, " | "));
            }
            if (added.Length > 0)
            {
                result.Add(new TmCleanerTextDiffRun(TmCleanerTextDiffKind.Unchanged, "Added: "));
                result.Add(new TmCleanerTextDiffRun(TmCleanerTextDiffKind.Added, TruncateSummaryFragment(added)));
            }
            // Empty only when every changed run was whitespace, since CollapseChangedText trims
            // that to nothing. For example, "a b" to "a  b" removes " " and adds "  ", and both
            // collapse to "".
            if (result.Count == 0)
            {
                result.Add(new TmCleanerTextDiffRun(TmCleanerTextDiffKind.Unchanged, "Whitespace changed."));
            }

            return result;
        }

        public static string ToPlainText(IEnumerable<TmCleanerTextDiffRun> runs)
        {
            StringBuilder builder = new StringBuilder();
            foreach (TmCleanerTextDiffRun run in runs ?? Enumerable.Empty<TmCleanerTextDiffRun>())
            {
                // A null run, or a run whose text is null, adds nothing. A null sequence gives an
                // empty string.
                builder.Append(run == null ? string.Empty : run.Text ?? string.Empty);
            }

            return builder.ToString();
        }

        private static List<string> Tokenize(string text)
        {
            List<string> result = new List<string>();
            if (string.IsNullOrEmpty(text))
            {
                return result;
            }

            foreach (Match match in TokenRegex.Matches(text))
            {
                // The regex alternatives cannot match empty text, so this only guards against a
                // null or empty match.
                if (match == null || string.IsNullOrEmpty(match.Value))
                {
                    continue;
                }
                // A word run that mixes scripts, such as "abc漢字", becomes "abc", "漢", "字". This
                // lets CJK text, which has no spaces, be diffed per character instead of as one
                // long token.
                if (ContainsCjk(match.Value))
                {
                    foreach (string piece in SplitTokenForCjk(match.Value))
                    {
                        result.Add(piece);
                    }
                    continue;
                }

                result.Add(match.Value);
            }

            return result;
        }

        private static bool ContainsCjk(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            for (int i = 0; i < value.Length; i++)
            {
                if (IsCjk(value[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The ranges are the CJK Unified Ideographs, Extension A, CJK Compatibility Ideographs,
        /// Hiragana plus Katakana, and Hangul Syllables blocks. Each check covers one UTF-16 char
        /// only.
        /// </summary>
        private static bool IsCjk(char c)
        {
            return (c >= '\u4E00' && c <= '\u9FFF') ||
                   (c >= '\u3400' && c <= '\u4DBF') ||
                   (c >= '\uF900' && c <= '\uFAFF') ||
                   (c >= '\u3040' && c <= '\u30FF') ||
                   (c >= '\uAC00' && c <= '\uD7A3');
        }

        /// <summary>
        /// Non-CJK characters are buffered and emitted as one piece before the next CJK character;
        /// for example "ab漢c" yields "ab", "漢", "c".
        /// </summary>
        private static IEnumerable<string> SplitTokenForCjk(string value)
        {
            StringBuilder buffer = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if (IsCjk(ch))
                {
                    if (buffer.Length > 0)
                    {
                        yield return buffer.ToString();
                        buffer.Clear();
                    }
                    yield return ch.ToString(CultureInfo.InvariantCulture);
                    continue;
                }
                buffer.Append(ch);
            }
            if (buffer.Length > 0)
            {
                yield return buffer.ToString();
            }
        }

        private static IReadOnlyList<TmCleanerTextDiffRun> ComputeRuns(IReadOnlyList<string> left, IReadOnlyList<string> right)
        {
            int n = left.Count;
            int m = right.Count;
            // lcs[i,j] is the length of the longest common subsequence of left[i..] and
            // right[j..]. It is filled from the end backwards, and row n and column m stay 0 as
            // the empty-suffix base case.
            int[,] lcs = new int[n + 1, m + 1];
            for (int i = n - 1; i >= 0; i--)
            {
                for (int j = m - 1; j >= 0; j--)
                {
                    lcs[i, j] = string.Equals(left[i], right[j], StringComparison.Ordinal)
                        ? lcs[i + 1, j + 1] + 1
                        : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
                }
            }

            List<TmCleanerTextDiffRun> result = new List<TmCleanerTextDiffRun>();
            int leftIndex = 0;
            int rightIndex = 0;
            while (leftIndex < n && rightIndex < m)
            {
                // Equal tokens are taken at once as Unchanged, without consulting the table.
                if (string.Equals(left[leftIndex], right[rightIndex], StringComparison.Ordinal))
                {
                    result.Add(new TmCleanerTextDiffRun(TmCleanerTextDiffKind.Unchanged, left[leftIndex]));
                    leftIndex++;
                    rightIndex++;
                    continue;
                }

                // Ties prefer Removed, so a replaced token shows its Removed run before its Added
                // run. For left "a","x" and right "a","y": at (1,1) both neighbours are 0, so "x"
                // is removed, and then the tail loop adds "y".
                if (lcs[leftIndex + 1, rightIndex] >= lcs[leftIndex, rightIndex + 1])
                {
                    result.Add(new TmCleanerTextDiffRun(TmCleanerTextDiffKind.Removed, left[leftIndex]));
                    leftIndex++;
                    continue;
                }

                result.Add(new TmCleanerTextDiffRun(TmCleanerTextDiffKind.Added, right[rightIndex]));
                rightIndex++;
            }

            // Once one side runs out, the other side's leftover tokens are all removals or all
            // additions.
            while (leftIndex < n)
            {
                result.Add(new TmCleanerTextDiffRun(TmCleanerTextDiffKind.Removed, left[leftIndex]));
                leftIndex++;
            }
            while (rightIndex < m)
            {
                result.Add(new TmCleanerTextDiffRun(TmCleanerTextDiffKind.Added, right[rightIndex]));
                rightIndex++;
            }

            return result;
        }

        private static IReadOnlyList<TmCleanerTextDiffRun> BuildSimpleRuns(string oldValue, string newValue)
        {
            List<TmCleanerTextDiffRun> result = new List<TmCleanerTextDiffRun>();
            // Empty or null values add no run, and no Unchanged run is emitted even when the two
            // texts share text.
            if (!string.IsNullOrEmpty(oldValue))
            {
                result.Add(new TmCleanerTextDiffRun(TmCleanerTextDiffKind.Removed, oldValue));
            }
            if (!string.IsNullOrEmpty(newValue))
            {
                result.Add(new TmCleanerTextDiffRun(TmCleanerTextDiffKind.Added, newValue));
            }

            return result;
        }

        private static IReadOnlyList<TmCleanerTextDiffRun> MergeRuns(IEnumerable<TmCleanerTextDiffRun> source)
        {
            List<TmCleanerTextDiffRun> result = new List<TmCleanerTextDiffRun>();
            foreach (TmCleanerTextDiffRun run in source ?? Enumerable.Empty<TmCleanerTextDiffRun>())
            {
                // Empty runs are dropped so they cannot split two neighbours of the same kind.
                if (run == null || string.IsNullOrEmpty(run.Text))
                {
                    continue;
                }

                TmCleanerTextDiffRun last = result.Count == 0 ? null : result[result.Count - 1];
                if (last != null && last.Kind == run.Kind)
                {
                    // Runs are replaced rather than edited, so Removed "foo", " ", "bar" become a
                    // single Removed "foo bar".
                    result[result.Count - 1] = new TmCleanerTextDiffRun(last.Kind, (last.Text ?? string.Empty) + (run.Text ?? string.Empty));
                }
                else
                {
                    result.Add(run);
                }
            }

            return result;
        }

        private static string CollapseChangedText(IEnumerable<TmCleanerTextDiffRun> runs, TmCleanerTextDiffKind kind)
        {
            // All runs of the kind are joined with no separator, even when unchanged text lay
            // between them, so separate removals "cat" and "dog" give "catdog". Whitespace runs
            // then become single spaces and the ends are trimmed.
            string joined = string.Concat((runs ?? Enumerable.Empty<TmCleanerTextDiffRun>())
                .Where(x => x != null && x.Kind == kind)
                .Select(x => x.Text ?? string.Empty));
            return Regex.Replace(joined, @"\s+", " ").Trim();
        }

        private static string TruncateSummaryFragment(string value)
        {
            string text = value ?? string.Empty;
            if (text.Length <= 240)
            {
                return text;
            }

            // Longer text keeps 237 characters plus "...", so the fragment is never longer than
            // 240 characters.
            return text.Substring(0, 237) + "...";
        }
    }

    /// <summary>
    /// Immutable pair of diff kind and text. A null text is stored as empty, so Text is never null.
    /// </summary>
    public sealed class TmCleanerTextDiffRun
    {
        public TmCleanerTextDiffRun(TmCleanerTextDiffKind kind, string text)
        {
            Kind = kind;
            Text = text ?? string.Empty;
        }

        public TmCleanerTextDiffKind Kind { get; private set; }

        public string Text { get; private set; }
    }
}
