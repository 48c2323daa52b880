using System;
using System.Collections.Generic;
using Sdl.FileTypeSupport.Framework.BilingualApi;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class LLMQABilingualProcessor : AbstractBilingualContentProcessor
    {
        /// <summary>
        /// One collected segment between collection and the checks. Text fields carry
        /// "[#TAGn#]"/"[#/TAG#]" markers; the Plain fields have them removed.
        /// </summary>
        private class PendingQaSegment
        {
            public ISegmentPair SegmentPair;
            public string SegmentId;
            public string SourceText;
            public string TargetText;
            public string PlainSourceText;
            public string PlainTargetText;
            public string ConfirmationLevel;
            public string TerminologyHint;
            public List<string> TerminologyTargets;
            public Dictionary<string, IAbstractMarkupData> TagDict;
            public Dictionary<string, string> TagIdMap;
            public int TagCount;
            public IxdeVelTagFingerprint ExpectedTagFingerprint;
        }

        /// <summary>
        /// One finding from a rule, the termbase, the checklist, a terminology policy or the model.
        /// </summary>
        private class QaIssue
        {
            public string SegmentId { get; set; }
            public string FileName { get; set; }
            public string Source { get; set; }
            public string Target { get; set; }
            public string IssueType { get; set; }
            public string Severity { get; set; }
            public double Confidence { get; set; }
            public string Evidence { get; set; }
            public string Explanation { get; set; }
            public string SuggestedTarget { get; set; }
            public bool CanAutoApply { get; set; }
            public bool AutoApplied { get; set; }
            public string RuleSource { get; set; }
            public string SkipReason { get; set; }
            public string AiReviewStatus { get; set; }
            public string AiReviewSeverity { get; set; }
            public string AiReviewExplanation { get; set; }
            public string AiReviewSuggestedTarget { get; set; }
        }

        /// <summary>One model request; Index is 1-based, Segments is null for rule-review items.</summary>
        private class LlmBatchWorkItem
        {
            public int Index { get; set; }
            public List<PendingQaSegment> Segments { get; set; }
            public string Payload { get; set; }
        }

        /// <summary>One model answer; failures carry a response with IsSuccess false.</summary>
        private class LlmBatchResult
        {
            public int Index { get; set; }
            public List<PendingQaSegment> Segments { get; set; }
            public LLMResponse Response { get; set; }
            public long ElapsedMilliseconds { get; set; }
        }

        // The report summaries below are serialised as they are: their property names are the
        // JSON report's keys.
        private class TerminologyViolationSummary
        {
            public string SegmentId { get; set; }
            public string Severity { get; set; }
            public string RuleSource { get; set; }
            public string Evidence { get; set; }
            public string TargetPreview { get; set; }
            public string Explanation { get; set; }
        }

        private class RepeatedIssueSummary
        {
            public string IssueType { get; set; }
            public string Severity { get; set; }
            public string RuleSource { get; set; }
            public string Evidence { get; set; }
            public string Explanation { get; set; }
            public int Count { get; set; }
            public string SampleSegments { get; set; }
        }

        private class DeliveryRiskSummary
        {
            public string RiskLevel { get; set; }
            public string Recommendation { get; set; }
            public int CriticalCount { get; set; }
            public int MajorCount { get; set; }
            public int TerminologyViolationCount { get; set; }
            public int RepeatedIssueGroupCount { get; set; }
            public int ModelErrorCount { get; set; }
        }

        /// <summary>
        /// Raised when the original target could not be restored after a failed auto-apply; the
        /// segment is then in an unknown state and the file is withheld.
        /// </summary>
        private sealed class QaWritebackRollbackException : Exception
        {
            public QaWritebackRollbackException(Exception writeFailure, Exception restoreFailure)
                : base("AI QA auto-apply failed and the original target could not be restored. Write failure: "
                    + (writeFailure?.Message ?? "unknown") + "; restore failure: " + (restoreFailure?.Message ?? "unknown"), writeFailure)
            {
            }
        }

        /// <summary>
        /// Per-issue report visuals. The Text fields are tag-free, the Html fields are already
        /// encoded with highlights as &lt;span class='hl'&gt;, and the highlight offsets index
        /// the Text fields.
        /// </summary>
        private class IssueVisualData
        {
            public string SourceText { get; set; }
            public string TargetText { get; set; }
            public string SuggestedText { get; set; }
            public string SourceFocusText { get; set; }
            public string TargetFocusText { get; set; }
            public string SuggestedFocusText { get; set; }
            public string LocatorSummary { get; set; }
            public string SourceHtml { get; set; }
            public string TargetHtml { get; set; }
            public string SuggestedHtml { get; set; }
            public List<HighlightSpan> SourceHighlights { get; set; }
            public List<HighlightSpan> TargetHighlights { get; set; }
            public List<HighlightSpan> SuggestedHighlights { get; set; }
        }

        /// <summary>A range in a display text.</summary>
        private class HighlightSpan
        {
            public int Start { get; set; }
            public int Length { get; set; }
        }

        /// <summary>One diff run, typed with this class's own DiffType.</summary>
        private class DiffItem
        {
            public DiffType Type;
            public string Text;
        }
    }
}
