/*
 * Describes one queued change to a translation unit: the action, the new source and target next to
 * the original values, field values as JSON, the finding key it came from, and the approval trail
 * with session and report ids. The constructor sets strings to empty, review status to New and the
 * creation time to UTC now. Action is not set, so it holds the enum's zero value.
 */
using System;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts
{
    public sealed class TmCleanerPendingChange
    {
        public TmCleanerPendingChange()
        {
            TuId = string.Empty;
            TuGuid = string.Empty;
            Source = string.Empty;
            Target = string.Empty;
            // The original texts are kept beside Source and Target so the text before and after
            // the change travels together in one object.
            OriginalSource = string.Empty;
            OriginalTarget = string.Empty;
            FieldValuesJson = string.Empty;
            FindingKey = string.Empty;
            Reason = string.Empty;
            ReviewerId = string.Empty;
            ApprovedBy = string.Empty;
            SessionId = string.Empty;
            ReportId = string.Empty;
            CreatedAtUtc = DateTime.UtcNow;
            ReviewStatus = TmCleanerReviewStatus.New;
        }

        public string TuId { get; set; }
        public string TuGuid { get; set; }
        public TmCleanerPendingAction Action { get; set; }
        public string Source { get; set; }
        public string Target { get; set; }
        public string OriginalSource { get; set; }
        public string OriginalTarget { get; set; }
        public string FieldValuesJson { get; set; }
        public string FindingKey { get; set; }
        public string Reason { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public TmCleanerReviewStatus ReviewStatus { get; set; }
        public string ReviewerId { get; set; }
        public DateTime? ReviewedAtUtc { get; set; }
        public string ApprovedBy { get; set; }
        public DateTime? ApprovedAtUtc { get; set; }
        public string SessionId { get; set; }
        public string ReportId { get; set; }
    }
}
