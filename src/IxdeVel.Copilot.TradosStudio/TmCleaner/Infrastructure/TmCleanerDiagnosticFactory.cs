/*
 * Compares the tokens found in a source segment and its target translation, and turns any mismatch
 * into a diagnostic result. BuildOccurrenceMismatch pairs each source token with the first unused
 * target token whose normalized value matches, ignoring case. It reports leftovers as changed,
 * missing or extra, adding evidence and highlight spans that share a pair key, and passes them to
 * a TmCleanerDiagnosticBuilder. Two helpers test multiset and set equality under the same
 * comparison. The summary and evidence key are built from the counts and the sorted normalized
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    internal static class TmCleanerDiagnosticFactory
    {
        public static TmCleanerRuleResult BuildOccurrenceMismatch(
            TmCleanerRuleContext context,
            string ruleId,
            string category,
            TmCleanerFindingSeverity severity,
            string label,
            IReadOnlyList<TmCleanerTokenOccurrence> source,
            IReadOnlyList<TmCleanerTokenOccurrence> target,
            string zhReason,
            string enReason)
        {
            var sourceValues = source ?? new List<TmCleanerTokenOccurrence>();
            var targetValues = target ?? new List<TmCleanerTokenOccurrence>();
            // Marks which target occurrences are already matched, so each can satisfy only one
            // source occurrence and duplicates are counted. With source [A, A] and target [a], the
            // first A consumes index 0 and the second A is recorded as missing.
            var consumedTargets = new bool[targetValues.Count];
            var missing = new List<TmCleanerTokenOccurrence>();

            foreach (var sourceValue in sourceValues)
            {
                var matchedIndex = -1;
                for (var index = 0; index < targetValues.Count; index++)
                {
                    if (consumedTargets[index])
                    {
                        continue;
                    }

                    if (String.Equals(sourceValue.NormalizedValue, targetValues[index].NormalizedValue, StringComparison.OrdinalIgnoreCase))
                    {
                        matchedIndex = index;
                        break;
                    }
                }

                if (matchedIndex >= 0)
                {
                    consumedTargets[matchedIndex] = true;
                }
                else
                {
                    missing.Add(sourceValue);
                }
            }

            // The unmatched target occurrences, kept in their original target order.
            var extra = targetValues.Where((_, index) => !consumedTargets[index]).ToList();
            var builder = new TmCleanerDiagnosticBuilder(ruleId, category, severity)
                .SetSummary(BuildSummary(label, missing.Count, extra.Count))
                .SetEvidenceKey(BuildEvidenceKey(label, sourceValues, targetValues));

            // Leftovers are paired by position. With 3 missing and 1 extra, one changed pair is
            // built from (missing[0], extra[0]). Missing entries 1 and 2 then follow as missing,
            // and their pair keys continue from index 1.
            var changedCount = Math.Min(missing.Count, extra.Count);
            for (var index = 0; index < changedCount; index++)
            {
                var pairKey = label + "-changed-" + index.ToString(System.Globalization.CultureInfo.InvariantCulture);
                var sourceValue = missing[index];
                var targetValue = extra[index];
                builder.AddEvidence(pairKey, label + " differs: source \"" + sourceValue.RawText + "\" vs target \"" + targetValue.RawText + "\"", sourceValue.RawText, targetValue.RawText);
                builder.AddSpan(TmCleanerEvidenceSide.Source, sourceValue.Start, sourceValue.Length, TmCleanerSpanRole.Changed, pairKey);
                builder.AddSpan(TmCleanerEvidenceSide.Target, targetValue.Start, targetValue.Length, TmCleanerSpanRole.Changed, pairKey);
            }

            for (var index = changedCount; index < missing.Count; index++)
            {
                var pairKey = label + "-missing-" + index.ToString(System.Globalization.CultureInfo.InvariantCulture);
                var sourceValue = missing[index];
                builder.AddEvidence(pairKey, "Target is missing source " + label + " \"" + sourceValue.RawText + "\"", sourceValue.RawText, String.Empty);
                builder.AddSpan(TmCleanerEvidenceSide.Source, sourceValue.Start, sourceValue.Length, TmCleanerSpanRole.Missing, pairKey);
                // A missing value has no location in the target, so a zero-length span is placed
                // at the end of the target text. Its offset is 0 when the context or its Target is
                // null.
                builder.AddSpan(TmCleanerEvidenceSide.Target, (context == null ? String.Empty : context.Target == null ? String.Empty : context.Target).Length, 0, TmCleanerSpanRole.Missing, pairKey);
            }

            for (var index = changedCount; index < extra.Count; index++)
            {
                var pairKey = label + "-extra-" + index.ToString(System.Globalization.CultureInfo.InvariantCulture);
                var targetValue = extra[index];
                builder.AddEvidence(pairKey, "Target has extra " + label + " \"" + targetValue.RawText + "\"", String.Empty, targetValue.RawText);
                builder.AddSpan(TmCleanerEvidenceSide.Target, targetValue.Start, targetValue.Length, TmCleanerSpanRole.Extra, pairKey);
            }

            return builder.Build(context, zhReason, enReason, null, true);
        }

        public static bool SameNormalizedMultiset(IReadOnlyList<TmCleanerTokenOccurrence> source, IReadOnlyList<TmCleanerTokenOccurrence> target)
        {
            // Sorting both sides makes order irrelevant but keeps how often each value occurs. [a,
            // B] equals [b, A], while [a, a] does not equal [a].
            return (source ?? new List<TmCleanerTokenOccurrence>())
                .Select(x => x.NormalizedValue)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .SequenceEqual((target ?? new List<TmCleanerTokenOccurrence>()).Select(x => x.NormalizedValue).OrderBy(x => x, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
        }

        public static bool SameNormalizedSet(IReadOnlyList<TmCleanerTokenOccurrence> source, IReadOnlyList<TmCleanerTokenOccurrence> target)
        {
            // Set comparison drops repeat counts, so [a, a] equals [A].
            var left = new HashSet<string>((source ?? new List<TmCleanerTokenOccurrence>()).Select(x => x.NormalizedValue), StringComparer.OrdinalIgnoreCase);
            var right = new HashSet<string>((target ?? new List<TmCleanerTokenOccurrence>()).Select(x => x.NormalizedValue), StringComparer.OrdinalIgnoreCase);
            return left.SetEquals(right);
        }

        private static string BuildSummary(string label, int missing, int extra)
        {
            // Chooses the wording from the two counts. When both kinds of leftover exist, no count
            // is given.
            if (missing > 0 && extra > 0)
            {
                return "Source and target " + label + " values differ.";
            }

            if (missing > 0)
            {
                return "Target is missing " + missing.ToString(System.Globalization.CultureInfo.InvariantCulture) + " source " + label + " value(s).";
            }

            return "Target has " + extra.ToString(System.Globalization.CultureInfo.InvariantCulture) + " extra " + label + " value(s).";
        }

        private static string BuildEvidenceKey(string label, IReadOnlyList<TmCleanerTokenOccurrence> source, IReadOnlyList<TmCleanerTokenOccurrence> target)
        {
            // Values are sorted before joining, so the same tokens in any order give the same key.
            // With label "number", source [2, 1] and target [1], the key is
            // "number|source=[1,2]|target=[1]".
            return label + "|source=[" + JoinValues(source) + "]|target=[" + JoinValues(target) + "]";
        }

        private static string JoinValues(IReadOnlyList<TmCleanerTokenOccurrence> values)
        {
            // Uses the same case-insensitive ordering as the equality helpers, and treats a null
            // list as empty.
            return String.Join(",", (values ?? new List<TmCleanerTokenOccurrence>()).Select(x => x.NormalizedValue).OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
        }
    }
}
