/*
 * Builds the active FeaturePolicy from the license state. Config loading is wrapped so that a
 * failure leaves config null and falls through to an empty license key. The key's lease snapshot
 * from LicenseLeaseManager is then mapped by its ProductTier to a factory.
 * GetCurrentPolicyWithRenewal first asks LicenseLeaseManager to evaluate the key, and only then
 * reads the snapshot.
 */
using System;

namespace IxdeVel.Copilot.TradosStudio
{
    public static class FeaturePolicyResolver
    {
        public static FeaturePolicy GetCurrentPolicy()
        {
            AppConfig config = null;
            try
            {
                config = SettingsManager.LoadConfig();
            }
            catch
            {
            }
            return GetCurrentPolicy(config);
        }

        public static FeaturePolicy GetCurrentPolicyWithRenewal()
        {
            AppConfig config = null;
            try
            {
                config = SettingsManager.LoadConfig();
            }
            catch
            {
            }

            // Must run before the policy is built, because GetCurrentPolicy reads the snapshot
            // that this evaluation may update.
            TryRenewCurrentLicense(config);
            return GetCurrentPolicy(config);
        }

        public static FeaturePolicy GetCurrentPolicy(AppConfig config)
        {
            return GetCurrentPolicy(config == null ? string.Empty : config.LicenseKey);
        }

        public static FeaturePolicy GetCurrentPolicy(AIBatchSettings settings)
        {
            return GetCurrentPolicy(settings == null ? string.Empty : settings.LicenseKey);
        }

        public static FeaturePolicy GetCurrentPolicy(string licenseKey)
        {
            // A null snapshot counts as Free. Any tier string other than Internal, Licensed or
            // Trial also ends in Free.
            LicenseLeaseDecision snapshot = LicenseLeaseManager.GetSnapshot(licenseKey ?? string.Empty);
            string tier = snapshot == null ? "Free" : snapshot.ProductTier;
            if (string.Equals(tier, "Internal", StringComparison.OrdinalIgnoreCase))
            {
                return FeaturePolicy.Internal();
            }

            if (string.Equals(tier, "Licensed", StringComparison.OrdinalIgnoreCase))
            {
                return FeaturePolicy.Licensed(
                    snapshot == null ? CommercialPlanIds.Pro : snapshot.CommercialPlan,
                    snapshot == null ? null : snapshot.ProductEntitlements);
            }

            if (string.Equals(tier, "Trial", StringComparison.OrdinalIgnoreCase))
            {
                return FeaturePolicy.Trial();
            }

            return FeaturePolicy.Free();
        }

        private static void TryRenewCurrentLicense(AppConfig config)
        {
            if (config == null)
            {
                return;
            }

            try
            {
                // Renewal is attempted only when the effective auth mode is a license mode and the
                // key is non-blank. Any exception is swallowed, so the caller still gets a policy.
                string mode = CommercialAuthResolver.ResolveEffectiveAuthMode(config.AuthMode, config.ApiKey, config.LicenseKey);
                string licenseKey = CommercialAuthModes.IsLicense(mode)
                    ? config.LicenseKey ?? string.Empty
                    : string.Empty;
                if (!string.IsNullOrWhiteSpace(licenseKey))
                {
                    LicenseLeaseManager.Evaluate(licenseKey, true);
                }
            }
            catch
            {
            }
        }
    }
}
