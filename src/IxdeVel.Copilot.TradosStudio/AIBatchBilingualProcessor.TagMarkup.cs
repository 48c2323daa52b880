/*
 * Turns bilingual segment content into a flat string where tags become [#TAGn#] … [#/TAG#]
 * markers, and rebuilds segment content from such strings as plain content, as one tracked
 * insertion, or from an <ins>/<del> diff. Extraction stores a cloned tag for each placeholder in a
 * dictionary, and each insertion method needs that same dictionary; a placeholder missing from it
 * is written back as literal text. The insertion methods walk the split tokens with a stack of
 * open containers, so text lands inside the tag or revision that is currently open. Other helpers
 * decide whether an AI result may be written back, and re-place tag markers onto rewritten text
 * using a longest-common-subsequence alignment of the tag-free strings.
 */
namespace IxdeVel.Copilot.TradosStudio
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Text.RegularExpressions;
    using Sdl.FileTypeSupport.Framework.BilingualApi;

    public partial class AIBatchBilingualProcessor : AbstractBilingualContentProcessor
    {
        /// <summary>
        /// A segment counts as tag-dense when source and target together hold six or more
        /// placeholder markers, for example 4 in the source and 2 in the target; a null pending
        /// segment is never dense.
        /// </summary>
        private static bool IsTagDenseSegment(PendingSegment pending)
        {
            if (pending == null) return false;

            int tagCount = IxdeVelTagProtection.CountPlaceholderMarkers(pending.SourceText)
                         + IxdeVelTagProtection.CountPlaceholderMarkers(pending.TargetText);
            return tagCount >= 6;
        }

        /// <summary>
        /// Adds estimated token counts and cost to the running totals, based only on source length.
        /// For 100 source characters: 150 input tokens, 350 counted as prompt tokens (150 + 200),
        /// 180 output tokens, and cost = 350 × input price / 1,000,000 + 180 × output price /
        /// 1,000,000. Any exception, including one from a null segment pair, is swallowed, so the
        /// caller is never interrupted.
        /// </summary>
        private void TrackSimulatedTokenUsage(string tier, ISegmentPair segmentPair)
        {
            try
            {
                string sourceText = segmentPair.Source?.ToString() ?? "";
                // Simulated token counting: 1.5 tokens per character
                int simulatedInputTokens = (int)(sourceText.Length * 1.5);
                // The input-plus-200 figure goes into both the prompt total and the cache-miss
                // total, and the input price is charged on it.
                int simulatedCachedTokens = simulatedInputTokens + 200;
                int simulatedOutputTokens = (int)(simulatedInputTokens * 1.2);

                double inputPrice = _settings.InputTokenPrice;
                double outputPrice = _settings.OutputTokenPrice;
                double cost = (simulatedCachedTokens * inputPrice / 1000000.0) + (simulatedOutputTokens * outputPrice / 1000000.0);

                _totalPromptTokens += simulatedCachedTokens;
                _totalPromptCacheMissTokens += simulatedCachedTokens;
                _totalCompletionTokens += simulatedOutputTokens;
                _totalEstimatedCost += cost;
            }
            catch { }
        }

        /// <summary>
        /// Recursively flattens a container into text with tag markers. For example, "Hello "
        /// followed by a tag pair holding "world" becomes "Hello [#TAG0#]world[#/TAG#]". tagIdMap
        /// and tagCount are passed in, so when source and target are extracted with the same map
        /// and counter, a tag with the same TagId gets the same placeholder on both sides and
        /// numbering keeps going between calls. Items of other types contribute nothing unless they
        /// are containers, whose children are flattened in place.
        /// </summary>
        private string ExtractTextAndTagsWithDict(IAbstractMarkupDataContainer container, Dictionary<string, IAbstractMarkupData> tagDict, Dictionary<string, string> tagIdMap, ref int tagCount)
        {
            string result = "";
            foreach (IAbstractMarkupData item in container)
            {
                if (item is IText txt)
                {
                    result += txt.Properties.Text;
                }
                else if (item is ITagPair tp)
                {
                    string origTagId = tp.StartTagProperties.TagId.Id;
                    string placeholder;
                    if (tagIdMap.ContainsKey(origTagId))
                        placeholder = tagIdMap[origTagId];
                    else
                    {
                        // Post-increment, so a counter that starts at 0 produces TAG0 first.
                        placeholder = $"[#TAG{tagCount++}#]";
                        tagIdMap[origTagId] = placeholder;
                    }

                    // The first clone stored under a placeholder is kept; a later tag with the
                    // same TagId, for example in the target, reuses the shell taken from the
                    // source.
                    if (!tagDict.ContainsKey(placeholder))
                    {
                        // The clone is emptied so that only the tag shell is stored. On insertion,
                        // the pair is refilled from the rewritten text between its markers, so the
                        // old inner text is not duplicated.
                        IAbstractMarkupData cloned = (IAbstractMarkupData)((ICloneable)item).Clone();
                        (cloned as IAbstractMarkupDataContainer)?.Clear();
                        tagDict[placeholder] = cloned;
                    }

                    string innerContent = ExtractTextAndTagsWithDict(tp, tagDict, tagIdMap, ref tagCount);
                    result += placeholder + innerContent + "[#/TAG#]";
                }
                else if (item is IPlaceholderTag pt)
                {
                    string origTagId = pt.TagProperties.TagId.Id;
                    string placeholder;
                    if (tagIdMap.ContainsKey(origTagId))
                        placeholder = tagIdMap[origTagId];
                    else
                    {
                        placeholder = $"[#TAG{tagCount++}#]";
                        tagIdMap[origTagId] = placeholder;
                    }

                    if (!tagDict.ContainsKey(placeholder))
                        tagDict[placeholder] = (IAbstractMarkupData)((ICloneable)item).Clone();
                    result += placeholder;
                }
                else if (item is ILockedContent || item is IOtherMarker)
                {
                    // Locked content and other markers do not go through tagIdMap, so each
                    // occurrence gets a new number even when a matching item exists on the other
                    // side.
                    string placeholder = $"[#TAG{tagCount++}#]";
                    if (!tagDict.ContainsKey(placeholder))
                        tagDict[placeholder] = (IAbstractMarkupData)((ICloneable)item).Clone();
                    // An other-marker gets a closing marker straight away. Its content stays
                    // inside the stored clone and is not written into the string.
                    result += item is IOtherMarker ? placeholder + "[#/TAG#]" : placeholder;
                }
                else if (item is IAbstractMarkupDataContainer subContainer)
                {
                    result += ExtractTextAndTagsWithDict(subContainer, tagDict, tagIdMap, ref tagCount);
                }
            }
            return result;
        }

        /// <summary>
        /// Rebuilds target content from a marked-up string. Regex.Split with a capturing group
        /// keeps the markers as tokens, so "A[#TAG0#]b[#/TAG#]" splits into "A", "[#TAG0#]", "b",
        /// "[#/TAG#]", "". A known placeholder adds a fresh clone to the current top, and if that
        /// clone is a container it is pushed so that following text goes inside it. A closing
        /// marker pops back out. Reusing a placeholder yields independent copies, because every use
        /// clones again.
        /// </summary>
        private void InsertTextWithTags(string polishedText, IAbstractMarkupDataContainer targetContainer, Dictionary<string, IAbstractMarkupData> tagDict)
        {
            // Any <cf…> or </cf> tags in the AI text are removed before splitting, so they never
            // reach the document as literal text.
            string sanitizedText = System.Text.RegularExpressions.Regex.Replace(polishedText, @"</?cf[^>]*>", "");
            string pattern = @"(\[#TAG\d+#\]|\[#/TAG#\])";
            string[] tokens = System.Text.RegularExpressions.Regex.Split(sanitizedText, pattern);

            Stack<IAbstractMarkupDataContainer> stack = new Stack<IAbstractMarkupDataContainer>();
            stack.Push(targetContainer);

            foreach (string token in tokens)
            {
                if (string.IsNullOrEmpty(token)) continue;

                if (token.StartsWith("[#TAG") && tagDict.ContainsKey(token))
                {
                    IAbstractMarkupData clonedTag = (IAbstractMarkupData)((ICloneable)tagDict[token]).Clone();
                    AddMarkupData(stack.Peek(), clonedTag);
                    if (clonedTag is IAbstractMarkupDataContainer subContainer)
                        stack.Push(subContainer);
                }
                else if (token == "[#/TAG#]")
                {
                    // The root container is never popped. Surplus closing markers are ignored
                    // instead of emptying the stack, which would make the next Peek throw.
                    if (stack.Count > 1)
                        stack.Pop();
                }
                else
                {
                    var txtProperties = base.ItemFactory.PropertiesFactory.CreateTextProperties(token);
                    AddMarkupData(stack.Peek(), base.ItemFactory.CreateText(txtProperties));
                }
            }
        }

        /// <summary>
        /// Returns true with a localized reason (an English and a Chinese text) when the AI result
        /// must not replace the target. The checks run in order and the first one that matches
        /// supplies the reason: a TagId shared across the segment boundary, serialized structural
        /// markup in the original source or target, then structural markup in the polished text.
        /// When nothing matches, the reason is empty.
        /// </summary>
        private static bool ShouldSkipAIPolishWriteback(
            ISegmentPair segmentPair,
            string sourceText,
            string targetText,
            string polishedText,
            out string reason)
        {
            if (HasTagIdReusedAcrossSegmentBoundary(segmentPair))
            {
                reason = Localize("A tag ID is reused inside and outside the segment; preserving the original target to avoid corrupting the SDLXLIFF structure.",
                    "句段内标签与句段外标签复用同一 TagId，保留原译文以避免破坏 SDLXLIFF 结构");
                return true;
            }

            if (ContainsSerializedSdlXliffMarkup(sourceText) || ContainsSerializedSdlXliffMarkup(targetText))
            {
                reason = Localize("Serialized SDLXLIFF structural markup was detected in the original segment; preserving the original target.",
                    "原句段中检测到序列化 SDLXLIFF 结构标记，保留原译文");
                return true;
            }

            if (ContainsSerializedSdlXliffMarkup(polishedText))
            {
                reason = Localize("SDLXLIFF structural markup was detected in the AI result; write-back rejected.",
                    "AI 结果中检测到 SDLXLIFF 结构标记，拒绝写回");
                return true;
            }

            reason = string.Empty;
            return false;
        }

        /// <summary>
        /// A target is treated as empty when what RemovePlaceholderMarkers leaves is null, empty or
        /// whitespace, so a target made only of tags counts as empty.
        /// </summary>
        private static bool IsPlainTargetEmpty(string text)
        {
            return string.IsNullOrWhiteSpace(IxdeVelTagProtection.RemovePlaceholderMarkers(text));
        }

        /// <summary>
        /// Null or whitespace text never counts as containing markup, and the regex is not run on
        /// it.
        /// </summary>
        private static bool ContainsSerializedSdlXliffMarkup(string text)
        {
            return !string.IsNullOrWhiteSpace(text)
                && SerializedSdlXliffMarkupRegex.IsMatch(text);
        }

        /// <summary>
        /// Either the source or the target is enough to trigger. A null pair passes null to both
        /// checks, so it yields false.
        /// </summary>
        private static bool HasTagIdReusedAcrossSegmentBoundary(ISegmentPair segmentPair)
        {
            return HasTagIdReusedAcrossSegmentBoundary(segmentPair?.Source)
                || HasTagIdReusedAcrossSegmentBoundary(segmentPair?.Target);
        }

        /// <summary>
        /// Collects the TagIds inside the segment, then scans every item in the parent's
        /// AllSubItems that lies outside the segment. A matching TagId outside the segment returns
        /// true. A segment with no parent or no tags returns false without scanning.
        /// </summary>
        private static bool HasTagIdReusedAcrossSegmentBoundary(ISegment segment)
        {
            if (segment == null)
            {
                return false;
            }

            IAbstractMarkupData segmentItem = segment;
            if (segmentItem.Parent == null)
            {
                return false;
            }

            HashSet<string> segmentTagIds = CollectTagIds(segment);
            if (segmentTagIds.Count == 0)
            {
                return false;
            }

            IEnumerable<IAbstractMarkupData> paragraphItems = segmentItem.Parent.AllSubItems;
            foreach (IAbstractMarkupData paragraphItem in paragraphItems)
            {
                // IsInsideContainer compares references up the parent chain, so the segment itself
                // and everything nested in it are skipped, and only items outside the segment are
                // compared.
                if (paragraphItem == null || IsInsideContainer(paragraphItem, segmentItem))
                {
                    continue;
                }

                string paragraphTagId = TryGetTagId(paragraphItem);
                if (!string.IsNullOrWhiteSpace(paragraphTagId) && segmentTagIds.Contains(paragraphTagId))
                {
                    return true;
                }
            }

            return false;
        }

        private static HashSet<string> CollectTagIds(IAbstractMarkupDataContainer container)
        {
            // Ordinal comparison makes TagId matching exact and case-sensitive.
            HashSet<string> tagIds = new HashSet<string>(StringComparer.Ordinal);
            if (container == null)
            {
                return tagIds;
            }

            foreach (IAbstractMarkupData item in container.AllSubItems)
            {
                string tagId = TryGetTagId(item);
                if (!string.IsNullOrWhiteSpace(tagId))
                {
                    tagIds.Add(tagId);
                }
            }

            return tagIds;
        }

        /// <summary>
        /// Walks Parent links upward from the item. The item counts as inside when it is the
        /// container itself or when any ancestor is the container by reference.
        /// </summary>
        private static bool IsInsideContainer(IAbstractMarkupData item, IAbstractMarkupData container)
        {
            IAbstractMarkupData current = item;
            while (current != null)
            {
                if (ReferenceEquals(current, container))
                {
                    return true;
                }

                // A parent that is not an IAbstractMarkupData turns into null through the 'as'
                // cast, which ends the walk with false.
                current = current.Parent as IAbstractMarkupData;
            }

            return false;
        }

        /// <summary>
        /// Returns the start-tag ID of a tag pair, falling back to its TagProperties ID when that
        /// is blank, or the ID of a placeholder tag. Every other item type, and any exception,
        /// gives an empty string, which callers skip as blank.
        /// </summary>
        private static string TryGetTagId(IAbstractMarkupData item)
        {
            try
            {
                if (item is ITagPair tagPair)
                {
                    string startTagId = tagPair.StartTagProperties?.TagId.Id;
                    if (string.IsNullOrWhiteSpace(startTagId))
                    {
                        startTagId = tagPair.TagProperties?.TagId.Id;
                    }

                    return startTagId;
                }

                if (item is IPlaceholderTag placeholder)
                {
                    return placeholder.TagProperties?.TagId.Id;
                }
            }
            catch
            {
                return string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Works like InsertTextWithTags, but everything is wrapped in one insert revision. The
        /// revision marker, stamped with the given author and the current local time, is added to
        /// the target container and pushed before any token is processed, so all text and tags
        /// become its children.
        /// </summary>
        private void InsertTextWithRevision(string polishedText, IAbstractMarkupDataContainer targetContainer, string revisionAuthor, Dictionary<string, IAbstractMarkupData> tagDict)
        {
            var factory = base.ItemFactory;

            string sanitizedText = System.Text.RegularExpressions.Regex.Replace(polishedText, @"</?cf[^>]*>", "");
            string pattern = @"(\[#TAG\d+#\]|\[#/TAG#\])";
            string[] tokens = System.Text.RegularExpressions.Regex.Split(sanitizedText, pattern);

            Stack<IAbstractMarkupDataContainer> stack = new Stack<IAbstractMarkupDataContainer>();
            stack.Push(targetContainer);

            var properties = factory.PropertiesFactory.CreateRevisionProperties(RevisionType.Insert);
            properties.Author = revisionAuthor;
            properties.Date = DateTime.Now;
            IRevisionMarker revisionMarker = factory.CreateRevision(properties);

            AddMarkupData(stack.Peek(), revisionMarker);
            stack.Push(revisionMarker);

            foreach (string token in tokens)
            {
                if (string.IsNullOrEmpty(token)) continue;

                if (token.StartsWith("[#TAG") && tagDict.ContainsKey(token))
                {
                    IAbstractMarkupData clonedTag = (IAbstractMarkupData)((ICloneable)tagDict[token]).Clone();
                    AddMarkupData(stack.Peek(), clonedTag);
                    if (clonedTag is IAbstractMarkupDataContainer subContainer)
                        stack.Push(subContainer);
                }
                else if (token == "[#/TAG#]")
                {
                    // The revision marker sits directly above the root, so refusing to pop it
                    // keeps surplus closing markers from moving later text outside the tracked
                    // insertion.
                    if (stack.Count > 1 && !(stack.Peek() is IRevisionMarker))
                        stack.Pop();
                }
                else
                {
                    var txtProperties = factory.PropertiesFactory.CreateTextProperties(token);
                    AddMarkupData(stack.Peek(), factory.CreateText(txtProperties));
                }
            }

            if (stack.Count > 1 && stack.Peek() is IRevisionMarker)
            {
                stack.Pop();
            }
        }

        /// <summary>
        /// Rebuilds content from a diff string in which &lt;ins&gt;…&lt;/ins&gt; and
        /// &lt;del&gt;…&lt;/del&gt; wrap changed spans. For example,
        /// "a&lt;del&gt;b&lt;/del&gt;&lt;ins&gt;c&lt;/ins&gt;" yields the text "a", then a delete
        /// revision holding "b", then an insert revision holding "c". Each opening diff tag creates
        /// a new revision marker nested in whatever is open, and tag markers work as in
        /// InsertTextWithTags. Unlike the other insert methods, &lt;cf&gt; tags are not stripped
        /// here.
        /// </summary>
        private void InsertTextWithDiffRevision(string diffString, IAbstractMarkupDataContainer targetContainer, string revisionAuthor, Dictionary<string, IAbstractMarkupData> tagDict)
        {
            var factory = base.ItemFactory;
            string pattern = @"(<ins>|</ins>|<del>|</del>|\[#TAG\d+#\]|\[#/TAG#\])";
            string[] tokens = System.Text.RegularExpressions.Regex.Split(diffString, pattern);

            Stack<IAbstractMarkupDataContainer> stack = new Stack<IAbstractMarkupDataContainer>();
            stack.Push(targetContainer);

            foreach (string token in tokens)
            {
                if (string.IsNullOrEmpty(token)) continue;

                if (token == "<ins>")
                {
                    var properties = factory.PropertiesFactory.CreateRevisionProperties(RevisionType.Insert);
                    properties.Author = revisionAuthor;
                    properties.Date = DateTime.Now;
                    IRevisionMarker revisionMarker = factory.CreateRevision(properties);

                    AddMarkupData(stack.Peek(), revisionMarker);
                    stack.Push(revisionMarker);
                }
                else if (token == "</ins>")
                {
                    // A revision closes only when it is on top. If a tag opened inside the
                    // revision is still open, </ins> is ignored and the text that follows stays
                    // inside that tag.
                    if (stack.Count > 1 && stack.Peek() is IRevisionMarker)
                    {
                        stack.Pop();
                    }
                }
                else if (token == "<del>")
                {
                    var properties = factory.PropertiesFactory.CreateRevisionProperties(RevisionType.Delete);
                    properties.Author = revisionAuthor;
                    properties.Date = DateTime.Now;
                    IRevisionMarker revisionMarker = factory.CreateRevision(properties);

                    AddMarkupData(stack.Peek(), revisionMarker);
                    stack.Push(revisionMarker);
                }
                else if (token == "</del>")
                {
                    if (stack.Count > 1 && stack.Peek() is IRevisionMarker)
                    {
                        stack.Pop();
                    }
                }
                else if (token.StartsWith("[#TAG") && tagDict.ContainsKey(token))
                {
                    IAbstractMarkupData clonedTag = (IAbstractMarkupData)((ICloneable)tagDict[token]).Clone();
                    AddMarkupData(stack.Peek(), clonedTag);
                    if (clonedTag is IAbstractMarkupDataContainer subContainer)
                        stack.Push(subContainer);
                }
                else if (token == "[#/TAG#]")
                {
                    // A tag's closing marker never pops a revision marker, so an unbalanced
                    // [#/TAG#] cannot end an insertion or deletion early.
                    if (stack.Count > 1 && stack.Peek() != null && !(stack.Peek() is IRevisionMarker))
                        stack.Pop();
                }
                else
                {
                    var txtProperties = factory.PropertiesFactory.CreateTextProperties(token);
                    AddMarkupData(stack.Peek(), factory.CreateText(txtProperties));
                }
            }
        }

        /// <summary>
        /// A null container or a null item is skipped without error.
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
        /// Delegates to IxdeVelTagProtection. The out argument overwrites supplementedTagCount, so
        /// the value passed in is ignored.
        /// </summary>
        private string EnsureTagPlaceholders(string polishedContent, string sourceText, string targetText, ref int supplementedTagCount)
        {
            return IxdeVelTagProtection.ReapplyTagLayoutFromBestTemplate(
                polishedContent,
                sourceText,
                targetText,
                out supplementedTagCount);
        }

        /// <summary>
        /// Moves a template's tag markers onto rewritten text. Markers are stripped from both
        /// strings, the tag-free texts are aligned by LCS, each marker's plain-text offset is
        /// mapped across, and the string is rebuilt by interleaving. Template "[#TAG0#]Hi[#/TAG#]
        /// there" with polished "Hi you" gives "[#TAG0#]Hi[#/TAG#] you". Any markers already in the
        /// polished text are dropped, and a template with no markers returns the polished text
        /// unchanged.
        /// </summary>
        private static string ReapplyTagLayoutFromTemplate(string polishedContent, string templateWithTags)
        {
            int templatePlainLength;
            List<TagMarkerPoint> tagMarkers = BuildTagMarkerPoints(templateWithTags, out templatePlainLength);
            if (tagMarkers.Count == 0)
            {
                return polishedContent;
            }

            string templatePlain = RemoveAllTagMarkers(templateWithTags);
            string polishedPlain = RemoveAllTagMarkers(polishedContent);
            List<LcsAnchorPoint> anchors = BuildLcsAnchorPoints(templatePlain, polishedPlain);

            Dictionary<int, List<string>> insertionsByOffset = new Dictionary<int, List<string>>();
            foreach (TagMarkerPoint marker in tagMarkers)
            {
                int mappedOffset = MapTemplateOffsetToPolishedOffset(marker.PlainOffset, templatePlainLength, polishedPlain.Length, anchors);
                List<string> bucket;
                if (!insertionsByOffset.TryGetValue(mappedOffset, out bucket))
                {
                    bucket = new List<string>();
                    insertionsByOffset[mappedOffset] = bucket;
                }

                // Markers mapped to the same offset keep their template order, so an opening
                // marker followed by a closing one at the same spot stays in that order.
                bucket.Add(marker.Token);
            }

            StringBuilder rebuilt = new StringBuilder();
            // The loop runs up to and including Length, so markers mapped past the last character
            // are appended at the end.
            for (int offset = 0; offset <= polishedPlain.Length; offset++)
            {
                List<string> markersAtOffset;
                if (insertionsByOffset.TryGetValue(offset, out markersAtOffset))
                {
                    foreach (string token in markersAtOffset)
                    {
                        rebuilt.Append(token);
                    }
                }

                if (offset < polishedPlain.Length)
                {
                    rebuilt.Append(polishedPlain[offset]);
                }
            }

            return rebuilt.ToString();
        }

        /// <summary>
        /// Standard LCS table with O(n × m) time and memory; two 2000-character strings need a 2001
        /// × 2001 int array. Backtracking from the bottom-right corner collects matched character
        /// index pairs, which come out in descending order and are reversed so that both indices
        /// ascend. An empty string on either side gives no anchors.
        /// </summary>
        private static List<LcsAnchorPoint> BuildLcsAnchorPoints(string templatePlain, string polishedPlain)
        {
            List<LcsAnchorPoint> anchors = new List<LcsAnchorPoint>();
            if (string.IsNullOrEmpty(templatePlain) || string.IsNullOrEmpty(polishedPlain))
            {
                return anchors;
            }

            int n = templatePlain.Length;
            int m = polishedPlain.Length;
            int[,] dp = new int[n + 1, m + 1];

            for (int i = 1; i <= n; i++)
            {
                for (int j = 1; j <= m; j++)
                {
                    if (templatePlain[i - 1] == polishedPlain[j - 1])
                    {
                        dp[i, j] = dp[i - 1, j - 1] + 1;
                    }
                    else
                    {
                        dp[i, j] = Math.Max(dp[i - 1, j], dp[i, j - 1]);
                    }
                }
            }

            int x = n;
            int y = m;
            while (x > 0 && y > 0)
            {
                if (templatePlain[x - 1] == polishedPlain[y - 1])
                {
                    anchors.Add(new LcsAnchorPoint
                    {
                        TemplateIndex = x - 1,
                        PolishedIndex = y - 1
                    });
                    x--;
                    y--;
                }
                else if (dp[x - 1, y] >= dp[x, y - 1])
                {
                    x--;
                }
                else
                {
                    y--;
                }
            }

            anchors.Reverse();
            return anchors;
        }

        /// <summary>
        /// Maps a gap position in the template to one in the polished text. It uses the last anchor
        /// at or before the offset and the first at or after it, interpolating linearly between
        /// them. With anchors 2→5 and 6→13, offset 4 gives ratio 0.5 and 5 + 0.5 × 8 = 9. The
        /// result is always clamped to 0..polishedLength.
        /// </summary>
        private static int MapTemplateOffsetToPolishedOffset(
            int templateOffset,
            int templateLength,
            int polishedLength,
            List<LcsAnchorPoint> anchors)
        {
            if (polishedLength <= 0)
            {
                return 0;
            }

            // Clamps the offset into 0..templateLength before any lookup.
            templateOffset = Math.Max(0, Math.Min(templateOffset, Math.Max(0, templateLength)));
            if (templateLength <= 0)
            {
                return 0;
            }

            if (anchors == null || anchors.Count == 0)
            {
                // With no anchors, the offset is scaled proportionally. For offset 3 in a template
                // of 10 and polished length 7: 3 × 7 / 10 = 2.1, which rounds to 2.
                int fallback = (int)Math.Round(templateOffset * (double)polishedLength / templateLength, MidpointRounding.AwayFromZero);
                return Math.Max(0, Math.Min(fallback, polishedLength));
            }

            LcsAnchorPoint left = null;
            LcsAnchorPoint right = null;
            foreach (LcsAnchorPoint anchor in anchors)
            {
                if (anchor.TemplateIndex <= templateOffset)
                {
                    left = anchor;
                }

                if (anchor.TemplateIndex >= templateOffset)
                {
                    right = anchor;
                    break;
                }
            }

            int mapped;
            if (left != null && right != null)
            {
                if (left.TemplateIndex == right.TemplateIndex)
                {
                    mapped = right.PolishedIndex;
                }
                else
                {
                    double ratio = (templateOffset - left.TemplateIndex) / (double)(right.TemplateIndex - left.TemplateIndex);
                    mapped = (int)Math.Round(left.PolishedIndex + ratio * (right.PolishedIndex - left.PolishedIndex), MidpointRounding.AwayFromZero);
                }
            }
            else if (left != null)
            {
                // Past the last anchor, the marker keeps the same distance from it. For anchor
                // 8→10 and offset 11 the result is 13, before clamping.
                mapped = left.PolishedIndex + (templateOffset - left.TemplateIndex);
            }
            else if (right != null)
            {
                mapped = right.PolishedIndex - (right.TemplateIndex - templateOffset);
            }
            else
            {
                mapped = (int)Math.Round(templateOffset * (double)polishedLength / templateLength, MidpointRounding.AwayFromZero);
            }

            return Math.Max(0, Math.Min(mapped, polishedLength));
        }

        /// <summary>
        /// Records each marker's position in the tag-free text by adding up the plain characters
        /// before it, so consecutive markers share one offset. "a[#TAG0#]bc[#/TAG#]d" gives markers
        /// at 1 and 3 and a plain length of 4. Null or whitespace-only input gives no markers and a
        /// length of 0.
        /// </summary>
        private static List<TagMarkerPoint> BuildTagMarkerPoints(string textWithTags, out int plainTextLength)
        {
            List<TagMarkerPoint> markers = new List<TagMarkerPoint>();
            plainTextLength = 0;
            if (string.IsNullOrWhiteSpace(textWithTags))
            {
                return markers;
            }

            int sourceIndex = 0;
            int plainOffset = 0;
            MatchCollection matches = Regex.Matches(textWithTags, @"\[#TAG\d+#\]|\[#/TAG#\]");
            foreach (Match match in matches)
            {
                int gap = match.Index - sourceIndex;
                plainOffset += gap;
                markers.Add(new TagMarkerPoint
                {
                    PlainOffset = plainOffset,
                    Token = match.Value
                });

                sourceIndex = match.Index + match.Length;
            }

            plainTextLength = plainOffset + (textWithTags.Length - sourceIndex);
            return markers;
        }

        /// <summary>
        /// Returns only the opening placeholders, in order of appearance and with duplicates kept;
        /// closing markers are left out.
        /// </summary>
        private static List<string> ExtractTagPlaceholders(string text)
        {
            List<string> tags = new List<string>();
            if (string.IsNullOrWhiteSpace(text))
            {
                return tags;
            }

            MatchCollection matches = Regex.Matches(text, @"\[#TAG\d+#\]");
            foreach (Match match in matches)
            {
                if (!string.IsNullOrEmpty(match.Value))
                {
                    tags.Add(match.Value);
                }
            }

            return tags;
        }

        private static bool HasAnyTagMarkers(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            return Regex.IsMatch(text, @"\[#TAG\d+#\]|\[#/TAG#\]");
        }

        /// <summary>
        /// Counts opening and closing markers together; null or whitespace input counts 0.
        /// </summary>
        private static int CountAllTagMarkers(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0;
            }

            return Regex.Matches(text, @"\[#TAG\d+#\]|\[#/TAG#\]").Count;
        }

        /// <summary>
        /// Null or whitespace-only input returns an empty string rather than the original
        /// whitespace.
        /// </summary>
        private static string RemoveAllTagMarkers(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            return Regex.Replace(text, @"\[#TAG\d+#\]|\[#/TAG#\]", "");
        }

        private static int CountClosingTagMarkers(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0;
            }

            return Regex.Matches(text, @"\[#/TAG#\]").Count;
        }

        /// <summary>
        /// Splits text into markers, ASCII word runs, whitespace runs, or single other characters.
        /// "Hi, [#TAG0#]x" becomes "Hi", ",", " ", "[#TAG0#]", "x". Markers come first in the
        /// alternation, so they are never broken into single characters. Singleline lets '.' match
        /// any leftover character, so the tokens joined together reproduce the input, and each
        /// non-ASCII letter becomes its own token.
        /// </summary>
        private List<string> Tokenize(string text)
        {
            List<string> tokens = new List<string>();
            if (string.IsNullOrEmpty(text)) return tokens;

            string pattern = @"(\[#TAG\d+#\]|\[#/TAG#\]|[a-zA-Z0-9_]+|\s+|.)";
            MatchCollection matches = Regex.Matches(text, pattern, RegexOptions.Singleline);
            foreach (Match match in matches)
            {
                if (!string.IsNullOrEmpty(match.Value))
                    tokens.Add(match.Value);
            }
            return tokens;
        }
    }
}
