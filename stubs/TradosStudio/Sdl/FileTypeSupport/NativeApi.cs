// Stand-in for the Trados Studio SDK (Sdl.FileTypeSupport.Framework.NativeApi), written from the add-in's callers; not the vendor's code.
using System;
using System.Collections.Generic;
using Sdl.FileTypeSupport.Framework.BilingualApi;

namespace Sdl.FileTypeSupport.Framework.NativeApi
{
    public enum ErrorLevel
    {
        Note,
        Warning,
        Error
    }

    /// <summary>Id of an inline tag (the XLIFF <c>id</c> attribute).</summary>
    public class TagId
    {
        public TagId(string id)
        {
            Id = id;
        }

        public string Id { get; set; }

        public override string ToString()
        {
            return Id ?? string.Empty;
        }
    }

    /// <summary>Id of a segment (the XLIFF <c>trans-unit id</c>).</summary>
    public class SegmentId
    {
        public SegmentId(string id)
        {
            Id = id;
        }

        public string Id { get; set; }

        public override string ToString()
        {
            return Id ?? string.Empty;
        }
    }

    public interface ITextProperties
    {
        string Text { get; set; }
    }

    public interface IAbstractTagProperties
    {
        TagId TagId { get; set; }
    }

    public interface IStartTagProperties : IAbstractTagProperties
    {
    }

    public interface IPlaceholderTagProperties : IAbstractTagProperties
    {
        bool HasTextEquivalent { get; }
        string TextEquivalent { get; set; }
    }

    /// <summary>Where a translation came from, with free metadata pairs.</summary>
    public interface ITranslationOrigin : ICloneable
    {
        byte MatchPercent { get; set; }
        bool IsStructureContextMatch { get; set; }
        string OriginType { get; set; }
        string OriginSystem { get; set; }
        void SetMetaData(string key, string value);
    }

    public interface IContextInfo
    {
        string ContextType { get; set; }
        string DisplayCode { get; set; }
    }

    public interface IContextProperties
    {
        IList<IContextInfo> Contexts { get; }
    }

    public interface IParagraphUnitProperties
    {
        IContextProperties Contexts { get; set; }
    }

    public interface IPropertiesFactory
    {
        ITextProperties CreateTextProperties(string text);
        IRevisionProperties CreateRevisionProperties(RevisionType type);
    }

    /// <summary>The document as a whole (file name, languages).</summary>
    public interface IDocumentProperties
    {
    }

    /// <summary>One native file of the document.</summary>
    public interface IFileProperties
    {
    }
}
