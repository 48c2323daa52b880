// Stand-in for the Trados Studio SDK (Sdl.LanguagePlatform.TranslationMemoryApi), written from the add-in's callers only.
// A file-based TM over an .sdltm SQLite file (see SdltmStorage for the tables).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;

namespace Sdl.LanguagePlatform.TranslationMemoryApi
{
    public interface ITranslationMemoryLanguageDirection
    {
        CultureInfo SourceLanguage { get; }

        CultureInfo TargetLanguage { get; }

        int GetTranslationUnitCount();

        TranslationUnit[] GetTranslationUnits(ref RegularIterator iterator);

        TranslationUnit GetTranslationUnit(PersistentObjectToken translationUnitId);

        bool DeleteTranslationUnit(PersistentObjectToken translationUnitId);

        ImportResult[] UpdateTranslationUnitsMasked(TranslationUnit[] translationUnits, bool[] mask);

        SearchResults SearchText(SearchSettings settings, string segment);
    }

    public class FileBasedTranslationMemory
    {
        private readonly List<FileBasedTranslationMemoryLanguageDirection> _directions;

        public FileBasedTranslationMemory(string tmFilePath)
        {
            if (string.IsNullOrWhiteSpace(tmFilePath))
            {
                throw new ArgumentNullException(nameof(tmFilePath));
            }

            var fullPath = Path.GetFullPath(tmFilePath.Trim());
            if (!File.Exists(fullPath))
            {
                throw new FileNotFoundException("Translation memory file not found: " + fullPath, fullPath);
            }

            FilePath = fullPath;
            _directions = SdltmStorage.ReadDirections(fullPath)
                .Select(row => new FileBasedTranslationMemoryLanguageDirection(this, row))
                .ToList();
            Name = _directions.Count > 0 && !string.IsNullOrWhiteSpace(_directions[0].Name)
                ? _directions[0].Name
                : Path.GetFileNameWithoutExtension(fullPath);
            SupportedLanguageDirections = new ReadOnlyCollection<LanguagePair>(
                _directions.Select(x => new LanguagePair(x.SourceCultureName, x.TargetCultureName)).ToList());
        }

        public string FilePath { get; }

        public string Name { get; }

        public Uri Uri => new Uri(FilePath);

