/*
 * Carries one translation unit to be checked: its ids and TM path, the source and target in three
 * text forms (Source/Target, raw and plain), the cultures, field values and tag context as JSON
 * strings, the tag marker lists and the local QA findings. The constructor sets every string to
 * empty and both marker lists to new empty lists, so a fresh item has no null members.
 */
using System.Collections.Generic;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts
{
    public sealed class TmCleanerAuditItem
    {
        public TmCleanerAuditItem()
        {
            TuId = string.Empty;
            TuGuid = string.Empty;
            TmPath = string.Empty;
            Source = string.Empty;
            Target = string.Empty;
            SourceRawText = string.Empty;
            TargetRawText = string.Empty;
            SourcePlainText = string.Empty;
            TargetPlainText = string.Empty;
            SourceCulture = string.Empty;
            TargetCulture = string.Empty;
            FieldValuesJson = string.Empty;
            SourceTagMarkers = new List<string>();
            TargetTagMarkers = new List<string>();
            SourceTagContextJson = string.Empty;
            TargetTagContextJson = string.Empty;
            LocalQaFindingsJson = string.Empty;
            // LocalQaReviewMode starts false and the QA findings JSON starts empty.
            LocalQaReviewMode = false;
            // The schema version starts at 1, the same default TmCleanerFinding uses.
            TagProjectionSchemaVersion = 1;
        }

        public string TuId { get; set; }
        public string TuGuid { get; set; }
        public string TmPath { get; set; }
        public string Source { get; set; }
        public string Target { get; set; }
        public string SourceRawText { get; set; }
        public string TargetRawText { get; set; }
        public string SourcePlainText { get; set; }
        public string TargetPlainText { get; set; }
        public string SourceCulture { get; set; }
        public string TargetCulture { get; set; }
        public string FieldValuesJson { get; set; }
        public List<string> SourceTagMarkers { get; set; }
        public List<string> TargetTagMarkers { get; set; }
        public string SourceTagContextJson { get; set; }
        public string TargetTagContextJson { get; set; }
        public string LocalQaFindingsJson { get; set; }
        public bool LocalQaReviewMode { get; set; }
        public int TagProjectionSchemaVersion { get; set; }
    }
}
