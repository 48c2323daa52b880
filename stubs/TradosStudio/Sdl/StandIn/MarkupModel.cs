// Stand-in for the Trados Studio SDK, written from the add-in's callers; not the vendor's code.
// The in-memory bilingual content behind the Sdl.FileTypeSupport.Framework.BilingualApi interfaces.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Sdl.Core.Globalization;
using Sdl.FileTypeSupport.Framework.BilingualApi;
using Sdl.FileTypeSupport.Framework.NativeApi;

namespace Sdl.StandIn
{
    public abstract class MarkupData : IAbstractMarkupData
    {
        public IAbstractMarkupDataContainer Parent { get; set; }

        public abstract object Clone();
    }

    /// <summary>An ordered item list; adding an item makes this its parent.</summary>
    public class MarkupContainer : MarkupData, IAbstractMarkupDataContainer
    {
        private List<IAbstractMarkupData> _items = new List<IAbstractMarkupData>();

        public IEnumerable<IAbstractMarkupData> AllSubItems
        {
            get
            {
                foreach (var item in _items.ToList())
                {
                    yield return item;
                    if (item is IAbstractMarkupDataContainer container)
                    {
                        foreach (var sub in container.AllSubItems)
                        {
                            yield return sub;
                        }
                    }
                }
            }
        }

        public IAbstractMarkupData this[int index]
        {
            get { return _items[index]; }
            set { Detach(_items[index]); _items[index] = Attach(value); }
        }

        public int Count => _items.Count;

        public bool IsReadOnly => false;

        public void Add(IAbstractMarkupData item)
        {
            _items.Add(Attach(item));
        }

        public void Insert(int index, IAbstractMarkupData item)
        {
            _items.Insert(index, Attach(item));
        }

        public bool Remove(IAbstractMarkupData item)
        {
            if (!_items.Remove(item))
            {
                return false;
            }

            Detach(item);
            return true;
        }

        public void RemoveAt(int index)
        {
            var item = _items[index];
            _items.RemoveAt(index);
            Detach(item);
        }

        public void Clear()
        {
            foreach (var item in _items)
            {
                Detach(item);
            }

            _items.Clear();
        }

        public bool Contains(IAbstractMarkupData item) => _items.Contains(item);

        public int IndexOf(IAbstractMarkupData item) => _items.IndexOf(item);

        public void CopyTo(IAbstractMarkupData[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);

        public IEnumerator<IAbstractMarkupData> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

        public override object Clone()
        {
            var copy = (MarkupContainer)MemberwiseCloneShell();
            foreach (var item in _items)
            {
                copy.Add((IAbstractMarkupData)item.Clone());
            }

            return copy;
        }

        /// <summary>Plain text as it reads now: deleted revisions are left out.</summary>
        public override string ToString()
        {
            var text = new StringBuilder();
            AppendText(this, text);
            return text.ToString();
        }

        /// <summary>A copy of this item's own fields with an empty, new item list and no parent.</summary>
        protected virtual MarkupContainer MemberwiseCloneShell()
        {
            var copy = (MarkupContainer)MemberwiseClone();
            copy._items = new List<IAbstractMarkupData>();
            copy.Parent = null;
            return copy;
        }

        private static void AppendText(IAbstractMarkupDataContainer container, StringBuilder text)
        {
            foreach (var item in container)
            {
                if (item is IRevisionMarker revision && revision.Properties?.RevisionType == RevisionType.Delete)
                {
                    continue;
                }

                if (item is IText t)
                {
                    text.Append(t.Properties?.Text);
                }
                else if (item is IAbstractMarkupDataContainer sub)
                {
                    AppendText(sub, text);
                }
                else if (item is LockedContent locked)
                {
                    AppendText(locked.Content, text);
                }
            }
        }

        private IAbstractMarkupData Attach(IAbstractMarkupData item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            if (item.Parent != null && !ReferenceEquals(item.Parent, this))
            {
                item.Parent.Remove(item);
            }

            item.Parent = this;
            return item;
        }

        private void Detach(IAbstractMarkupData item)
        {
            if (item != null && ReferenceEquals(item.Parent, this))
            {
                item.Parent = null;
            }
        }
    }