        public bool IsReadOnly => (File.GetAttributes(FilePath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;

        public bool SupportsUpdate => true;

        /// <summary>The user recorded as change user of units written through this TM.</summary>
        public string UserName { get; set; }

        /// <summary>The TM's direction when it has exactly one; null for a TM with several.</summary>
        public ITranslationMemoryLanguageDirection LanguageDirection => _directions.Count == 1 ? _directions[0] : null;

        public ReadOnlyCollection<LanguagePair> SupportedLanguageDirections { get; }

        public ITranslationMemoryLanguageDirection GetLanguageDirection(LanguagePair languageDirection)
        {
            if (languageDirection == null)
            {
                return null;
            }

            return _directions.FirstOrDefault(x => languageDirection.Matches(x.SourceCultureName, x.TargetCultureName));
        }

        /// <summary>Units are written as they change; Save records who last changed the TM and when.</summary>
        public void Save()
        {
            if (IsReadOnly)
            {
                throw new InvalidOperationException("Translation memory is read-only: " + FilePath);
            }

            SdltmStorage.TouchDirections(FilePath, EffectiveUser);
        }

        internal string EffectiveUser => string.IsNullOrWhiteSpace(UserName) ? Environment.UserName : UserName;

        public override string ToString()
        {
            return Name;
        }
    }

    public class FileBasedTranslationMemoryLanguageDirection : ITranslationMemoryLanguageDirection
    {
        private static readonly Regex WordRegex = new Regex(@"\w+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private readonly FileBasedTranslationMemory _tm;
        private readonly int _directionId;

        internal FileBasedTranslationMemoryLanguageDirection(FileBasedTranslationMemory tm, SdltmDirectionRow row)
        {
            _tm = tm;
            _directionId = row.Id;
            Name = row.Name;
            SourceCultureName = row.SourceLanguage;
            TargetCultureName = row.TargetLanguage;
        }

        internal int DirectionId => _directionId;

        public string Name { get; }

        public string SourceCultureName { get; }

        public string TargetCultureName { get; }

        public CultureInfo SourceLanguage => LanguagePair.ToCulture(SourceCultureName);

        public CultureInfo TargetLanguage => LanguagePair.ToCulture(TargetCultureName);

        public int GetTranslationUnitCount()
        {
            return SdltmStorage.Count(_tm.FilePath, _directionId);
        }

        public TranslationUnit[] GetTranslationUnits(ref RegularIterator iterator)
        {
            if (iterator == null)
            {
                throw new ArgumentNullException(nameof(iterator));
            }

            var page = SdltmStorage.ReadPage(_tm.FilePath, _directionId, iterator.PositionFrom, iterator.MaxCount, iterator.Forward, SourceLanguage, TargetLanguage);
            if (page.Count > 0)
            {
                iterator.PositionFrom = page[page.Count - 1].ResourceId.Id;
                iterator.ProcessedTranslationUnits += page.Count;
            }

            return page.ToArray();
        }

        public TranslationUnit GetTranslationUnit(PersistentObjectToken translationUnitId)
        {
            if (translationUnitId == null)
            {
                throw new ArgumentNullException(nameof(translationUnitId));
            }

            var unit = SdltmStorage.ReadOne(_tm.FilePath, _directionId, translationUnitId.Id, SourceLanguage, TargetLanguage);
            if (unit == null || (translationUnitId.Guid != Guid.Empty && unit.ResourceId.Guid != translationUnitId.Guid))
            {
                return null;
            }

            return unit;
        }

        public bool DeleteTranslationUnit(PersistentObjectToken translationUnitId)
        {
            if (translationUnitId == null)
            {
                throw new ArgumentNullException(nameof(translationUnitId));
            }

            EnsureWritable();
            return SdltmStorage.Delete(_tm.FilePath, _directionId, translationUnitId);
        }

        /// <summary>
        /// Writes each unit whose mask entry is true: a unit with a token overwrites that unit
        /// (Error/TranslationUnitNotFound when it is gone); a unit without a token is added, or
        /// merged into a unit with the same source and target. Masked-out units get a null entry.
        /// </summary>
        public ImportResult[] UpdateTranslationUnitsMasked(TranslationUnit[] translationUnits, bool[] mask)
        {
            if (translationUnits == null)
            {
                throw new ArgumentNullException(nameof(translationUnits));
            }

            EnsureWritable();
            var results = new ImportResult[translationUnits.Length];
            for (var i = 0; i < translationUnits.Length; i++)
            {
                if (mask != null && (i >= mask.Length || !mask[i]))
                {
                    continue;
                }

                results[i] = UpdateOne(translationUnits[i]);
            }

            return results;
        }

        private ImportResult UpdateOne(TranslationUnit unit)
        {
            if (unit == null)
            {
                return new ImportResult(TranslationMemory.Action.Error, ErrorCode.EmptySegment, null);
            }

            var error = unit.Validate();
            if (error != ErrorCode.OK)
            {
                return new ImportResult(TranslationMemory.Action.Error, error, unit.ResourceId);
            }

            var user = _tm.EffectiveUser;
            if (unit.ResourceId == null)
            {
                var same = SdltmStorage.FindSame(_tm.FilePath, _directionId, unit, SourceLanguage, TargetLanguage);
                if (same != null)
                {
                    var merged = new TranslationUnit(unit) { ResourceId = same };
                    SdltmStorage.Update(_tm.FilePath, _directionId, merged, user);
                    return new ImportResult(TranslationMemory.Action.Merge, ErrorCode.OK, same);
                }

                return new ImportResult(TranslationMemory.Action.Add, ErrorCode.OK, SdltmStorage.Insert(_tm.FilePath, _directionId, unit, user));
            }

            return SdltmStorage.Update(_tm.FilePath, _directionId, unit, user)
                ? new ImportResult(TranslationMemory.Action.Overwrite, ErrorCode.OK, unit.ResourceId)
                : new ImportResult(TranslationMemory.Action.Error, ErrorCode.TranslationUnitNotFound, unit.ResourceId);
        }

        /// <summary>
        /// Fuzzy search over the direction's units: 100 for the same text, otherwise the Dice
        /// overlap of the lower-cased words (tags left out), at most 99. Results at or above
        /// MinScore, best first, at most MaxResults.
        /// </summary>
        public SearchResults SearchText(SearchSettings settings, string segment)
        {
            // Match scores here come only from the word overlap in Score, worked out over every
            // unit read fresh from the file, rather than from Trados Studio's fuzzy index and
            // linguistic matching. For example, the query "the red car" against the source "a red
            // car" shares two of three words on each side, giving floor(200 × 2 / 6) = 66, where
            // Studio's own match value can differ.
            var effective = settings ?? new SearchSettings();
            var query = segment ?? string.Empty;
            var queryWords = Words(query);
            var scored = new List<KeyValuePair<TranslationUnit, int>>();
            foreach (var unit in SdltmStorage.ReadAll(_tm.FilePath, _directionId, SourceLanguage, TargetLanguage))
            {
                var plain = unit.SourceSegment == null ? string.Empty : unit.SourceSegment.ToPlain();
                var score = Score(query, queryWords, plain);
                if (score >= effective.MinScore && score > 0)
                {
                    scored.Add(new KeyValuePair<TranslationUnit, int>(unit, score));
                }
            }

            var results = new SearchResults();
            foreach (var pair in scored.OrderByDescending(x => x.Value).ThenBy(x => x.Key.ResourceId.Id).Take(Math.Max(0, effective.MaxResults)))
            {
                results.Add(new SearchResult(pair.Key, pair.Value));
            }

            return results;
        }

        private static int Score(string query, List<string> queryWords, string candidate)
        {
            if (string.Equals(query.Trim(), candidate.Trim(), StringComparison.Ordinal))
            {
                return 100;
            }

            var candidateWords = Words(candidate);
            if (queryWords.Count == 0 || candidateWords.Count == 0)
            {
                return 0;
            }

            var remaining = new List<string>(candidateWords);
            var common = 0;
            foreach (var word in queryWords)
            {
                if (remaining.Remove(word))
                {
                    common++;
                }
            }

            var dice = (int)Math.Floor(200.0 * common / (queryWords.Count + candidateWords.Count));
            return Math.Min(99, dice);
        }

        private static List<string> Words(string text)
        {
            return WordRegex.Matches(text ?? string.Empty).Cast<Match>().Select(x => x.Value.ToLowerInvariant()).ToList();
        }

        private void EnsureWritable()
        {
            if (_tm.IsReadOnly)
            {
                throw new InvalidOperationException("Translation memory is read-only: " + _tm.FilePath);
            }
        }

        public override string ToString()
        {
            return (SourceCultureName ?? string.Empty) + "->" + (TargetCultureName ?? string.Empty);
        }
    }
}
