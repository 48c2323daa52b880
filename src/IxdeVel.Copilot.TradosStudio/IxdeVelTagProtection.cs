/*
 * Protects the tag structure of Trados segments when text is written into them, and puts
 * placeholder markers back into plain text. Capture walks a markup container into an ordered list
 * of tokens for tag pairs, placeholders, locked content and other markers, ignoring plain text.
 * ValidateOrRestore compares that list against an expected one after the target has been edited.
 * If the structure differs, or literal marker text was written, it rolls the target back to items
 * cloned earlier with CloneItems, so those clones must be taken before the edit. The string
 * methods strip [#TAGn#] / [#/TAG#] markers from candidate text, record where they sat in a
 * template, align the two plain strings by longest common subsequence and reinsert the template's
 * markers at the mapped offsets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Sdl.FileTypeSupport.Framework.BilingualApi;
using Sdl.FileTypeSupport.Framework.NativeApi;

namespace IxdeVel.Copilot.TradosStudio
{
    public static class IxdeVelTagProtection
    {
        /// <summary>
        /// Case-sensitive, and matches only complete markers: digit-numbered openers and the single
        /// closer form.
        /// </summary>
        private const string PlaceholderMarkerPattern = @"\[#TAG\d+#\]|\[#/TAG#\]";
        /// <summary>
        /// Wider than the placeholder pattern: it ignores case and also catches a bare "[[TAG"
        /// prefix, so partial or differently bracketed markers still count as leaked text.
        /// </summary>
        private static readonly Regex LiteralTagMarkerRegex = new Regex(
            @"\[#TAG\d+#\]|\[#/TAG#\]|\[\[TAG",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public static IxdeVelTagFingerprint Capture(IAbstractMarkupDataContainer container)
        {
            var tokens = new List<string>();
            AppendFingerprint(container, tokens, 0);
            return new IxdeVelTagFingerprint(tokens);
        }

        public static IAbstractMarkupDataContainer SelectExpectedTagContainer(ISegmentPair segmentPair)
        {
            if (segmentPair == null)
            {
                return null;
            }

            // The target is the reference only when it already has structural tags (as the
            // fingerprint reports). Otherwise the source's layout is the one expected.
            return Capture(segmentPair.Target).HasStructuralTags ? segmentPair.Target : segmentPair.Source;
        }

        /// <summary>
        /// Returns detached copies used as a rollback snapshot; null items are dropped, and a null
        /// container gives an empty list.
        /// </summary>
        public static List<IAbstractMarkupData> CloneItems(IAbstractMarkupDataContainer container)
        {
            var result = new List<IAbstractMarkupData>();
            if (container == null)
            {
                return result;
            }

            foreach (var item in container)
            {
                if (item != null)
                {
                    // Every item is cast to ICloneable, so the snapshot holds independent copies
                    // rather than references into the live container.
                    result.Add((IAbstractMarkupData)((ICloneable)item).Clone());
                }
            }

            return result;
        }

        public static void RestoreItems(IAbstractMarkupDataContainer container, IEnumerable<IAbstractMarkupData> rollbackItems)
        {
            if (container == null)
            {
                return;
            }

            // The container is cleared before refilling, so a null rollback list leaves it empty
            // rather than unchanged.
            container.Clear();
            foreach (var item in rollbackItems ?? Enumerable.Empty<IAbstractMarkupData>())
            {
                AddMarkupData(container, item);
            }
        }

        /// <summary>
        /// Checks run in a fixed order: a missing target fails without any restore, then literal
        /// marker text, then the fingerprint comparison. Both later failures restore the rollback
        /// items before returning false, with a description in reason.
        /// </summary>
        public static bool ValidateOrRestore(
            IxdeVelTagFingerprint expected,
            IAbstractMarkupDataContainer target,
            IEnumerable<IAbstractMarkupData> rollbackItems,
            out string reason)
        {
            reason = string.Empty;
            if (target == null)
            {
                reason = "Target container is not available.";
                return false;
            }

            // Literal markers are checked before the fingerprint because text-only changes never
            // alter the fingerprint, so leaked marker text would otherwise pass.
            if (ContainsLiteralTagMarker(target))
            {
                reason = "AI tag placeholder text would be written as literal text.";
                RestoreItems(target, rollbackItems);
                return false;
            }

            var actual = Capture(target);
            // A null expectation becomes a fingerprint built from null, so the target must then
            // match that one.
            var expectedFingerprint = expected ?? new IxdeVelTagFingerprint(null);
            if (!expectedFingerprint.SequenceEquals(actual))
            {
                reason = "Structural tag fingerprint changed. Expected=[" + expectedFingerprint.Summary(16) +
                    "], Actual=[" + actual.Summary(16) + "]";
                RestoreItems(target, rollbackItems);
                return false;
            }

            return true;
        }

        public static bool AreSourceAndTargetTagStructuresCompatible(ISegmentPair segmentPair, out string evidence)
        {
            var source = Capture(segmentPair == null ? null : segmentPair.Source);
            var target = Capture(segmentPair == null ? null : segmentPair.Target);
            if (source.SequenceEquals(target))
            {
                // The evidence text is the same in both branches; only the returned flag differs.
                evidence = "Source tags=[" + source.Summary(16) + "], target tags=[" + target.Summary(16) + "]";
                return true;
            }

            evidence = "Source tags=[" + source.Summary(16) + "], target tags=[" + target.Summary(16) + "]";
            return false;
        }

        /// <summary>
        /// Recurses into nested containers but skips the content of deletion revisions, so marker
        /// text that is only being deleted does not count.
        /// </summary>
        public static bool ContainsLiteralTagMarker(IAbstractMarkupDataContainer container)
        {
            if (container == null)
            {
                return false;
            }

            foreach (var item in container)
            {
                // A text item with null properties or null text is tested as an empty string and
                // does not match.
                if (item is IText text && LiteralTagMarkerRegex.IsMatch(text.Properties != null ? text.Properties.Text ?? string.Empty : string.Empty))
                {
                    return true;
                }

                var revision = item as IRevisionMarker;
                if (revision != null && revision.Properties != null && revision.Properties.RevisionType == RevisionType.Delete)
                {
                    continue;
                }

                var nested = item as IAbstractMarkupDataContainer;
                if (nested != null && ContainsLiteralTagMarker(nested))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool ContainsLiteralTagMarker(string text)
        {
            // Null, empty or whitespace-only input is reported as having no marker.
            return !string.IsNullOrWhiteSpace(text) && LiteralTagMarkerRegex.IsMatch(text ?? string.Empty);
        }

        public static string RemovePlaceholderMarkers(string text)
        {
            // Null and empty both return an empty string, never null.
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            return Regex.Replace(
                text,
                PlaceholderMarkerPattern,
                string.Empty);
        }

        public static bool HasPlaceholderMarkers(string text)
        {
            return !string.IsNullOrWhiteSpace(text) && Regex.IsMatch(text, PlaceholderMarkerPattern);
        }

        public static int CountPlaceholderMarkers(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0;
            }

            return Regex.Matches(text, PlaceholderMarkerPattern).Count;
        }

        public static string ReapplyTagLayoutFromBestTemplate(
            string candidateText,
            string sourceTextWithTags,
            string targetTextWithTags,
            out int restoredMarkerCount)
        {
            var sourceCount = CountPlaceholderMarkers(sourceTextWithTags);
            var targetCount = CountPlaceholderMarkers(targetTextWithTags);
            // Uses whichever side carries more placeholder markers. On a tie the target wins, e.g.
            // 2 and 2 picks the target.
            var template = targetCount >= sourceCount ? targetTextWithTags : sourceTextWithTags;
            return ReapplyTagLayoutFromTemplate(candidateText, template, out restoredMarkerCount);
        }

        /// <summary>
        /// The candidate's own markers are discarded; only the template's markers are placed back.
        /// restoredMarkerCount stays 0 when nothing is reinserted.
        /// </summary>
        public static string ReapplyTagLayoutFromTemplate(
            string candidateText,
            string templateWithTags,
            out int restoredMarkerCount)
        {
            restoredMarkerCount = 0;
            var plainCandidate = RemovePlaceholderMarkers(candidateText);
            if (!HasPlaceholderMarkers(templateWithTags))
            {
                return plainCandidate;
            }

            int plainTemplateLength;
            // Offsets are measured in the template with its markers removed, so they can be
            // compared directly with the plain template used for the alignment.
            var markerPoints = BuildTagMarkerPoints(templateWithTags, out plainTemplateLength);
            if (markerPoints.Count == 0)
            {
                return plainCandidate;
            }

            // Anchors are character pairs shared by the plain template and the plain candidate,
            // ascending in both indices, and are used to carry each offset across.
            var anchors = BuildLcsAnchorPoints(RemovePlaceholderMarkers(templateWithTags), plainCandidate);
            var tokensByOffset = new Dictionary<int, List<string>>();
            foreach (var marker in markerPoints)
            {
                var targetOffset = MapTemplateOffsetToCandidateOffset(
                    marker.PlainOffset,
                    plainTemplateLength,
                    plainCandidate.Length,
                    anchors);
                List<string> queue;
                // Markers that map to the same offset keep their template order within the queue,
                // e.g. an adjacent close and open stay close-then-open.
                if (!tokensByOffset.TryGetValue(targetOffset, out queue))
                {
                    queue = new List<string>();
                    tokensByOffset[targetOffset] = queue;
                }

                queue.Add(marker.Token);
            }

            var result = new StringBuilder();
            // Runs one step past the end so markers mapped to candidateLength are appended after
            // the last character. A token at offset i goes before character i.
            for (int i = 0; i <= plainCandidate.Length; i++)
            {
                List<string> queue;
                if (tokensByOffset.TryGetValue(i, out queue))
                {
                    foreach (var token in queue)
                    {
                        result.Append(token);
                    }
                }

                if (i < plainCandidate.Length)
                {
                    result.Append(plainCandidate[i]);
                }
            }

            restoredMarkerCount = markerPoints.Count;
            return result.ToString();
        }

        private sealed class TagMarkerPoint
        {
            public int PlainOffset;
            public string Token;
        }

        private sealed class LcsAnchorPoint
        {
            public int TemplateIndex;
            public int CandidateIndex;
        }

        /// <summary>
        /// Each point's offset is the count of non-marker characters before it. For
        /// "[#TAG1#]Hi[#/TAG#]!" the points are 0 and 2, and plainTextLength is 3.
        /// </summary>
        private static List<TagMarkerPoint> BuildTagMarkerPoints(string textWithTags, out int plainTextLength)
        {
            plainTextLength = 0;
            var points = new List<TagMarkerPoint>();
            if (string.IsNullOrWhiteSpace(textWithTags))
            {
                return points;
            }

            int lastPos = 0;
            int plainLen = 0;
            var matches = Regex.Matches(textWithTags, PlaceholderMarkerPattern);
            foreach (Match match in matches)
            {
                // Adds the text between the previous marker's end and this match; back-to-back
                // markers therefore share one offset.
                plainLen += match.Index - lastPos;
                points.Add(new TagMarkerPoint
                {
                    PlainOffset = plainLen,
                    Token = match.Value
                });
                lastPos = match.Index + match.Length;
            }

            // Adds the trailing text after the last marker; with no markers this is the whole
            // string length.
            plainTextLength = plainLen + (textWithTags.Length - lastPos);
            return points;
        }

        /// <summary>
        /// Standard longest-common-subsequence table of size (tLen+1)×(cLen+1), so time and memory
        /// grow with the product of the two lengths. Either input empty yields no anchors.
        /// </summary>
        private static List<LcsAnchorPoint> BuildLcsAnchorPoints(string templatePlain, string candidatePlain)
        {
            var anchors = new List<LcsAnchorPoint>();
            if (string.IsNullOrEmpty(templatePlain) || string.IsNullOrEmpty(candidatePlain))
            {
                return anchors;
            }

            int tLen = templatePlain.Length;
            int cLen = candidatePlain.Length;
            int[,] dp = new int[tLen + 1, cLen + 1];
            for (int i = 1; i <= tLen; i++)
            {
                for (int j = 1; j <= cLen; j++)
                {
                    if (templatePlain[i - 1] == candidatePlain[j - 1])
                    {
                        dp[i, j] = dp[i - 1, j - 1] + 1;
                    }
                    else
                    {
                        dp[i, j] = Math.Max(dp[i - 1, j], dp[i, j - 1]);
                    }
                }
            }

            int ti = tLen;
            int cj = cLen;
            while (ti > 0 && cj > 0)
            {
                if (templatePlain[ti - 1] == candidatePlain[cj - 1])
                {
                    anchors.Add(new LcsAnchorPoint
                    {
                        TemplateIndex = ti - 1,
                        CandidateIndex = cj - 1
                    });
                    ti--;
                    cj--;
                }
                else if (dp[ti - 1, cj] >= dp[ti, cj - 1])
                {
                    ti--;
                }
                else
                {
                    cj--;
                }
            }

            // Backtracking collects pairs from the end, so the list is reversed to ascending order
            // for the scan in the mapping step.
            anchors.Reverse();
            return anchors;
        }

        /// <summary>
        /// Maps an offset in the plain template to one in the plain candidate, always clamped to
        /// 0..candidateLength. An empty candidate or empty template gives 0.
        /// </summary>
        private static int MapTemplateOffsetToCandidateOffset(
            int templateOffset,
            int templateLength,
            int candidateLength,
            List<LcsAnchorPoint> anchors)
        {
            if (candidateLength <= 0)
            {
                return 0;
            }

            templateOffset = Math.Max(0, Math.Min(templateOffset, Math.Max(0, templateLength)));
            if (templateLength <= 0)
            {
                return 0;
            }

            if (anchors == null || anchors.Count == 0)
            {
                // Without anchors the offset is scaled proportionally: offset 3 of a 10-char
                // template into a 7-char candidate gives 2.1, which rounds to 2.
                var linear = (int)Math.Round((double)templateOffset * candidateLength / templateLength, MidpointRounding.AwayFromZero);
                return Math.Max(0, Math.Min(linear, candidateLength));
            }

            LcsAnchorPoint lower = null;
            LcsAnchorPoint upper = null;
            // Anchors are ascending, so lower ends as the last anchor at or before the offset and
            // upper as the first at or after it.
            foreach (var anchor in anchors)
            {
                if (anchor.TemplateIndex <= templateOffset)
                {
                    lower = anchor;
                }

                if (anchor.TemplateIndex >= templateOffset)
                {
                    upper = anchor;
                    break;
                }
            }

            int mapped;
            if (lower != null && upper != null)
            {
                if (lower.TemplateIndex == upper.TemplateIndex)
                {
                    // The offset sits exactly on an anchored character, so the marker goes just
                    // before that character's match in the candidate.
                    mapped = upper.CandidateIndex;
                }
                else
                {
                    // Between anchors the position is interpolated from just after the lower anchor's
                    // character. With anchors at template 2→4 and 6→12, offset 4 gives ratio 1/3 and maps to 7.
                    var ratio = (double)(templateOffset - lower.TemplateIndex - 1) / (upper.TemplateIndex - lower.TemplateIndex - 1);
                    mapped = (int)Math.Round(
                        lower.CandidateIndex + 1 + ratio * (upper.CandidateIndex - lower.CandidateIndex - 1),
                        MidpointRounding.AwayFromZero);
                }
            }
            else if (lower != null)
            {
                // Past the last anchor the distance from it is kept. With the last anchor at
                // template 4→candidate 4 and offset 5 (end of "Hello"), the result is 5, before
                // any extra trailing text.
                mapped = lower.CandidateIndex + (templateOffset - lower.TemplateIndex);
            }
            else if (upper != null)
            {
                // Before the first anchor the distance to it is kept, and the clamp below stops it
                // from going negative.
                mapped = upper.CandidateIndex - (upper.TemplateIndex - templateOffset);
            }
            else
            {
                mapped = (int)Math.Round((double)templateOffset * candidateLength / templateLength, MidpointRounding.AwayFromZero);
            }

            return Math.Max(0, Math.Min(mapped, candidateLength));
        }

        /// <summary>
        /// Produces tokens in document order; text contributes nothing. Depth counts only enclosing
        /// tag pairs, so a pair moved inside or outside another changes its tokens.
        /// </summary>
        private static void AppendFingerprint(IAbstractMarkupDataContainer container, List<string> tokens, int depth)
        {
            if (container == null)
            {
                return;
            }

            foreach (var item in container)
            {
                // Revision markers are handled first so they are not treated as generic
                // containers. Inserted or changed content is walked at the same depth, and
                // deletions are left out entirely.
                var revision = item as IRevisionMarker;
                if (revision != null)
                {
                    if (revision.Properties == null || revision.Properties.RevisionType != RevisionType.Delete)
                    {
                        AppendFingerprint(revision, tokens, depth);
                    }

                    continue;
                }

                // Emits an open token, the pair's children one level deeper, then a close token.
                // Ghost start or end halves are recorded, so turning a real tag into a ghost
                // counts as a change.
                var tagPair = item as ITagPair;
                if (tagPair != null)
                {
                    var id = GetTagPairId(tagPair);
                    var startKind = tagPair.IsStartTagGhost ? "ghost-start" : "start";
                    var endKind = tagPair.IsEndTagGhost ? "ghost-end" : "end";
                    tokens.Add("pair:" + id + ":" + depth.ToString(CultureInfo.InvariantCulture) + ":" + startKind);
                    AppendFingerprint(tagPair, tokens, depth + 1);
                    tokens.Add("/pair:" + id + ":" + depth.ToString(CultureInfo.InvariantCulture) + ":" + endKind);
                    continue;
                }

                var placeholder = item as IPlaceholderTag;
                if (placeholder != null)
                {
                    // The placeholder token includes its text equivalent, so changing that text
                    // changes the fingerprint.
                    var id = placeholder.Properties != null ? (placeholder.Properties.TagId.Id ?? "(no-id)") : "(no-id)";
                    var text = placeholder.Properties != null && placeholder.Properties.HasTextEquivalent
                        ? placeholder.Properties.TextEquivalent ?? string.Empty
                        : string.Empty;
                    tokens.Add("placeholder:" + id + ":" + depth.ToString(CultureInfo.InvariantCulture) + ":" + text);
                    continue;
                }

                // Locked content and other markers record only their presence and depth; their
                // contents are not walked.
                if (item is ILockedContent)
                {
                    tokens.Add("locked:" + depth.ToString(CultureInfo.InvariantCulture));
                    continue;
                }

                if (item is IOtherMarker)
                {
                    tokens.Add("other:" + depth.ToString(CultureInfo.InvariantCulture));
                    continue;
                }

                var nested = item as IAbstractMarkupDataContainer;
                if (nested != null)
                {
                    AppendFingerprint(nested, tokens, depth);
                }
            }
        }

        /// <summary>
        /// Any exception while reading the start tag properties is swallowed. Pairs without a
        /// usable id all share "(no-id)" and differ only by position and depth.
        /// </summary>
        private static string GetTagPairId(ITagPair tagPair)
        {
            if (tagPair == null)
            {
                return "(no-id)";
            }

            try
            {
                if (tagPair.StartTagProperties != null && !string.IsNullOrWhiteSpace(tagPair.StartTagProperties.TagId.Id))
                {
                    return tagPair.StartTagProperties.TagId.Id;
                }
            }
            catch
            {
            }

            return "(no-id)";
        }

        private static void AddMarkupData(IAbstractMarkupDataContainer container, IAbstractMarkupData item)
        {
            if (container == null || item == null)
            {
                // Null items and a null container are skipped silently.
                return;
            }

            container.Add(item);
        }
    }
}
