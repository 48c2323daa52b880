// Stand-in for the Trados Studio SDK (Sdl.ProjectAutomation.Core), written from the add-in's callers; not the vendor's code.
using System;
using System.Collections.Generic;
using Sdl.Core.Globalization;

namespace Sdl.ProjectAutomation.Core
{
    /// <summary>
    /// Only None and BilingualTarget exist in this stub, while the SDK's AutomaticTaskFileType also
    /// has native and source-side file types, so add-in code that names those will not compile
    /// against it.
    /// </summary>
    public enum AutomaticTaskFileType
    {
        None,
        BilingualTarget
    }

    public interface IProject
    {
        ProjectInfo GetProjectInfo();
    }

    public class ProjectInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public Language SourceLanguage { get; set; }
        public Language[] TargetLanguages { get; set; }
        public string LocalProjectFolder { get; set; }
    }

    /// <summary>A file of the project as a task sees it.</summary>
    public class ProjectFile
    {
        public string Name { get; set; }
        public string LocalFilePath { get; set; }
        public Language Language { get; set; }
    }

    public class TermbaseConfiguration
    {
        public List<Termbase> Termbases { get; set; } = new List<Termbase>();
        public Uri TermbaseServerUri { get; set; }
    }

    public abstract class Termbase
    {
        public string Name { get; set; }
        public bool Enabled { get; set; } = true;
    }

    /// <summary>A termbase held in a local file.</summary>
    public class LocalTermbase : Termbase
    {
        public LocalTermbase(string filePath)
        {
            FilePath = filePath;
            Name = System.IO.Path.GetFileNameWithoutExtension(filePath ?? string.Empty);
        }

        public string FilePath { get; private set; }
    }

    /// <summary>A translation provider (TM) by URI.</summary>
    public class TranslationProviderReference
    {
        public TranslationProviderReference(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; private set; }
        public bool Enabled { get; set; } = true;
    }

    public class TranslationProviderCascadeEntry
    {
        public TranslationProviderCascadeEntry(TranslationProviderReference mainTranslationProvider, bool performConcordanceSearch, bool performNormalSearch)
        {
            MainTranslationProvider = mainTranslationProvider;
            PerformConcordanceSearch = performConcordanceSearch;
            PerformNormalSearch = performNormalSearch;
        }

        public TranslationProviderReference MainTranslationProvider { get; private set; }
        public List<TranslationProviderReference> ProjectTranslationMemories { get; } = new List<TranslationProviderReference>();
        public bool PerformConcordanceSearch { get; set; }
        public bool PerformNormalSearch { get; set; }
    }

    public class TranslationProviderConfiguration
    {
        public List<TranslationProviderCascadeEntry> Entries { get; } = new List<TranslationProviderCascadeEntry>();
    }
}
