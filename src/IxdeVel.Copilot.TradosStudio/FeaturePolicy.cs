/*
 * Holds the limits and feature switches for one licensing tier. Its setters are private, so every
 * instance comes from a static factory: Free, Trial, Licensed (Pro limits, or the unlimited set
 * for Team) or Internal (the unlimited set). Instance methods apply those values.
 * TryConsumeEditorCall checks and bumps the daily counter kept by UsageMeter, the CanAccept
 * methods check per-run segment counts, the Cap methods clamp requested sizes, and the Apply
 * methods rewrite batch and QA settings objects in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxdeVel.Copilot.TradosStudio
{
    public sealed class FeaturePolicy
    {
        /// <summary>
        /// Set by the factories to "Free", "Trial", "Licensed" or "Internal". Every check against
        /// it in this class is case-insensitive.
        /// </summary>
        public string Tier { get; private set; }
        public string CommercialPlan { get; private set; }
        /// <summary>
        /// Free and Trial get an empty array. Licensed and unlimited policies get the result of
        /// ProductEntitlementIds.Normalize.
        /// </summary>
        public string[] ProductEntitlements { get; private set; }
        public int EditorCallsPerDay { get; private set; }
        public int BatchPolishSegmentsPerRun { get; private set; }
        public int AiQaCheckedSegmentsPerRun { get; private set; }
        public int AiQaLlmCandidateSegmentsPerRun { get; private set; }
        public int EditorContextWindowSegments { get; private set; }
        public int EditorTermbaseHits { get; private set; }
        public int EditorTmHits { get; private set; }
        public int BatchSizeCap { get; private set; }
        public int MaxParallelRequestsCap { get; private set; }
        public bool AllowBudgetWarnOrStop { get; private set; }
        public bool AllowBatchAutoApply { get; private set; }
        public bool AllowAdvancedReports { get; private set; }
        public bool AllowAiReviewOfRuleIssues { get; private set; }
        public bool AllowProjectTemplates { get; private set; }
        /// <summary>
        /// True only for policies built by Unlimited. It short-circuits quota checks and the Apply
        /// methods, but CapBatchSize and CapParallelRequests still clamp to the finite caps 40 and
        /// 8.
        /// </summary>
        public bool IsUnlimited { get; private set; }
        public string DisplayTier
        {
            get
            {
                // A blank Tier shows as "Free". Only Licensed appends the plan, for example
                // "Licensed/Pro", while "Internal" shows unchanged.
                string tier = string.IsNullOrWhiteSpace(Tier) ? "Free" : Tier;
                if (string.Equals(tier, "Licensed", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(CommercialPlan))
                {
                    return tier + "/" + CommercialPlan;
                }

                return tier;
            }
        }

        public bool IsFree
        {
            // Compares the raw Tier, so a null Tier is not Free here even though DisplayTier
            // prints "Free".
            get { return string.Equals(Tier, "Free", StringComparison.OrdinalIgnoreCase); }
        }

        public bool IsTrial
        {
            get { return string.Equals(Tier, "Trial", StringComparison.OrdinalIgnoreCase); }
        }

        public bool IsPaidOrInternal
        {
            get
            {
                return string.Equals(Tier, "Licensed", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Tier, "Internal", StringComparison.OrdinalIgnoreCase);
            }
        }

        public static FeaturePolicy Internal()
        {
            // Internal policies get Team limits with no entitlement list, and HasEntitlement
            // grants every entitlement to this tier anyway.
            return Unlimited("Internal", CommercialPlanIds.Team);
        }

        public static FeaturePolicy Licensed()
        {
            return Licensed("Pro");
        }

        public static FeaturePolicy Licensed(string commercialPlan)
        {
            return Licensed(commercialPlan, null);
        }

        /// <summary>
        /// NormalizePaid turns every input that is not Team into Pro. So "tm-cleaner-annual" yields
        /// the unlimited set, while null, "Trial" or an unknown id yields the Pro limits below.
        /// </summary>
        public static FeaturePolicy Licensed(string commercialPlan, IEnumerable<string> productEntitlements)
        {
            if (string.Equals(CommercialPlanIds.NormalizePaid(commercialPlan), CommercialPlanIds.Team, StringComparison.OrdinalIgnoreCase))
            {
                return Unlimited("Licensed", CommercialPlanIds.Team, productEntitlements);
            }

            // CommercialPlan is fixed to the Pro constant rather than the caller's string.
            // Entitlements are normalized against Pro.
            return new FeaturePolicy
            {
                Tier = "Licensed",
                CommercialPlan = CommercialPlanIds.Pro,
                ProductEntitlements = ProductEntitlementIds.Normalize(productEntitlements, CommercialPlanIds.Pro).ToArray(),
                EditorCallsPerDay = 500,
                BatchPolishSegmentsPerRun = 5000,
                AiQaCheckedSegmentsPerRun = 5000,
                AiQaLlmCandidateSegmentsPerRun = 5000,
                EditorContextWindowSegments = 5,
                EditorTermbaseHits = 20,
                EditorTmHits = 3,
                BatchSizeCap = 20,
                MaxParallelRequestsCap = 4,
                AllowBudgetWarnOrStop = true,
                AllowBatchAutoApply = true,
                AllowAdvancedReports = true,
                AllowAiReviewOfRuleIssues = true,
                AllowProjectTemplates = true,
                IsUnlimited = false
            };
        }

        public static FeaturePolicy Trial()
        {
            // Trial keeps advanced reports, AI rule review and templates, but withholds budget
            // warn/stop and batch auto-apply.
            return new FeaturePolicy
            {
                Tier = "Trial",
                CommercialPlan = CommercialPlanIds.Trial,
                ProductEntitlements = new string[0],
                EditorCallsPerDay = 150,
                BatchPolishSegmentsPerRun = 1000,
                AiQaCheckedSegmentsPerRun = 1000,
                AiQaLlmCandidateSegmentsPerRun = 1000,
                EditorContextWindowSegments = 3,
                EditorTermbaseHits = 8,
                EditorTmHits = 3,
                BatchSizeCap = 8,
                MaxParallelRequestsCap = 3,
                AllowBudgetWarnOrStop = false,
                AllowBatchAutoApply = false,
                AllowAdvancedReports = true,
                AllowAiReviewOfRuleIssues = true,
                AllowProjectTemplates = true,
                IsUnlimited = false
            };
        }

        public static FeaturePolicy Free()
        {
            // Free is the only tier with project templates and advanced reports turned off.
            // ApplyToQaSettings relies on this to force the general template and HTML-only
            // reporting.
            return new FeaturePolicy
            {
                Tier = "Free",
                CommercialPlan = CommercialPlanIds.Free,
                ProductEntitlements = new string[0],
                EditorCallsPerDay = 10,
                BatchPolishSegmentsPerRun = 10,
                AiQaCheckedSegmentsPerRun = 10,
                AiQaLlmCandidateSegmentsPerRun = 10,
                EditorContextWindowSegments = 1,
                EditorTermbaseHits = 3,
                EditorTmHits = 1,
                BatchSizeCap = 3,
                MaxParallelRequestsCap = 1,
                AllowBudgetWarnOrStop = false,
                AllowBatchAutoApply = false,
                AllowAdvancedReports = false,
                AllowAiReviewOfRuleIssues = false,
                AllowProjectTemplates = false,
                IsUnlimited = false
            };
        }

        private static FeaturePolicy Unlimited(string tier, string commercialPlan)
        {
            return Unlimited(tier, commercialPlan, null);
        }

        /// <summary>
        /// CommercialPlan is passed through Normalize, while ProductEntitlementIds.Normalize
        /// receives the caller's plan string as given. The per-day and per-run quotas are
        /// int.MaxValue, but the context, hit counts and caps stay finite.
        /// </summary>
        private static FeaturePolicy Unlimited(string tier, string commercialPlan, IEnumerable<string> productEntitlements)
        {
            return new FeaturePolicy
            {
                Tier = tier,
                CommercialPlan = CommercialPlanIds.Normalize(commercialPlan),
                ProductEntitlements = ProductEntitlementIds.Normalize(productEntitlements, commercialPlan).ToArray(),
                EditorCallsPerDay = int.MaxValue,
                BatchPolishSegmentsPerRun = int.MaxValue,
                AiQaCheckedSegmentsPerRun = int.MaxValue,
                AiQaLlmCandidateSegmentsPerRun = int.MaxValue,
                EditorContextWindowSegments = 8,
                EditorTermbaseHits = 50,
                EditorTmHits = 5,
                BatchSizeCap = 40,
                MaxParallelRequestsCap = 8,
                AllowBudgetWarnOrStop = true,
                AllowBatchAutoApply = true,
                AllowAdvancedReports = true,
                AllowAiReviewOfRuleIssues = true,
                AllowProjectTemplates = true,
                IsUnlimited = true
            };
        }

        public bool HasEntitlement(string entitlement)
        {
            // Internal tier bypasses the entitlement list entirely.
            if (string.Equals(Tier, "Internal", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return ProductEntitlementIds.Contains(ProductEntitlements, entitlement);
        }

        /// <summary>
        /// Only the Licensed tier is gated by entitlements. Free, Trial and Internal always return
        /// true.
        /// </summary>
        public bool AllowsProduct(string entitlement)
        {
            if (!string.Equals(Tier, "Licensed", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return HasEntitlement(entitlement);
        }

        /// <summary>
        /// Returns true with an empty message when the call may proceed, and increments the shared
        /// counter only in that case. With Free's limit of 10, a call at 9 used is allowed and
        /// raises the count to 10, and the next call is refused.
        /// </summary>
        public bool TryConsumeEditorCall(string mode, out string message)
        {
            message = string.Empty;
            if (this.IsUnlimited)
            {
                return true;
            }

            int used = UsageMeter.GetTodayEditorCalls();
            if (used >= this.EditorCallsPerDay)
            {
                // Passes both an English and a Chinese text to UiLanguageService.T. The English
                // one names the tier through DisplayTier.
                message = UiLanguageService.T(
                    string.Format("{0} editor limit reached for today ({1} AI calls). Upgrade or wait until tomorrow for more calls.", DisplayTier, this.EditorCallsPerDay),
                    string.Format("今日免费/试用 Editor 调用额度已用完（{0} 次 AI 调用）。激活许可证后可完整使用。", this.EditorCallsPerDay));
                return false;
            }

            UsageMeter.IncrementEditorCall(mode);
            return true;
        }

        public bool CanAcceptBatchPolishSegment(int acceptedSoFar)
        {
            // acceptedSoFar is the count already accepted this run. For Free (10), 9 gives true
            // and 10 gives false, so at most 10 segments are accepted.
            return this.IsUnlimited || acceptedSoFar < this.BatchPolishSegmentsPerRun;
        }

        public bool CanAcceptAiQaSegment(int acceptedSoFar)
        {
            return this.IsUnlimited || acceptedSoFar < this.AiQaCheckedSegmentsPerRun;
        }

        public int CapAiQaLlmCandidates(int requestedCount)
        {
            // Unlimited policies return the request unchanged, even a negative one.
            if (this.IsUnlimited)
            {
                return requestedCount;
            }

            // Clamps to the range 0 up to the cap. For Trial (1000), a request of 1500 gives 1000
            // and -5 gives 0.
            return Math.Max(0, Math.Min(requestedCount, this.AiQaLlmCandidateSegmentsPerRun));
        }

        public int CapBatchSize(int value)
        {
            // A value of zero or less means "use the cap", and the result is never below 1. For
            // Pro (cap 20), 0 gives 20, 50 gives 20 and 5 gives 5.
            return Math.Max(1, Math.Min(value <= 0 ? this.BatchSizeCap : value, this.BatchSizeCap));
        }

        public int CapParallelRequests(int value)
        {
            // Same rule as CapBatchSize. For Trial (cap 3), -1 gives 3 and 2 gives 2.
            return Math.Max(1, Math.Min(value <= 0 ? this.MaxParallelRequestsCap : value, this.MaxParallelRequestsCap));
        }

        public void ApplyToBatchSettings(AIBatchSettings settings)
        {
            if (settings == null || this.IsUnlimited)
            {
                return;
            }

            // Free and Trial cannot use budget warn or stop, so their strategy is forced to
            // "EstimateOnly". Pro leaves the setting as it is.
            if (!this.AllowBudgetWarnOrStop)
            {
                settings.TokenBudgetStrategy = "EstimateOnly";
            }
        }

        public void ApplyToQaSettings(LLMQASettings settings)
        {
            if (settings == null || this.IsUnlimited)
            {
                return;
            }

            settings.BatchSize = CapBatchSize(settings.BatchSize);
            settings.MaxParallelLlmRequests = CapParallelRequests(settings.MaxParallelLlmRequests);
            // Auto-apply survives only when the user enabled it and the tier allows it, so Free
            // and Trial always end up false.
            settings.AutoApplyTrackedChanges = settings.AutoApplyTrackedChanges && AllowBatchAutoApply;
            if (!AllowAiReviewOfRuleIssues)
            {
                settings.EnableAiReviewOfRuleIssues = false;
            }

            if (!AllowProjectTemplates)
            {
                // Resets the QA settings to the "general" template for Free, replacing any project
                // template the user chose.
                LLMQAProjectTemplateManager.ApplyToSettings(settings, "general");
            }

            if (!AllowAdvancedReports)
            {
                // Free gets HTML reports forced on and every other format switched off.
                settings.SaveHtmlReport = true;
                settings.SaveCsvReport = false;
                settings.SaveJsonReport = false;
                settings.SaveXlsxReport = false;
            }
        }

        public string BuildPolicySummary()
        {
            if (this.IsUnlimited)
            {
                // Unlimited policies print a short form, because their quotas are int.MaxValue.
                return "Tier=" + DisplayTier + ", Plan=" + CommercialPlan + ", Entitlements=" + ProductEntitlementIds.Join(this.ProductEntitlements) + ", Limits=unlimited";
            }

            // Produces one comma-separated line, for example "Tier=Free, Plan=Free,
            // Entitlements=…, EditorCallsPerDay=10, …, ProjectTemplates=False".
            return string.Join(", ", new[]
            {
                "Tier=" + DisplayTier,
                "Plan=" + CommercialPlan,
                "Entitlements=" + ProductEntitlementIds.Join(this.ProductEntitlements),
                "EditorCallsPerDay=" + this.EditorCallsPerDay,
                "BatchPolishSegmentsPerRun=" + this.BatchPolishSegmentsPerRun,
                "AiQaCheckedSegmentsPerRun=" + this.AiQaCheckedSegmentsPerRun,
                "AiQaLlmCandidateSegmentsPerRun=" + this.AiQaLlmCandidateSegmentsPerRun,
                "EditorContextWindow=+/-" + this.EditorContextWindowSegments,
                "TB=" + this.EditorTermbaseHits,
                "TM=" + this.EditorTmHits,
                "BatchSizeCap=" + this.BatchSizeCap,
                "ParallelCap=" + this.MaxParallelRequestsCap,
                "ProjectTemplates=" + this.AllowProjectTemplates
            }.Where(item => !string.IsNullOrWhiteSpace(item)));
        }
    }
}
