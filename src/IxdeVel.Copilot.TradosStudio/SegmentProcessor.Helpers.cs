/*
 * Builds an inline markup diff of two segment texts for the SegmentProcessor class.
 * GenerateDiffString splits both texts with Tokenize and fills a longest-common-subsequence table
 * over the tokens. It then walks that table back from the ends to list equal, inserted and deleted
 * tokens. The reversed list is rendered as one string, with runs of inserted or deleted tokens
 * wrapped in ins and del elements and tag-marker tokens kept outside them.
 */
using Sdl.Core.Globalization;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.ProjectAutomation.Core;
using Sdl.ProjectAutomation.FileBased;
using Sdl.Terminology.TerminologyProvider.Core;
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class SegmentProcessor
    {
        private string GenerateDiffString(string oldText, string newText)
        {
            List<string> oldTokens = Tokenize(oldText);
            List<string> newTokens = Tokenize(newText);

            // lcs[i, j] holds the common-subsequence length of the first i old and first j new
            // tokens, and row and column zero stay 0 as the base case.
            int[,] lcs = new int[oldTokens.Count + 1, newTokens.Count + 1];
            for (int i = 0; i < oldTokens.Count; i++)
            {
                for (int j = 0; j < newTokens.Count; j++)
                {
                    // Even if it's whitespace, we want to keep it if it's matching
                    bool isMatch = oldTokens[i] == newTokens[j] || (string.IsNullOrWhiteSpace(oldTokens[i]) && string.IsNullOrWhiteSpace(newTokens[j]));
                    // Any two whitespace tokens count as a match, so a changed run of spacing is
                    // not marked as an edit.
                    lcs[i + 1, j + 1] = isMatch ? lcs[i, j] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
                }
            }

            List<DiffItem> tempDiff = new List<DiffItem>();
            int a = oldTokens.Count;
            int b = newTokens.Count;

            while (a > 0 || b > 0)
            {
                bool isMatch = false;
                if (a > 0 && b > 0)
                {
                    isMatch = oldTokens[a - 1] == newTokens[b - 1] || (string.IsNullOrWhiteSpace(oldTokens[a - 1]) && string.IsNullOrWhiteSpace(newTokens[b - 1]));
                }

                if (isMatch)
                {
                    // An equal token keeps the old text, so matched whitespace is output with the
                    // old spacing.
                    tempDiff.Add(new DiffItem { Type = DiffType.Equal, Text = oldTokens[a - 1] });
                    a--; b--;
                }
                else
                {
                    // On a tie the insertion is taken first, and because the list is built
                    // backwards, deletions end up before insertions: old "cat" and new "dog" give
                    // <del>cat</del><ins>dog</ins>.
                    if (b > 0 && (a == 0 || lcs[a, b - 1] >= lcs[a - 1, b]))
                    {
                        tempDiff.Add(new DiffItem { Type = DiffType.Insert, Text = newTokens[b - 1] });
                        b--;
                    }
                    else if (a > 0 && (b == 0 || lcs[a, b - 1] < lcs[a - 1, b]))
                    {
                        tempDiff.Add(new DiffItem { Type = DiffType.Delete, Text = oldTokens[a - 1] });
                        a--;
                    }
                }
            }

            tempDiff.Reverse();

            StringBuilder cleanResult = new StringBuilder();
            DiffType? prevType = null;

            foreach (var item in tempDiff)
            {
                // A tag marker closes any open span and resets prevType, so the marker sits
                // outside ins and del whatever its diff type, and the next change reopens a span.
                if (item.Text.StartsWith("[#TAG") || item.Text == "[#/TAG#]")
                {
                    if (prevType == DiffType.Insert) cleanResult.Append("</ins>");
                    else if (prevType == DiffType.Delete) cleanResult.Append("</del>");
                    prevType = null;

                    cleanResult.Append(item.Text);
                    continue;
                }

                if (item.Type != prevType)
                {
                    if (prevType == DiffType.Insert) cleanResult.Append("</ins>");
                    else if (prevType == DiffType.Delete) cleanResult.Append("</del>");

                    if (item.Type == DiffType.Insert) cleanResult.Append("<ins>");
                    else if (item.Type == DiffType.Delete) cleanResult.Append("<del>");

                    prevType = item.Type;
                }

                cleanResult.Append(item.Text);
            }

            // Closes a span still open after the last token.
            if (prevType == DiffType.Insert) cleanResult.Append("</ins>");
            else if (prevType == DiffType.Delete) cleanResult.Append("</del>");

            return cleanResult.ToString();
        }
    }
}
