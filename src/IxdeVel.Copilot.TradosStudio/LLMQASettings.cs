/*
 * Holds the AI QA options as a JSON-serializable object and stores them in a settings file under
 * the plugin's app-data folder. Load reads the file and patches values for files written before
 * certain keys existed. It then clamps and normalizes everything, and any read or parse failure
 * yields defaults. Save normalizes the same way before writing indented JSON, so loaded and stored
 * settings pass through one set of rules. IsSeverityAutoApplicable checks a severity name against
 * the comma-separated AutoApplySeverities list.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace IxdeVel.Copilot.TradosStudio
{
    public class LLMQASettings
    {
        public string WorkflowMode { get; set; } = LLMQAWorkflowModes.AllInOne;
        public bool RunRuleChecks { get; set; } = true;
        public bool RunLlmChecks { get; set; } = true;
        public bool PreferNativeVerificationForOverlappingChecks { get; set; } = true;
        public string SelectedProjectTemplate { get; set; } = "general";
        public int BatchSize { get; set; } = 8;
        public int MaxParallelLlmRequests { get; set; } = 3;
        public bool EnableAiReviewOfRuleIssues { get; set; } = true;
        public int AiReviewIssueBatchSize { get; set; } = 8;
        /// <summary>
        /// Clamped to 50..100 by Normalize on every load and save.
        /// </summary>
        public int MinimumAutoApplyConfidence { get; set; } = 88;
        public bool AutoApplyTrackedChanges { get; set; }
        /// <summary>
        /// Comma-separated keywords compared case-insensitively by IsSeverityAutoApplicable; a
        /// blank value is restored to this same list by Normalize.
        /// </summary>
        public string AutoApplySeverities { get; set; } = "Critical,Major,Moderate";
        public string CustomPrompt { get; set; } = "";
        /// <summary>
        /// The default follows the UI language at the time the object is constructed; Normalize can
        /// still switch it afterwards.
        /// </summary>
        public string AssessmentLanguageMode { get; set; } = UiLanguageService.IsChinese ? LLMQAAssessmentLanguageModes.Chinese : LLMQAAssessmentLanguageModes.English;
        public string CustomAssessmentLanguageInstruction { get; set; } = "";
        public bool IncludeTerminologyInPrompt { get; set; } = true;
        public bool SaveFullReports { get; set; } = true;
        public bool SaveHtmlReport { get; set; } = true;
        public bool SaveCsvReport { get; set; }
        public bool SaveJsonReport { get; set; }
        public bool SaveXlsxReport { get; set; }
        public int ReportRetentionDays { get; set; } = 30;
        public int MaxReportFiles { get; set; } = 600;
        public bool ReportToTradosMessages { get; set; } = true;
        public bool EnableConsistencyChecks { get; set; } = true;
        public bool EnablePluralSingularConsistencyChecks { get; set; } = true;
        public bool EnableTagChecks { get; set; } = true;
        public bool EnablePlaceholderChecks { get; set; } = true;
        public bool EnableWhitespaceChecks { get; set; } = true;
        public bool EnableLengthChecks { get; set; } = true;
        public bool EnablePunctuationChecks { get; set; } = true;
        public bool EnableDateTimeChecks { get; set; } = true;
        public bool EnableTerminologyPolicyChecks { get; set; } = true;
        public bool EnableCasePatternChecks { get; set; }
        public bool SkipQaWhenSourceEqualsTarget { get; set; } = true;
        public bool IgnoreCaseWhenSourceEqualsTarget { get; set; } = true;
        public bool IgnoreTagsWhenSourceEqualsTarget { get; set; } = true;
        public int MinLengthPercent { get; set; } = 15;
        public int MaxLengthPercent { get; set; } = 400;
        public int IgnoreLengthIfSourceBelow { get; set; } = 20;
        public string ForbiddenCharacters { get; set; } = "";
        public string ForbiddenWords { get; set; } = "";
        public string RequiredTerminologyPairs { get; set; } = "";
        public string ForbiddenTerminologyPairs { get; set; } = "";
        public string TrademarkSymbols { get; set; } = "\u2122,®,©";
        public string RegexChecklist { get; set; } = "";
        public string StringExclusions { get; set; } = "";
        public string SuppressedIssueTypes { get; set; } = "";
        public string SuppressedSegmentIds { get; set; } = "";
        public string SuppressedIssuePatterns { get; set; } = "";
        public int MaxSegmentChars { get; set; } = 900;

        /// <summary>
        /// 根据 Trados Translation Quality flag 名称动态判断是否自动应用。
        /// 用户可在设置面板自由增删严重级别关键词。
        /// </summary>
        public bool IsSeverityAutoApplicable(string severity)
        {
            // A null or blank severity never matches, whatever the keyword list holds.
            if (string.IsNullOrWhiteSpace(severity))
            {
                return false;
            }

            // A null list is treated as empty, and RemoveEmptyEntries drops the gaps in
            // "Critical,,Major". Both sides are trimmed, so "Critical, Major" with severity
            // "major" matches through " Major".
            foreach (string keyword in (AutoApplySeverities ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (string.Equals(keyword.Trim(), severity.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }

    public static class LLMQASettingsStore
    {
        /// <summary>
        /// Computed once, when the class is first used; Save creates the directory on demand.
        /// </summary>
        public static readonly string ConfigDirectory = ProductBranding.GetPluginAppDataDirectory("AI QA");
        public static readonly string ConfigPath = Path.Combine(ConfigDirectory, "llm_qa_settings.json");

        public static LLMQASettings Load()
        {
            try
            {
                // A missing file returns plain defaults without Normalize; every default already
                // lies inside the ranges Normalize enforces.
                if (!File.Exists(ConfigPath))
                {
                    return new LLMQASettings();
                }

                string json = File.ReadAllText(ConfigPath);
                // Keys absent from the JSON keep their property initializer values; the JSON text
                // "null" deserializes to null, which falls through to defaults below.
                LLMQASettings settings = JsonConvert.DeserializeObject<LLMQASettings>(json);
                if (settings != null)
                {
                    // Migration needs the raw text to see which keys were present, and it runs
                    // before Normalize so that migrated values are clamped too.
                    MigrateLegacySettings(settings, json);
                }

                return Normalize(settings ?? new LLMQASettings());
            }
            catch
            {
                // Any exception, such as an IO error or malformed JSON, yields a fresh default
                // object instead of propagating.
                return new LLMQASettings();
            }
        }

        public static void Save(LLMQASettings settings)
        {
            // IO exceptions here are not caught and reach the caller. Normalize mutates the passed
            // instance, so the caller's object holds the clamped values after Save.
            Directory.CreateDirectory(ConfigDirectory);
            File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(Normalize(settings), Formatting.Indented));
        }

        /// <summary>
        /// Changes the given instance in place and returns that same instance.
        /// </summary>
        private static LLMQASettings Normalize(LLMQASettings settings)
        {
            settings.WorkflowMode = LLMQAWorkflowModes.Normalize(settings.WorkflowMode);
            settings.AssessmentLanguageMode = LLMQAAssessmentLanguageModes.Normalize(settings.AssessmentLanguageMode);
            // A Chinese mode under a non-Chinese UI becomes English unless a custom instruction
            // text is present. For example, a stored "chinese" with an English UI and a blank
            // instruction ends up as "English".
            if (settings.AssessmentLanguageMode == LLMQAAssessmentLanguageModes.Chinese && !UiLanguageService.IsChinese &&
                string.IsNullOrWhiteSpace(settings.CustomAssessmentLanguageInstruction))
            {
                settings.AssessmentLanguageMode = LLMQAAssessmentLanguageModes.English;
            }

            // Custom mode without any instruction text has nothing to send, so it falls back to
            // the mode matching the UI language.
            if (settings.AssessmentLanguageMode == LLMQAAssessmentLanguageModes.Custom &&
                string.IsNullOrWhiteSpace(settings.CustomAssessmentLanguageInstruction))
            {
                settings.AssessmentLanguageMode = UiLanguageService.IsChinese
                    ? LLMQAAssessmentLanguageModes.Chinese
                    : LLMQAAssessmentLanguageModes.English;
            }

            // Each clamp has the form Max(low, Min(high, value)): a BatchSize of 0 becomes 1 and
            // 50 becomes 30.
            settings.BatchSize = Math.Max(1, Math.Min(30, settings.BatchSize));
            settings.MaxParallelLlmRequests = Math.Max(1, Math.Min(8, settings.MaxParallelLlmRequests));
            settings.AiReviewIssueBatchSize = Math.Max(3, Math.Min(10, settings.AiReviewIssueBatchSize));
            settings.MinimumAutoApplyConfidence = Math.Max(50, Math.Min(100, settings.MinimumAutoApplyConfidence));
            settings.MaxSegmentChars = Math.Max(200, Math.Min(4000, settings.MaxSegmentChars));
            settings.MinLengthPercent = Math.Max(1, Math.Min(100, settings.MinLengthPercent));
            settings.MaxLengthPercent = Math.Max(100, Math.Min(1000, settings.MaxLengthPercent));
            settings.IgnoreLengthIfSourceBelow = Math.Max(0, Math.Min(1000, settings.IgnoreLengthIfSourceBelow));
            settings.ReportRetentionDays = Math.Max(1, Math.Min(365, settings.ReportRetentionDays));
            settings.MaxReportFiles = Math.Max(30, Math.Min(5000, settings.MaxReportFiles));
            // When full reports are on but no format is selected, HTML is switched on so that at
            // least one report format is produced.
            if (settings.SaveFullReports && !settings.SaveHtmlReport && !settings.SaveCsvReport && !settings.SaveJsonReport && !settings.SaveXlsxReport)
            {
                settings.SaveHtmlReport = true;
            }
            if (string.IsNullOrWhiteSpace(settings.AutoApplySeverities))
            {
                settings.AutoApplySeverities = "Critical,Major,Moderate";
            }
            if (string.IsNullOrWhiteSpace(settings.SelectedProjectTemplate))
            {
                settings.SelectedProjectTemplate = "general";
            }

            return settings;
        }

        private static void MigrateLegacySettings(LLMQASettings settings, string json)
        {
            // The null and empty checks make this a no-op rather than a throw.
            if (settings == null || string.IsNullOrEmpty(json))
            {
                return;
            }

            // A plain text search for the quoted key name detects files written without
            // WorkflowMode. The mode is then derived from the two booleans: LLM only gives PureAI,
            // rules only gives F8RuleQA, and both or neither give AllInOne.
            if (json.IndexOf("\"WorkflowMode\"", StringComparison.OrdinalIgnoreCase) < 0)
            {
                if (settings.RunLlmChecks && !settings.RunRuleChecks)
                {
                    settings.WorkflowMode = LLMQAWorkflowModes.PureAi;
                }
                else if (!settings.RunLlmChecks && settings.RunRuleChecks)
                {
                    settings.WorkflowMode = LLMQAWorkflowModes.F8RuleQa;
                }
                else
                {
                    settings.WorkflowMode = LLMQAWorkflowModes.AllInOne;
                }
            }

            // For files without this key, the parallel limit is set to 3, and a BatchSize of 2 or
            // less is raised to 8; for example, 1 becomes 8 while 5 stays 5.
            if (json.IndexOf("\"MaxParallelLlmRequests\"", StringComparison.OrdinalIgnoreCase) < 0)
            {
                settings.MaxParallelLlmRequests = 3;
                if (settings.BatchSize <= 2)
                {
                    settings.BatchSize = 8;
                }
            }
        }
    }
}
