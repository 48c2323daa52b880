/*
 * Gathers the parts of one rule finding through chained calls and turns them into a rule result.
 * The constructor fixes the rule id, category and severity. SetSummary, SetEvidenceKey,
 * AddEvidence and AddSpan each return the same builder, so calls can be chained. Build then reads
 * this stored state together with the rule context. Build copies the evidence and span lists into
 * new lists, so items added after a Build call do not appear in results already returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    internal sealed class TmCleanerDiagnosticBuilder
    {
        private readonly string _ruleId;
        private readonly string _category;
        private readonly TmCleanerFindingSeverity _severity;
        private readonly List<TmCleanerEvidenceItem> _evidenceItems;
        private readonly List<TmCleanerFindingSpan> _spans;
        private string _summary;
        /// <summary>
        /// When this key is left empty or whitespace, Build uses the joined evidence text as the
        /// key instead.
        /// </summary>
        private string _evidenceKey;

        public TmCleanerDiagnosticBuilder(string ruleId, string category, TmCleanerFindingSeverity severity)
        {
            // Null arguments become empty strings, so the string fields copied into the result are
            // never null.
            _ruleId = ruleId ?? string.Empty;
            _category = category ?? string.Empty;
            _severity = severity;
            _summary = string.Empty;
            _evidenceKey = string.Empty;
            _evidenceItems = new List<TmCleanerEvidenceItem>();
            _spans = new List<TmCleanerFindingSpan>();
        }

        public TmCleanerDiagnosticBuilder SetSummary(string summary)
        {
            _summary = summary ?? string.Empty;
            return this;
        }

        public TmCleanerDiagnosticBuilder SetEvidenceKey(string evidenceKey)
        {
            _evidenceKey = evidenceKey ?? string.Empty;
            return this;
        }

        public TmCleanerDiagnosticBuilder AddEvidence(string id, string description, string sourceToken, string targetToken)
        {
            _evidenceItems.Add(new TmCleanerEvidenceItem
            {
                EvidenceId = id ?? string.Empty,
                Description = description ?? string.Empty,
                SourceToken = sourceToken ?? string.Empty,
                TargetToken = targetToken ?? string.Empty
            });
            return this;
        }

        public TmCleanerDiagnosticBuilder AddSpan(TmCleanerEvidenceSide side, int start, int length, TmCleanerSpanRole role, string evidenceId)
        {
            _spans.Add(new TmCleanerFindingSpan
            {
                Side = side,
                Start = Math.Max(0, start),
                Length = Math.Max(0, length),
                Role = role,
                EvidenceId = evidenceId ?? string.Empty
            });
            return this;
        }

        public TmCleanerRuleResult Build(
            TmCleanerRuleContext context,
            string zhReason,
            string enReason,
            string suggestion = null,
            bool humanReview = true)
        {
            var evidenceText = BuildEvidenceText();
            var result = new TmCleanerRuleResult
            {
                RuleId = _ruleId,
                Category = _category,
                Severity = _severity,
                AnalysisSummary = _summary,
                EvidenceKey = string.IsNullOrWhiteSpace(_evidenceKey) ? evidenceText : _evidenceKey,
                Evidence = evidenceText,
                Reason = IsChinese(context) ? (zhReason ?? string.Empty) : (enReason ?? string.Empty),
                Suggestion = suggestion ?? (context == null ? string.Empty : context.Target ?? string.Empty),
                EvidenceItems = _evidenceItems.ToList(),
                HighlightSpans = _spans.ToList(),
                RequiresHumanReview = humanReview
            };

            return result;
        }

        private string BuildEvidenceText()
        {
            if (_evidenceItems.Count == 0)
            {
                // With no evidence items, the evidence text falls back to the summary.
                return _summary ?? string.Empty;
            }

            // Empty descriptions are dropped before joining, so "A", "" and "B" give "A; B". Items
            // that all have empty descriptions give an empty string, not the summary.
            return string.Join(
                "; ",
                _evidenceItems
                    .Select(x => x.Description ?? string.Empty)
                    .Where(x => x.Length > 0));
        }

        private static bool IsChinese(TmCleanerRuleContext context)
        {
            return context != null && context.Configuration != null && context.Configuration.UseChineseReasons;
        }
    }
}
