/*
 * Checks and restores numbered inline tag markers such as <1>, </1> and <2/> when a segment's text
 * is edited against a native template that holds them. TryPrepareCandidateWithTemplateMarkers is
 * the entry point. It compares the ordered write signatures of template and edit, where each
 * signature entry is an anchor number plus a start, end or standalone kind. When they differ, it
 * tries up to three recoveries in turn and accepts the first whose result has exactly the
 * template's signature. The recoveries are: projecting a marker-free edit onto the template's
 * markers through a character alignment of review texts; swapping visible text equivalents back
 * into their markers; and wrapping paired tags around their unchanged inner text. Every method is
 * static and stateless, sharing only the two compiled regular expressions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    internal static class TmCleanerNativeTagTextService
    {
        /// <summary>
        /// Pairs a start or standalone marker, exactly as found in the template, with its
        /// HTML-decoded text equivalent; only markers with a non-empty equivalent are kept.
        /// </summary>
        private sealed class TextEquivalentMarker
        {
            public string Marker { get; set; }
            public string TextEquivalent { get; set; }
        }

        /// <summary>
        /// One start/end marker pair from the template. The plain indexes are offsets into the
        /// template text with every marker removed, and InnerText, filled in after all markers are
        /// read, is the plain text between them.
        /// </summary>
        private sealed class TagRecoverySpan
        {
            public string StartMarker { get; set; }
            public string EndMarker { get; set; }
            public int StartPlainIndex { get; set; }
            public int EndPlainIndex { get; set; }
            public string InnerText { get; set; }
        }

        /// <summary>
        /// A start marker still waiting for its end marker, with the plain-text offset where it
        /// stood.
        /// </summary>
        private sealed class TagRecoveryStart
        {
            public string Marker { get; set; }
            public int PlainIndex { get; set; }
        }

        /// <summary>
        /// Records where a template marker falls in the review text: Index is its 1-based position
        /// among all markers, ReviewStart its offset there, and ReviewLength the length of the text
        /// equivalent it was shown as, or zero when it had none.
        /// </summary>
        private sealed class NativeMarkerProjection
        {
            public int Index { get; set; }
            public string Marker { get; set; }
            public int ReviewStart { get; set; }
            public int ReviewLength { get; set; }
            public string TextEquivalent { get; set; }
        }

        /// <summary>
        /// A pending edit on the candidate: remove Length characters at Start (the marker's visible
        /// equivalent, if any) and insert Marker there.
        /// </summary>
        private sealed class NativeMarkerProjectionOperation
        {
            public int Index { get; set; }
            public string Marker { get; set; }
            public int Start { get; set; }
            public int Length { get; set; }
        }

        /// <summary>
        /// One matched character pair from an alignment: the character at OriginalIndex in the
        /// template review text equals the one at CandidateIndex in the edit, and lists of these
        /// are kept rising in both indexes.
        /// </summary>
        private sealed class NativeTextAnchorPoint
        {
            public int OriginalIndex { get; set; }
            public int CandidateIndex { get; set; }
        }

        /// <summary>
        /// Matches a numbered marker: an opening angle bracket, an optional slash, a number from 1
        /// upward with no leading zero, then a space, slash or closing bracket and the rest up to
        /// the first '&gt;'. So '&lt;1&gt;', '&lt;/12&gt;' and '&lt;3 id="a"/&gt;' match, while
        /// '&lt;0&gt;', '&lt;01&gt;' and '&lt;b&gt;' do not.
        /// </summary>
        private static readonly Regex TradosTagMarkerRegex =
            new Regex(@"<\s*/?\s*[1-9]\d*(?=\s|/|>)[^>]*>", RegexOptions.Compiled);

        /// <summary>
        /// Captures the quoted value of a text-equiv attribute in any letter case; the captured
        /// value is still HTML-encoded, so callers decode it.
        /// </summary>
        private static readonly Regex TextEquivalentRegex =
            new Regex(@"\btext-equiv\s*=\s*""([^""]*)""", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static bool ContainsNativeTagMarkers(string value)
        {
            // Null, empty and whitespace-only input count as having no markers.
            return !string.IsNullOrWhiteSpace(value) && TradosTagMarkerRegex.IsMatch(value);
        }

        public static string StripNativeTagMarkers(string value)
        {
            // Removes every marker and keeps the text around them; null becomes an empty string.
            return TradosTagMarkerRegex.Replace(value ?? string.Empty, string.Empty);
        }

        /// <summary>
        /// Blanks each marker out with the same number of '\0' characters, so text searches skip
        /// the markers' attributes while every index still points into the original text.
        /// </summary>
        private static string MaskNativeTagMarkers(string value)
        {
            return TradosTagMarkerRegex.Replace(value ?? string.Empty, match => new string('\0', match.Length));
        }

        public static List<string> ExtractNativeTagMarkers(string value)
        {
            // Returns the markers in text order with whitespace runs collapsed to single spaces,
            // so '<1   id="a">' becomes '<1 id="a">'.
            return TradosTagMarkerRegex.Matches(value ?? string.Empty)
                .Cast<Match>()
                .Where(x => x.Success)
                .Select(x => NormalizeMarker(x.Value))
                .Where(x => x.Length > 0)
                .ToList();
        }

        /// <summary>
        /// Builds a number-free signature per marker: end markers all become 'end', and the others
        /// keep their kind and attributes without the tag number, so the list can be compared
        /// across segments whose tags are numbered differently.
        /// </summary>
        public static List<string> BuildQaTagSignature(IEnumerable<string> markers)
        {
            return (markers ?? Enumerable.Empty<string>())
                .Select(BuildMarkerQaSignature)
                .Where(x => x.Length > 0)
                .ToList();
        }

        /// <summary>
        /// Decides whether an edited field can be written back while keeping the template's
        /// markers. Returns true with preparedText unchanged when there is nothing to keep or the
        /// write signatures already match. Otherwise preparedText is replaced only by a recovery
        /// whose signature equals the template's, and usedRecovery is set. On false, error explains
        /// the failure and preparedText holds the edit unchanged.
        /// </summary>
        public static bool TryPrepareCandidateWithTemplateMarkers(
            string fieldName,
            string templateText,
            string candidateText,
            out string preparedText,
            out string error,
            out bool usedRecovery)
        {
            preparedText = candidateText ?? string.Empty;
            error = string.Empty;
            usedRecovery = false;

            // Write signatures keep only anchor number and kind, in order, so attribute changes
            // inside a marker do not count as a mismatch.
            var templateSignature = BuildMarkerWriteSignature(templateText);
            var candidateSignature = BuildMarkerWriteSignature(preparedText);
            // A template without markers accepts any marker-free edit as it is and rejects an edit
            // that adds markers.
            if (templateSignature.Count == 0)
            {
                if (candidateSignature.Count > 0)
                {
                    error = (fieldName ?? "segment") + " contains native tag markers but the current TM segment has no tags.";
                    return false;
                }

                return true;
            }

            // Same numbers, kinds and order: the edit is taken as it stands.
            if (candidateSignature.SequenceEqual(templateSignature, StringComparer.Ordinal))
                return true;

            string projectedText;
            // Starts empty because the projection is skipped when the edit already has markers,
            // yet its message still feeds the combined error text.
            var projectionError = string.Empty;
            // Projection is tried only for a marker-free edit; it aligns the edit with the
            // template's review text and drops each marker at its mapped place.
            if (candidateSignature.Count == 0 &&
                TryProjectTextOnlyEditOntoTemplateMarkers(
                    templateText,
                    preparedText,
                    out projectedText,
                    out projectionError))
            {
                // A recovery's output is accepted only after its own signature matches the
                // template's; the same check follows each of the three attempts.
                var projectedSignature = BuildMarkerWriteSignature(projectedText);
                if (projectedSignature.SequenceEqual(templateSignature, StringComparer.Ordinal))
                {
                    preparedText = projectedText;
                    usedRecovery = true;
                    return true;
                }
            }

            string semanticText;
            string semanticError;
            // Second attempt: works on the edit as given, masking any markers it already has, and
            // swaps each text equivalent back for its marker.
            if (TryReapplyTextEquivalentTagMarkers(
                    templateText,
                    preparedText,
                    out semanticText,
                    out semanticError))
            {
                var semanticSignature = BuildMarkerWriteSignature(semanticText);
                if (semanticSignature.SequenceEqual(templateSignature, StringComparer.Ordinal))
                {
                    preparedText = semanticText;
                    usedRecovery = true;
                    return true;
                }
            }

            string recoveredText;
            string recoveryError;

            // Last attempt: strips every marker from the edit and wraps each template tag pair
            // around its unchanged inner text.
            if (TryReapplyTemplateTagMarkers(
                    templateText,
                    StripNativeTagMarkers(preparedText),
                    out recoveredText,
                    out recoveryError))
            {
                var recoveredSignature = BuildMarkerWriteSignature(recoveredText);
                if (recoveredSignature.SequenceEqual(templateSignature, StringComparer.Ordinal))
                {
                    preparedText = recoveredText;
                    usedRecovery = true;
                    return true;
                }
            }

            // The wording tells whether the edit dropped all its markers or changed them; the
            // reasons from the attempts follow, with empty projection and text-equivalent reasons
            // left out.
            var prefix = candidateSignature.Count == 0
                ? (fieldName ?? "segment") + " must keep the native TM tag markers."
                : (fieldName ?? "segment") + " tag markers do not match the native TM template.";
            error = prefix +
                " Automatic native tag recovery failed: " +
                (string.IsNullOrWhiteSpace(projectionError) ? string.Empty : projectionError + " ") +
                recoveryError +
                (string.IsNullOrWhiteSpace(semanticError) ? string.Empty : " Text-equivalent tag recovery failed: " + semanticError) +
                " Please edit this TU in the Trados native TM view or keep the native tag markers unchanged.";
            return false;
        }

        /// <summary>
        /// Maps a marker-free edit back onto the template's markers. Both sides are compared as
        /// review text, where markers vanish but those with a text equivalent show that text. Each
        /// marker is placed at the edit position its review offset maps to and, when it had an
        /// equivalent, replaces that text. The result is accepted only if turning it back into
        /// review text gives the edit exactly.
        /// </summary>
        private static bool TryProjectTextOnlyEditOntoTemplateMarkers(
            string templateText,
            string displayCandidate,
            out string taggedText,
            out string error)
        {
            taggedText = displayCandidate ?? string.Empty;
            error = string.Empty;

            List<NativeMarkerProjection> markers;
            var templateReviewText = BuildReviewTextFromNativeMarkers(templateText, out markers);
            if (markers.Count == 0)
            {
                error = "the native segment has no markers to preserve.";
                return false;
            }

            if (ContainsNativeTagMarkers(displayCandidate))
            {
                error = "the edited text already contains native tag markers.";
                return false;
            }

            int[] boundaryMap;
            string mapError;
            // boundaryMap[i] gives the edit offset for the gap before review character i, with one
            // extra entry for the end of the text.
            if (!TryBuildReviewBoundaryMap(templateReviewText, displayCandidate ?? string.Empty, out boundaryMap, out mapError))
            {
                error = mapError;
                return false;
            }

            var operations = new List<NativeMarkerProjectionOperation>();
            // Markers are visited in their original order; a marker whose review offset cannot be
            // mapped, or lands past the edit's end, stops the whole projection.
            foreach (var marker in markers.OrderBy(x => x.Index))
            {
                var start = marker.ReviewStart >= 0 && marker.ReviewStart < boundaryMap.Length
                    ? boundaryMap[marker.ReviewStart]
                    : -1;

                if (start < 0 || start > (displayCandidate ?? string.Empty).Length)
                {
                    error = "could not map native tag marker " +
                        marker.Index.ToString(CultureInfo.InvariantCulture) +
                        " into the edited review text.";
                    return false;
                }

                // A marker shown as text must find that same text in the edit, at the mapped place
                // or else at its only occurrence; the replacement then covers exactly that text.
                if (marker.ReviewLength > 0)
                {
                    int resolvedStart;
                    if (!TryResolveSemanticMarkerSpan(
                            displayCandidate ?? string.Empty,
                            marker.TextEquivalent,
                            start,
                            out resolvedStart))
                    {
                        error = "text-equivalent native tag '" +
                            (marker.TextEquivalent ?? string.Empty) +
                            "' was changed or moved ambiguously.";
                        return false;
                    }

                    start = resolvedStart;
                }

                operations.Add(new NativeMarkerProjectionOperation
                {
                    Index = marker.Index,
                    Marker = marker.Marker,
                    Start = start,
                    Length = marker.ReviewLength
                });
            }

            // Edits run from the highest start down, so inserting or removing text never shifts
            // offsets still to be used. At equal starts, longer spans and then higher indexes go
            // first, and each later insert at that offset lands in front of the earlier ones. So
            // markers 1 and 2 both mapped to offset 5 end up as '<1><2>', in template order.
            var rebuilt = new StringBuilder(displayCandidate ?? string.Empty);
            foreach (var operation in operations
                .OrderByDescending(x => x.Start)
                .ThenByDescending(x => x.Length)
                .ThenByDescending(x => x.Index))
            {
                // Checks each span against the text as rebuilt so far; on failure taggedText still
                // holds the unchanged edit.
                if (operation.Start < 0 ||
                    operation.Start > rebuilt.Length ||
                    operation.Length < 0 ||
                    operation.Start + operation.Length > rebuilt.Length)
                {
                    error = "native tag projection produced an invalid edit span.";
                    return false;
                }

                if (operation.Length > 0)
                    rebuilt.Remove(operation.Start, operation.Length);

                rebuilt.Insert(operation.Start, operation.Marker ?? string.Empty);
            }

            taggedText = rebuilt.ToString();

            // Round-trip check: converting the tagged result back into review text must give the
            // edit character for character, otherwise the edit is handed back untouched.
            List<NativeMarkerProjection> projectedMarkers;
            var projectedReviewText = BuildReviewTextFromNativeMarkers(taggedText, out projectedMarkers);
            if (!string.Equals(projectedReviewText, displayCandidate ?? string.Empty, StringComparison.Ordinal))
            {
                error = "native tag projection would change the edited review text.";
                taggedText = displayCandidate ?? string.Empty;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Turns tagged text into review text: plain text is copied, markers are dropped, and a
        /// marker with a text-equiv attribute is replaced by its decoded equivalent. For '&lt;1
        /// text-equiv="&amp;amp;"/&gt;x' the review text is '&amp;x', and marker 1 gets ReviewStart
        /// 0 and ReviewLength 1.
        /// </summary>
        private static string BuildReviewTextFromNativeMarkers(
            string value,
            out List<NativeMarkerProjection> markers)
        {
            markers = new List<NativeMarkerProjection>();
            var text = value ?? string.Empty;
            var review = new StringBuilder();
            var cursor = 0;
            var ordinal = 0;

            foreach (Match match in TradosTagMarkerRegex.Matches(text))
            {
                if (match.Index > cursor)
                    review.Append(text.Substring(cursor, match.Index - cursor));

                // Ordinals count every marker from 1, including markers without an equivalent.
                ordinal++;
                var marker = match.Value;
                // End markers are checked too, so any marker carrying the attribute contributes
                // text.
                var textEquivalent = ExtractTextEquivalent(marker);
                var reviewStart = review.Length;
                var reviewLength = 0;

                if (textEquivalent.Length > 0)
                {
                    review.Append(textEquivalent);
                    reviewLength = textEquivalent.Length;
                }

                markers.Add(new NativeMarkerProjection
                {
                    Index = ordinal,
                    Marker = marker,
                    ReviewStart = reviewStart,
                    ReviewLength = reviewLength,
                    TextEquivalent = textEquivalent
                });

                cursor = match.Index + match.Length;
            }

            if (cursor < text.Length)
                review.Append(text.Substring(cursor));

            return review.ToString();
        }

        /// <summary>
        /// Maps each gap in the template review text to a gap in the edit. Gap 0 and the final gap
        /// map to the edit's start and end. An interior gap follows the aligned character just
        /// before it, else the one just after it, else settles right after the last aligned
        /// character before it. For 'abc' edited to 'aXc' the anchors are a and c, so gap 1 maps to
        /// 1 and gap 2 (before c) maps to 2, giving 'aX|c'.
        /// </summary>
        private static bool TryBuildReviewBoundaryMap(
            string templateReviewText,
            string displayCandidate,
            out int[] boundaryMap,
            out string error)
        {
            var original = templateReviewText ?? string.Empty;
            var candidate = displayCandidate ?? string.Empty;
            boundaryMap = Enumerable.Repeat(-1, original.Length + 1).ToArray();
            error = string.Empty;

            // Unchanged text maps every gap to itself without building an alignment.
            if (string.Equals(original, candidate, StringComparison.Ordinal))
            {
                for (int i = 0; i < boundaryMap.Length; i++)
                    boundaryMap[i] = i;

                return true;
            }

            var anchors = BuildLcsAnchorPoints(original, candidate);
            boundaryMap[0] = 0;
            boundaryMap[original.Length] = candidate.Length;

            int anchorIndex = 0;
            // Boundaries rise, so anchorIndex only moves forward; after the loop it points at the
            // first anchor at or past the gap.
            for (int boundary = 1; boundary < original.Length; boundary++)
            {
                while (anchorIndex < anchors.Count &&
                       anchors[anchorIndex].OriginalIndex < boundary)
                {
                    anchorIndex++;
                }

                var before = anchorIndex > 0 ? anchors[anchorIndex - 1] : null;
                var after = anchorIndex < anchors.Count ? anchors[anchorIndex] : null;

                var minimumCandidateBoundary = before == null
                    ? 0
                    : before.CandidateIndex + 1;

                var maximumCandidateBoundary = after == null
                    ? candidate.Length
                    : after.CandidateIndex;

                // The mapped gap must lie between the matches of its neighbouring anchors; if no
                // room is left between them, the mapping fails.
                if (minimumCandidateBoundary > maximumCandidateBoundary)
                {
                    error = "could not map review-text boundary " +
                        boundary.ToString(CultureInfo.InvariantCulture) +
                        " after text edits.";
                    return false;
                }

                if (before != null && before.OriginalIndex == boundary - 1)
                    boundaryMap[boundary] = minimumCandidateBoundary;
                else if (after != null && after.OriginalIndex == boundary)
                    boundaryMap[boundary] = maximumCandidateBoundary;
                else
                    boundaryMap[boundary] = minimumCandidateBoundary;
            }

            return true;
        }

        /// <summary>
        /// Aligns two strings by longest common subsequence and returns the matched character pairs
        /// in rising order.
        /// </summary>
        private static List<NativeTextAnchorPoint> BuildLcsAnchorPoints(
            string original,
            string candidate)
        {
            var source = original ?? string.Empty;
            var target = candidate ?? string.Empty;
            var sourceLength = source.Length;
            var targetLength = target.Length;

            // Native tagged TU texts are normally small. Protect memory and CPU
            // if a future caller contains very long text; the alignment is only
            // used to map native marker boundaries, not text content.
            if ((sourceLength + 1L) * (targetLength + 1L) > 4000000L)
                return BuildPrefixSuffixAnchorPoints(source, target);

            // table[i, j] holds the length of the longest common subsequence of source from i and
            // target from j, filled from the ends backwards; at four bytes a cell, the cap above
            // keeps it near 16 MB.
            var table = new int[sourceLength + 1, targetLength + 1];
            for (int i = sourceLength - 1; i >= 0; i--)
            {
                for (int j = targetLength - 1; j >= 0; j--)
                {
                    table[i, j] = source[i] == target[j]
                        ? table[i + 1, j + 1] + 1
                        : Math.Max(table[i + 1, j], table[i, j + 1]);
                }
            }

            var anchors = new List<NativeTextAnchorPoint>();
            int x = 0;
            int y = 0;
            // Walks the table from the front, taking equal characters as anchors. When they
            // differ, it skips the side that keeps the longer remaining subsequence, skipping a
            // template character on a tie.
            while (x < sourceLength && y < targetLength)
            {
                if (source[x] == target[y])
                {
                    anchors.Add(new NativeTextAnchorPoint
                    {
                        OriginalIndex = x,
                        CandidateIndex = y
                    });
                    x++;
                    y++;
                }
                else if (table[x + 1, y] >= table[x, y + 1])
                {
                    x++;
                }
                else
                {
                    y++;
                }
            }

            return anchors;
        }

        /// <summary>
        /// Fallback alignment for long inputs: anchors only the shared prefix and the shared
        /// suffix, stopping the suffix before it overlaps the prefix. For 'abXcd' and 'abYYcd' it
        /// gives (0,0), (1,1), (3,4), (4,5).
        /// </summary>
        private static List<NativeTextAnchorPoint> BuildPrefixSuffixAnchorPoints(
            string original,
            string candidate)
        {
            var source = original ?? string.Empty;
            var target = candidate ?? string.Empty;
            var points = new List<NativeTextAnchorPoint>();

            int prefix = 0;
            int maximumPrefix = Math.Min(source.Length, target.Length);
            while (prefix < maximumPrefix && source[prefix] == target[prefix])
            {
                points.Add(new NativeTextAnchorPoint
                {
                    OriginalIndex = prefix,
                    CandidateIndex = prefix
                });
                prefix++;
            }

            int sourceEnd = source.Length - 1;
            int candidateEnd = target.Length - 1;
            while (sourceEnd >= prefix &&
                   candidateEnd >= prefix &&
                   source[sourceEnd] == target[candidateEnd])
            {
                points.Add(new NativeTextAnchorPoint
                {
                    OriginalIndex = sourceEnd,
                    CandidateIndex = candidateEnd
                });
                sourceEnd--;
                candidateEnd--;
            }

            // Suffix points were collected from the end backwards, so sorting puts all anchors in
            // the rising order the boundary map walks through.
            return points
                .OrderBy(x => x.OriginalIndex)
                .ThenBy(x => x.CandidateIndex)
                .ToList();
        }

        /// <summary>
        /// Confirms where a marker's text equivalent sits in the edit. The mapped start wins if the
        /// text is exactly there; otherwise the text must occur once in the whole edit, counted
        /// without overlaps. Missing, repeated or empty text returns false.
        /// </summary>
        private static bool TryResolveSemanticMarkerSpan(
            string candidate,
            string textEquivalent,
            int mappedStart,
            out int start)
        {
            start = mappedStart;
            var sourceText = candidate ?? string.Empty;
            var expected = textEquivalent ?? string.Empty;
            if (expected.Length == 0)
                return false;

            if (mappedStart >= 0 &&
                mappedStart + expected.Length <= sourceText.Length &&
                string.Equals(
                    sourceText.Substring(mappedStart, expected.Length),
                    expected,
                    StringComparison.Ordinal))
            {
                return true;
            }

            if (CountOccurrences(sourceText, expected, StringComparison.Ordinal) == 1)
            {
                start = sourceText.IndexOf(expected, StringComparison.Ordinal);
                return start >= 0;
            }

            return false;
        }

        /// <summary>
        /// Replaces the visible text equivalent of each start or standalone marker with the marker
        /// itself, working left to right. Each distinct equivalent must appear in the edit, outside
        /// the markers it still holds, exactly as many times as in the template, so the assignment
        /// cannot be ambiguous.
        /// </summary>
        public static bool TryReapplyTextEquivalentTagMarkers(
            string templateText,
            string displayCandidate,
            out string taggedText,
            out string error)
        {
            taggedText = displayCandidate ?? string.Empty;
            error = string.Empty;

            // Only start and standalone markers with a non-empty decoded equivalent are collected,
            // in template order.
            var templateMarkers = ExtractTextEquivalentMarkers(templateText);
            if (templateMarkers.Count == 0)
            {
                error = "the native segment has no RWS text-equivalent tag markers.";
                return false;
            }

            foreach (var group in templateMarkers.GroupBy(x => x.TextEquivalent, StringComparer.Ordinal))
            {
                var textEquivalent = group.Key ?? string.Empty;
                if (textEquivalent.Length == 0)
                {
                    error = "one native text-equivalent tag has an empty text equivalent.";
                    return false;
                }

                // Counting runs on the masked edit, so an equivalent that also appears inside an
                // existing marker's attributes is not counted.
                var occurrences = CountOccurrences(
                    MaskNativeTagMarkers(displayCandidate),
                    textEquivalent,
                    StringComparison.Ordinal);
                if (occurrences != group.Count())
                {
                    error = "text equivalent '" + textEquivalent + "' occurs " +
                        occurrences.ToString(CultureInfo.InvariantCulture) +
                        " time(s), expected " + group.Count().ToString(CultureInfo.InvariantCulture) + ".";
                    return false;
                }
            }

            // End markers are never inserted here; any end markers the result needs must already
            // be in the edit for the caller's signature check to pass.
            var builder = new StringBuilder(displayCandidate ?? string.Empty);
            int searchStart = 0;
            foreach (var templateMarker in templateMarkers)
            {
                var textEquivalent = templateMarker.TextEquivalent ?? string.Empty;
                // Masking the current builder stops markers inserted in earlier steps, whose
                // attributes repeat their equivalent, from being matched again, and keeps offsets
                // equal to the builder's. For template marker '<1 text-equiv="&amp;"/>' and edit
                // 'A & B', the '&' at offset 2 becomes that marker.
                var start = IndexOf(
                    MaskNativeTagMarkers(builder.ToString()),
                    textEquivalent,
                    searchStart,
                    StringComparison.Ordinal);
                if (start < 0)
                {
                    error = "could not locate text equivalent '" + textEquivalent +
                        "' in the edited segment.";
                    return false;
                }

                builder.Remove(start, textEquivalent.Length);
                builder.Insert(start, templateMarker.Marker);
                // The next search starts after the inserted marker, so markers keep template
                // order.
                searchStart = start + templateMarker.Marker.Length;
            }

            taggedText = builder.ToString();
            return true;
        }

        /// <summary>
        /// Rebuilds paired tags on marker-free text by finding each pair's inner text from the
        /// template and wrapping it in the same start and end markers. Works only when every
        /// template marker forms a start/end pair, and each inner text must occur in the edit,
        /// ignoring case, exactly as often as among the pairs.
        /// </summary>
        public static bool TryReapplyTemplateTagMarkers(
            string templateText,
            string plainCandidate,
            out string taggedText,
            out string error)
        {
            taggedText = plainCandidate ?? string.Empty;
            error = string.Empty;

            var templateMarkers = ExtractNativeTagMarkers(templateText);
            if (templateMarkers.Count == 0)
            {
                error = "the native segment has no tag markers.";
                return false;
            }

            // An empty list means either a layout error, reported through error, or only pairs
            // around blank text.
            var spans = BuildTemplateTagRecoverySpans(templateText, out error);
            if (spans.Count == 0)
            {
                if (string.IsNullOrWhiteSpace(error))
                    error = "the native tag layout contains no recoverable paired text tags.";

                return false;
            }

            // Inner texts are grouped ignoring case, matching the case-insensitive count taken in
            // the edit.
            foreach (var group in spans.GroupBy(x => x.InnerText, StringComparer.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(group.Key) ||
                    CountOccurrences(plainCandidate, group.Key, StringComparison.OrdinalIgnoreCase) != group.Count())
                {
                    error = "the edited text does not contain a unique placement for native tag text '" + (group.Key ?? string.Empty) + "'.";
                    return false;
                }
            }

            var builder = new StringBuilder(plainCandidate ?? string.Empty);
            int searchStart = 0;
            foreach (var span in spans)
            {
                if (span == null || string.IsNullOrWhiteSpace(span.InnerText))
                {
                    error = "one native tag pair has no stable inner text.";
                    return false;
                }

                var source = builder.ToString();
                // Exact case is preferred, with the case-insensitive search as fallback; both
                // start after the previous pair.
                var start = IndexOf(source, span.InnerText, searchStart, StringComparison.Ordinal);
                if (start < 0)
                    start = IndexOf(source, span.InnerText, searchStart, StringComparison.OrdinalIgnoreCase);

                if (start < 0)
                {
                    error = "could not locate tag text '" + span.InnerText + "' in the edited segment.";
                    return false;
                }

                // The end marker goes after the found text, shifted by the start marker just
                // inserted: inner text 'bold' found at 4 with '<1>' puts '<1>' at 4 and '</1>' at
                // 11.
                builder.Insert(start, span.StartMarker);
                builder.Insert(start + span.StartMarker.Length + span.InnerText.Length, span.EndMarker);
                // The next pair is searched only after this one's end marker, so pairs are placed
                // one after another in template order.
                searchStart = start + span.StartMarker.Length + span.InnerText.Length + span.EndMarker.Length;
            }

            taggedText = builder.ToString();
            return true;
        }

        /// <summary>
        /// One 'anchor|kind' entry per marker, in order: '&lt;3 id="x"&gt;' gives '3|start',
        /// '&lt;/3&gt;' gives '3|end' and '&lt;4/&gt;' gives '4|standalone'. Attributes play no
        /// part.
        /// </summary>
        private static List<string> BuildMarkerWriteSignature(string value)
        {
            return ExtractNativeTagMarkers(value)
                .Select(BuildMarkerWriteSignaturePart)
                .Where(x => x.Length > 0)
                .ToList();
        }

        private static string BuildMarkerWriteSignaturePart(string marker)
        {
            int anchor;
            // A number too large for an int fails to parse, and the resulting empty part is
            // filtered out of the signature.
            if (!TryParseMarkerAnchor(marker, out anchor))
                return string.Empty;

            return anchor.ToString(CultureInfo.InvariantCulture) + "|" + ResolveMarkerKind(marker);
        }

        private static string BuildMarkerQaSignature(string marker)
        {
            var normalized = NormalizeMarker(marker);
            if (normalized.Length == 0)
                return string.Empty;

            var kind = ResolveMarkerKind(normalized);
            if (string.Equals(kind, "end", StringComparison.Ordinal))
                return "end";

            // Replaces the leading '<', optional slash and number with a bare '<', so '<2
            // text-equiv="x"/>' becomes '< text-equiv="x"/>' and its signature is 'standalone|<
            // text-equiv="x"/>'.
            var attributes = Regex.Replace(
                normalized,
                @"^<\s*/?\s*\d+",
                "<",
                RegexOptions.CultureInvariant);
            attributes = attributes.Trim();
            return kind + "|" + attributes;
        }

        /// <summary>
        /// Pairs the template's start and end markers and records the plain-text offsets each pair
        /// encloses. A layout that is not fully paired yields an empty list and an error: an end
        /// without a start, a start without an end, a standalone marker, or a marker whose number
        /// fails to parse.
        /// </summary>
        private static List<TagRecoverySpan> BuildTemplateTagRecoverySpans(
            string templateText,
            out string error)
        {
            error = string.Empty;
            var spans = new List<TagRecoverySpan>();
            // Open starts are stacked per anchor number, so an end marker closes the latest
            // unclosed start with the same number, which allows nesting.
            var openTags = new Dictionary<int, Stack<TagRecoveryStart>>();
            var plain = new StringBuilder();
            int cursor = 0;
            int markerOrdinal = 0;
            int pairedMarkerCount = 0;

            foreach (Match match in TradosTagMarkerRegex.Matches(templateText ?? string.Empty))
            {
                if (match.Index > cursor)
                    plain.Append((templateText ?? string.Empty).Substring(cursor, match.Index - cursor));

                markerOrdinal++;
                int anchor;
                if (!TryParseMarkerAnchor(match.Value, out anchor))
                {
                    cursor = match.Index + match.Length;
                    continue;
                }

                var marker = match.Value;
                var normalized = marker.Trim();

                if (normalized.StartsWith("</", StringComparison.Ordinal))
                {
                    Stack<TagRecoveryStart> starts;
                    if (!openTags.TryGetValue(anchor, out starts) || starts.Count == 0)
                    {
                        error = "a native end tag has no matching start tag.";
                        return new List<TagRecoverySpan>();
                    }

                    var start = starts.Pop();
                    spans.Add(new TagRecoverySpan
                    {
                        StartMarker = start.Marker,
                        EndMarker = marker,
                        StartPlainIndex = start.PlainIndex,
                        EndPlainIndex = plain.Length
                    });
                    // Both markers of the pair count toward the total that is later checked
                    // against all markers seen.
                    pairedMarkerCount += 2;
                }
                else if (normalized.EndsWith("/>", StringComparison.Ordinal))
                {
                    error = "standalone native tags cannot be placed safely outside the Trados native TM view.";
                    return new List<TagRecoverySpan>();
                }
                else
                {
                    Stack<TagRecoveryStart> starts;
                    if (!openTags.TryGetValue(anchor, out starts))
                    {
                        starts = new Stack<TagRecoveryStart>();
                        openTags[anchor] = starts;
                    }

                    starts.Push(new TagRecoveryStart
                    {
                        Marker = marker,
                        PlainIndex = plain.Length
                    });
                }

                cursor = match.Index + match.Length;
            }

            if (openTags.Values.Any(x => x.Count > 0))
            {
                error = "a native start tag has no matching end tag.";
                return new List<TagRecoverySpan>();
            }

            if (pairedMarkerCount != markerOrdinal)
            {
                error = "the native tag layout contains unmatched or non-paired tags.";
                return new List<TagRecoverySpan>();
            }

            if (cursor < (templateText ?? string.Empty).Length)
                plain.Append((templateText ?? string.Empty).Substring(cursor));

            var plainText = plain.ToString();
            // Inner text is cut only now, once the whole plain text exists; the offsets are
            // clamped to its length.
            foreach (var span in spans)
            {
                var safeStart = Math.Max(0, Math.Min(span.StartPlainIndex, plainText.Length));
                var safeEnd = Math.Max(safeStart, Math.Min(span.EndPlainIndex, plainText.Length));
                span.InnerText = plainText.Substring(safeStart, safeEnd - safeStart);
            }

            // Pairs around empty or blank text are dropped, so their markers are not put back; the
            // rest are ordered by their plain start offsets.
            return spans
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.InnerText))
                .OrderBy(x => x.StartPlainIndex)
                .ToList();
        }

        /// <summary>
        /// Classifies by shape after trimming: a leading '&lt;/' means end, a trailing '/&gt;'
        /// means standalone, and anything else is a start.
        /// </summary>
        private static string ResolveMarkerKind(string marker)
        {
            var normalized = (marker ?? string.Empty).Trim();
            if (normalized.StartsWith("</", StringComparison.Ordinal))
                return "end";

            if (normalized.EndsWith("/>", StringComparison.Ordinal))
                return "standalone";

            return "start";
        }

        /// <summary>
        /// Reads the number after '&lt;' and an optional '/', ignoring spaces; fails on blank input
        /// or a number that overflows int.
        /// </summary>
        private static bool TryParseMarkerAnchor(string marker, out int anchor)
        {
            anchor = 0;
            if (string.IsNullOrWhiteSpace(marker))
                return false;

            var match = Regex.Match(
                marker,
                @"^<\s*/?\s*(\d+)",
                RegexOptions.CultureInvariant);

            return match.Success && int.TryParse(
                match.Groups[1].Value,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out anchor);
        }

        /// <summary>
        /// Lists start and standalone markers carrying a non-empty decoded text-equiv value,
        /// keeping the raw marker for reinsertion.
        /// </summary>
        private static List<TextEquivalentMarker> ExtractTextEquivalentMarkers(string templateText)
        {
            var markers = new List<TextEquivalentMarker>();
            foreach (Match match in TradosTagMarkerRegex.Matches(templateText ?? string.Empty))
            {
                var marker = match.Value;
                if (marker.Trim().StartsWith("</", StringComparison.Ordinal))
                    continue;

                var equivalent = TextEquivalentRegex.Match(marker);
                if (!equivalent.Success)
                    continue;

                // Decoding turns entities such as '&amp;' into '&', so the equivalent can be
                // matched against visible text.
                var decoded = WebUtility.HtmlDecode(equivalent.Groups[1].Value ?? string.Empty);
                if (decoded.Length == 0)
                    continue;

                markers.Add(new TextEquivalentMarker
                {
                    Marker = marker,
                    TextEquivalent = decoded
                });
            }

            return markers;
        }

        /// <summary>
        /// Returns the decoded text-equiv value of any marker kind, or an empty string when the
        /// marker has none.
        /// </summary>
        private static string ExtractTextEquivalent(string marker)
        {
            var match = TextEquivalentRegex.Match(marker ?? string.Empty);
            return match.Success
                ? WebUtility.HtmlDecode(match.Groups[1].Value ?? string.Empty)
                : string.Empty;
        }

        /// <summary>
        /// Unlike string.IndexOf, an empty needle returns -1 here, and the start offset is clamped
        /// into range instead of throwing.
        /// </summary>
        private static int IndexOf(
            string value,
            string search,
            int startIndex,
            StringComparison comparison)
        {
            var source = value ?? string.Empty;
            var needle = search ?? string.Empty;
            if (needle.Length == 0)
                return -1;

            var safeStart = Math.Max(0, Math.Min(startIndex, source.Length));
            return source.IndexOf(needle, safeStart, comparison);
        }

        /// <summary>
        /// Counts non-overlapping occurrences, so 'aa' occurs once in 'aaa'; an empty needle counts
        /// zero.
        /// </summary>
        private static int CountOccurrences(string value, string search, StringComparison comparison)
        {
            var source = value ?? string.Empty;
            var needle = search ?? string.Empty;
            if (needle.Length == 0)
                return 0;

            int count = 0;
            int index = 0;
            while (index <= source.Length - needle.Length)
            {
                var found = source.IndexOf(needle, index, comparison);
                if (found < 0)
                    break;

                count++;
                index = found + needle.Length;
            }

            return count;
        }

        /// <summary>
        /// Trims the marker and collapses each whitespace run to one space.
        /// </summary>
        private static string NormalizeMarker(string marker)
        {
            return Regex.Replace((marker ?? string.Empty).Trim(), @"\s+", " ");
        }
    }
}
