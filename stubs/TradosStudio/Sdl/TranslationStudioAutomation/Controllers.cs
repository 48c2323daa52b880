// Stand-in for the Trados Studio host/SDK (Sdl.TranslationStudioAutomation.IntegrationApi: EditorController, Document,
// ProjectsController, segment-pair extensions), written from the add-in's callers only. The start program opens a bilingual
// document into the editor and a project into the projects view; the add-in's actions read and change them here.
using System;
using System.Collections.Generic;
using System.Linq;
using Sdl.FileTypeSupport.Framework.BilingualApi;
using Sdl.FileTypeSupport.Framework.NativeApi;
using Sdl.ProjectAutomation.Core;
using Sdl.ProjectAutomation.FileBased;
using Sdl.Terminology.TerminologyProvider.Core;

namespace Sdl.TranslationStudioAutomation.IntegrationApi
{
    /// <summary>The editor: at most one open document here.</summary>
    public class EditorController
    {
        public EditorController()
        {
            TermRecognitionResultsController = new TermRecognitionResultsController(this);
        }

        public Document ActiveDocument { get; private set; }

        /// <summary>Term recognition of the active segment against the project's termbases.</summary>
        public TermRecognitionResultsController TermRecognitionResultsController { get; private set; }

        /// <summary>Called by the start program: shows the document in the editor (null closes it).</summary>
        public void Open(Document document)
        {
            ActiveDocument = document;
        }
    }

    /// <summary>
    /// A bilingual document open in the editor. The add-in reaches most members through <c>dynamic</c>, so all are public
    /// members of this class. Segment pairs are the model's own objects: the add-in edits them in place and then calls
    /// <see cref="UpdateSegmentPair"/>.
    /// </summary>
    public class Document
    {
        private readonly List<ISegmentPair> _segmentPairs;
        private ISegmentPair _activeSegmentPair;

        public Document(IEnumerable<ISegmentPair> segmentPairs, IDocumentItemFactory itemFactory, FileBasedProject project, ProjectFile activeFile)
        {
            _segmentPairs = (segmentPairs ?? Enumerable.Empty<ISegmentPair>()).ToList();
            ItemFactory = itemFactory;
            Project = project;
            ActiveFile = activeFile;
            _activeSegmentPair = _segmentPairs.FirstOrDefault();
        }

        /// <summary>Raised when the active segment pair changes.</summary>
        public event EventHandler ActiveSegmentChanged;

        /// <summary>Raised after a segment pair was updated through <see cref="UpdateSegmentPair"/>.</summary>
        public event EventHandler<ISegmentPair> SegmentPairUpdated;

        public IEnumerable<ISegmentPair> SegmentPairs
        {
            get { return _segmentPairs; }
        }

        public ISegmentPair ActiveSegmentPair
        {
            get { return _activeSegmentPair; }
        }

        public IDocumentItemFactory ItemFactory { get; private set; }

        public FileBasedProject Project { get; private set; }

        public ProjectFile ActiveFile { get; private set; }

        /// <summary>True once a segment pair was updated since the last save.</summary>
        public bool IsDirty { get; set; }

        /// <summary>Moves the cursor to a segment pair of this document (the editor grid's row click).</summary>
        public void SetActiveSegmentPair(ISegmentPair segmentPair)
        {
            if (segmentPair != null && !_segmentPairs.Contains(segmentPair))
            {
                throw new ArgumentException("The segment pair is not part of this document.", nameof(segmentPair));
            }

            _activeSegmentPair = segmentPair;
            ActiveSegmentChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Commits the changes made to a segment pair of this document.</summary>
        public void UpdateSegmentPair(ISegmentPair segmentPair)
        {
            if (segmentPair == null || !_segmentPairs.Contains(segmentPair))
            {
                throw new ArgumentException("The segment pair is not part of this document.", nameof(segmentPair));
            }

            IsDirty = true;
            SegmentPairUpdated?.Invoke(this, segmentPair);
        }
    }

    /// <summary>Terms of the project's termbases found in the active segment's source text.</summary>
    public class TermRecognitionResultsController
    {
        private readonly EditorController _editor;

        internal TermRecognitionResultsController(EditorController editor)
        {
            _editor = editor;
        }

        public bool HasTermRecognitionResults()
        {
            return GetTermRecognitionResults().Count > 0;
        }

        public List<TermRecognitionResult> GetTermRecognitionResults()
        {
            var results = new List<TermRecognitionResult>();
            var document = _editor.ActiveDocument;
            var text = document?.ActiveSegmentPair?.Source?.ToString();
            var info = document?.Project?.GetProjectInfo();
            if (string.IsNullOrWhiteSpace(text) || info == null)
            {
                return results;
            }

            var source = new DefinitionLanguage { Locale = info.SourceLanguage?.CultureInfo, Name = info.SourceLanguage?.DisplayName };
            var targetLanguage = document.ActiveFile?.Language ?? info.TargetLanguages?.FirstOrDefault();
            var target = new DefinitionLanguage { Locale = targetLanguage?.CultureInfo, Name = targetLanguage?.DisplayName };
            foreach (var path in document.Project.Termbases)
            {
                var provider = TerminologyProviderManager.Instance.GetTerminologyProvider(new Uri(System.IO.Path.GetFullPath(path)));
                var targetIndex = provider.GetLanguages().FirstOrDefault(l => l.Locale != null && target.Locale != null
                                                                              && string.Equals(l.Locale.Name, target.Locale.Name, StringComparison.OrdinalIgnoreCase));
                foreach (var hit in provider.Search(text, source, target, 20, SearchMode.Normal, true))
                {
                    results.Add(new TermRecognitionResult
                    {
                        Text = hit.Text,
                        Score = hit.Score,
                        Termbase = new LocalTermbase(path),
                        Entry = provider.GetEntry(hit.Id),
                        TargetIndex = targetIndex
                    });
                }
            }

            return results;
        }
    }

    /// <summary>One recognised term: the source text found, its termbase entry and the target index.</summary>
    public class TermRecognitionResult
    {
        public string Text { get; set; }
        public int Score { get; set; }
        public Termbase Termbase { get; set; }
        public Entry Entry { get; set; }
        public ILanguage TargetIndex { get; set; }
    }

    /// <summary>The projects view: the current project and the selection.</summary>
    public class ProjectsController
    {
        public FileBasedProject CurrentProject { get; set; }

        public IEnumerable<FileBasedProject> SelectedProjects
        {
            get { return CurrentProject == null ? Enumerable.Empty<FileBasedProject>() : new[] { CurrentProject }; }
        }
    }

    public static class SegmentPairExtensions
    {
        /// <summary>
        /// The properties (structure contexts) of the paragraph unit a segment pair belongs to; null when the pair's model
        /// does not link its paragraph unit.
        /// </summary>
        public static IParagraphUnitProperties GetParagraphUnitProperties(this ISegmentPair segmentPair)
        {
            if (segmentPair == null)
            {
                return null;
            }

            foreach (var property in segmentPair.GetType().GetProperties())
            {
                if (property.GetIndexParameters().Length > 0)
                {
                    continue;
                }

                if (typeof(IParagraphUnit).IsAssignableFrom(property.PropertyType))
                {
                    return (property.GetValue(segmentPair) as IParagraphUnit)?.Properties;
                }

                if (typeof(IParagraphUnitProperties).IsAssignableFrom(property.PropertyType))
                {
                    return property.GetValue(segmentPair) as IParagraphUnitProperties;
                }
            }

            return null;
        }
    }
}
