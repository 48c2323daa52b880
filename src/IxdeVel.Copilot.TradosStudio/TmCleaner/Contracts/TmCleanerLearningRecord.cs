/*
 * Holds one stored decision about a finding: the TM key, rule, text pair, reason, origin,
 * category, evidence key, issue signature, cultures and profile. Every string starts empty except
 * Decision, and Id stays 0 until it is assigned.
 */
using System;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts
{
    public sealed class TmCleanerLearningRecord
    {
        public TmCleanerLearningRecord()
        {
            CreatedAtUtc = DateTime.UtcNow;
            TmKey = string.Empty;
            RuleId = string.Empty;
            Source = string.Empty;
            Target = string.Empty;
            Reason = string.Empty;
            Origin = string.Empty;
            Category = string.Empty;
            EvidenceKey = string.Empty;
            IssueSignature = string.Empty;
            SourceCulture = string.Empty;
            TargetCulture = string.Empty;
            Profile = string.Empty;
            // A record whose Decision is never set is stored as "IgnoredFalsePositive".
            Decision = "IgnoredFalsePositive";
        }

        public long Id { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public string TmKey { get; set; }
        public string RuleId { get; set; }
        public string Source { get; set; }
        public string Target { get; set; }
        public string Reason { get; set; }
        public string Origin { get; set; }
        public string Category { get; set; }
        public string EvidenceKey { get; set; }
        public string IssueSignature { get; set; }
        public string SourceCulture { get; set; }
        public string TargetCulture { get; set; }
        public string Profile { get; set; }
        public string Decision { get; set; }
    }
}