    public class TextProperties : ITextProperties
    {
        public string Text { get; set; }
    }

    public class TextItem : MarkupData, IText
    {
        public ITextProperties Properties { get; set; }

        public override object Clone() => new TextItem { Properties = new TextProperties { Text = Properties?.Text } };

        public override string ToString() => Properties?.Text ?? string.Empty;
    }

    /// <summary>Properties of an inline tag (<c>g</c> or <c>x</c>).</summary>
    public class TagProperties : IStartTagProperties, IPlaceholderTagProperties
    {
        public TagId TagId { get; set; }

        public bool HasTextEquivalent => !string.IsNullOrEmpty(TextEquivalent);

        public string TextEquivalent { get; set; }

        public TagProperties Copy() => new TagProperties { TagId = new TagId(TagId?.Id), TextEquivalent = TextEquivalent };
    }

    /// <summary>An XLIFF <c>&lt;g id&gt;…&lt;/g&gt;</c>.</summary>
    public class TagPair : MarkupContainer, ITagPair
    {
        public IStartTagProperties StartTagProperties { get; set; }

        public IAbstractTagProperties TagProperties => StartTagProperties;

        public bool IsStartTagGhost { get; set; }

        public bool IsEndTagGhost { get; set; }

        protected override MarkupContainer MemberwiseCloneShell()
        {
            var copy = (TagPair)base.MemberwiseCloneShell();
            copy.StartTagProperties = (StartTagProperties as TagProperties)?.Copy() ?? StartTagProperties;
            return copy;
        }
    }

    /// <summary>An XLIFF <c>&lt;x id/&gt;</c>.</summary>
    public class PlaceholderTag : MarkupData, IPlaceholderTag
    {
        public IPlaceholderTagProperties Properties { get; set; }

        public IAbstractTagProperties TagProperties => Properties;

        public override object Clone() => new PlaceholderTag { Properties = (Properties as TagProperties)?.Copy() ?? Properties };
    }

    public class RevisionProperties : IRevisionProperties
    {
        public RevisionType RevisionType { get; set; }

        public string Author { get; set; }

        public DateTime? Date { get; set; }
    }

    /// <summary>A tracked change (<c>&lt;mrk mtype="x-insert|x-delete"&gt;</c>).</summary>
    public class RevisionMarker : MarkupContainer, IRevisionMarker
    {
        public IRevisionProperties Properties { get; set; }

        protected override MarkupContainer MemberwiseCloneShell()
        {
            var copy = (RevisionMarker)base.MemberwiseCloneShell();
            copy.Properties = new RevisionProperties { RevisionType = Properties.RevisionType, Author = Properties.Author, Date = Properties.Date };
            return copy;
        }
    }

    /// <summary>A comment on a stretch of text (<c>&lt;mrk mtype="x-comment" comment author&gt;</c>).</summary>
    public class CommentMarker : MarkupContainer, ICommentMarker
    {
        public string Comment { get; set; }

        public string Author { get; set; }

        public DateTime? Date { get; set; }
    }

    /// <summary>Content that must not be edited (<c>&lt;mrk mtype="protected"&gt;</c>).</summary>
    public class LockedContent : MarkupData, ILockedContent
    {
        public LockedContent()
        {
            Content = new MarkupContainer();
        }

        public MarkupContainer Content { get; private set; }

        public override object Clone()
        {
            var copy = new LockedContent();
            copy.Content = (MarkupContainer)Content.Clone();
            return copy;
        }
    }

    /// <summary>Any other <c>&lt;mrk&gt;</c>; its mtype is kept.</summary>
    public class OtherMarker : MarkupContainer, IOtherMarker
    {
        public string MarkerType { get; set; }
    }

