/*
 * Checks audit items with the rule engine one at a time and across a batch, then filters every
 * finding through the false-positive store. Inspect builds a rule context from the item and the
 * cached rule configuration, copies the item's tag context onto each finding and drops suppressed
 * ones; the string overload wraps its arguments in an item. InspectBatchConsistency calls
 * AddConsistencyFindings twice, keyed first by source and then by target, and each pass emits
 * Medium findings for groups that have at least two distinct variants. The shared configuration is
 * guarded by a lock and reloaded once it is more than two seconds old.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Application;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    /// <summary>
    /// Runs the local rules for one unit and the consistency check across a batch. Findings the
    /// user already ignored as false positives for the same TM, language pair and profile are
    /// dropped before they are returned.
    /// </summary>
    public sealed class TmCleanerLocalQaService : ITmCleanerLocalQaService
    {
        private const int MaxFindingsPerGroup = 20;
        /// <summary>
        /// Matches any run of whitespace, tabs and line breaks included, so "a\t b" and "a b" give
        /// the same key.
        /// </summary>
        private static readonly Regex SpaceRegex = new Regex(@"\s+", RegexOptions.Compiled);

        private readonly TmCleanerRuleEngine _ruleEngine;
        private readonly ITmCleanerFalsePositiveStore _falsePositiveStore;
        /// <summary>
        /// Optional; when it is null or returns a blank path, each item's own TmPath is used for
        /// suppression lookups.
        /// </summary>
        private readonly Func<string> _tmPathProvider;
        private readonly string _profile;
        private readonly ITmCleanerApiConfigService _apiConfigService = new TmCleanerApiConfigService();
        private readonly object _configurationLock = new object();
        /// <summary>
        /// This field and its timestamp are read and written only inside _configurationLock.
        /// </summary>
        private TmCleanerRuleConfiguration _configuration;
        private DateTime _configurationLoadedAtUtc;

        /// <summary>
        /// Uses a SQLite-backed false-positive store and no TM path provider, so suppression relies
        /// on each item's TmPath, with the profile "Generic".
        /// </summary>
        public TmCleanerLocalQaService()
            : this(new TmCleanerRuleEngine(), new TmCleanerFalsePositiveSqliteStore(), null, "Generic")
        {
        }

        public TmCleanerLocalQaService(
            TmCleanerRuleEngine ruleEngine,
            ITmCleanerFalsePositiveStore falsePositiveStore,
            Func<string> tmPathProvider,
            string profile)
        {
            _ruleEngine = ruleEngine ?? new TmCleanerRuleEngine();
            // May stay null, in which case IsSuppressed returns false and nothing is filtered.
            _falsePositiveStore = falsePositiveStore;
            _tmPathProvider = tmPathProvider;
            // A blank profile becomes "Generic"; other values are trimmed, so " Legal " and
            // "Legal" look up the same suppressions.
            _profile = string.IsNullOrWhiteSpace(profile) ? "Generic" : profile.Trim();
        }

        public IReadOnlyList<TmCleanerFinding> Inspect(TmCleanerAuditItem item)
        {
            if (item == null)
            {
                return new List<TmCleanerFinding>();
            }

            var findings = _ruleEngine.Inspect(BuildContext(item, LoadRuleConfiguration()));
            var result = new List<TmCleanerFinding>(findings.Count);
            foreach (var finding in findings)
            {
                // Null entries from the engine are skipped rather than returned.
                if (finding == null)
                {
                    continue;
                }

                // The rule engine does not carry the tag context, so it is copied from the item
                // for the write-back and the prompt of a later AI review.
                finding.SourceTagContextJson = item.SourceTagContextJson ?? string.Empty;
                finding.TargetTagContextJson = item.TargetTagContextJson ?? string.Empty;
                // A version of zero or less is written as 1.
                finding.TagProjectionSchemaVersion = item.TagProjectionSchemaVersion <= 0 ? 1 : item.TagProjectionSchemaVersion;
                // The check runs after the tag context is copied, so the store receives the
                // finding exactly as it would be returned.
                if (IsSuppressed(item, finding))
                {
                    continue;
                }

                result.Add(finding);
            }

            return result;
        }

        public IReadOnlyList<TmCleanerFinding> Inspect(string tuId, string source, string target)
        {
            // Cultures, tag markers and TmPath stay unset here, so suppression depends on the TM
            // path provider and receives unset cultures.
            return Inspect(new TmCleanerAuditItem
            {
                TuId = tuId ?? string.Empty,
                Source = source ?? string.Empty,
                Target = target ?? string.Empty
            });
        }

        /// <summary>
        /// Same source with several targets, and same target with several sources. Keys are
        /// compared without tag markers, case or repeated spaces; each group reports at most 20
        /// units.
        /// </summary>
        public IReadOnlyList<TmCleanerFinding> InspectBatchConsistency(IReadOnlyList<TmCleanerAuditItem> items)
        {
            var result = new List<TmCleanerFinding>();
            // Null items are removed, and fewer than two items cannot form a group.
            var safeItems = (items ?? new List<TmCleanerAuditItem>()).Where(x => x != null).ToList();
            if (safeItems.Count < 2)
            {
                return result;
            }

            var configuration = LoadRuleConfiguration();
            // A unit can receive both findings when its source and its target each fall in a
            // conflicting group.
            AddConsistencyFindings(
                result,
                safeItems,
                x => x.Source,
                x => x.Target,
                "SameSourceDifferentTarget",
                configuration,
                "一致性风险：同一源文在本批中有 {0} 种不同译文，请确认是否需要统一。",
                "Consistency risk: the same source has {0} different targets in this batch. Check whether they should be unified.");
            AddConsistencyFindings(
                result,
                safeItems,
                x => x.Target,
                x => x.Source,
                "SameTargetDifferentSource",
                configuration,
                "一致性风险：同一译文对应本批中 {0} 种不同源文，可能存在过度复用或漏译差异。",
                "Consistency risk: the same target is used for {0} different sources in this batch; it may be overreused or miss a difference.");
            return result;
        }

        private void AddConsistencyFindings(
            List<TmCleanerFinding> result,
            List<TmCleanerAuditItem> items,
            Func<TmCleanerAuditItem, string> keySelector,
            Func<TmCleanerAuditItem, string> variantSelector,
            string ruleId,
            TmCleanerRuleConfiguration configuration,
            string zhReason,
            string enReason)
        {
            // Units whose key normalises to empty text, for example text that is only tags or
            // spaces, never group, and groups with one member are dropped.
            var groups = items
                .GroupBy(x => NormalizeConsistencyKey(keySelector(x)), StringComparer.Ordinal)
                .Where(g => g.Key.Length > 0 && g.Count() > 1);
            foreach (var group in groups)
            {
                // Variants are normalised in the same way, so "Speichern" and "speichern " count
                // as one; blank variants are ignored, so a group whose other targets are all empty
                // yields nothing.
                var variants = group
                    .Select(x => NormalizeConsistencyKey(variantSelector(x)))
                    .Where(x => x.Length > 0)
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
                if (variants.Count < 2)
                {
                    continue;
                }

                var count = variants.Count.ToString(CultureInfo.InvariantCulture);
                var evidence = ruleId + " | key=[" + group.Key + "] variants=" + count;
                var reason = string.Format(CultureInfo.InvariantCulture, configuration.UseChineseReasons ? zhReason : enReason, count);
                // Only the first units of a group, in input order, get findings, while the variant
                // count still includes all of them.
                foreach (var item in group.Take(MaxFindingsPerGroup))
                {
                    // The key combines the rule, the TU id and a hash of the normalised group key;
                    // the suggestion is the unit's own target, so no new text is proposed.
                    var finding = new TmCleanerFinding
                    {
                        FindingKey = "LocalQA|" + ruleId + "|" + (item.TuId ?? string.Empty) + "|" + TmCleanerRuleEngine.StableHash(group.Key),
                        TuId = item.TuId ?? string.Empty,
                        TuGuid = item.TuGuid ?? string.Empty,
                        Origin = "LocalQA",
                        RuleId = ruleId,
                        Category = TmCleanerFindingCategoryNormalizer.Normalize("Consistency", ruleId, "LocalQA"),
                        Severity = TmCleanerFindingSeverity.Medium,
                        AnalysisSummary = evidence,
                        Source = item.Source ?? string.Empty,
                        Target = item.Target ?? string.Empty,
                        SourceCulture = item.SourceCulture ?? string.Empty,
                        TargetCulture = item.TargetCulture ?? string.Empty,
                        Reason = reason,
                        Suggestion = item.Target ?? string.Empty,
                        Evidence = evidence,
                        FieldValuesJson = item.FieldValuesJson ?? string.Empty,
                        SourceTagContextJson = item.SourceTagContextJson ?? string.Empty,
                        TargetTagContextJson = item.TargetTagContextJson ?? string.Empty,
                        TagProjectionSchemaVersion = item.TagProjectionSchemaVersion <= 0 ? 1 : item.TagProjectionSchemaVersion,
                        Status = TmCleanerFindingStatus.Open,
                        ReviewStatus = TmCleanerReviewStatus.New
                    };
                    // Suppression is checked per unit, so an ignored unit drops out while the rest
                    // of its group still reports.
                    if (!IsSuppressed(item, finding))
                    {
                        result.Add(finding);
                    }
                }
            }
        }

        private TmCleanerRuleConfiguration LoadRuleConfiguration()
        {
            // The reason language comes from the saved settings, read again after two seconds, so
            // a change in the settings dialog applies to the next run without reading the file
            // once per unit of a full-TM scan.
            lock (_configurationLock)
            {
                // Reloads when nothing is cached or the cache is older than two seconds; UtcNow
                // keeps the age check clear of time-zone shifts.
                if (_configuration == null || DateTime.UtcNow - _configurationLoadedAtUtc > TimeSpan.FromSeconds(2))
                {
                    // A null load result falls back to a default configuration.
                    var config = _apiConfigService.Load() ?? new TmCleanerApiConfig();
                    _configuration = new TmCleanerRuleConfiguration
                    {
                        ReasonLanguage = TmCleanerApiConfig.NormalizeReasonLanguage(config.ReasonLanguage),
                        UseChineseReasons = TmCleanerApiConfig.IsChineseReasonLanguage(config.ReasonLanguage)
                    };
                    _configurationLoadedAtUtc = DateTime.UtcNow;
                }

                return _configuration;
            }
        }

        private bool IsSuppressed(TmCleanerAuditItem item, TmCleanerFinding finding)
        {
            if (_falsePositiveStore == null)
            {
                return false;
            }

            // The provider is called again for every finding that is checked.
            var tmPath = _tmPathProvider == null ? null : _tmPathProvider();
            if (string.IsNullOrWhiteSpace(tmPath))
            {
                tmPath = item.TmPath ?? string.Empty;
            }

            return _falsePositiveStore.IsSuppressed(tmPath, finding, item.SourceCulture, item.TargetCulture, _profile);
        }

        private static TmCleanerRuleContext BuildContext(TmCleanerAuditItem item, TmCleanerRuleConfiguration configuration)
        {
            return new TmCleanerRuleContext
            {
                TuId = item.TuId ?? string.Empty,
                TuGuid = item.TuGuid ?? string.Empty,
                Source = item.Source ?? string.Empty,
                Target = item.Target ?? string.Empty,
                SourceRawText = item.SourceRawText ?? string.Empty,
                TargetRawText = item.TargetRawText ?? string.Empty,
                SourcePlainText = item.SourcePlainText ?? string.Empty,
                TargetPlainText = item.TargetPlainText ?? string.Empty,
                SourceCulture = item.SourceCulture ?? string.Empty,
                TargetCulture = item.TargetCulture ?? string.Empty,
                FieldValuesJson = item.FieldValuesJson ?? string.Empty,
                SourceTagMarkers = item.SourceTagMarkers ?? new List<string>(),
                TargetTagMarkers = item.TargetTagMarkers ?? new List<string>(),
                SourceTagContextJson = item.SourceTagContextJson ?? string.Empty,
                TargetTagContextJson = item.TargetTagContextJson ?? string.Empty,
                Configuration = configuration
            };
        }

        private static string NormalizeConsistencyKey(string value)
        {
            // Tag markers are removed first, then whitespace runs collapse to one space before
            // trimming and lowercasing; null becomes an empty key.
            return SpaceRegex.Replace(QACore.RemoveTagMarkers(value ?? string.Empty), " ").Trim().ToLowerInvariant();
        }
    }
}
