// Stand-in for the Trados Studio SDK (Sdl.ProjectAutomation.FileBased), written from the add-in's callers; not the vendor's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sdl.Core.Globalization;
using Sdl.ProjectAutomation.Core;

namespace Sdl.ProjectAutomation.FileBased
{
    /// <summary>
    /// The project stand-in: languages, files, TMs and termbases are plain settable lists the host
    /// fills (from its command line).
    /// </summary>
    public class FileBasedProject : IProject
    {
        public FileBasedProject(string name, string localProjectFolder, Language sourceLanguage, IEnumerable<Language> targetLanguages)
        {
            Info = new ProjectInfo
            {
                Id = Guid.NewGuid(),
                Name = name,
                LocalProjectFolder = localProjectFolder,
                SourceLanguage = sourceLanguage,
                TargetLanguages = (targetLanguages ?? Enumerable.Empty<Language>()).ToArray()
            };
        }

        public ProjectInfo Info { get; private set; }

        public List<ProjectFile> Files { get; } = new List<ProjectFile>();

        /// <summary>TM paths or URIs (.sdltm, sdltm.file://…), searched normally and by concordance.
        /// Under Mono, a TM outside the project folder needs MONO_IOMAP=all (the add-in writes the path with backslashes).</summary>
        public List<string> TranslationMemories { get; } = new List<string>();

        /// <summary>Termbase file paths.</summary>
        public List<string> Termbases { get; } = new List<string>();

        public ProjectInfo GetProjectInfo()
        {
            return Info;
        }

        public ProjectFile AddFile(string path, Language language)
        {
            var file = new ProjectFile
            {
                Name = Path.GetFileName(path),
                LocalFilePath = Path.GetFullPath(path),
                Language = language ?? Info.TargetLanguages.FirstOrDefault()
            };
            Files.Add(file);
            return file;
        }

        public TermbaseConfiguration GetTermbaseConfiguration()
        {
            var configuration = new TermbaseConfiguration();
            foreach (var path in Termbases)
            {
                configuration.Termbases.Add(new LocalTermbase(path));
            }

            return configuration;
        }

        public TranslationProviderConfiguration GetTranslationProviderConfiguration()
        {
            var configuration = new TranslationProviderConfiguration();
            foreach (var tm in TranslationMemories)
            {
                configuration.Entries.Add(new TranslationProviderCascadeEntry(new TranslationProviderReference(ToProviderUri(tm)), true, true));
            }

            return configuration;
        }

        public TranslationProviderConfiguration GetTranslationProviderConfiguration(Language targetLanguage)
        {
            return GetTranslationProviderConfiguration();
        }

        /// <summary>
        /// A TM given as a URI stays as it is; a file path becomes a URI relative to the project
        /// folder (the form the add-in resolves against LocalProjectFolder on every platform).
        /// </summary>
        private Uri ToProviderUri(string tm)
        {
            Uri uri;
            if (tm.Contains("://") && Uri.TryCreate(tm, UriKind.Absolute, out uri))
            {
                return uri;
            }

            var folder = Path.GetFullPath(Info.LocalProjectFolder ?? ".").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var relative = Uri.UnescapeDataString(new Uri(folder).MakeRelativeUri(new Uri(Path.GetFullPath(tm))).ToString());
            return new Uri(relative, UriKind.Relative);
        }

    }
}
