/*
 * Deletes old AI QA report files and also defines the plain data types for local API and QA
 * settings, the signed security state and security event records. CleanupReports runs the same age
 * limit and count limit over the current report directory and then over the legacy one, and each
 * run stands on its own. LocalSecurityState and SecurityEventEnvelope are filled, signed, stored
 * and sent by AntiAbuseMonitor.
 */
using System;
using System.IO;
using System.Linq;

namespace IxdeVel.Copilot.TradosStudio
{
    public static class AIQAReportManager
    {
        /// <summary>
        /// Current report folder, built by ProductBranding from the "AI QA" and "Reports" segments.
        /// </summary>
        public static string GetReportDirectory()
        {
            return ProductBranding.GetPluginAppDataPath("AI QA", "Reports");
        }

        /// <summary>
        /// Older report location, still cleaned so that files left there do not pile up.
        /// </summary>
        public static string GetLegacyReportDirectory()
        {
            return ProductBranding.GetAppDataPath("LLM QA Reports");
        }

        /// <summary>
        /// The limits apply to each directory separately, so maxFiles 100 can leave up to 100
        /// recent reports in each folder, 200 in all.
        /// </summary>
        public static void CleanupReports(int retentionDays, int maxFiles, Action<string> log = null)
        {
            CleanupReportDirectory(GetReportDirectory(), retentionDays, maxFiles, log);
            CleanupReportDirectory(GetLegacyReportDirectory(), retentionDays, maxFiles, log);
        }

