/*
 * Helpers for a bilingual QA processor that sends segments to an LLM. They look up target terms
 * from a terminology provider, using reflection to read ids and locale names, and normalize text
 * for term, consistency, punctuation and number checks. They write a suggested target back into a
 * segment as tracked changes: either one whole insertion, or a token-level diff that
 * GenerateDiffString builds and InsertTextWithDiffRevision replays, with [#TAGn#] and [#/TAG#]
 * placeholders turned back into cloned markup from a caller-supplied dictionary. Other helpers
 * pull a JSON object out of an LLM reply, repair it if it was cut short, and read typed values
 * from it; a filter drops LLM issues that the hard rules already cover. The instance helpers read
 * _qaSettings and ItemFactory, and the rest escape text for CSV, HTML and JavaScript reports.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Sdl.FileTypeSupport.Framework.BilingualApi;
using Sdl.Terminology.TerminologyProvider.Core;

namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// Bilingual content processor that sends segments to an LLM for QA checking.
    /// </summary>
    public partial class LLMQABilingualProcessor : AbstractBilingualContentProcessor
    {
        /// <summary>
        /// Returns the first term of the best matching target language in the entry whose id is
        /// read by reflection from result. It tries an exact locale-name match, then a
        /// language-name match, then the second language of the entry. Returns "" when nothing
        /// matches, when the id is zero or negative, or when any step throws.
        /// </summary>
        private static string GetTargetTerm(ITerminologyProvider provider, object result, string targetLocaleName, string targetLanguageName)
        {
            // Runs before the null checks; GetIntProperty returns 0 for a null result, and the id
            // check below then rejects it.
            int id = GetIntProperty(result, "Id");
            if (provider == null || result == null || id <= 0)
            {
                return "";
            }

            try
            {
                // The provider is queried again by id, so each call costs one provider lookup.
                Entry entry = provider.GetEntry(id);
                if (entry == null || entry.Languages == null || entry.Languages.Count == 0)
                {
                    return "";
                }

                // Prefer exact locale match first ("zh-CN").
                foreach (EntryLanguage lang in entry.Languages)
                {
                    if (lang == null || lang.Locale == null)
                    {
                        continue;
                    }

                    // Locale objects are compared through their reflected Name property, so
                    // "zh-CN" matches "ZH-cn" but not plain "zh".
                    if (!string.Equals(GetLocaleName(lang.Locale), targetLocaleName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // A matching language with no terms does not stop the search; later languages
                    // with the same locale are still tried.
                    if (lang.Terms != null && lang.Terms.Count > 0)
                    {
                        return lang.Terms[0].Value ?? "";
                    }
                }

                // Fallback: match by language name without locale variants ("Chinese").
                foreach (EntryLanguage lang in entry.Languages)
                {
                    if (lang == null)
                    {
                        continue;
                    }

                    // The second pass compares display names, for example "Chinese" for both zh-CN
                    // and zh-TW, so a regional variant may be returned when no exact locale
                    // exists.
                    if (!string.Equals(lang.Name, targetLanguageName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (lang.Terms != null && lang.Terms.Count > 0)
                    {
                        return lang.Terms[0].Value ?? "";
                    }
                }

                // Conservative fallback for entries that do not include target-language metadata:
                // treat languages[1] as target side (languages[0] is source side).
                if (entry.Languages.Count >= 2)
                {
                    // Index 1 is taken as the target side only when both earlier passes found no
                    // terms; an entry with a single language yields "".
                    EntryLanguage candidateTarget = entry.Languages[1];
                    if (candidateTarget != null && candidateTarget.Terms != null && candidateTarget.Terms.Count > 0)
                    {
                        return candidateTarget.Terms[0].Value ?? "";
                    }
                }
            }
            catch
            {
            }

            // Reached when a lookup throws or no pass finds a term; the exception is swallowed, so
            // callers see the same "" as "no term".
            return "";
        }

        /// <summary>
        /// Reads a named public instance property by reflection and converts it with
        /// Convert.ToInt32, so a long Id of 42 becomes 42. Any missing property, null value, failed
        /// conversion or overflow gives 0.
        /// </summary>
        private static int GetIntProperty(object instance, string propertyName)
        {
            if (instance == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return 0;
            }

            try
            {
                PropertyInfo prop = instance.GetType().GetProperty(propertyName);
                if (prop == null)
                {
                    return 0;
                }

                object value = prop.GetValue(instance);
                if (value == null)
                {
                    return 0;
                }

                // A value above int.MaxValue or a non-numeric string throws here and falls into
                // the catch, so the result is 0.
                return Convert.ToInt32(value);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns the reflected Name property as text, or an empty string when the object is null,
        /// has no Name, or the read throws.
        /// </summary>
        private static string GetLocaleName(object locale)
        {
            if (locale == null)
            {
                return string.Empty;
            }

            try
            {
                PropertyInfo prop = locale.GetType().GetProperty("Name");
                if (prop == null)
                {
                    return string.Empty;
                }

                object value = prop.GetValue(locale);
                return value == null ? string.Empty : value.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// True when the target holds only whitespace once placeholder markers are removed, so a
        /// target made only of tags counts as empty.
        /// </summary>
        private static bool IsPlainTargetEmpty(string text)
        {
            return string.IsNullOrWhiteSpace(IxdeVelTagProtection.RemovePlaceholderMarkers(text));
        }

        // ===== Revision-based Insertion =====

        private void InsertTextWithRevision(string suggestedText, IAbstractMarkupDataContainer targetContainer,
            string revisionAuthor, Dictionary<string, IAbstractMarkupData> tagDict)
        {
            // Wraps the whole suggestion in one Insert revision appended to targetContainer. Text
            // goes into whichever container is on top of the stack, and a placeholder that clones
            // to a container opens nesting until its [#/TAG#].
            IDocumentItemFactory factory = ItemFactory;
            // Regex.Split keeps the delimiters because the pattern is a capture group, so tag
            // markers come back as their own tokens between text pieces.
            string pattern = @"(\[#TAG\d+#\]|\[#/TAG#\])";
            string[] tokens = Regex.Split(suggestedText ?? string.Empty, pattern);

            // The bottom of the stack is the target container and the revision sits right above
            // it; everything after is nested inside the revision.
            Stack<IAbstractMarkupDataContainer> stack = new Stack<IAbstractMarkupDataContainer>();
            stack.Push(targetContainer);

            IRevisionProperties revProps = factory.PropertiesFactory.CreateRevisionProperties(RevisionType.Insert);
            revProps.Author = revisionAuthor;
            // DateTime.Now stamps the revision in local time; every revision created by one call
            // shares roughly the same timestamp.
            revProps.Date = DateTime.Now;
            IRevisionMarker rev = factory.CreateRevision(revProps);
            AddMarkupData(stack.Peek(), rev);
            stack.Push(rev);

            // Adjacent delimiters or a marker at either end produce empty strings in the split
            // result, which are skipped.
            foreach (string token in tokens)
            {
                if (string.IsNullOrEmpty(token))
                {
                    continue;
                }

                // A placeholder missing from tagDict is not handled here and falls through to be
                // inserted as literal text.
                if (token.StartsWith("[#TAG") && tagDict.ContainsKey(token))
                {
                    // Each use clones the dictionary entry, so the same tag can appear more than
                    // once without the same object being added twice.
                    IAbstractMarkupData cloned = (IAbstractMarkupData)((ICloneable)tagDict[token]).Clone();
                    AddMarkupData(stack.Peek(), cloned);
                    if (cloned is IAbstractMarkupDataContainer container)
                    {
                        stack.Push(container);
                    }
                    continue;
                }

                if (token == "[#/TAG#]")
                {
                    // A closing marker pops only tag containers; the check on IRevisionMarker and
                    // Count > 1 keeps an unmatched [#/TAG#] from leaving the revision.
                    if (stack.Count > 1 && stack.Peek() != null && !(stack.Peek() is IRevisionMarker))
                    {
                        stack.Pop();
                    }
                    continue;
                }

                // Text inside an open tag container lands in that container, otherwise directly in
                // the revision.
                IText text = factory.CreateText(factory.PropertiesFactory.CreateTextProperties(token));
                AddMarkupData(stack.Peek(), text);
            }

            // The stack is local, so this pop does not change the document; all content is already
            // attached.
            if (stack.Count > 1 && stack.Peek() is IRevisionMarker)
            {
                stack.Pop();
            }
        }

        /// <summary>
        /// Replays the markup produced by GenerateDiffString. Each &lt;ins&gt; or &lt;del&gt; opens
        /// a revision of that type under the current container, and the matching close returns to
        /// the enclosing container. Tag placeholders and text are added wherever the stack top
        /// points, so a tag that follows a closed run sits outside any revision.
        /// </summary>
        private void InsertTextWithDiffRevision(string diffString, IAbstractMarkupDataContainer targetContainer,
            string revisionAuthor, Dictionary<string, IAbstractMarkupData> tagDict)
        {
            IDocumentItemFactory factory = ItemFactory;
            // Revision delimiters and tag markers are split out together, so a tag marker inside
            // an <ins> run becomes a child of that revision.
            string pattern = @"(<ins>|</ins>|<del>|</del>|\[#TAG\d+#\]|\[#/TAG#\])";
            string[] tokens = Regex.Split(diffString ?? string.Empty, pattern);

            Stack<IAbstractMarkupDataContainer> stack = new Stack<IAbstractMarkupDataContainer>();
            stack.Push(targetContainer);

            foreach (string token in tokens)
            {
                if (string.IsNullOrEmpty(token))
                {
                    continue;
                }

                // A new revision is nested under whatever is on top, including an open tag
                // container.
                if (token == "<ins>" || token == "<del>")
                {
                    RevisionType type = token == "<ins>" ? RevisionType.Insert : RevisionType.Delete;
                    IRevisionProperties props = factory.PropertiesFactory.CreateRevisionProperties(type);
                    props.Author = revisionAuthor;
                    props.Date = DateTime.Now;
                    IRevisionMarker revision = factory.CreateRevision(props);
                    AddMarkupData(stack.Peek(), revision);
                    stack.Push(revision);
                }
                else if (token == "</ins>" || token == "</del>")
                {
                    // The closing token pops only when a revision is on top; if a tag opened
                    // inside the revision is still open, the revision stays current.
                    if (stack.Count > 1 && stack.Peek() is IRevisionMarker)
                    {
                        stack.Pop();
                    }
                }
                else if (token.StartsWith("[#TAG") && tagDict.ContainsKey(token))
                {
                    // As with single insertion, unknown placeholders are not matched here and end
                    // up as plain text in the final branch.
                    IAbstractMarkupData cloned = (IAbstractMarkupData)((ICloneable)tagDict[token]).Clone();
                    AddMarkupData(stack.Peek(), cloned);
                    if (cloned is IAbstractMarkupDataContainer container)
                    {
                        stack.Push(container);
                    }
                }
                else if (token == "[#/TAG#]")
                {
                    // A tag close never pops a revision marker, so tag and revision nesting must
                    // be balanced in the diff string.
                    if (stack.Count > 1 && stack.Peek() != null && !(stack.Peek() is IRevisionMarker))
                    {
                        stack.Pop();
                    }
                }
                else
                {
                    IText text = factory.CreateText(factory.PropertiesFactory.CreateTextProperties(token));
                    AddMarkupData(stack.Peek(), text);
                }
            }
        }

        /// <summary>
        /// Silently ignores a null container or item, which is what lets the insertion helpers pass
        /// stack tops without their own null checks.
        /// </summary>
        private static void AddMarkupData(IAbstractMarkupDataContainer container, IAbstractMarkupData item)
        {
            if (container == null || item == null)
            {
                return;
            }

            container.Add(item);
        }

        /// <summary>
        /// Builds an inline diff of two texts using the longest common subsequence of their tokens.
        /// Example: old "a b", new "a c" gives "a
        /// &lt;del&gt;b&lt;/del&gt;&lt;ins&gt;c&lt;/ins&gt;". Tag markers are copied through
        /// unwrapped and end any open run, so revision markup never encloses a placeholder.
        /// </summary>
        private string GenerateDiffString(string oldText, string newText)
        {
            List<string> oldTokens = Tokenize(oldText);
            List<string> newTokens = Tokenize(newText);
            // dp[i, j] holds the LCS length of the first i old tokens and the first j new tokens;
            // row 0 and column 0 stay 0.
            int[,] dp = new int[oldTokens.Count + 1, newTokens.Count + 1];

            for (int i = 0; i < oldTokens.Count; i++)
            {
                for (int j = 0; j < newTokens.Count; j++)
                {
                    // Any two whitespace runs count as equal, so "a  b" against "a b" produces no
                    // change for the spaces.
                    bool equal = oldTokens[i] == newTokens[j] ||
                        (string.IsNullOrWhiteSpace(oldTokens[i]) && string.IsNullOrWhiteSpace(newTokens[j]));
                    dp[i + 1, j + 1] = equal
                        ? dp[i, j] + 1
                        : Math.Max(dp[i + 1, j], dp[i, j + 1]);
                }
            }

            // Backtracking walks from the end, so items are collected in reverse and flipped
            // afterwards.
            List<DiffItem> reversed = new List<DiffItem>();
            int x = oldTokens.Count;
            int y = newTokens.Count;
            while (x > 0 || y > 0)
            {
                // Equal tokens are consumed first; for whitespace pairs the old token's text is
                // kept.
                if (x > 0 && y > 0 && (oldTokens[x - 1] == newTokens[y - 1] ||
                    (string.IsNullOrWhiteSpace(oldTokens[x - 1]) && string.IsNullOrWhiteSpace(newTokens[y - 1]))))
                {
                    reversed.Add(new DiffItem { Type = DiffType.Equal, Text = oldTokens[x - 1] });
                    x--;
                    y--;
                    continue;
                }

                // On a tie the insertion is taken first while walking backwards, which after
                // reversal puts deletions before insertions, as in the "b"/"c" example above.
                if (y > 0 && (x == 0 || dp[x, y - 1] >= dp[x - 1, y]))
                {
                    reversed.Add(new DiffItem { Type = DiffType.Insert, Text = newTokens[y - 1] });
                    y--;
                    continue;
                }

                // Reached only when x > 0, because the insert branch takes every step where x is
                // 0.
                reversed.Add(new DiffItem { Type = DiffType.Delete, Text = oldTokens[x - 1] });
                x--;
            }

            // Consecutive items of the same type share one <ins> or <del> wrapper; Equal items
            // close any open wrapper and add none.
            reversed.Reverse();
            StringBuilder builder = new StringBuilder();
            DiffType? current = null;
            foreach (DiffItem item in reversed)
            {
                // Tag tokens are appended whatever their diff type, so a tag that was inserted or
                // deleted still appears once in the output without revision markup.
                if (item.Text.StartsWith("[#TAG") || item.Text == "[#/TAG#]")
                {
                    CloseDiff(builder, current);
                    current = null;
                    builder.Append(item.Text);
                    continue;
                }

                // current is null at the start and after a tag, so the first non-tag item always
                // opens a new wrapper when it is Insert or Delete.
                if (current != item.Type)
                {
                    CloseDiff(builder, current);
                    if (item.Type == DiffType.Insert)
                    {
                        builder.Append("<ins>");
                    }
                    if (item.Type == DiffType.Delete)
                    {
                        builder.Append("<del>");
                    }
                    current = item.Type;
                }

                builder.Append(item.Text);
            }

            CloseDiff(builder, current);
            return builder.ToString();
        }

        /// <summary>
        /// Splits text into tag markers, ASCII word runs, whitespace runs, or single characters.
        /// "Hi, 世界[#TAG1#]" gives "Hi", ",", " ", "世", "界", "[#TAG1#]", so CJK text is diffed one
        /// character at a time.
        /// </summary>
        private static List<string> Tokenize(string text)
        {
            // Singleline lets "." match newline characters, so no character is dropped from the
            // token list.
            return Regex.Matches(text ?? string.Empty, @"(\[#TAG\d+#\]|\[#/TAG#\]|[a-zA-Z0-9_]+|\s+|.)", RegexOptions.Singleline)
                .Cast<Match>()
                .Select(m => m.Value)
                .Where(v => v.Length > 0)
                .ToList();
        }

        /// <summary>
        /// Closes whichever run is open; a null or Equal state appends nothing.
        /// </summary>
        private static void CloseDiff(StringBuilder builder, DiffType? current)
        {
            if (current == DiffType.Insert)
            {
                builder.Append("</ins>");
            }
            if (current == DiffType.Delete)
            {
                builder.Append("</del>");
            }
        }

        /// <summary>
        /// True when both texts contain the same tag markers in the same order with the same
        /// numbers; text around them is ignored, and two texts without tags compare equal.
        /// </summary>
        private static bool HasCompatibleTagMarkers(string oldText, string newText)
        {
            List<string> oldTags = Regex.Matches(oldText ?? string.Empty, @"\[#TAG\d+#\]|\[#/TAG#\]")
                .Cast<Match>()
                .Select(m => m.Value)
                .ToList();
            List<string> newTags = Regex.Matches(newText ?? string.Empty, @"\[#TAG\d+#\]|\[#/TAG#\]")
                .Cast<Match>()
                .Select(m => m.Value)
                .ToList();
            return oldTags.SequenceEqual(newTags);
        }

        /// <summary>
        /// Reads comma-separated "source→target" pairs and returns the distinct trimmed targets in
        /// first-seen order. Example: "API→接口/界面, server→服务器" gives 接口, 界面, 服务器. Items without the
        /// arrow are skipped.
        /// </summary>
        private static List<string> ParseTerminologyTargets(string termHint)
        {
            List<string> result = new List<string>();
            foreach (string item in (termHint ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Only the first arrow splits an item; anything after it, including further
                // arrows, belongs to the target list.
                int arrowIndex = item.IndexOf('→');
                if (arrowIndex < 0)
                {
                    continue;
                }

                // Alternatives are split on both the ASCII slash and the full-width slash.
                foreach (string target in item.Substring(arrowIndex + 1).Split(new[] { '/', '／' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string trimmed = target.Trim();
                    if (trimmed.Length > 0 && !result.Contains(trimmed))
                    {
                        result.Add(trimmed);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// True when any non-blank target, after the same normalization as the text, occurs as a
        /// case-insensitive substring. An empty target list gives false.
        /// </summary>
        private static bool ContainsAnyTerminologyTarget(string text, List<string> targets)
        {
            string normalizedText = NormalizeTermComparable(text);
            return targets.Any(t => !string.IsNullOrWhiteSpace(t)
                && normalizedText.IndexOf(NormalizeTermComparable(t), StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static string NormalizeTermComparable(string text)
        {
            return QACore.NormalizeTermComparable(text);
        }

        /// <summary>
        /// Builds a key for consistency grouping: whitespace runs collapse to one space, sentence
        /// punctuation is trimmed from both ends, and the result is lowercased, so "  Hello
        /// World. " becomes "hello world".
        /// </summary>
        private static string NormalizeConsistencyKey(string text)
        {
            string value = Regex.Replace(text ?? "", @"\s+", " ").Trim();
            return value.Trim(new[] { '。', '.', '！', '!', '？', '?', ';', '；', ':', '：' }).ToLowerInvariant();
        }

        private static bool TryGetEnglishMonth(string monthText, out int month)
        {
            // Only surrounding whitespace is removed; whether case matters depends on how
            // EnglishMonthMap was built.
            return EnglishMonthMap.TryGetValue((monthText ?? "").Trim(), out month);
        }

        /// <summary>
        /// Maps a two-digit year onto a century: 0 to 69 gives 2000 to 2069, and 70 and up add
        /// 1900, so 70 gives 1970. Negative values are returned unchanged.
        /// </summary>
        private static int ExpandTwoDigitYear(int year)
        {
            if (year < 0)
            {
                return year;
            }

            return year < 70 ? 2000 + year : 1900 + year;
        }

        /// <summary>
        /// Compares the trimmed source and target, case-insensitively only when
        /// IgnoreCaseWhenSourceEqualsTarget is set; two null or blank values count as equal.
        /// </summary>
        private bool IsSourceSameAsTarget(string sourcePlain, string targetPlain)
        {
            string left = (sourcePlain ?? "").Trim();
            string right = (targetPlain ?? "").Trim();
            return string.Equals(left, right, _qaSettings.IgnoreCaseWhenSourceEqualsTarget
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal);
        }

        /// <summary>
        /// True when the trimmed text equals one of the exclusion lines, ignoring case. The match
        /// is on the whole string, not a substring, and empty text is never excluded.
        /// </summary>
        private bool IsStringExcluded(string text)
        {
            string normalized = (text ?? "").Trim();
            if (normalized.Length == 0)
            {
                return false;
            }

            foreach (string line in SplitLines(_qaSettings.StringExclusions))
            {
                string rule = line.Trim();
                if (rule.Length == 0)
                {
                    continue;
                }

                if (string.Equals(normalized, rule, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Splits on any line ending and drops empty lines; "\r\n" is listed first so a Windows
        /// line break counts as one separator.
        /// </summary>
        private static IEnumerable<string> SplitLines(string text)
        {
            return (text ?? "").Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Items may be separated by line breaks or commas; they are trimmed, and those starting
        /// with "#" are skipped as comments. "a, b\n# note" gives "a" and "b".
        /// </summary>
        private static IEnumerable<string> SplitSuppressionItems(string text)
        {
            return (text ?? "")
                .Split(new[] { "\r\n", "\n", "\r", "," }, StringSplitOptions.RemoveEmptyEntries)
                .Select(item => item.Trim())
                .Where(item => item.Length > 0 && !item.StartsWith("#"));
        }

        /// <summary>
        /// Returns the final character of the trimmed text when it is one of the listed ASCII or
        /// full-width marks, else '\0'. Only the last character is examined, so "Done!)" gives '\0'
        /// because of the closing bracket.
        /// </summary>
        private static char LastMeaningfulPunctuation(string text)
        {
            foreach (char ch in (text ?? "").Trim().Reverse())
            {
                if (char.IsWhiteSpace(ch))
                {
                    continue;
                }

                string punctuation = ".。!！?？:：;；";
                return punctuation.IndexOf(ch) >= 0 ? ch : '\0';
            }

            return '\0';
        }

        /// <summary>
        /// Full-width marks map to their ASCII forms before comparing, so '。' matches '.' and '！'
        /// matches '!'; two '\0' values also compare equal.
        /// </summary>
        private static bool AreEquivalentEndingPunctuation(char sourceEnd, char targetEnd)
        {
            string Normalize(char ch)
            {
                switch (ch)
                {
                    case '。': return ".";
                    case '！': return "!";
                    case '？': return "?";
                    case '：': return ":";
                    case '；': return ";";
                    default: return ch.ToString();
                }
            }

            return Normalize(sourceEnd) == Normalize(targetEnd);
        }

        /// <summary>
        /// Counts non-overlapping ordinal matches by skipping past each hit, so "aaaa" with "aa"
        /// gives 2; empty text or an empty value gives 0.
        /// </summary>
        private static int CountOccurrences(string text, string value)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(value))
            {
                return 0;
            }

            int count = 0;
            int index = 0;
            while ((index = text.IndexOf(value, index, StringComparison.Ordinal)) >= 0)
            {
                count++;
                index += value.Length;
            }
            return count;
        }

        /// <summary>
        /// Returns the distinct matches of the pattern in first-seen order, compared
        /// case-sensitively, so "ID" and "Id" are kept apart.
        /// </summary>
        private static List<string> ExtractCaseTokens(string text, string pattern)
        {
            return Regex.Matches(text ?? "", pattern)
                .Cast<Match>()
                .Select(m => m.Value)
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Removes every [#...#] marker with a lazy match, covering both opening and closing tag
        /// placeholders; the match does not cross line breaks.
        /// </summary>
        private static string RemoveTagMarkers(string text)
        {
            return Regex.Replace(text ?? "", @"\[#.*?#\]", "");
        }

        /// <summary>
        /// True when the text has at least one letter and does not match the anchored pattern as a
        /// whole. Digit-and-symbol strings such as "12-34" are never translatable because they
        /// contain no letter.
        /// </summary>
        private static bool LooksTranslatable(string sourcePlain)
        {
            return Regex.IsMatch(sourcePlain ?? "", @"[A-Za-z\p{L}]")
                && !Regex.IsMatch(sourcePlain ?? "", @"^(https?://|[\d\W_]+)$");
        }

        /// <summary>
        /// Cuts from the first "{" to the last "}" inclusive, which drops prose or code fences
        /// around a JSON reply. Without such a pair the trimmed input is returned as is.
        /// </summary>
        private static string ExtractJsonObject(string content)
        {
            string value = (content ?? "").Trim();
            int start = value.IndexOf('{');
            int end = value.LastIndexOf('}');
            if (start >= 0 && end > start)
            {
                return value.Substring(start, end - start + 1);
            }

            return value;
        }

        /// <summary>
        /// Parses the reply as a JSON object and retries once with RepairPossiblyTruncatedJson when
        /// the first parse throws. If repair changes nothing the original exception is rethrown; a
        /// failing second parse also throws.
        /// </summary>
        private static Dictionary<string, object> DeserializeJsonObjectWithRepair(string content)
        {
            string json = ExtractJsonObject(content);
            // The length limit is raised to int.MaxValue so long LLM replies are not rejected for
            // size alone.
            System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer
            {
                MaxJsonLength = int.MaxValue
            };

            try
            {
                return serializer.Deserialize<Dictionary<string, object>>(json);
            }
            catch
            {
                string repaired = RepairPossiblyTruncatedJson(json);
                if (string.Equals(repaired, json, StringComparison.Ordinal))
                {
                    throw;
                }

                return serializer.Deserialize<Dictionary<string, object>>(repaired);
            }
        }

        /// <summary>
        /// Closes brackets that a cut-off reply left open. Example: {"issues":[{"a":1 has two open
        /// objects and one open array, so it gets "}", then "]", then "}", giving
        /// {"issues":[{"a":1}]}.
        /// </summary>
        private static string RepairPossiblyTruncatedJson(string json)
        {
            string value = (json ?? "").Trim();
            if (value.Length == 0)
            {
                return value;
            }

            // A trailing semicolon or comma is dropped first, so a reply cut after a list element
            // can still be closed.
            value = Regex.Replace(value, @";\s*$", "");
            value = Regex.Replace(value, @",\s*$", "");

            // Counts are raw character counts, including braces or brackets that appear inside
            // string values.
            int openObjects = CountChar(value, '{') - CountChar(value, '}');
            int openArrays = CountChar(value, '[') - CountChar(value, ']');

            // With an array open, all objects except the outermost are closed first, on the
            // assumption that the array sits directly inside the root object.
            if (openArrays > 0 && openObjects > 1)
            {
                int extraObjects = openObjects - 1;
                value += new string('}', extraObjects);
                openObjects -= extraObjects;
            }

            if (openArrays > 0)
            {
                value += new string(']', openArrays);
            }

            if (openObjects > 0)
            {
                value += new string('}', openObjects);
            }

            return value;
        }

        private static int CountChar(string text, char value)
        {
            return (text ?? "").Count(ch => ch == value);
        }

        /// <summary>
        /// Returns "" for a missing or null key; other values go through Convert.ToString, so a
        /// number 3 becomes "3".
        /// </summary>
        private static string GetString(Dictionary<string, object> dict, string key)
        {
            if (!dict.ContainsKey(key) || dict[key] == null)
            {
                return "";
            }
            return Convert.ToString(dict[key]);
        }

        /// <summary>
        /// Reads a key as a value between 0 and 1, scaling values in (1, 100] as percentages. "85"
        /// gives 0.85, "1" gives 1, "150" is clamped to 1, "-0.2" to 0, and text that does not
        /// parse gives 0.
        /// </summary>
        private static double GetDouble(Dictionary<string, object> dict, string key)
        {
            if (!dict.ContainsKey(key) || dict[key] == null)
            {
                return 0;
            }

            double value;
            // The number is formatted and parsed with the invariant culture, so a decimal comma in
            // the user's culture cannot change the result.
            double.TryParse(Convert.ToString(dict[key], CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            if (value > 1 && value <= 100)
            {
                value = value / 100.0;
            }

            return Math.Max(0, Math.Min(1, value));
        }

        /// <summary>
        /// Uses the explicit confidence when it is above 0, otherwise a default by severity; a
        /// confidence of 0 or an unparsable one falls back to the severity.
        /// </summary>
        private static double GetConfidence(Dictionary<string, object> dict, string severity)
        {
            double explicitConfidence = GetDouble(dict, "confidence");
            if (explicitConfidence > 0)
            {
                return explicitConfidence;
            }

            // NormalizeSeverity turns unknown labels into "Moderate", so they get 0.7; "Other"
            // reaches the default and gets 0.6.
            switch (NormalizeSeverity(severity))
            {
                case "Critical":
                    return 0.9;
                case "Major":
                    return 0.8;
                case "Moderate":
                    return 0.7;
                case "Minor":
                    return 0.6;
                default:
                    return 0.6;
            }
        }

        /// <summary>
        /// True only when the key exists and its text parses as a boolean true; bool.TryParse
        /// accepts "true" in any case, while values such as "yes" or 1 give false.
        /// </summary>
        private static bool GetBool(Dictionary<string, object> dict, string key)
        {
            bool value;
            return dict.ContainsKey(key) && dict[key] != null && bool.TryParse(Convert.ToString(dict[key]), out value) && value;
        }

        /// <summary>
        /// Decides whether an LLM issue should still be reported for the segment. Null input, and
        /// any of the four hard-rule types from IsHardRuleOnlyLlmIssueType, give false at once; the
        /// type checks below then apply their own conditions.
        /// </summary>
        private bool IsLlmIssueStillApplicable(QaIssue issue, PendingQaSegment segment)
        {
            if (issue == null || segment == null)
            {
                return false;
            }

            if (IsHardRuleOnlyLlmIssueType(issue.IssueType))
            {
                return false;
            }

            // When the source has comparable numbers and the target has the same number and
            // operator sets, the issue survives only if its text talks about units, doses or
            // percentages.
            if (string.Equals(issue.IssueType, "Number", StringComparison.OrdinalIgnoreCase))
            {
                string sourcePlain = RemoveTagMarkers(segment.SourceText);
                string targetPlain = RemoveTagMarkers(segment.TargetText);
                var sourceNumbers = QACore.ExtractComparableNumbers(sourcePlain);
                if (sourceNumbers.Count > 0 && QACore.HaveSameComparableNumberSet(sourcePlain, targetPlain)
                    && QACore.HaveSameComparableOperatorSet(sourcePlain, targetPlain))
                {
                    return LooksLikeUnitSensitiveNumberIssue(issue);
                }
            }

            // A Minor punctuation issue that only turns a continuation mark into a sentence end is
            // dropped when the next segment continues the sentence.
            if (string.Equals(issue.IssueType, "Punctuation", StringComparison.OrdinalIgnoreCase)
                && IsLikelyContinuationPunctuationOnlyIssue(issue, segment))
            {
                return false;
            }

            if (string.Equals(issue.IssueType, "Tag", StringComparison.OrdinalIgnoreCase) && !_qaSettings.EnableTagChecks)
            {
                return false;
            }

            // Tag issues are also dropped when tag checks are disabled or when source and target
            // already have the same tag sequence.
            if (string.Equals(issue.IssueType, "Tag", StringComparison.OrdinalIgnoreCase)
                && QACore.HasSameTagSequence(segment.SourceText, segment.TargetText))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Matches the four issue types on the trimmed type, ignoring case, so " number " counts as
        /// Number.
        /// </summary>
        private static bool IsHardRuleOnlyLlmIssueType(string issueType)
        {
            string type = (issueType ?? string.Empty).Trim();
            return string.Equals(type, "Number", StringComparison.OrdinalIgnoreCase)
                || string.Equals(type, "Tag", StringComparison.OrdinalIgnoreCase)
                || string.Equals(type, "Punctuation", StringComparison.OrdinalIgnoreCase)
                || string.Equals(type, "Untranslated", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Searches the lowercased evidence and explanation for unit or percentage words, a "%"
        /// sign, or the Chinese terms in the pattern; null parts count as empty.
        /// </summary>
        private static bool LooksLikeUnitSensitiveNumberIssue(QaIssue issue)
        {
            string text = ((issue == null ? string.Empty : issue.Evidence) + "\n" +
                (issue == null ? string.Empty : issue.Explanation));
            return Regex.IsMatch(text.ToLowerInvariant(),
                @"\b(unit|units|dose|doses|dosage|mg|kg|mcg|ug|µg|g|ml|iu|percentage|percent)\b|%|单位|剂量|用量|浓度|百分比");
        }

        /// <summary>
        /// True for a Minor issue whose suggestion only swaps the target's trailing continuation
        /// mark for a terminal one, while the source ends with a period. Example: source "Open the
        /// file.", target "打开文件，", suggestion "打开文件。", with a non-empty target in the neighbor
        /// fetched with offset 1.
        /// </summary>
        private bool IsLikelyContinuationPunctuationOnlyIssue(QaIssue issue, PendingQaSegment segment)
        {
            if (!string.Equals(issue.Severity, "Minor", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string sourcePlain = RemoveTagMarkers(segment.SourceText).Trim();
            string targetPlain = RemoveTagMarkers(segment.TargetText).Trim();
            string suggested = RemoveTagMarkers(issue.SuggestedTarget).Trim();
            if (sourcePlain.Length == 0 || targetPlain.Length == 0 || suggested.Length == 0)
            {
                return false;
            }

            char sourceEnd = LastMeaningfulPunctuation(sourcePlain);
            // Only a period or ideographic full stop at the end of the source qualifies; "!" or
            // "?" does not.
            if (sourceEnd != '.' && sourceEnd != '。')
            {
                return false;
            }

            // Unlike the source, the target and suggestion are judged on their very last character
            // after trimming.
            char targetEnd = targetPlain[targetPlain.Length - 1];
            char suggestedEnd = suggested[suggested.Length - 1];
            if (!IsContinuationPunctuation(targetEnd) || !IsTerminalPunctuation(suggestedEnd))
            {
                return false;
            }

            // The texts must be identical apart from trailing punctuation and whitespace, compared
            // case-sensitively.
            if (!string.Equals(RemoveTrailingPunctuation(targetPlain), RemoveTrailingPunctuation(suggested), StringComparison.Ordinal))
            {
                return false;
            }

            PendingQaSegment next = GetNeighborSegment(segment, 1);
            return next != null && !string.IsNullOrWhiteSpace(RemoveTagMarkers(next.TargetText));
        }

        private static bool IsContinuationPunctuation(char ch)
        {
            return ch == '，' || ch == ',' || ch == '；' || ch == ';' || ch == '、' || ch == '：' || ch == ':';
        }

        private static bool IsTerminalPunctuation(char ch)
        {
            return ch == '。' || ch == '.' || ch == '！' || ch == '!' || ch == '？' || ch == '?';
        }

        /// <summary>
        /// Strips trailing whitespace, then any run of the listed ASCII and full-width marks, then
        /// whitespace again, so "文件 ，。" becomes "文件".
        /// </summary>
        private static string RemoveTrailingPunctuation(string text)
        {
            return (text ?? string.Empty).TrimEnd().TrimEnd('。', '.', '！', '!', '？', '?', '，', ',', '；', ';', '、', '：', ':').TrimEnd();
        }

        /// <summary>
        /// Turns a deserialized JSON array into a list; an object[] or any non-string enumerable is
        /// copied, while null, a string or a scalar gives an empty list.
        /// </summary>
        private static List<object> ToObjectList(object value)
        {
            if (value == null)
            {
                return new List<object>();
            }

            object[] objArray = value as object[];
            if (objArray != null)
            {
                return objArray.ToList();
            }

            var enumerable = value as IEnumerable;
            // Strings are excluded because a string is itself enumerable and would otherwise be
            // split into characters.
            if (enumerable != null && !(value is string))
            {
                return enumerable.Cast<object>().ToList();
            }

            return new List<object>();
        }

        /// <summary>
        /// Only the five exact labels are kept; the match is case-sensitive, so "major" becomes
        /// "Moderate".
        /// </summary>
        private static string NormalizeSeverity(string severity)
        {
            string value = (severity ?? "").Trim();
            if (!new[] { "Critical", "Major", "Moderate", "Minor", "Other" }.Contains(value))
            {
                return "Moderate";
            }
            return value;
        }

        /// <summary>
        /// Trims the type and replaces blank input with "Other"; the case of the text is kept.
        /// </summary>
        private static string NormalizeIssueType(string issueType)
        {
            string value = (issueType ?? "").Trim();
            return string.IsNullOrWhiteSpace(value) ? "Other" : value;
        }

        /// <summary>
        /// Lower ranks mean more severe and suit ascending sorts; "Other" and any unknown label
        /// rank last with 4.
        /// </summary>
        private static int SeverityRank(string severity)
        {
            switch (severity)
            {
                case "Critical": return 0;
                case "Major": return 1;
                case "Moderate": return 2;
                case "Minor": return 3;
                default: return 4;
            }
        }

        /// <summary>
        /// Text longer than maxLength is cut and gets an ellipsis, so the result is maxLength + 1
        /// characters long; null gives "".
        /// </summary>
        private static string Truncate(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
            {
                return text ?? "";
            }

            return text.Substring(0, maxLength) + "…";
        }

        /// <summary>
        /// Quotes a CSV field with inner quotes doubled, and turns CR and LF into spaces so each
        /// record stays on one line.
        /// </summary>
        private static string Csv(string text)
        {
            return "\"" + (text ?? "").Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " ") + "\"";
        }

        private static string Html(string text)
        {
            return WebUtility.HtmlEncode(text ?? "");
        }

        /// <summary>
        /// Builds a lowercase CSS-style token where each run of other characters becomes "-", so
        /// "Major Issue!" gives "major-issue-"; an empty result becomes "other".
        /// </summary>
        private static string HtmlAttr(string text)
        {
            string normalized = Regex.Replace((text ?? "").Trim().ToLowerInvariant(), @"[^a-z0-9_-]+", "-");
            return string.IsNullOrWhiteSpace(normalized) ? "other" : normalized;
        }

        /// <summary>
        /// Line breaks become spaces and apostrophes are written as &amp;#39;, so the value fits
        /// inside a single-quoted attribute.
        /// </summary>
        private static string HtmlAttrValue(string text)
        {
            return Html((text ?? "").Replace("\r", " ").Replace("\n", " ")).Replace("'", "&#39;");
        }

        private static string JsString(string text)
        {
            // Backslashes are escaped first so the escapes added after them are not doubled;
            // "it's" becomes it\'s for a single-quoted script string.
            return (text ?? "").Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        }
    }
}
