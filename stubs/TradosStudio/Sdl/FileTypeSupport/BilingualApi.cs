// Stand-in for the Trados Studio SDK (Sdl.FileTypeSupport.Framework.BilingualApi), written from the add-in's callers; not the vendor's code.
using System;
using System.Collections.Generic;
using Sdl.Core.Globalization;
using Sdl.FileTypeSupport.Framework.NativeApi;

namespace Sdl.FileTypeSupport.Framework.BilingualApi
{
    public enum RevisionType
    {
        Unchanged,
        Insert,
        Delete
    }

    /// <summary>A tracked change: insert or delete, by whom and when.</summary>
    public interface IRevisionProperties
    {
        RevisionType RevisionType { get; set; }
        string Author { get; set; }
        DateTime? Date { get; set; }
    }

    /// <summary>Any item of segment content; clones are deep and have no parent.</summary>
    public interface IAbstractMarkupData : ICloneable
    {
        IAbstractMarkupDataContainer Parent { get; set; }
    }

    /// <summary>An ordered list of content items (segment, tag pair, revision, comment…).</summary>
    public interface IAbstractMarkupDataContainer : IList<IAbstractMarkupData>
    {
        /// <summary>Every item below this container, depth first.</summary>
        IEnumerable<IAbstractMarkupData> AllSubItems { get; }
    }

    public interface IText : IAbstractMarkupData
    {
        ITextProperties Properties { get; set; }
    }

    public interface IAbstractTag : IAbstractMarkupData
    {
        IAbstractTagProperties TagProperties { get; }
    }

    public interface ITagPair : IAbstractTag, IAbstractMarkupDataContainer
    {
        IStartTagProperties StartTagProperties { get; set; }
        bool IsStartTagGhost { get; set; }
        bool IsEndTagGhost { get; set; }
    }

    public interface IPlaceholderTag : IAbstractTag
    {
        IPlaceholderTagProperties Properties { get; set; }
    }

    public interface IRevisionMarker : IAbstractMarkupData, IAbstractMarkupDataContainer
    {
        IRevisionProperties Properties { get; set; }
    }

    public interface ICommentMarker : IAbstractMarkupData, IAbstractMarkupDataContainer
    {
    }

    public interface ILockedContent : IAbstractMarkupData
    {
    }

    public interface IOtherMarker : IAbstractMarkupData, IAbstractMarkupDataContainer
    {
    }

    public interface ISegmentPairProperties
    {
        SegmentId Id { get; set; }
        bool IsLocked { get; set; }
        ConfirmationLevel ConfirmationLevel { get; set; }
        ITranslationOrigin TranslationOrigin { get; set; }
    }

    /// <summary>Source or target side of a segment; its properties are the pair's.</summary>
    public interface ISegment : IAbstractMarkupData, IAbstractMarkupDataContainer
    {
        ISegmentPairProperties Properties { get; set; }
    }

    public interface ISegmentPair
    {
        ISegment Source { get; }
        ISegment Target { get; }
        ISegmentPairProperties Properties { get; }
    }

    public interface IParagraphUnit
    {
        IParagraphUnitProperties Properties { get; set; }
        bool IsStructure { get; }
        IEnumerable<ISegmentPair> SegmentPairs { get; }
    }

    public interface IDocumentItemFactory
    {
        IPropertiesFactory PropertiesFactory { get; }
        IText CreateText(ITextProperties textInfo);
        IRevisionMarker CreateRevision(IRevisionProperties revisionInfo);
        ITranslationOrigin CreateTranslationOrigin();
    }

    /// <summary>Where a verifier/processor message points in the content.</summary>
    public class TextLocation
    {
        public TextLocation()
        {
        }

        public TextLocation(IAbstractMarkupData item)
        {
            ItemAtLocation = item;
        }

        public TextLocation(IText text, int characterIndex)
        {
            ItemAtLocation = text;
            CharacterIndex = characterIndex;
        }

        public IAbstractMarkupData ItemAtLocation { get; set; }

        public int CharacterIndex { get; set; }
    }

    public interface IBilingualContentMessageReporter
    {
        void ReportMessage(object source, string origin, ErrorLevel level, string message, TextLocation fromLocation, TextLocation uptoLocation);
        void ReportMessage(object source, string origin, ErrorLevel level, string message, string locationDescription);
    }

    public interface IBilingualContentHandler
    {
        void Initialize(IDocumentProperties documentInfo);
        void SetFileProperties(IFileProperties fileInfo);
        void ProcessParagraphUnit(IParagraphUnit paragraphUnit);
        void FileComplete();
        void Complete();
    }

    public interface IBilingualContentProcessor : IBilingualContentHandler
    {
        IBilingualContentHandler Output { get; set; }
    }

    /// <summary>A handler the host gives its item factory and message reporter.</summary>
    public interface IBilingualVerifier : IBilingualContentHandler
    {
    }

    /// <summary>Handler base: holds the item factory and message reporter the host sets; does nothing else.</summary>
    public abstract class AbstractBilingualContentHandler : IBilingualContentHandler
    {
        public IDocumentItemFactory ItemFactory { get; set; }

        public IBilingualContentMessageReporter MessageReporter { get; set; }

        public virtual void Initialize(IDocumentProperties documentInfo)
        {
        }

        public virtual void SetFileProperties(IFileProperties fileInfo)
        {
        }

        public virtual void ProcessParagraphUnit(IParagraphUnit paragraphUnit)
        {
        }

        public virtual void FileComplete()
        {
        }

        public virtual void Complete()
        {
        }
    }

    /// <summary>Processor base: every call is passed on to Output.</summary>
    public abstract class AbstractBilingualContentProcessor : AbstractBilingualContentHandler, IBilingualContentProcessor
    {
        public IBilingualContentHandler Output { get; set; }

        public override void Initialize(IDocumentProperties documentInfo)
        {
            base.Initialize(documentInfo);
            Output?.Initialize(documentInfo);
        }

        public override void SetFileProperties(IFileProperties fileInfo)
        {
            base.SetFileProperties(fileInfo);
            Output?.SetFileProperties(fileInfo);
        }

        public override void ProcessParagraphUnit(IParagraphUnit paragraphUnit)
        {
            Output?.ProcessParagraphUnit(paragraphUnit);
        }

        public override void FileComplete()
        {
            Output?.FileComplete();
        }

        public override void Complete()
        {
            Output?.Complete();
        }

        protected void ReportMessage(object source, string origin, ErrorLevel level, string message, string locationDescription)
        {
            MessageReporter?.ReportMessage(source, origin, level, message, locationDescription);
        }
    }
}
