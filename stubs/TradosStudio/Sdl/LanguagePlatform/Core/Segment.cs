// Stand-in for the Trados Studio SDK (Sdl.LanguagePlatform.Core), written from the add-in's callers only.
// Segments hold text runs and tags; ToString() gives the text with tags as numbered markers
// ("<1>", "</1>", "<1/>", plus text-equiv="..." for tags with a text equivalent), the form the
// TM Cleaner engine parses and writes back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace Sdl.LanguagePlatform.Core
{
    /// <summary>
    /// The SDK's ErrorCode enum has far more members than the six kept in this stub.
    /// </summary>
    public enum ErrorCode
    {
        OK,
        EmptySegment,
        InvalidTagStructure,
        TranslationUnitNotFound,
        TranslationMemoryReadOnly,
        LanguageDirectionMismatch
    }

    public enum TagType
    {
        Start,
        End,
        Standalone,
        TextPlaceholder,
        LockedContent,
        UnmatchedStart,
        UnmatchedEnd
    }

    public abstract class SegmentElement
    {
        internal abstract SegmentElement Copy();
    }

    public class Text : SegmentElement
    {
        public Text()
        {
        }

        public Text(string value)
        {
            Value = value;
        }

        public string Value { get; set; }

        internal override SegmentElement Copy()
        {
            return new Text(Value);
        }

        public override string ToString()
        {
            return Value ?? string.Empty;
        }
    }

    public class Tag : SegmentElement
    {
        public Tag()
        {
        }

        public Tag(TagType type, string tagId, int anchor)
        {
            Type = type;
            TagID = tagId;
            Anchor = anchor;
            AlignmentAnchor = anchor;
        }

        public Tag(Tag other)
        {
            if (other == null)
            {
                throw new ArgumentNullException(nameof(other));
            }

            Type = other.Type;
            Anchor = other.Anchor;
            AlignmentAnchor = other.AlignmentAnchor;
            TagID = other.TagID;
            TextEquivalent = other.TextEquivalent;
            CanHide = other.CanHide;
        }

        public TagType Type { get; set; }

        public int Anchor { get; set; }

        public int AlignmentAnchor { get; set; }

        public string TagID { get; set; }

        public string TextEquivalent { get; set; }

        public bool CanHide { get; set; }

        internal override SegmentElement Copy()
        {
            return new Tag(this);
        }

        public override string ToString()
        {
            var anchor = Anchor.ToString(CultureInfo.InvariantCulture);
            var equiv = string.IsNullOrEmpty(TextEquivalent)
                ? string.Empty
                : " text-equiv=\"" + WebUtility.HtmlEncode(TextEquivalent) + "\"";
            switch (Type)
            {
                case TagType.End:
                case TagType.UnmatchedEnd:
                    return "</" + anchor + ">";
                case TagType.Start:
                case TagType.UnmatchedStart:
                    return "<" + anchor + equiv + ">";
                default:
                    return "<" + anchor + equiv + "/>";
            }
        }
    }

    public class Segment
    {
        private readonly List<SegmentElement> _elements = new List<SegmentElement>();

        public Segment()
        {
        }

        public Segment(CultureInfo culture)
        {
            Culture = culture;
        }

        public CultureInfo Culture { get; set; }

        public List<SegmentElement> Elements => _elements;

        public bool HasTags => _elements.Any(x => x is Tag);

        /// <summary>Appends text; adjacent text runs are merged into one Text element.</summary>
        public void Add(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            if (_elements.Count > 0 && _elements[_elements.Count - 1] is Text last)
            {
                last.Value = (last.Value ?? string.Empty) + text;
                return;
            }

            _elements.Add(new Text(text));
        }

        public void Add(SegmentElement element)
        {
            if (element == null)
            {
                return;
            }

            if (element is Text text)
            {
                Add(text.Value);
                return;
            }

            _elements.Add(element);
        }

        public string ToPlain()
        {
            var builder = new StringBuilder();
            foreach (var text in _elements.OfType<Text>())
            {
                builder.Append(text.Value);
            }

            return builder.ToString();
        }

        public bool IsValid()
        {
            return Validate() == ErrorCode.OK;
        }

        /// <summary>
        /// A segment needs some content, and its paired tags must nest: every End closes the
        /// innermost open Start with the same anchor, and no Start stays open.
        /// </summary>
        public ErrorCode Validate()
        {
            if (_elements.Count == 0 || (!HasTags && ToPlain().Trim().Length == 0))
            {
                return ErrorCode.EmptySegment;
            }

            var open = new Stack<int>();
            foreach (var tag in _elements.OfType<Tag>())
            {
                if (tag.Type == TagType.Start)
                {
                    open.Push(tag.Anchor);
                }
                else if (tag.Type == TagType.End)
                {
                    if (open.Count == 0 || open.Pop() != tag.Anchor)
                    {
                        return ErrorCode.InvalidTagStructure;
                    }
                }
            }

            return open.Count == 0 ? ErrorCode.OK : ErrorCode.InvalidTagStructure;
        }

        internal Segment Copy()
        {
            var copy = new Segment(Culture);
            foreach (var element in _elements)
            {
                copy._elements.Add(element.Copy());
            }

            return copy;
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            foreach (var element in _elements)
            {
                builder.Append(element == null ? string.Empty : element.ToString());
            }

            return builder.ToString();
        }
    }

    public class LanguagePair
    {
        public LanguagePair()
        {
        }

        public LanguagePair(string sourceCultureName, string targetCultureName)
        {
            SourceCultureName = sourceCultureName;
            TargetCultureName = targetCultureName;
        }

        public string SourceCultureName { get; set; }

        public string TargetCultureName { get; set; }

        public CultureInfo SourceCulture => ToCulture(SourceCultureName);

        public CultureInfo TargetCulture => ToCulture(TargetCultureName);

        internal bool Matches(string sourceCultureName, string targetCultureName)
        {
            return string.Equals(SourceCultureName ?? string.Empty, sourceCultureName ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(TargetCultureName ?? string.Empty, targetCultureName ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        internal static CultureInfo ToCulture(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            try
            {
                return CultureInfo.GetCultureInfo(name.Trim());
            }
            catch (CultureNotFoundException)
            {
                return null;
            }
        }

        public override string ToString()
        {
            return (SourceCultureName ?? string.Empty) + "->" + (TargetCultureName ?? string.Empty);
        }
    }
}
