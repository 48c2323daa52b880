// Stand-in for the Trados Studio SDK (Sdl.LanguagePlatform.TranslationMemory), written from the add-in's callers only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Sdl.LanguagePlatform.Core;

namespace Sdl.LanguagePlatform.TranslationMemory
{
    public class PersistentObjectToken
    {
        public PersistentObjectToken(int id, Guid guid)
        {
            Id = id;
            Guid = guid;
        }

        public int Id { get; set; }

        public Guid Guid { get; set; }

        public override string ToString()
        {
            return Id.ToString(CultureInfo.InvariantCulture) + "/" + Guid.ToString("D");
        }
    }

    public abstract class PersistentObject
    {
        public PersistentObjectToken ResourceId { get; set; }
    }

    public class SystemFields
    {
        public SystemFields()
        {
        }

        public SystemFields(SystemFields other)
        {
            if (other == null)
            {
                return;
            }

            CreationUser = other.CreationUser;
            CreationDate = other.CreationDate;
            ChangeUser = other.ChangeUser;
            ChangeDate = other.ChangeDate;
            UseUser = other.UseUser;
            UseDate = other.UseDate;
            UseCount = other.UseCount;
        }

        public string CreationUser { get; set; }

        public DateTime CreationDate { get; set; }

        public string ChangeUser { get; set; }

        public DateTime ChangeDate { get; set; }

        public string UseUser { get; set; }

        public DateTime UseDate { get; set; }

        public int UseCount { get; set; }
    }

    /// <summary>A named field value of a unit (text form).</summary>
    public class FieldValue
    {
        /// <summary>
        /// In the SDK, FieldValue is abstract, and values come from typed subclasses such as
        /// SingleStringFieldValue. This stub has one concrete class that holds every value as a
        /// plain string.
        /// </summary>
        public FieldValue()
        {
        }

        public FieldValue(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }

        public string Value { get; set; }

        public override string ToString()
        {
            return Value ?? string.Empty;
        }
    }

    public class FieldValues : List<FieldValue>
    {
    }

    public class TranslationUnit : PersistentObject
    {
        public TranslationUnit()
        {
            SystemFields = new SystemFields();
            FieldValues = new FieldValues();
        }

        public TranslationUnit(Segment sourceSegment, Segment targetSegment)
            : this()
        {
            SourceSegment = sourceSegment;
            TargetSegment = targetSegment;
        }

        /// <summary>Deep copy: segments, system fields and field values are copied.</summary>
        public TranslationUnit(TranslationUnit other)
            : this()
        {
            if (other == null)
            {
                throw new ArgumentNullException(nameof(other));
            }

            ResourceId = other.ResourceId == null ? null : new PersistentObjectToken(other.ResourceId.Id, other.ResourceId.Guid);
            SourceSegment = other.SourceSegment?.Copy();
            TargetSegment = other.TargetSegment?.Copy();
            SystemFields = new SystemFields(other.SystemFields);
            if (other.FieldValues != null)
            {
                foreach (var value in other.FieldValues)
                {
                    FieldValues.Add(value == null ? null : new FieldValue(value.Name, value.Value));
                }
            }
        }

        public Segment SourceSegment { get; set; }

        public Segment TargetSegment { get; set; }

        public SystemFields SystemFields { get; set; }

        public FieldValues FieldValues { get; set; }

        public bool IsValid()
        {
            return Validate() == ErrorCode.OK;
        }

        public ErrorCode Validate()
        {
            if (SourceSegment == null || TargetSegment == null)
            {
                return ErrorCode.EmptySegment;
            }

            var source = SourceSegment.Validate();
            return source != ErrorCode.OK ? source : TargetSegment.Validate();
        }
    }

    /// <summary>
    /// Pages through a language direction: each call returns up to MaxCount units after
    /// PositionFrom (by id, ascending when Forward) and moves PositionFrom past the last one.
    /// </summary>
    public class RegularIterator
    {
        public RegularIterator()
            : this(100)
        {
        }

        public RegularIterator(int maxCount)
        {
            MaxCount = maxCount <= 0 ? 100 : maxCount;
            Forward = true;
        }

        public int MaxCount { get; set; }

        public bool Forward { get; set; }

        public int PositionFrom { get; set; }

        public int ProcessedTranslationUnits { get; set; }
    }

    public enum Action
    {
        Add,
        Merge,
        Overwrite,
        Delete,
        Error
    }

    public class ImportResult
    {
        public ImportResult()
        {
        }

        public ImportResult(Action action, ErrorCode errorCode, PersistentObjectToken tuId)
        {
            Action = action;
            ErrorCode = errorCode;
            TuId = tuId;
        }

        public Action Action { get; set; }

        public ErrorCode ErrorCode { get; set; }

        public PersistentObjectToken TuId { get; set; }
    }

    /// <summary>
    /// Only NormalSearch exists in this stub. The SDK's SearchMode also has other modes, such as
    /// ConcordanceSearch.
    /// </summary>
    public enum SearchMode
    {
        NormalSearch
    }

    public class SearchSettings
    {
        public SearchSettings()
        {
            MaxResults = 5;
            MinScore = 70;
            Mode = SearchMode.NormalSearch;
        }

        public int MaxResults { get; set; }

        public int MinScore { get; set; }

        public SearchMode Mode { get; set; }
    }

    public class ScoringResult
    {
        public int Match { get; set; }
    }

    public class SearchResult
    {
        public SearchResult(TranslationUnit memoryTranslationUnit, int match)
        {
            MemoryTranslationUnit = memoryTranslationUnit;
            ScoringResult = new ScoringResult { Match = match };
        }

        public TranslationUnit MemoryTranslationUnit { get; set; }

        public ScoringResult ScoringResult { get; set; }
    }

    public class SearchResults : IEnumerable<SearchResult>
    {
        private readonly List<SearchResult> _results = new List<SearchResult>();

        public int Count => _results.Count;

        public SearchResult this[int index] => _results[index];

        public List<SearchResult> Results => _results;

        public void Add(SearchResult result)
        {
            _results.Add(result);
        }

        public IEnumerator<SearchResult> GetEnumerator()
        {
            return _results.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