        public static void CleanupReportDirectory(string root, int retentionDays, int maxFiles, Action<string> log = null)
        {
            try
            {
                // A blank or missing directory is a silent no-op rather than a logged failure.
                if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return;

                // Clamps the inputs to fixed ranges: retention 0 becomes 1 day and 1000 becomes
                // 365, while maxFiles 10 becomes 30 and 9000 becomes 5000.
                var safeRetentionDays = Math.Max(1, Math.Min(365, retentionDays));
                var safeMaxFiles = Math.Max(30, Math.Min(5000, maxFiles));
                // Only names matching "*_llmqa.*" are touched. Sorting newest first is what makes
                // the later Skip keep the most recent files.
                var files = Directory.EnumerateFiles(root, "*_llmqa.*")
                    .Select(path => new FileInfo(path))
                    .Where(file => file.Exists)
                    .OrderByDescending(file => file.LastWriteTime)
                    .ToList();

                // Local time is used here to match FileInfo.LastWriteTime, which is also local.
                var cutoff = DateTime.Now.AddDays(-safeRetentionDays);
                // First pass: every report older than the cutoff goes, whatever the count.
                foreach (var file in files.Where(file => file.LastWriteTime < cutoff))
                {
                    TryDeleteReportFile(file);
                }

                // Second pass: among reports still inside the retention window, keeps the
                // safeMaxFiles newest. With 45 recent files and a limit of 30, the 15 oldest of
                // them are deleted. Files removed in the first pass fall outside this filter.
                foreach (var file in files.Where(file => file.LastWriteTime >= cutoff).Skip(safeMaxFiles))
                {
                    TryDeleteReportFile(file);
                }
            }
            catch (Exception ex)
            {
                // A failure while listing files stops the whole pass for this directory and is
                // only reported through the optional log. Deletions already done remain.
                log?.Invoke("[AI QA] Report cleanup skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Per-file errors are ignored so that one locked or vanished file does not stop the rest
        /// of the loop.
        /// </summary>
        private static void TryDeleteReportFile(FileInfo file)
        {
            try { file.Delete(); } catch { }
        }
    }

    /// <summary>
    /// Nullable members let a setting that is absent from stored data be told apart from an
    /// explicit false or zero.
    /// </summary>
    public class ApiLocalConfig
    {
        public string AuthMode { get; set; }
        public string ApiKey { get; set; }
        public string LicenseKey { get; set; }
        public string BaseUrl { get; set; }
        public string ModelName { get; set; }
        public bool? OverrideApiKey { get; set; }
        public bool? OverrideBaseUrl { get; set; }
        public bool? OverrideModelName { get; set; }
        public bool? OverrideRequestTimeoutSeconds { get; set; }
        public string PromptTier1 { get; set; }
        public string PromptTier2 { get; set; }
        public string PromptTier3 { get; set; }
        public string PromptRoleTier3 { get; set; }
        public double? InputTokenPrice { get; set; }
        public double? OutputTokenPrice { get; set; }
        public double? InputCacheHitTokenPrice { get; set; }
        public string TokenBudgetStrategy { get; set; }

        public bool? ProcessLocked { get; set; }
        public bool? ProcessDraft { get; set; }

        public bool? ProcessStatusUnspecified { get; set; }
        public bool? ProcessStatusDraft { get; set; }
        public bool? ProcessStatusTranslated { get; set; }
        public bool? ProcessStatusRejectedTranslation { get; set; }
        public bool? ProcessStatusApprovedTranslation { get; set; }
        public bool? ProcessStatusRejectedSignOff { get; set; }
        public bool? ProcessStatusApprovedSignOff { get; set; }

        public bool? FilterHundredPercent { get; set; }
        public bool? FilterContextMatch { get; set; }
        public bool? KeepConfirmationLevel { get; set; }
        public int? FuzzyLowerBound { get; set; }
        public bool? EnableCustomFuzzyRange { get; set; }
        public int? FuzzyRangeMin { get; set; }
        public int? FuzzyRangeMax { get; set; }

        public bool? UseDocStructure { get; set; }
        public bool? UseContext { get; set; }
        public bool? UseTermbase { get; set; }
        public bool? UseTranslationMemory { get; set; }

        public bool? EnableTokenTracking { get; set; }
        public int? TokenBudgetLimit { get; set; }
        public int? RequestTimeoutSeconds { get; set; }

        public bool? OverwriteOrigin { get; set; }
        public string CustomOriginName { get; set; }

        public string SelectedStyleGuideClientId { get; set; }
        public string SelectedStyleGuideVersion { get; set; }
        public string StyleGuideSelectionSource { get; set; }
        public string StyleGuideLastProjectName { get; set; }
        public string StyleGuideLastClientCode { get; set; }

        public string SelectedApiProfileId { get; set; }
        public string ApiProfileSelectionSource { get; set; }
        public string ApiProfileLastProjectName { get; set; }
        public string ApiProfileLastClientCode { get; set; }
    }

    /// <summary>
    /// Persisted state for AntiAbuseMonitor. StateSignature is an HMAC over every other field in a
    /// fixed order, so any field change must be re-signed before it is saved, or the next load will
    /// treat the file as invalid.
    /// </summary>
    internal sealed class LocalSecurityState
    {
        public int SchemaVersion { get; set; } = 1;
        public string InstallId { get; set; } = string.Empty;
        public string DeviceFingerprint { get; set; } = string.Empty;
        public DateTimeOffset? FirstSeenUtc { get; set; }
        public DateTimeOffset? FirstTrialStartedUtc { get; set; }
        public DateTimeOffset? LastSeenUtc { get; set; }
        public int SecurityEventCount { get; set; }
        public string StateSignature { get; set; } = string.Empty;
    }

    /// <summary>
    /// One security event. It is written as a line in the local event log and posted as the JSON
    /// body of the cloud request. Timestamps are kept as round-trip "O" strings, and EvidenceJson
    /// holds already-serialized JSON.
    /// </summary>
    internal sealed class SecurityEventEnvelope
    {
        public string EventId { get; set; }
        public string AtUtc { get; set; }
        public string EventType { get; set; }
        public string Severity { get; set; }
        public string DeviceFingerprint { get; set; }
        public string LicenseKeyFingerprint { get; set; }
        public string PluginVersion { get; set; }
        public string ProductName { get; set; }
        public string EvidenceJson { get; set; }
    }
}
