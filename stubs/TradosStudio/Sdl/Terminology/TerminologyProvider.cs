// Stand-in for the Trados Studio SDK (Sdl.Terminology.TerminologyProvider.Core), written from the add-in's callers only.
// A termbase here is a tab-separated text file of term pairs, one "source<TAB>target" per line.
// An optional first line "#<source culture><TAB><target culture>" (e.g. "#en-US\tde-DE") names the
// two languages; other lines starting with '#' and blank lines are skipped. The entry id of a pair
// is its line number (1-based).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Sdl.Terminology.TerminologyProvider.Core
{
    public enum SearchMode
    {
        Normal
    }

    public interface ILanguage
    {
        string Name { get; }

        CultureInfo Locale { get; }
    }

    public class DefinitionLanguage : ILanguage
    {
        public string Name { get; set; }

        public CultureInfo Locale { get; set; }

        public override string ToString()
        {
            return Name ?? string.Empty;
        }
    }

    public interface ISearchResult
    {
        int Id { get; }

        string Text { get; }

        int Score { get; }

        ILanguage Language { get; }
    }

    public class SearchResult : ISearchResult
    {
        public int Id { get; set; }

        public string Text { get; set; }

        public int Score { get; set; }

        public ILanguage Language { get; set; }
    }

    public class EntryTerm
    {
        public string Value { get; set; }
    }

    public class EntryLanguage
    {
        public string Name { get; set; }

        public CultureInfo Locale { get; set; }

        public List<EntryTerm> Terms { get; set; } = new List<EntryTerm>();
    }

    public class Entry
    {
        public int Id { get; set; }

        public List<EntryLanguage> Languages { get; set; } = new List<EntryLanguage>();
    }

    public interface ITerminologyProvider
    {
        string Name { get; }

        Uri Uri { get; }

        bool SearchEnabled { get; }

        IList<ILanguage> GetLanguages();

        IList<ISearchResult> Search(string text, ILanguage source, ILanguage destination, int maxResultsCount, SearchMode mode, bool targetRequired);

        Entry GetEntry(int id);
    }

    public sealed class TerminologyProviderManager
    {
        private readonly ConcurrentDictionary<string, ITerminologyProvider> _providers =
            new ConcurrentDictionary<string, ITerminologyProvider>(StringComparer.OrdinalIgnoreCase);

        private TerminologyProviderManager()
        {
        }

        public static TerminologyProviderManager Instance { get; } = new TerminologyProviderManager();

        /// <summary>
        /// A file URI ("file:///…" or "&lt;kind&gt;.file:///…"), or a URI whose text is a path, opens
        /// the tab-separated termbase file it names (one provider object per file).
        /// </summary>
        public ITerminologyProvider GetTerminologyProvider(Uri terminologyProviderUri)
        {
            if (terminologyProviderUri == null)
            {
                throw new ArgumentNullException(nameof(terminologyProviderUri));
            }

            string path;
            if (terminologyProviderUri.IsAbsoluteUri && terminologyProviderUri.IsFile)
            {
                path = terminologyProviderUri.LocalPath;
            }
            else if (terminologyProviderUri.IsAbsoluteUri && terminologyProviderUri.Scheme.EndsWith(".file", StringComparison.OrdinalIgnoreCase))
            {
                // "<kind>.file:///path" names a local termbase file too.
                path = Uri.UnescapeDataString(terminologyProviderUri.AbsolutePath);
            }
            else
            {
                path = Uri.UnescapeDataString(terminologyProviderUri.OriginalString);
            }

            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Termbase file not found: " + path, path);
            }

            var fullPath = Path.GetFullPath(path);
            return _providers.GetOrAdd(fullPath, x => new TabSeparatedTerminologyProvider(x));
        }
    }

    public sealed class TabSeparatedTerminologyProvider : ITerminologyProvider
    {
        private readonly List<KeyValuePair<int, string[]>> _pairs = new List<KeyValuePair<int, string[]>>();
        private readonly DefinitionLanguage _sourceLanguage;
        private readonly DefinitionLanguage _targetLanguage;

        public TabSeparatedTerminologyProvider(string path)
        {
            FilePath = Path.GetFullPath(path);
            Name = Path.GetFileNameWithoutExtension(FilePath);
            CultureInfo sourceCulture = null;
            CultureInfo targetCulture = null;
            var lineNumber = 0;
            foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
            {
                lineNumber++;
                if (line.StartsWith("#", StringComparison.Ordinal))
                {
                    var header = line.Substring(1).Split('\t');
                    if (lineNumber == 1 && header.Length >= 2)
                    {
                        sourceCulture = Sdl.LanguagePlatform.Core.LanguagePair.ToCulture(header[0]);
                        targetCulture = Sdl.LanguagePlatform.Core.LanguagePair.ToCulture(header[1]);
                    }

                    continue;
                }

                var parts = line.Split('\t');
                if (parts.Length < 2 || parts[0].Trim().Length == 0 || parts[1].Trim().Length == 0)
                {
                    continue;
                }

                _pairs.Add(new KeyValuePair<int, string[]>(lineNumber, new[] { parts[0].Trim(), parts[1].Trim() }));
            }

            if (sourceCulture == null && targetCulture == null && ProjectLanguages != null)
            {
                sourceCulture = Sdl.LanguagePlatform.Core.LanguagePair.ToCulture(ProjectLanguages[0]);
                targetCulture = Sdl.LanguagePlatform.Core.LanguagePair.ToCulture(ProjectLanguages[1]);
            }

            _sourceLanguage = new DefinitionLanguage { Locale = sourceCulture, Name = sourceCulture == null ? "Source" : sourceCulture.EnglishName };
            _targetLanguage = new DefinitionLanguage { Locale = targetCulture, Name = targetCulture == null ? "Target" : targetCulture.EnglishName };
        }

        /// <summary>The source and target language names of a file without a "#source&lt;TAB&gt;target" first line: the project's, set by the host.</summary>
        public static string[] ProjectLanguages { get; set; }

        public string FilePath { get; }

        public string Name { get; }

        public Uri Uri => new Uri(FilePath);

        public bool SearchEnabled => true;

        public IList<ILanguage> GetLanguages()
        {
            return new List<ILanguage> { _sourceLanguage, _targetLanguage };
        }

        /// <summary>
        /// Finds the terms of the searched language that occur in <paramref name="text"/>
        /// (case-insensitive), longest first. The searched column is the target column when
        /// <paramref name="source"/> is this termbase's target language, else the source column.
        /// </summary>
        public IList<ISearchResult> Search(string text, ILanguage source, ILanguage destination, int maxResultsCount, SearchMode mode, bool targetRequired)
        {
            var column = IsTargetLanguage(source) ? 1 : 0;
            var language = column == 0 ? _sourceLanguage : _targetLanguage;
            var haystack = text ?? string.Empty;
            return _pairs
                .Where(x => haystack.IndexOf(x.Value[column], StringComparison.OrdinalIgnoreCase) >= 0)
                .Where(x => !targetRequired || x.Value[1 - column].Length > 0)
                .OrderByDescending(x => x.Value[column].Length)
                .ThenBy(x => x.Key)
                .Take(maxResultsCount <= 0 ? int.MaxValue : maxResultsCount)
                .Select(x => (ISearchResult)new SearchResult { Id = x.Key, Text = x.Value[column], Score = 100, Language = language })
                .ToList();
        }

        public Entry GetEntry(int id)
        {
            var pair = _pairs.FirstOrDefault(x => x.Key == id);
            if (pair.Value == null)
            {
                return null;
            }

            var entry = new Entry { Id = id };
            entry.Languages.Add(new EntryLanguage { Name = _sourceLanguage.Name, Locale = _sourceLanguage.Locale, Terms = { new EntryTerm { Value = pair.Value[0] } } });
            entry.Languages.Add(new EntryLanguage { Name = _targetLanguage.Name, Locale = _targetLanguage.Locale, Terms = { new EntryTerm { Value = pair.Value[1] } } });
            return entry;
        }

        private bool IsTargetLanguage(ILanguage language)
        {
            if (language == null || ReferenceEquals(language, _sourceLanguage))
            {
                return false;
            }

            if (ReferenceEquals(language, _targetLanguage))
            {
                return true;
            }

            return _targetLanguage.Locale != null && language.Locale != null &&
                   string.Equals(language.Locale.Name, _targetLanguage.Locale.Name, StringComparison.OrdinalIgnoreCase) &&
                   (_sourceLanguage.Locale == null || !string.Equals(language.Locale.Name, _sourceLanguage.Locale.Name, StringComparison.OrdinalIgnoreCase));
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
