/*
 * Holds one example pair with its rule id, reason and a similarity score. Strings start empty,
 * similarity starts at 0.0, and the creation time is the UTC moment of construction.
 */
using System;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts
{
    public sealed class TmCleanerFewShotExample
    {
        public TmCleanerFewShotExample()
        {
            RuleId = string.Empty;
            Source = string.Empty;
            Target = string.Empty;
            Reason = string.Empty;
            Similarity = 0.0;
            CreatedAtUtc = DateTime.UtcNow;
        }

        public string RuleId { get; set; }
        public string Source { get; set; }
        public string Target { get; set; }
        public string Reason { get; set; }
        public double Similarity { get; set; }
        public DateTime CreatedAtUtc { get; set; }
    }
}
