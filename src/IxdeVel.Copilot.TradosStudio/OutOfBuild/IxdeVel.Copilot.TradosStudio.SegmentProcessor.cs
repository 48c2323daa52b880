/*
 * Builds an HTML-marked word diff of two texts. Both are tokenized, and a
 * longest-common-subsequence table is filled. The table is traced back from the end into equal,
 * inserted and deleted tokens. Runs of one change type are then wrapped in ins or del. Tag
 * placeholder tokens are written bare and close any open wrapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.Core;
using Sdl.FileTypeSupport.Framework.Core.Utilities.InlineElementFormat;
using System.Web.Script.Serialization;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class SegmentProcessor
    {
        private string GenerateDiffString(string oldText, string newText)
        {
            var oldWords = Tokenize(oldText);
            var newWords = Tokenize(newText);

            // dp[i, j] is the LCS length of the first i old tokens and the first j new tokens; row
            // and column zero stay 0 as the base case.
            var dp = new int[oldWords.Count + 1, newWords.Count + 1];

            // 1. 构建 LCS 得分表
            for (int i = 0; i < oldWords.Count; i++)
            {
                for (int j = 0; j < newWords.Count; j++)
                {
                    // Two whitespace-only tokens count as equal even when they differ, for example
                    // " " and "  ", so spacing changes alone are not marked.
                    bool match = oldWords[i] == newWords[j] || (string.IsNullOrWhiteSpace(oldWords[i]) && string.IsNullOrWhiteSpace(newWords[j]));
                    dp[i + 1, j + 1] = match ? dp[i, j] + 1 : Math.Max(dp[i + 1, j], dp[i, j + 1]);
                }
            }

            // 2. 反向回溯获取 Diff 列表
            var diffList = new List<DiffItem>();
            int x = oldWords.Count, y = newWords.Count;

            while (x > 0 || y > 0)
            {
                bool isMatch = false;
                if (x > 0 && y > 0)
                {
                    // This must be the same rule as the table's match test, or the traceback would
                    // disagree with the scores.
                    isMatch = oldWords[x - 1] == newWords[y - 1] || (string.IsNullOrWhiteSpace(oldWords[x - 1]) && string.IsNullOrWhiteSpace(newWords[y - 1]));
                }

                if (isMatch)
                {
                    // For matched whitespace tokens the old token's text is the one kept.
                    diffList.Add(new DiffItem { Type = DiffType.Equal, Text = oldWords[x - 1] });
                    x--; y--;
                }
                else if (y > 0 && (x == 0 || dp[x, y - 1] >= dp[x - 1, y]))
                {
                    // On a score tie the insertion is taken first going backwards, so old "a"
                    // against new "b" yields delete a then insert b after reversal, giving
                    // <del>a</del><ins>b</ins>.
                    diffList.Add(new DiffItem { Type = DiffType.Insert, Text = newWords[y - 1] });
                    y--;
                }
                else if (x > 0 && (y == 0 || dp[x, y - 1] < dp[x - 1, y]))
                {
                    diffList.Add(new DiffItem { Type = DiffType.Delete, Text = oldWords[x - 1] });
                    x--;
                }
            }
            // The traceback collects from the end, so reversing restores reading order.
            diffList.Reverse();

            // 3. 构造 HTML 字符串 (TAG 占位符单独处理)
            StringBuilder htmlBuilder = new StringBuilder();
            DiffType? lastType = null;

            foreach (var item in diffList)
            {
                // 如果 Token 是标签占位符，直接输出，不包裹 ins/del 标签
                if (item.Text.StartsWith("[#TAG") || item.Text == "[#/TAG#]")
                {
                    // 关闭之前的自定义修饰符
                    if (lastType == DiffType.Insert) htmlBuilder.Append("</ins>");
                    else if (lastType == DiffType.Delete) htmlBuilder.Append("</del>");
                    lastType = null; // 重置，此后遇到普通文字会重新开启标签

                    // Placeholders are emitted whether inserted, deleted or equal, so a removed
                    // tag still appears in the output.
                    htmlBuilder.Append(item.Text);
                }
                else
                {
                    // 正常文本逻辑：闭合与开启自定义 ins/del
                    if (item.Type != lastType)
                    {
                        if (lastType == DiffType.Insert) htmlBuilder.Append("</ins>");
                        else if (lastType == DiffType.Delete) htmlBuilder.Append("</del>");

                        if (item.Type == DiffType.Insert) htmlBuilder.Append("<ins>");
                        else if (item.Type == DiffType.Delete) htmlBuilder.Append("<del>");

                        // Equal sets lastType too but opens no wrapper.
                        lastType = item.Type;
                    }
                    htmlBuilder.Append(item.Text);
                }
            }

            // Closes the last open run.
            if (lastType == DiffType.Insert) htmlBuilder.Append("</ins>");
            else if (lastType == DiffType.Delete) htmlBuilder.Append("</del>");

            return htmlBuilder.ToString();
        }
    }
}
