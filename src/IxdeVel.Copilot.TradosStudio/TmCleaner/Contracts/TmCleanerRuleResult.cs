/*
 * Defines the data passed into and out of a rule check. TmCleanerRuleContext holds one unit's
 * texts, cultures, tag data and a rule configuration, and its fields mirror those of
 * TmCleanerAuditItem. TmCleanerRuleResult is what a rule reports, with evidence items and
 * highlight spans whose fields mirror TmCleanerFinding. Evidence items and spans both carry an
 * EvidenceId string.
 */
using System.Collections.Generic;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts
{
    public sealed class TmCleanerEvidenceItem
    {
        public TmCleanerEvidenceItem()
        {
            EvidenceId = string.Empty;
            Description = string.Empty;
            SourceToken = string.Empty;
            TargetToken = string.Empty;
        }

        public string EvidenceId { get; set; }
        public string Description { get; set; }
        public string SourceToken { get; set; }
        public string TargetToken { get; set; }
    }

    public sealed class TmCleanerFindingSpan
    {
        public TmCleanerFindingSpan()
        {
            EvidenceId = string.Empty;
        }

        /// <summary>
        /// Start and Length are not bounds-checked here, so code that highlights text must confirm
        /// that Start plus Length fits the string on the chosen Side.
        /// </summary>
        public TmCleanerEvidenceSide Side { get; set; }
        public int Start { get; set; }
        public int Length { get; set; }
        public TmCleanerSpanRole Role { get; set; }
        public string EvidenceId { get; set; }
    }

    public sealed class TmCleanerRuleContext
    {
        public TmCleanerRuleContext()
        {
            TuId = string.Empty;
            TuGuid = string.Empty;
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
            // Configuration starts as a fresh object, so a new context never has a null
            // configuration.
            Configuration = new TmCleanerRuleConfiguration();
        }

        public string TuId { get; set; }
        public string TuGuid { get; set; }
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
        public TmCleanerRuleConfiguration Configuration { get; set; }
    }

    public sealed class TmCleanerRuleConfiguration
    {
        public TmCleanerRuleConfiguration()
        {
            // ReasonLanguage starts as "System", like the TmCleanerApiConfig default.
            // UseChineseReasons stays false and is not derived from it here, so the two can
            // disagree unless whoever builds the configuration sets both.
            ReasonLanguage = "System";
        }

        public string ReasonLanguage { get; set; }
        public bool UseChineseReasons { get; set; }
    }

    public sealed class TmCleanerRuleResult
    {
        public TmCleanerRuleResult()
        {
            RuleId = string.Empty;
            Category = string.Empty;
            AnalysisSummary = string.Empty;
            EvidenceKey = string.Empty;
            Evidence = string.Empty;
            Reason = string.Empty;
            Suggestion = string.Empty;
            EvidenceItems = new List<TmCleanerEvidenceItem>();
            HighlightSpans = new List<TmCleanerFindingSpan>();
        }

        public string RuleId { get; set; }
        public string Category { get; set; }
        public TmCleanerFindingSeverity Severity { get; set; }
        public string AnalysisSummary { get; set; }
        public string EvidenceKey { get; set; }
        public string Evidence { get; set; }
        public string Reason { get; set; }
        public string Suggestion { get; set; }
        public List<TmCleanerEvidenceItem> EvidenceItems { get; set; }
        public List<TmCleanerFindingSpan> HighlightSpans { get; set; }
        /// <summary>
        /// RequiresHumanReview starts false. Severity is not set, so it holds the enum's zero
        /// value, unlike TmCleanerFinding, which starts at Medium.
        /// </summary>
        public bool RequiresHumanReview { get; set; }
    }
}
