/*
 * Filters product entitlement strings against a fixed set of three known identifiers, and defines
 * data classes for license lease state, renew results and the JSON renew response.
 * ProductEntitlementIds trims and lowercases each input, keeps only the known ids, drops
 * duplicates and keeps first-seen order. When nothing survives, Normalize falls back to defaults
 * chosen from the commercial plan. LicenseRenewResponse maps JSON property names onto its
 * properties through Newtonsoft attributes.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace IxdeVel.Copilot.TradosStudio
{
    public static class ProductEntitlementIds
    {
        public const string AiPolish = "ai-polish";
        public const string AiQa = "ai-qa";
        public const string TmCleaner = "tm-cleaner";

        /// <summary>
        /// Example: [" AI-QA", "ai-qa", "foo"] with any plan yields ["ai-qa"], while an empty or
        /// null list with plan "Team" yields all three ids.
        /// </summary>
        public static List<string> Normalize(IEnumerable<string> values, string commercialPlan)
        {
            var result = new List<string>();
            if (values != null)
            {
                foreach (var value in values)
                    AddIfKnown(result, value);
            }

            // Defaults apply only when no known id survived, so an explicit subset such as just
            // "tm-cleaner" is never widened by the plan.
            if (result.Count == 0)
                AddDefaultsForPlan(result, commercialPlan);

            return result;
        }

        /// <summary>
        /// Matching ignores case but does no trimming, and a null list or a blank entitlement
        /// returns false.
        /// </summary>
        public static bool Contains(IEnumerable<string> values, string entitlement)
        {
            if (values == null || string.IsNullOrWhiteSpace(entitlement))
                return false;

            foreach (var value in values)
            {
                if (string.Equals(value, entitlement, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Unlike Normalize, there is no plan fallback, so empty or all-unknown input gives an
        /// empty string. Example: ["TM-Cleaner ", "x"] gives "tm-cleaner".
        /// </summary>
        public static string Join(IEnumerable<string> values)
        {
            var normalized = new List<string>();
            if (values != null)
            {
                foreach (var value in values)
                    AddIfKnown(normalized, value);
            }
            return string.Join(",", normalized);
        }

        private static void AddDefaultsForPlan(List<string> result, string commercialPlan)
        {
            // The normalized plan is compared case-insensitively with "Pro" and "Team". Any other
            // value adds nothing, and the result stays empty.
            var plan = CommercialPlanIds.Normalize(commercialPlan);

            if (string.Equals(plan, "Pro", StringComparison.OrdinalIgnoreCase))
            {
                AddIfKnown(result, AiPolish);
                AddIfKnown(result, AiQa);
            }
            else if (string.Equals(plan, "Team", StringComparison.OrdinalIgnoreCase))
            {
                AddIfKnown(result, AiPolish);
                AddIfKnown(result, AiQa);
                AddIfKnown(result, TmCleaner);
            }
        }

        private static void AddIfKnown(List<string> result, string value)
        {
            // A null value becomes empty, then is trimmed and lowercased, so ordinal comparison
            // against the lowercase constants is enough.
            var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
            if (!string.Equals(normalized, AiPolish, StringComparison.Ordinal)
                && !string.Equals(normalized, AiQa, StringComparison.Ordinal)
                && !string.Equals(normalized, TmCleaner, StringComparison.Ordinal))
                return;

            // This step skips duplicates, so repeated or differently cased inputs produce one
            // entry.
            if (!Contains(result, normalized))
                result.Add(normalized);
        }
    }

    public sealed class LicenseLeaseDecision
    {
        public LicenseLeaseRuntimeStatus Status { get; set; }
        public bool IsUsableForLicenseApi { get; set; }
        public string ProductTier { get; set; }
        public string CommercialPlan { get; set; }
        public List<string> ProductEntitlements { get; set; } = new List<string>();
        public string UserMessage { get; set; }
        public string RuntimeState { get; set; }
        public string DeviceFingerprint { get; set; }
        public DateTimeOffset? TrialStartedUtc { get; set; }
        public DateTimeOffset? LicenseValidUntilUtc { get; set; }
        public DateTimeOffset? LicenseExpiresAtUtc { get; set; }
        public DateTimeOffset? GraceUntilUtc { get; set; }
        public DateTimeOffset? LastRenewAttemptUtc { get; set; }
        public DateTimeOffset? LastRenewSuccessUtc { get; set; }
    }

    internal sealed class LicenseLeaseState
    {
        /// <summary>
        /// The non-null defaults mean a freshly created state holds empty strings and an empty list
        /// instead of nulls.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        public string LicenseKeyFingerprint { get; set; } = string.Empty;
        public string DeviceFingerprint { get; set; } = string.Empty;
        public string CommercialPlan { get; set; } = string.Empty;
        public List<string> ProductEntitlements { get; set; } = new List<string>();
        public DateTimeOffset? TrialStartedUtc { get; set; }
        public DateTimeOffset? LicenseValidUntilUtc { get; set; }
        public DateTimeOffset? LicenseExpiresAtUtc { get; set; }
        public DateTimeOffset? GraceUntilUtc { get; set; }
        public DateTimeOffset? LastRenewAttemptUtc { get; set; }
        public DateTimeOffset? LastRenewSuccessUtc { get; set; }
        public string LastRenewError { get; set; } = string.Empty;
        public string StateSignature { get; set; } = string.Empty;
    }

    internal sealed class LicenseRenewResult
    {
        public bool Success { get; set; }
        public DateTimeOffset? ValidUntilUtc { get; set; }
        public DateTimeOffset? LicenseExpiresAtUtc { get; set; }
        public string CommercialPlan { get; set; }
        /// <summary>
        /// This list has no initializer, so it can be null. Normalize and Join both accept null
        /// input.
        /// </summary>
        public List<string> ProductEntitlements { get; set; }
        public string ErrorMessage { get; set; }
    }

    internal sealed class LicenseRenewResponse
    {
        [JsonProperty("success")] public bool Success { get; set; }
        /// <summary>
        /// expiresAtUtc and licenseExpiresAtUtc arrive as separate fields and either may be absent,
        /// which leaves the nullable property null.
        /// </summary>
        [JsonProperty("expiresAtUtc")] public DateTimeOffset? ExpiresAtUtc { get; set; }
        [JsonProperty("licenseExpiresAtUtc")] public DateTimeOffset? LicenseExpiresAtUtc { get; set; }
        [JsonProperty("planId")] public string PlanId { get; set; }
        [JsonProperty("commercialPlan")] public string CommercialPlan { get; set; }
        [JsonProperty("productEntitlements")] public List<string> ProductEntitlements { get; set; }
        [JsonProperty("error")] public string Error { get; set; }
    }
}
