/*
 * Turns a finding into a signature that groups findings with the same rule and evidence, whatever
 * unit they came from. Build takes the first non-empty normalized text among the evidence key, the
 * evidence, the joined evidence tokens and the reason. It hashes that text together with the
 * lowercased rule id. It also builds a label from the normalized category, the rule id (or "LLM")
 * and the evidence cut to a shorter length. GetCachedOrBuild puts a process-wide cache in front of
 * Build, keyed on the raw fields Build reads.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    /// <summary>
    /// The kind of issue a finding reports, apart from the unit it was found in. Signature is the
    /// same for every unit with the same rule and evidence; Label is its readable form.
    /// </summary>
    public sealed class TmCleanerIssueSignature
    {
        public TmCleanerIssueSignature()
        {
            Signature = string.Empty;
            Label = string.Empty;
            EvidenceKey = string.Empty;
        }

        public string Signature { get; set; }
        public string Label { get; set; }
        public string EvidenceKey { get; set; }
    }

    /// <summary>
    /// Builds issue signatures. The evidence key is the finding's own key, else its evidence, else
    /// the evidence tokens, else its reason, with tag markers, case and repeated spaces removed;
    /// building again from a finding that already carries the key gives the same result.
    /// </summary>
    public static class TmCleanerIssueSignatureService
    {
        /// <summary>
        /// Normalized text is cut at 400 characters, so two evidence texts that differ only after
        /// that point give the same signature.
        /// </summary>
        private const int MaxEvidenceKeyLength = 400;
        private const int MaxLabelLength = 80;
        /// <summary>
        /// Once this many entries are held, the whole cache is dropped rather than single entries
        /// being removed.
        /// </summary>
        private const int MaxCacheEntries = 20000;
        private static readonly Regex SpaceRegex = new Regex(@"\s+", RegexOptions.Compiled);
        private static readonly ConcurrentDictionary<string, TmCleanerIssueSignature> Cache =
            new ConcurrentDictionary<string, TmCleanerIssueSignature>(StringComparer.Ordinal);

        public static TmCleanerIssueSignature Build(TmCleanerFinding finding)
        {
            if (finding == null)
            {
                return new TmCleanerIssueSignature();
            }

            // Trimmed but not lowercased here: the label keeps the rule id's own case, while the
            // signature uses its lowercase form.
            var ruleId = (finding.RuleId ?? string.Empty).Trim();
            var evidenceKey = Normalize(finding.EvidenceKey);
            if (evidenceKey.Length == 0)
            {
                evidenceKey = Normalize(finding.Evidence);
            }

            if (evidenceKey.Length == 0 && finding.EvidenceItems != null)
            {
                evidenceKey = Normalize(string.Join(
                    " ; ",
                    finding.EvidenceItems
                        .Where(x => x != null)
                        .Select(x => (x.SourceToken ?? string.Empty) + " => " + (x.TargetToken ?? string.Empty))));
            }

            if (evidenceKey.Length == 0)
            {
                evidenceKey = Normalize(finding.Reason);
            }

            // With neither a rule nor any evidence text there is nothing to group on, so an
            // all-empty signature comes back.
            if (ruleId.Length == 0 && evidenceKey.Length == 0)
            {
                return new TmCleanerIssueSignature();
            }

            var category = TmCleanerFindingCategoryNormalizer.Normalize(finding.Category, finding.RuleId, finding.Origin);
            // For example, a 100-character key shows as its first 80 characters plus an ellipsis;
            // the full key still goes into the hash and EvidenceKey.
            var labelEvidence = evidenceKey.Length <= MaxLabelLength ? evidenceKey : evidenceKey.Substring(0, MaxLabelLength) + "…";
            // Signature is the lowercased rule id, a pipe, then the first 16 hex digits of the
            // SHA-256 over rule id, newline and key. For example, rule "R1" gives "r1|" followed
            // by 16 hex digits.
            return new TmCleanerIssueSignature
            {
                Signature = ruleId.ToLowerInvariant() + "|" + Sha256Hex(ruleId.ToLowerInvariant() + "\n" + evidenceKey).Substring(0, 16),
                Label = category + " · " + (ruleId.Length == 0 ? "LLM" : ruleId) + (labelEvidence.Length == 0 ? string.Empty : ": " + labelEvidence),
                EvidenceKey = evidenceKey
            };
        }

        /// <summary>
        /// Shared cache for list refreshes; the key covers every field Build reads, so an edited
        /// finding is built again.
        /// </summary>
        public static TmCleanerIssueSignature GetCachedOrBuild(TmCleanerFinding finding)
        {
            if (finding == null)
            {
                return new TmCleanerIssueSignature();
            }

            // Fields are joined with control characters so their boundaries stay apart. The raw
            // values are used, so findings that differ only in case or spacing get separate
            // entries holding equal signatures.
            var key = string.Join(
                "\u001f",
                finding.RuleId ?? string.Empty,
                finding.Category ?? string.Empty,
                finding.Origin ?? string.Empty,
                finding.EvidenceKey ?? string.Empty,
                finding.Evidence ?? string.Empty,
                finding.Reason ?? string.Empty,
                finding.EvidenceItems == null ? string.Empty : string.Join("\u001e", finding.EvidenceItems.Where(x => x != null).Select(x => (x.SourceToken ?? string.Empty) + "\u001d" + (x.TargetToken ?? string.Empty))));
            TmCleanerIssueSignature cached;
            if (Cache.TryGetValue(key, out cached))
            {
                return cached;
            }

            if (Cache.Count >= MaxCacheEntries)
            {
                Cache.Clear();
            }

            var built = Build(finding);
            // Every caller that hits this key later receives this same instance.
            Cache[key] = built;
            return built;
        }

        private static string Normalize(string value)
        {
            // Runs of whitespace, including those left where markers were removed, become one
            // space. The result is then trimmed and lowercased, which makes normalizing twice give
            // the same text.
            var text = SpaceRegex.Replace(QACore.RemoveTagMarkers(value ?? string.Empty), " ").Trim().ToLowerInvariant();
            // TrimEnd after the cut keeps a trailing space out when the cut lands on one.
            return text.Length <= MaxEvidenceKeyLength ? text : text.Substring(0, MaxEvidenceKeyLength).TrimEnd();
        }

        private static string Sha256Hex(string value)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
                var builder = new StringBuilder(bytes.Length * 2);
                foreach (var b in bytes)
                {
                    // "x2" writes two lowercase hex digits per byte, giving 64 characters for
                    // SHA-256.
                    builder.Append(b.ToString("x2"));
                }

                return builder.ToString();
            }
        }
    }
}
