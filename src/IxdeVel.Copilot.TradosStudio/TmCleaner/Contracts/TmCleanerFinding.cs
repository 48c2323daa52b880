/*
 * Defines two types: a finding, which is one reported issue on a translation unit with its
 * evidence, highlight spans, tag context and approval trail, and the result of importing findings.
 * A new finding has empty strings and empty evidence and span lists. It starts as Open with Medium
 * severity, review status New and schema version 1. The two nullable timestamps stay null until
 * set. The import result only holds counters, a message and the list of imported findings.
 */
using System;
using System.Collections.Generic;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts
{
    public sealed class TmCleanerFinding
    {
        public TmCleanerFinding()
        {
            FindingKey = string.Empty;
            TuId = string.Empty;
            TuGuid = string.Empty;
            Origin = string.Empty;
            RuleId = string.Empty;
            Category = string.Empty;
            AnalysisSummary = string.Empty;
            Source = string.Empty;
            Target = string.Empty;
            SourceCulture = string.Empty;
            TargetCulture = string.Empty;
            Reason = string.Empty;
            Suggestion = string.Empty;
            Evidence = string.Empty;
            EvidenceItems = new List<TmCleanerEvidenceItem>();
            HighlightSpans = new List<TmCleanerFindingSpan>();
            FieldValuesJson = string.Empty;
            SourceTagContextJson = string.Empty;
            TargetTagContextJson = string.Empty;
            ReviewerId = string.Empty;
            ApprovedBy = string.Empty;
            SessionId = string.Empty;
            ReportId = string.Empty;
            IssueSignature = string.Empty;
            IssueClusterLabel = string.Empty;
            EvidenceKey = string.Empty;
            // The creation time is taken at construction in UTC, so it records when the object was
            // built unless it is overwritten.
            CreatedAtUtc = DateTime.UtcNow;
            Status = TmCleanerFindingStatus.Open;
            Severity = TmCleanerFindingSeverity.Medium;
            ReviewStatus = TmCleanerReviewStatus.New;
            TagProjectionSchemaVersion = 1;
        }

        public string FindingKey { get; set; }
        public string TuId { get; set; }
        public string TuGuid { get; set; }
        public string Origin { get; set; }
        public TmCleanerFindingSeverity Severity { get; set; }
        public string RuleId { get; set; }
        public string Category { get; set; }
        public string AnalysisSummary { get; set; }
        public string Source { get; set; }
        public string Target { get; set; }
        public string SourceCulture { get; set; }
        public string TargetCulture { get; set; }
        public string Reason { get; set; }
        public string Suggestion { get; set; }
        public string Evidence { get; set; }
        public List<TmCleanerEvidenceItem> EvidenceItems { get; set; }
        public List<TmCleanerFindingSpan> HighlightSpans { get; set; }
        public string FieldValuesJson { get; set; }
        public string SourceTagContextJson { get; set; }
        public string TargetTagContextJson { get; set; }
        public int TagProjectionSchemaVersion { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public TmCleanerFindingStatus Status { get; set; }
        public TmCleanerReviewStatus ReviewStatus { get; set; }
        public string ReviewerId { get; set; }
        /// <summary>
        /// ReviewedAtUtc and ApprovedAtUtc are nullable; null means the time was never set, which
        /// is distinct from a default DateTime.
        /// </summary>
        public DateTime? ReviewedAtUtc { get; set; }
        public string ApprovedBy { get; set; }
        public DateTime? ApprovedAtUtc { get; set; }
        public string SessionId { get; set; }
        public string ReportId { get; set; }
        public string IssueSignature { get; set; }
        public string IssueClusterLabel { get; set; }
        public string EvidenceKey { get; set; }
    }

    public sealed class TmCleanerFindingImportResult
    {
        public TmCleanerFindingImportResult()
        {
            ImportedFindings = new List<TmCleanerFinding>();
            Message = string.Empty;
        }

        /// <summary>
        /// The three counters are plain integers. Nothing here requires ImportedCount plus
        /// SkippedCount to equal TotalRead.
        /// </summary>
        public int TotalRead { get; set; }
        public int ImportedCount { get; set; }
        public int SkippedCount { get; set; }
        /// <summary>
        /// The setter is private, so callers add to the list created by the constructor and cannot
        /// replace it.
        /// </summary>
        public List<TmCleanerFinding> ImportedFindings { get; private set; }
        public string Message { get; set; }
    }
}
