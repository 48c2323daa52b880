/*
 * Defines a generic page of items with offset, limit and total count, and the types for a TM
 * health report. The report types are a summary with counts, density, score and grade, per-rule
 * buckets, and the outcome of writing the report files. All values are stored as given; nothing
 * here computes them.
 */
using System;
using System.Collections.Generic;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts
{
    public sealed class TmCleanerSessionPage<T>
    {
        public TmCleanerSessionPage()
        {
            Items = new List<T>();
        }

        /// <summary>
        /// Offset, Limit and TotalCount are not validated, and Items starts as an empty list.
        /// </summary>
        public int Offset { get; set; }
        public int Limit { get; set; }
        public int TotalCount { get; set; }
        public List<T> Items { get; set; }
    }

    public sealed class TmHealthSummary
    {
        public TmHealthSummary()
        {
            ReportId = string.Empty;
            TmPath = string.Empty;
            ScopeName = string.Empty;
            Grade = string.Empty;
            RuleBuckets = new List<TmHealthRuleBucket>();
            // All three dictionaries compare keys with case-insensitive ordinal matching, so
            // "High" and "high" fall into the same bucket.
            SeverityBuckets = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            StatusBuckets = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            OriginBuckets = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            CreatedAtUtc = DateTime.UtcNow;
        }

        public string ReportId { get; set; }
        public string TmPath { get; set; }
        public string ScopeName { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public int ScannedTuCount { get; set; }
        public int FindingCount { get; set; }
        public int HighCount { get; set; }
        public int MediumCount { get; set; }
        public int LowCount { get; set; }
        public int OpenCount { get; set; }
        public int ClosedCount { get; set; }
        public int SkippedCount { get; set; }
        public int PendingCount { get; set; }
        public int WritebackCount { get; set; }
        /// <summary>
        /// DefectDensity, HealthScore and Grade are stored values; this class does not compute them
        /// from the counts.
        /// </summary>
        public double DefectDensity { get; set; }
        public int HealthScore { get; set; }
        public string Grade { get; set; }
        public List<TmHealthRuleBucket> RuleBuckets { get; set; }
        public Dictionary<string, int> SeverityBuckets { get; set; }
        public Dictionary<string, int> StatusBuckets { get; set; }
        public Dictionary<string, int> OriginBuckets { get; set; }
    }

    public sealed class TmHealthRuleBucket
    {
        public TmHealthRuleBucket()
        {
            RuleId = string.Empty;
            Category = string.Empty;
        }

        public string RuleId { get; set; }
        public string Category { get; set; }
        /// <summary>
        /// The severity counts are not required to add up to Count.
        /// </summary>
        public int Count { get; set; }
        public int HighCount { get; set; }
        public int MediumCount { get; set; }
        public int LowCount { get; set; }
    }

    public sealed class TmHealthReportResult
    {
        public TmHealthReportResult()
        {
            ReportDirectory = string.Empty;
            JsonPath = string.Empty;
            XlsxPath = string.Empty;
            ErrorMessage = string.Empty;
        }

        /// <summary>
        /// Success starts false with empty paths and an empty error message, so a new result reads
        /// as not yet succeeded.
        /// </summary>
        public bool Success { get; set; }
        public string ReportDirectory { get; set; }
        public string JsonPath { get; set; }
        public string XlsxPath { get; set; }
        public string ErrorMessage { get; set; }
    }
}
