/*
 * Turns a translation-memory segment, given either as an RWS Segment object or as native marker
 * text, into a projection. The projection holds the native text, a review text in which tags
 * become their text equivalents or nothing, the plain text, one record per tag with its offset in
 * the review text, and warnings. Both entry points fill the tag list in document order, then pair
 * start and end tags by anchor to record the text they enclose, then serialize everything into
 * TagContextJson. BuildPromptTagContext later reads that JSON back from an audit item and reduces
 * it to a prompt JSON without raw markers or native text. Enrichment must run after ReviewText is
 * final, because it slices that text by the stored offsets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    internal static class TmCleanerSegmentProjectionService
    {
        /// <summary>
        /// Stamped on every projection; BuildTagContextJson also falls back to it when a projection
        /// carries zero or a negative version.
        /// </summary>
        public const int SchemaVersion = 1;

        /// <summary>
        /// Matches markers whose name is a positive integer with no leading zero, such as
        /// "&lt;1&gt;", "&lt;/2&gt;" or "&lt;3 text-equiv=\"x\"/&gt;". The lookahead needs
        /// whitespace, a slash or '&gt;' right after the number, so "&lt;12a&gt;" and "&lt;0&gt;"
        /// are left as ordinary text.
        /// </summary>
        private static readonly Regex NativeMarkerRegex = new Regex(
            @"<\s*/?\s*[1-9]\d*(?=\s|/|>)[^>]*>",
            RegexOptions.Compiled);

        /// <summary>
        /// Only double-quoted values are read here. A single-quoted or bare text-equiv value is not
        /// used as a text equivalent, although CaptureNativeMarkerProperties still stores it as an
        /// attribute.
        /// </summary>
        private static readonly Regex TextEquivalentRegex = new Regex(
            @"\btext-equiv\s*=\s*""([^""]*)""",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Each match yields a name plus exactly one of the dq, sq or bare value groups. A name
        /// must start with a letter or underscore, so the numeric marker name itself is never
        /// captured.
        /// </summary>
        private static readonly Regex NativeMarkerAttributeRegex =
            new Regex(
                @"(?<name>[A-Za-z_][A-Za-z0-9_.:-]*)\s*=\s*(?:""(?<dq>[^""]*)""|'(?<sq>[^']*)'|(?<bare>[^\s>]+))",
                RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Compared ignoring case against reflected property names, so these values appear only in
        /// their dedicated tag-info fields.
        /// </summary>
        private static readonly HashSet<string> BuiltInTagPropertyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Type",
            "Anchor",
            "AlignmentAnchor",
            "TagID",
            "TextEquivalent",
            "CanHide"
        };

        /// <summary>
        /// A null segment yields an empty projection that still carries serialized JSON. Tag
        /// indexes are 1-based and count only Tag elements, so text elements between tags do not
        /// shift them.
        /// </summary>
        public static TmCleanerSegmentProjection Project(Sdl.LanguagePlatform.Core.Segment segment)
        {
            if (segment == null)
            {
                return Empty();
            }

            var projection = new TmCleanerSegmentProjection
            {
                SchemaVersion = SchemaVersion,
                NativeText = SafeSegmentToString(segment),
                PlainText = SafeSegmentToPlain(segment)
            };

            // Only SemanticText tags append text, through AddTagProjection. Every other tag adds
            // nothing, so each tag's ReviewStart is the builder length at the moment the tag is
            // reached.
            var review = new StringBuilder();
            var tagIndex = 0;
            if (segment.Elements != null)
            {
                foreach (var element in segment.Elements)
                {
                    var text = element as Sdl.LanguagePlatform.Core.Text;
                    if (text != null)
                    {
                        review.Append(text.Value ?? string.Empty);
                        continue;
                    }

                    var tag = element as Sdl.LanguagePlatform.Core.Tag;
                    if (tag != null)
                    {
                        tagIndex++;
                        AddTagProjection(projection, tag, tagIndex, review);
                        continue;
                    }

                    // Elements that are neither Text nor Tag contribute their ToString text, which
                    // also moves the offsets of later tags.
                    review.Append(element == null ? string.Empty : element.ToString());
                }
            }

            projection.ReviewText = review.ToString();
            // When the elements produced nothing but ToPlain did, the plain text is used instead.
            // Any tag offsets recorded in that case stay at zero.
            if (projection.ReviewText.Length == 0 && projection.PlainText.Length > 0)
            {
                projection.ReviewText = projection.PlainText;
            }

            // Order matters: enrichment needs the final ReviewText, and the JSON must be built
            // afterwards so that it includes the ProtectedText entries.
            EnrichProtectedTagDisplayMetadata(projection);
            projection.TagContextJson = BuildTagContextJson(projection);
            return projection;
        }

        /// <summary>
        /// Parses marker text without the RWS object model. Text between markers is copied
        /// unchanged, and a marker contributes its decoded text-equiv value or nothing. Example:
        /// "Press &lt;1 text-equiv=\"Ctrl\"/&gt; now" gives the review text "Press Ctrl now". Tag 1
        /// is Standalone and SemanticText, with anchor 1, ReviewStart 6 and ReviewLength 4.
        /// </summary>
        public static TmCleanerSegmentProjection ProjectNativeText(string nativeText)
        {
            var native = nativeText ?? string.Empty;
            var projection = new TmCleanerSegmentProjection
            {
                SchemaVersion = SchemaVersion,
                NativeText = native
            };
            var review = new StringBuilder();
            var copyIndex = 0;
            var tagIndex = 0;

            foreach (Match match in NativeMarkerRegex.Matches(native))
            {
                if (match.Index > copyIndex)
                {
                    review.Append(native.Substring(copyIndex, match.Index - copyIndex));
                }

                tagIndex++;
                var marker = match.Value;
                var textEquivalentMatch = TextEquivalentRegex.Match(marker);
                var textEquivalent = textEquivalentMatch.Success
                    ? WebUtility.HtmlDecode(textEquivalentMatch.Groups[1].Value ?? string.Empty)
                    : string.Empty;

                var reviewStart = -1;
                var reviewLength = 0;
                // Both branches set the start to the current review length. Only a marker with a
                // text equivalent advances the review text.
                if (textEquivalent.Length > 0)
                {
                    reviewStart = review.Length;
                    review.Append(textEquivalent);
                    reviewLength = textEquivalent.Length;
                }
                else
                {
                    reviewStart = review.Length;
                }

                projection.Tags.Add(new TmCleanerNativeTagInfo
                {
                    Index = tagIndex,
                    Marker = marker,
                    Type = ResolveNativeMarkerType(marker),
                    Anchor = ParseNativeMarkerAnchor(marker),
                    TextEquivalent = textEquivalent,
                    ExtraProperties = CaptureNativeMarkerProperties(marker),
                    Role = textEquivalent.Length > 0 ? "SemanticText" : "Structural",
                    IsSemanticText = textEquivalent.Length > 0,
                    ReviewStart = reviewStart,
                    ReviewLength = reviewLength
                });

                // Skipping past the match keeps the raw marker out of the review text.
                copyIndex = match.Index + match.Length;
            }

            if (copyIndex < native.Length)
            {
                review.Append(native.Substring(copyIndex));
            }

            projection.ReviewText = review.ToString();
            // With no object model there is no separate plain rendering, so plain text equals
            // review text. Entities outside text-equiv values are not decoded.
            projection.PlainText = projection.ReviewText;
            EnrichProtectedTagDisplayMetadata(projection);
            projection.TagContextJson = BuildTagContextJson(projection);
            return projection;
        }

        /// <summary>
        /// The source block comes before the target block, separated by a blank line. The result is
        /// empty when neither side has JSON or a non-blank marker.
        /// </summary>
        public static string BuildPromptTagContext(TmCleanerAuditItem item)
        {
            if (item == null)
            {
                return string.Empty;
            }

            var blocks = new List<string>();
            AddPromptTagContext(blocks, "Source", item.SourceTagContextJson, item.SourceTagMarkers);
            AddPromptTagContext(blocks, "Target", item.TargetTagContextJson, item.TargetTagMarkers);
            return string.Join(Environment.NewLine + Environment.NewLine, blocks);
        }

        /// <summary>
        /// True when at least one side produces a prompt block.
        /// </summary>
        public static bool HasReviewableNativeTagContext(TmCleanerAuditItem item)
        {
            if (item == null)
            {
                return false;
            }

            return !string.IsNullOrWhiteSpace(BuildPromptTagContext(item));
        }

        /// <summary>
        /// The role decides the contribution: SemanticText appends its text equivalent, Unsafe
        /// appends nothing but adds a warning, and Formatting and Structural append nothing.
        /// ReviewStart is always the builder length at this point.
        /// </summary>
        private static void AddTagProjection(
            TmCleanerSegmentProjection projection,
            Sdl.LanguagePlatform.Core.Tag tag,
            int tagIndex,
            StringBuilder reviewText)
        {
            var role = ResolveTagRole(tag);
            var textEquivalent = tag.TextEquivalent ?? string.Empty;
            var reviewStart = -1;
            var reviewLength = 0;
            var isSemanticText = string.Equals(role, "SemanticText", StringComparison.Ordinal);
            var isUnsafe = string.Equals(role, "Unsafe", StringComparison.Ordinal);

            if (isSemanticText)
            {
                reviewStart = reviewText.Length;
                reviewText.Append(textEquivalent);
                reviewLength = textEquivalent.Length;
            }
            else if (isUnsafe)
            {
                reviewStart = reviewText.Length;
                projection.Warnings.Add("Native tag " + tagIndex.ToString(CultureInfo.InvariantCulture) + " is visible or locked but has no RWS text equivalent; edit it in the native Trados TM view.");
            }
            else
            {
                reviewStart = reviewText.Length;
            }

            projection.Tags.Add(new TmCleanerNativeTagInfo
            {
                Index = tagIndex,
                Marker = tag.ToString(),
                Type = tag.Type.ToString(),
                Anchor = tag.Anchor,
                AlignmentAnchor = tag.AlignmentAnchor,
                TagId = tag.TagID ?? string.Empty,
                TextEquivalent = textEquivalent,
                CanHide = tag.CanHide,
                ExtraProperties = CaptureRwsTagProperties(tag),
                Role = role,
                IsSemanticText = isSemanticText,
                IsUnsafe = isUnsafe,
                ReviewStart = reviewStart,
                ReviewLength = reviewLength
            });
        }

        /// <summary>
        /// Reflects the public, readable, non-indexed instance properties of the tag's runtime
        /// type, so subclass properties are included. A failure to list the properties returns an
        /// empty result. A property that throws when read is skipped, leaving a partial result.
        /// </summary>
        private static Dictionary<string, string> CaptureRwsTagProperties(Sdl.LanguagePlatform.Core.Tag tag)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (tag == null)
            {
                return result;
            }

            PropertyInfo[] properties;
            try
            {
                properties = tag.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            }
            catch
            {
                return result;
            }

            foreach (var property in properties)
            {
                if (property == null || !property.CanRead || property.GetIndexParameters().Length > 0)
                {
                    continue;
                }

                // The UI-facing ExtraProperties collection is for RWS-native
                // or otherwise interesting attributes. Do not duplicate the
                // stable structural/text fields here; they are already carried
                // by dedicated NativeTag fields such as TextEquivalent,
                // TagId, Anchor, and AlignmentAnchor.
                if (BuiltInTagPropertyNames.Contains(property.Name ?? string.Empty))
                {
                    continue;
                }

                object value;
                try
                {
                    value = property.GetValue(tag, null);
                }
                catch
                {
                    continue;
                }

                AddCapturedProperty(result, property.Name, value);
            }

            return result;
        }

        /// <summary>
        /// Stores every name=value attribute in the marker with its value HTML-decoded, including
        /// text-equiv itself. Example: &lt;1 text-equiv="a&amp;amp;b"&gt; gives text-equiv =
        /// "a&amp;b". Keys ignore case, and a later duplicate overwrites an earlier one.
        /// </summary>
        private static Dictionary<string, string> CaptureNativeMarkerProperties(string marker)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match match in NativeMarkerAttributeRegex.Matches(marker ?? string.Empty))
            {
                var name = match.Groups["name"].Value;
                var value = match.Groups["dq"].Success
                    ? match.Groups["dq"].Value
                    : match.Groups["sq"].Success
                        ? match.Groups["sq"].Value
                        : match.Groups["bare"].Value;
                AddCapturedProperty(result, name, WebUtility.HtmlDecode(value ?? string.Empty));
            }

            return result;
        }

        /// <summary>
        /// Pairs start and end tags that share a positive anchor. A stack per anchor means a nested
        /// repeat of the same anchor closes its latest start first. The trimmed review text between
        /// the two offsets becomes ProtectedText on both tags. Example: "&lt;1&gt;Hello&lt;/1&gt;"
        /// puts the start at 0 and the end at 5, giving "Hello". Standalone tags and anchor 0 are
        /// ignored.
        /// </summary>
        private static void EnrichProtectedTagDisplayMetadata(TmCleanerSegmentProjection projection)
        {
            if (projection == null || projection.Tags == null || projection.Tags.Count == 0)
            {
                return;
            }

            var reviewText = projection.ReviewText ?? string.Empty;
            var lookup = new Dictionary<int, Stack<TmCleanerNativeTagInfo>>();
            // Sorting by offset and then by index keeps document order when several tags share an
            // offset. An end tag directly after its start encloses empty text and is skipped
            // below.
            foreach (var tag in projection.Tags
                .Where(x => x != null && x.Anchor > 0)
                .OrderBy(x => x.ReviewStart)
                .ThenBy(x => x.Index))
            {
                if (IsProjectionStartTag(tag))
                {
                    if (!lookup.TryGetValue(tag.Anchor, out var stack))
                    {
                        stack = new Stack<TmCleanerNativeTagInfo>();
                        lookup[tag.Anchor] = stack;
                    }

                    stack.Push(tag);
                    continue;
                }

                if (!IsProjectionEndTag(tag))
                {
                    continue;
                }

                // An end tag with no open start for its anchor is ignored.
                if (!lookup.TryGetValue(tag.Anchor, out var startStack) || startStack.Count == 0)
                {
                    continue;
                }

                var start = startStack.Pop();
                var protectedText = ExtractProtectedInnerText(
                    reviewText,
                    start.ReviewStart,
                    tag.ReviewStart);
                if (string.IsNullOrWhiteSpace(protectedText))
                {
                    continue;
                }

                AddExtraPropertyIfMissing(start, "ProtectedText", protectedText);
                AddExtraPropertyIfMissing(tag, "ProtectedText", protectedText);
            }
        }

        private static bool IsProjectionStartTag(TmCleanerNativeTagInfo tag)
        {
            var type = tag == null ? string.Empty : tag.Type ?? string.Empty;
            return string.Equals(type, "Start", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(type, "UnmatchedStart", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsProjectionEndTag(TmCleanerNativeTagInfo tag)
        {
            var type = tag == null ? string.Empty : tag.Type ?? string.Empty;
            return string.Equals(type, "End", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(type, "UnmatchedEnd", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Clamps both offsets into the text. An end before the start yields an empty string rather
        /// than an exception: start 4 and end 2 give safeEnd 4, so the result is "".
        /// </summary>
        private static string ExtractProtectedInnerText(string reviewText, int start, int end)
        {
            var text = reviewText ?? string.Empty;
            var safeStart = Math.Max(0, Math.Min(start, text.Length));
            var safeEnd = Math.Max(safeStart, Math.Min(end, text.Length));
            return text.Substring(safeStart, safeEnd - safeStart).Trim();
        }

        /// <summary>
        /// Never overwrites an existing key, so a ProtectedText value already in ExtraProperties is
        /// kept.
        /// </summary>
        private static void AddExtraPropertyIfMissing(TmCleanerNativeTagInfo tag, string name, string value)
        {
            if (tag == null || string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            if (tag.ExtraProperties == null)
            {
                tag.ExtraProperties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            if (!tag.ExtraProperties.ContainsKey(name))
            {
                tag.ExtraProperties[name] = value;
            }
        }

        /// <summary>
        /// Returns 0 when no leading number parses, which the enrichment step treats as having no
        /// anchor.
        /// </summary>
        private static int ParseNativeMarkerAnchor(string marker)
        {
            int anchor;
            return TryParseNativeMarkerAnchor(marker, out anchor) ? anchor : 0;
        }

        /// <summary>
        /// Uses the same number shape as NativeMarkerRegex, anchored at the start of the marker. A
        /// number beyond the int range fails TryParse, so the result is false and the anchor is 0.
        /// </summary>
        private static bool TryParseNativeMarkerAnchor(string marker, out int anchor)
        {
            anchor = 0;
            var match = Regex.Match(
                marker ?? string.Empty,
                @"^<\s*/?\s*([1-9]\d*)(?=\s|/|>)",
                RegexOptions.CultureInvariant);
            return match.Success &&
                int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out anchor);
        }

        /// <summary>
        /// Decided only by slashes: the closing form is tested first, then the self-closing form,
        /// and anything else is Start. UnmatchedStart and UnmatchedEnd never come from native text.
        /// </summary>
        private static string ResolveNativeMarkerType(string marker)
        {
            var trimmed = (marker ?? string.Empty).Trim();
            if (trimmed.StartsWith("</", StringComparison.Ordinal))
            {
                return "End";
            }

            if (trimmed.EndsWith("/>", StringComparison.Ordinal))
            {
                return "Standalone";
            }

            return "Start";
        }

        /// <summary>
        /// Drops blank names, null values and values that format to blank text. Names are trimmed,
        /// and a later value replaces an earlier one with the same name.
        /// </summary>
        private static void AddCapturedProperty(Dictionary<string, string> result, string name, object value)
        {
            if (result == null || string.IsNullOrWhiteSpace(name) || value == null)
            {
                return;
            }

            var text = FormatTagPropertyValue(value);
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            result[name.Trim()] = text;
        }

        /// <summary>
        /// Strings are trimmed. Enums, primitives, decimal, DateTime and Guid are formatted with
        /// the invariant culture. Any other object goes through ToString.
        /// </summary>
        private static string FormatTagPropertyValue(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            var text = value as string;
            if (text != null)
            {
                return text.Trim();
            }

            var valueType = value.GetType();
            if (valueType.IsEnum ||
                valueType.IsPrimitive ||
                value is decimal ||
                value is DateTime ||
                value is Guid)
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            var raw = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }

            // Avoid persisting useless reflection strings such as
            // "Sdl.LanguagePlatform.Core.Bpt" while still preserving short
            // meaningful property values from non-built-in tag subclasses.
            var trimmed = raw.Trim();
            if (string.Equals(trimmed, valueType.FullName, StringComparison.Ordinal) ||
                string.Equals(trimmed, valueType.Name, StringComparison.Ordinal))
            {
                return string.Empty;
            }

            return trimmed;
        }

        /// <summary>
        /// Checks run in this order: a text equivalent on a placeholder, locked content or
        /// standalone tag gives SemanticText. A hideable start, end or unmatched tag gives
        /// Formatting. A non-hideable Start or End gives Structural. Any other non-hideable tag
        /// gives Unsafe, so LockedContent with an empty text equivalent and CanHide false is
        /// Unsafe. Everything else is Formatting.
        /// </summary>
        private static string ResolveTagRole(Sdl.LanguagePlatform.Core.Tag tag)
        {
            if (tag == null)
            {
                return "Unsafe";
            }

            // Text placeholder, locked content and standalone tags that carry
            // a TextEquivalent value are part of the sentence and stay in
            // Review Text.
            if (!string.IsNullOrEmpty(tag.TextEquivalent) &&
                (tag.Type == Sdl.LanguagePlatform.Core.TagType.TextPlaceholder ||
                 tag.Type == Sdl.LanguagePlatform.Core.TagType.LockedContent ||
                 tag.Type == Sdl.LanguagePlatform.Core.TagType.Standalone))
            {
                return "SemanticText";
            }

            if (tag.CanHide &&
                (tag.Type == Sdl.LanguagePlatform.Core.TagType.Start ||
                 tag.Type == Sdl.LanguagePlatform.Core.TagType.End ||
                 tag.Type == Sdl.LanguagePlatform.Core.TagType.UnmatchedStart ||
                 tag.Type == Sdl.LanguagePlatform.Core.TagType.UnmatchedEnd))
            {
                return "Formatting";
            }

            if (tag.Type == Sdl.LanguagePlatform.Core.TagType.Start ||
                tag.Type == Sdl.LanguagePlatform.Core.TagType.End)
            {
                return "Structural";
            }

            if (!tag.CanHide)
            {
                return "Unsafe";
            }

            return "Formatting";
        }

        /// <summary>
        /// Carries serialized JSON so that callers never see an empty TagContextJson.
        /// </summary>
        private static TmCleanerSegmentProjection Empty()
        {
            var projection = new TmCleanerSegmentProjection { SchemaVersion = SchemaVersion };
            projection.TagContextJson = BuildTagContextJson(projection);
            return projection;
        }

        private static string SafeSegmentToString(Sdl.LanguagePlatform.Core.Segment segment)
        {
            return segment == null ? string.Empty : segment.ToString();
        }

        /// <summary>
        /// An exception from ToPlain falls back to the ToString rendering.
        /// </summary>
        private static string SafeSegmentToPlain(Sdl.LanguagePlatform.Core.Segment segment)
        {
            try
            {
                return segment == null ? string.Empty : segment.ToPlain() ?? string.Empty;
            }
            catch
            {
                return SafeSegmentToString(segment);
            }
        }

        /// <summary>
        /// Replaces null strings and lists so that the JSON always has every field. The property
        /// names are PascalCase, which BuildPromptSafeTagContextJson relies on when reading it
        /// back.
        /// </summary>
        private static string BuildTagContextJson(TmCleanerSegmentProjection projection)
        {
            var safe = projection ?? new TmCleanerSegmentProjection();
            var payload = new TmCleanerSegmentProjectionPayload
            {
                SchemaVersion = safe.SchemaVersion <= 0 ? SchemaVersion : safe.SchemaVersion,
                NativeText = safe.NativeText ?? string.Empty,
                ReviewText = safe.ReviewText ?? string.Empty,
                PlainText = safe.PlainText ?? string.Empty,
                Tags = safe.Tags ?? new List<TmCleanerNativeTagInfo>(),
                Warnings = safe.Warnings ?? new List<string>()
            };

            return JsonConvert.SerializeObject(payload, Formatting.None);
        }

        /// <summary>
        /// JSON takes precedence. Markers are only counted, never listed, and only when there is no
        /// JSON.
        /// </summary>
        private static void AddPromptTagContext(List<string> blocks, string label, string tagContextJson, IEnumerable<string> markers)
        {
            if (blocks == null)
            {
                return;
            }

            var json = (tagContextJson ?? string.Empty).Trim();
            var markerList = (markers ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();

            if (json.Length == 0 && markerList.Count == 0)
            {
                return;
            }

            if (json.Length > 0)
            {
                // Raw markers are left out of the prompt so the model cannot
                // copy, move or remove native markup. The safe projection
                // keeps only visible semantic text and tag roles/positions.
                blocks.Add(label + " protected native tag context JSON:" + Environment.NewLine + BuildPromptSafeTagContextJson(json));
                return;
            }

            blocks.Add(label + " protected native tag count: " + markerList.Count.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Reads the PascalCase JSON from BuildTagContextJson and emits a camelCase object without
        /// native text or raw markers. The three boolean flags are constant. Any parse failure,
        /// including a root that is not an object, yields the minimal flag object instead.
        /// </summary>
        public static string BuildPromptSafeTagContextJson(string tagContextJson)
        {
            try
            {
                var root = JObject.Parse(tagContextJson ?? "{}");
                var reviewText = root["ReviewText"] == null ? string.Empty : root["ReviewText"].ToString();
                var safeTags = new JArray();
                var tags = root["Tags"] as JArray;
                if (tags != null)
                {
                    foreach (var tag in tags.OfType<JObject>())
                    {
                        // The -1 fallback means no left or right context is produced for this tag.
                        var reviewStart = ReadInt(tag["ReviewStart"], -1);
                        safeTags.Add(new JObject
                        {
                            ["index"] = tag["Index"],
                            ["type"] = tag["Type"],
                            ["role"] = tag["Role"],
                            ["textEquivalent"] = tag["TextEquivalent"],
                            ["protectedControlLabel"] = BuildPromptProtectedTagLabel(tag),
                            ["canHide"] = tag["CanHide"],
                            ["isSemanticText"] = tag["IsSemanticText"],
                            ["isUnsafe"] = tag["IsUnsafe"],
                            ["reviewStart"] = tag["ReviewStart"],
                            ["reviewLength"] = tag["ReviewLength"],
                            ["leftContext"] = BuildPromptTagAdjacentContext(reviewText, reviewStart, true),
                            ["rightContext"] = BuildPromptTagAdjacentContext(reviewText, reviewStart, false)
                        });
                    }
                }

                var safe = new JObject
                {
                    ["schemaVersion"] = root["SchemaVersion"],
                    ["reviewText"] = root["ReviewText"],
                    ["plainText"] = root["PlainText"],
                    ["tagsAreProtectedControls"] = true,
                    ["nonTextEquivalentTagsAreProtectedBoundaries"] = true,
                    ["doNotTreatProtectedControlLabelsAsLiteralText"] = true,
                    ["tags"] = safeTags,
                    ["warnings"] = root["Warnings"] ?? new JArray()
                };
                return safe.ToString(Formatting.None);
            }
            catch
            {
                return "{\"tagsAreProtectedControls\":true}";
            }
        }

        /// <summary>
        /// Example: index 3 gives "[T3]" for a start or standalone tag and "[/T3]" for End or
        /// UnmatchedEnd. A missing or non-integer index gives 0.
        /// </summary>
        private static string BuildPromptProtectedTagLabel(JObject tag)
        {
            if (tag == null)
            {
                return "[T?]";
            }

            var type = tag["Type"] == null ? string.Empty : tag["Type"].ToString();
            var isClosing = string.Equals(type, "End", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(type, "UnmatchedEnd", StringComparison.OrdinalIgnoreCase);
            var index = ReadInt(tag["Index"], 0).ToString(CultureInfo.InvariantCulture);
            return (isClosing ? "[/T" : "[T") + index + "]";
        }

        /// <summary>
        /// Takes up to 18 characters on one side of the tag's offset, clamped to the text. Example:
        /// offset 6 in "Press Ctrl now" gives "Press " on the left and "Ctrl now" on the right. For
        /// a SemanticText tag, the right context starts with its own text equivalent.
        /// </summary>
        private static string BuildPromptTagAdjacentContext(string reviewText, int reviewStart, bool left)
        {
            var text = reviewText ?? string.Empty;
            if (reviewStart < 0)
            {
                return string.Empty;
            }

            var pivot = Math.Max(0, Math.Min(reviewStart, text.Length));
            if (left)
            {
                var start = Math.Max(0, pivot - 18);
                return text.Substring(start, pivot - start);
            }

            var length = Math.Min(18, text.Length - pivot);
            return length > 0 ? text.Substring(pivot, length) : string.Empty;
        }

        /// <summary>
        /// Parses the token's string form with the invariant culture. Null or non-integer text
        /// returns the fallback.
        /// </summary>
        private static int ReadInt(JToken token, int fallback)
        {
            if (token == null)
            {
                return fallback;
            }

            int value;
            return int.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                ? value
                : fallback;
        }
    }

    /// <summary>
    /// Mutable result that the service fills in. The constructor leaves no string or list null.
    /// </summary>
    internal sealed class TmCleanerSegmentProjection
    {
        public TmCleanerSegmentProjection()
        {
            NativeText = string.Empty;
            ReviewText = string.Empty;
            PlainText = string.Empty;
            TagContextJson = string.Empty;
            Tags = new List<TmCleanerNativeTagInfo>();
            Warnings = new List<string>();
            SchemaVersion = TmCleanerSegmentProjectionService.SchemaVersion;
        }

        public int SchemaVersion { get; set; }
        public string NativeText { get; set; }
        public string ReviewText { get; set; }
        public string PlainText { get; set; }
        public string TagContextJson { get; set; }
        public List<TmCleanerNativeTagInfo> Tags { get; set; }
        public List<string> Warnings { get; set; }
    }

    /// <summary>
    /// One record per tag. Index is 1-based. ReviewStart and ReviewLength are offsets into
    /// ReviewText, and the length is zero for tags that add no text.
    /// </summary>
    internal sealed class TmCleanerNativeTagInfo
    {
        public TmCleanerNativeTagInfo()
        {
            ExtraProperties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public int Index { get; set; }
        public string Marker { get; set; }
        public string Type { get; set; }
        public int Anchor { get; set; }
        public int AlignmentAnchor { get; set; }
        public string TagId { get; set; }
        public string TextEquivalent { get; set; }
        public bool CanHide { get; set; }
        public Dictionary<string, string> ExtraProperties { get; set; }
        public string Role { get; set; }
        public bool IsSemanticText { get; set; }
        public bool IsUnsafe { get; set; }
        public int ReviewStart { get; set; }
        public int ReviewLength { get; set; }
    }

    /// <summary>
    /// The serialized shape of TagContextJson. It leaves out TagContextJson itself, so the JSON
    /// never nests a copy of itself.
    /// </summary>
    internal sealed class TmCleanerSegmentProjectionPayload
    {
        public int SchemaVersion { get; set; }
        public string NativeText { get; set; }
        public string ReviewText { get; set; }
        public string PlainText { get; set; }
        public List<TmCleanerNativeTagInfo> Tags { get; set; }
        public List<string> Warnings { get; set; }
    }
}
