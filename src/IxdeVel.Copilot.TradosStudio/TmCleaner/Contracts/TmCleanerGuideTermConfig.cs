/*
 * Holds style-guide entries and terminology entries, plus the result of merging an import into
 * that configuration. Each new entry gets its own id, is enabled, and is stamped with the current
 * UTC time, so entries built separately never share an id by default.
 */
using System;
using System.Collections.Generic;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts
{
    public sealed class TmCleanerGuideTermConfig
    {
        public TmCleanerGuideTermConfig()
        {
            // Both lists start empty, so a new config has no entries but no null lists either.
            StyleGuides = new List<TmCleanerStyleGuideEntry>();
            Terminology = new List<TmCleanerTerminologyEntry>();
        }

        public List<TmCleanerStyleGuideEntry> StyleGuides { get; set; }
        public List<TmCleanerTerminologyEntry> Terminology { get; set; }
    }

    public sealed class TmCleanerStyleGuideEntry
    {
        public TmCleanerStyleGuideEntry()
        {
            // The "N" format gives 32 hex digits with no hyphens.
            Id = Guid.NewGuid().ToString("N");
            Name = string.Empty;
            Content = string.Empty;
            Locale = string.Empty;
            Domain = string.Empty;
            Enabled = true;
            UpdatedAtUtc = DateTime.UtcNow;
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string Content { get; set; }
        public string Locale { get; set; }
        public string Domain { get; set; }
        public bool Enabled { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
    }

    public sealed class TmCleanerTerminologyEntry
    {
        public TmCleanerTerminologyEntry()
        {
            Id = Guid.NewGuid().ToString("N");
            SourceTerm = string.Empty;
            // Required and forbidden target terms are single strings, not lists, and this type
            // does not split them.
            RequiredTargetTerms = string.Empty;
            ForbiddenTargetTerms = string.Empty;
            Note = string.Empty;
            Enabled = true;
            UpdatedAtUtc = DateTime.UtcNow;
        }

        public string Id { get; set; }
        public string SourceTerm { get; set; }
        public string RequiredTargetTerms { get; set; }
        public string ForbiddenTargetTerms { get; set; }
        public string Note { get; set; }
        public bool Enabled { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
    }

    /// <summary>
    /// The merged config after an incremental import and how many entries it added or replaced.
    /// </summary>
    public sealed class TmCleanerGuideTermImportResult
    {
        public TmCleanerGuideTermImportResult()
        {
            Config = new TmCleanerGuideTermConfig();
        }

        /// <summary>
        /// Config starts as a new empty configuration, and all four counters start at zero.
        /// </summary>
        public TmCleanerGuideTermConfig Config { get; set; }
        public int AddedStyleGuides { get; set; }
        public int UpdatedStyleGuides { get; set; }
        public int AddedTerms { get; set; }
        public int UpdatedTerms { get; set; }
    }
}