    public class TranslationOrigin : ITranslationOrigin
    {
        public byte MatchPercent { get; set; }

        public bool IsStructureContextMatch { get; set; }

        public string OriginType { get; set; }

        public string OriginSystem { get; set; }

        public Dictionary<string, string> MetaData { get; } = new Dictionary<string, string>(StringComparer.Ordinal);

        public void SetMetaData(string key, string value)
        {
            MetaData[key] = value;
        }

        public object Clone()
        {
            var copy = new TranslationOrigin { MatchPercent = MatchPercent, IsStructureContextMatch = IsStructureContextMatch, OriginType = OriginType, OriginSystem = OriginSystem };
            foreach (var pair in MetaData)
            {
                copy.MetaData[pair.Key] = pair.Value;
            }

            return copy;
        }
    }

    public class SegmentPairProperties : ISegmentPairProperties
    {
        public SegmentId Id { get; set; }

        public bool IsLocked { get; set; }

        public ConfirmationLevel ConfirmationLevel { get; set; }

        public ITranslationOrigin TranslationOrigin { get; set; }
    }

    /// <summary>Source or target of a segment; both sides share the pair's properties.</summary>
    public class SegmentItem : MarkupContainer, ISegment
    {
        public ISegmentPairProperties Properties { get; set; }
    }

    public class Paragraph : MarkupContainer
    {
    }

    public class SegmentPair : ISegmentPair
    {
        public ISegment Source { get; set; }

        public ISegment Target { get; set; }

        public ISegmentPairProperties Properties { get; set; }

        /// <summary>The paragraph unit (trans-unit) this pair belongs to.</summary>
        public ParagraphUnit ParagraphUnit { get; set; }
    }

    public class ContextInfo : IContextInfo
    {
        public string ContextType { get; set; }

        public string DisplayCode { get; set; }
    }

    public class ContextProperties : IContextProperties
    {
        public IList<IContextInfo> Contexts { get; } = new List<IContextInfo>();
    }

    public class ParagraphUnitProperties : IParagraphUnitProperties
    {
        public IContextProperties Contexts { get; set; } = new ContextProperties();
    }

    /// <summary>One XLIFF trans-unit: one source paragraph, one target paragraph, one segment pair.</summary>
    public class ParagraphUnit : IParagraphUnit
    {
        private readonly List<ISegmentPair> _pairs = new List<ISegmentPair>();

        public IParagraphUnitProperties Properties { get; set; } = new ParagraphUnitProperties();

        public bool IsStructure { get; set; }

        public Paragraph Source { get; } = new Paragraph();

        public Paragraph Target { get; } = new Paragraph();

        public IEnumerable<ISegmentPair> SegmentPairs => _pairs;

        public SegmentPair AddSegmentPair(string id)
        {
            var properties = new SegmentPairProperties { Id = new SegmentId(id) };
            var pair = new SegmentPair
            {
                Source = new SegmentItem { Properties = properties },
                Target = new SegmentItem { Properties = properties },
                Properties = properties,
                ParagraphUnit = this
            };
            Source.Add(pair.Source);
            Target.Add(pair.Target);
            _pairs.Add(pair);
            return pair;
        }
    }

    /// <summary>Creates texts, revisions and translation origins; it is its own properties factory.</summary>
    public class DocumentItemFactory : IDocumentItemFactory, IPropertiesFactory
    {
        public IPropertiesFactory PropertiesFactory => this;

        public ITextProperties CreateTextProperties(string text) => new TextProperties { Text = text };

        public IRevisionProperties CreateRevisionProperties(RevisionType type) => new RevisionProperties { RevisionType = type };

        public IText CreateText(ITextProperties textInfo) => new TextItem { Properties = textInfo };

        public IRevisionMarker CreateRevision(IRevisionProperties revisionInfo) => new RevisionMarker { Properties = revisionInfo };

        public ITranslationOrigin CreateTranslationOrigin() => new TranslationOrigin();
    }
}
