/*
 * Holds the batch AI translation settings as a Trados settings group: which segments to process,
 * match filters, review prompts, profile selection, token pricing and budget, and API connection
 * values. Each property reads its value from the group by a string key with a default from a
 * shared constant or literal, and CollectSettings registers every key with that same default.
 * ApplyLocalJsonOverrides applies api_config.json from the app data folder, then normalizes the
 * merged result: it rewrites a legacy timeout, clamps the fuzzy range and replaces old built-in
 * prompts. TokenBudgetStrategies keeps the budget strategy to one of three canonical strings, both
 * on read and on write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Sdl.Core.Globalization;
using Sdl.Core.Settings;

namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// Canonical names for the token budget strategy; the stored TokenBudgetStrategy value is
    /// always passed through Normalize, so only these three strings come back from the property.
    /// </summary>
    public static class TokenBudgetStrategies
    {
        public const string EstimateOnly = "EstimateOnly";
        public const string WarnOnly = "WarnOnly";
        public const string StopOnOverBudget = "StopOnOverBudget";

        /// <summary>
        /// Matches WarnOnly and StopOnOverBudget case-insensitively and returns the canonical
        /// casing; anything else, including null, empty or a misspelling, falls back to
        /// EstimateOnly. For example "warnonly" gives "WarnOnly", and "Stop" gives "EstimateOnly".
        /// </summary>
        public static string Normalize(string value)
        {
            if (string.Equals(value, WarnOnly, StringComparison.OrdinalIgnoreCase))
            {
                return WarnOnly;
            }

            if (string.Equals(value, StopOnOverBudget, StringComparison.OrdinalIgnoreCase))
            {
                return StopOnOverBudget;
            }

            return EstimateOnly;
        }
    }

    /// <summary>
    /// AI批量翻译设置
    /// </summary>
    public class AIBatchSettings : SettingsGroup
    {
        // ========== 默认值常量（单一来源） ==========
        public static readonly bool DefaultProcessLocked = false;
        /// <summary>
        /// These defaults are used both by the property getters and by CollectSettings, so changing
        /// one constant changes the registered default and the fallback read value together.
        /// </summary>
        public static readonly bool DefaultProcessDraft = true;
        public static readonly bool DefaultProcessStatusUnspecified = true;
        public static readonly bool DefaultProcessStatusDraft = false;
        public static readonly bool DefaultProcessStatusTranslated = false;
        public static readonly bool DefaultProcessStatusRejectedTranslation = false;
        public static readonly bool DefaultProcessStatusApprovedTranslation = false;
        public static readonly bool DefaultProcessStatusRejectedSignOff = false;
        public static readonly bool DefaultProcessStatusApprovedSignOff = false;
        public static readonly bool DefaultFilterHundredPercent = false;
        public static readonly bool DefaultFilterContextMatch = false;
        public static readonly bool DefaultKeepConfirmationLevel = true;
        /// <summary>
        /// FuzzyLowerBound and FuzzyRangeMin share the default 70, but they are separate keys and
        /// nothing here keeps them in step.
        /// </summary>
        public static readonly int DefaultFuzzyLowerBound = 70;
        public static readonly bool DefaultUseDocStructure = true;
        public static readonly bool DefaultUseContext = false;
        public static readonly bool DefaultUseTermbase = true;
        public static readonly bool DefaultUseTranslationMemory = true;
        public static readonly bool DefaultEnableTokenTracking = true;
        public static readonly int DefaultTokenBudgetLimit = 0;
        public static readonly string DefaultTokenBudgetStrategy = TokenBudgetStrategies.EstimateOnly;

        /// <summary>
        /// The three English tier prompts are the stored defaults and also what
        /// NormalizeLegacyTierPrompts writes over a prompt it recognizes as built-in, so editing
        /// them changes both.
        /// </summary>
        public static readonly string DefaultPromptTier1 =
            "Conservative review. Leave acceptable target text unchanged; fix only clear, evidence-based issues in numbers, units, dates, negation, tags, proper names, drug names, key terminology, or critical meaning.";
        public static readonly string DefaultPromptTier2 =
            "Delta revision. First identify the source-text differences; edit only the corresponding target fragments and clear errors. Local smoothing is allowed, but do not rewrite the whole segment.";
        public static readonly string DefaultPromptTier3 =
            "Full polish. Produce a natural, professional target-language translation while staying faithful to the source and preserving numbers, tags, proper names, and terminology consistency.";
        public static readonly string DefaultPromptRoleTier3 =
            "You are a senior localization reviewer with domain-aware editing discipline.";
        public static readonly bool DefaultEnableCustomFuzzyRange = false;
        public static readonly int DefaultFuzzyRangeMin = 70;
        public static readonly int DefaultFuzzyRangeMax = 99;
        /// <summary>
        /// The selection-source defaults are "Auto"; values written later go through
        /// StyleGuideManager.NormalizeSource or ApiProfileManager.NormalizeSource, but these
        /// defaults are returned as they are.
        /// </summary>
        public static readonly string DefaultStyleGuideSelectionSource = "Auto";
        public static readonly string DefaultSelectedStyleGuideClientId = "";
        public static readonly string DefaultSelectedStyleGuideVersion = "";
        public static readonly string DefaultStyleGuideLastProjectName = "";
        public static readonly string DefaultStyleGuideLastClientCode = "";
        public static readonly string DefaultApiProfileSelectionSource = "Auto";
        public static readonly string DefaultSelectedApiProfileId = "";
        public static readonly string DefaultApiProfileLastProjectName = "";
        public static readonly string DefaultApiProfileLastClientCode = "";
        public static readonly bool DefaultApiProfileOverrideApiKey = false;
        public static readonly bool DefaultApiProfileOverrideBaseUrl = false;
        public static readonly bool DefaultApiProfileOverrideModelName = false;
        public static readonly bool DefaultApiProfileOverrideRequestTimeoutSeconds = false;
        // ========== 默认值常量结束 ==========

        public AIBatchSettings()
            : base()
        {
        }

        /// <summary>
        /// 从本地 api_config.json 读取配置，覆盖到当前设置上，
        /// 并规范化超时、模糊匹配范围和旧版提示词。
        /// </summary>
        public void ApplyLocalJsonOverrides()
        {
            // The order matters: JSON values are merged first, so the timeout, fuzzy clamp and
            // prompt normalization below act on the merged result. Any exception is swallowed, and
            // steps already applied stay applied.
            try
            {
                LoadApiConfigFromLocalJson();
                // This also covers a legacy 10 held in the settings group itself, not only one
                // coming from the JSON file.
                RequestTimeoutSeconds = NormalizeLegacyTimeout(RequestTimeoutSeconds);
                // Clamps each bound to 0..100; a stored 120 becomes 100 and -5 becomes 0.
                FuzzyRangeMin = Math.Max(0, Math.Min(100, FuzzyRangeMin));
                FuzzyRangeMax = Math.Max(0, Math.Min(100, FuzzyRangeMax));
                // After clamping, the max is raised to the min when they are inverted. For
                // example, min 90 and max 80 end as 90 and 90, and min 120 with max 95 end as 100
                // and 100.
                if (FuzzyRangeMax < FuzzyRangeMin)
                {
                    FuzzyRangeMax = FuzzyRangeMin;
                }
                // Runs last so prompts that came from the JSON file are checked too.
                NormalizeLegacyTierPrompts();
            }
            catch { }
        }

        /// <summary>
        /// Maps exactly 10 seconds to 30 and returns every other value unchanged; 0 and negatives
        /// pass through.
        /// </summary>
        private static int NormalizeLegacyTimeout(int timeoutSeconds)
        {
            return timeoutSeconds == 10 ? 30 : timeoutSeconds;
        }

        /// <summary>
        /// Runs each tier prompt through NormalizeOnePrompt with its English default and a short
        /// Chinese built-in text, so a stored copy of either built-in is replaced by the current
        /// English default. PromptRoleTier3 is not touched.
        /// </summary>
        private void NormalizeLegacyTierPrompts()
        {
            PromptTier1 = NormalizeOnePrompt(
                PromptTier1,
                DefaultPromptTier1,
                "保守审校。默认不改；仅修正数字、单位、日期、否定、标签、专名、药名、关键术语或关键信息的无歧义硬伤。");
            PromptTier2 = NormalizeOnePrompt(
                PromptTier2,
                DefaultPromptTier2,
                "差异修订。先定位源文差异，只改差异对应片段和明显错误；允许局部顺句，但不得整句重写。");
            PromptTier3 = NormalizeOnePrompt(
                PromptTier3,
                DefaultPromptTier3,
                "完整润色。在忠实原文、保留数字/标签/专名/术语一致性的前提下，输出自然专业译文。");
        }

        /// <summary>
        /// A null prompt becomes the replacement, a recognized built-in becomes the replacement,
        /// and any other text is kept but trimmed.
        /// </summary>
        private static string NormalizeOnePrompt(string currentValue, string replacement, string shortChineseBuiltIn)
        {
            if (currentValue == null) return replacement;
            string trimmed = currentValue.Trim();
            // Whitespace-only text is stored as empty, not as the default, so a prompt the user
            // blanked stays blank.
            if (trimmed.Length == 0) return string.Empty;
            return LooksLikeBuiltInTierPrompt(trimmed, replacement, shortChineseBuiltIn)
                ? replacement
                : trimmed;
        }

        /// <summary>
        /// Returns true when the candidate matches either built-in text after
        /// NormalizePromptForComparison and a case-insensitive compare, or when it has the shape
        /// tested below.
        /// </summary>
        private static bool LooksLikeBuiltInTierPrompt(string candidate, string replacement, string shortChineseBuiltIn)
        {
            if (string.Equals(NormalizePromptForComparison(candidate), NormalizePromptForComparison(replacement), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(NormalizePromptForComparison(candidate), NormalizePromptForComparison(shortChineseBuiltIn), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // A prompt containing "{TargetLang}", "[#TAG" and the markers "1.", "2." and "3." is
            // treated as a built-in template and replaced. A custom prompt that happens to contain
            // all five substrings will also be replaced.
            return candidate.IndexOf("{TargetLang}", StringComparison.OrdinalIgnoreCase) >= 0
                && candidate.IndexOf("[#TAG", StringComparison.OrdinalIgnoreCase) >= 0
                && candidate.Contains("1.")
                && candidate.Contains("2.")
                && candidate.Contains("3.");
        }

        /// <summary>
        /// Trims, deletes CR, LF and ordinary spaces, and maps full-width comma, period, semicolon
        /// and colon to ASCII, so that "A， B。\r\n" compares as "A,B.". Tabs and other whitespace
        /// are left in place.
        /// </summary>
        private static string NormalizePromptForComparison(string value)
        {
            return (value ?? string.Empty).Trim()
                .Replace("\r", string.Empty)
                .Replace("\n", string.Empty)
                .Replace(" ", string.Empty)
                .Replace("，", ",")
                .Replace("。", ".")
                .Replace("；", ";")
                .Replace("：", ":");
        }

        /// <summary>
        /// Each field in the file overrides the matching setting only when it is present: strings
        /// must be non-null and non-empty, and nullable numbers and flags must have a value. A
        /// missing file, unreadable JSON or a JSON null leaves every setting as it was.
        /// </summary>
        private void LoadApiConfigFromLocalJson()
        {
            // The path comes from ProductBranding.GetAppDataPath, so the file sits in the
            // product's app data folder, not in the Trados settings store.
            string jsonPath = ProductBranding.GetAppDataPath("api_config.json");
            if (File.Exists(jsonPath))
            {
                try
                {
                    string json = File.ReadAllText(jsonPath, Encoding.UTF8);
                    var config = JsonConvert.DeserializeObject<ApiLocalConfig>(json);
                    if (config != null)
                    {
                        bool shouldResave = false;
                        // The key is computed by ProtectedSettings.Unprotect before any setting
                        // changes. If Unprotect throws, the catch below ends the merge before
                        // anything is applied.
                        string decryptedApiKey = string.IsNullOrEmpty(config.ApiKey)
                            ? string.Empty
                            : ProtectedSettings.Unprotect(config.ApiKey);

                        if (!string.IsNullOrEmpty(config.ApiKey))
                        {
                            ApiKey = decryptedApiKey;
                        }

                        // AuthMode is applied whenever the field is non-null, even when it is
                        // empty. The value is normalized here and normalized again by the AuthMode
                        // setter.
                        if (config.AuthMode != null)
                        {
                            AuthMode = CommercialAuthModes.Normalize(config.AuthMode);
                        }

                        // The license key is stored as the unprotected result, the same way as
                        // ApiKey.
                        if (!string.IsNullOrEmpty(config.LicenseKey))
                        {
                            LicenseKey = ProtectedSettings.Unprotect(config.LicenseKey);
                        }

                        // An empty BaseUrl or ModelName in the file cannot clear the setting; the
                        // current or default value stays.
                        if (!string.IsNullOrEmpty(config.BaseUrl)) BaseUrl = config.BaseUrl;
                        if (!string.IsNullOrEmpty(config.ModelName)) ModelName = config.ModelName;
                        if (!string.IsNullOrEmpty(config.TokenBudgetStrategy))
                            TokenBudgetStrategy = TokenBudgetStrategies.Normalize(config.TokenBudgetStrategy);
                        if (!string.IsNullOrEmpty(config.PromptTier1)) PromptTier1 = config.PromptTier1;
                        if (!string.IsNullOrEmpty(config.PromptTier2)) PromptTier2 = config.PromptTier2;
                        if (!string.IsNullOrEmpty(config.PromptTier3)) PromptTier3 = config.PromptTier3;
                        if (!string.IsNullOrEmpty(config.PromptRoleTier3)) PromptRoleTier3 = config.PromptRoleTier3;
                        // Nullable fields tell "absent" apart from false or 0, so
                        // "EnableCustomFuzzyRange": false in the file does switch the range off.
                        if (config.EnableCustomFuzzyRange.HasValue) EnableCustomFuzzyRange = config.EnableCustomFuzzyRange.Value;
                        // Each bound is clamped on its own here; putting min and max in order
                        // happens afterwards in ApplyLocalJsonOverrides.
                        if (config.FuzzyRangeMin.HasValue) FuzzyRangeMin = Math.Max(0, Math.Min(100, config.FuzzyRangeMin.Value));
                        if (config.FuzzyRangeMax.HasValue) FuzzyRangeMax = Math.Max(0, Math.Min(100, config.FuzzyRangeMax.Value));
                        // Only the legacy timeout triggers a write-back. A stored 10 becomes 30 in
                        // the settings and in the config object, and the file is rewritten.
                        if (config.RequestTimeoutSeconds.HasValue)
                        {
                            int normalizedTimeout = NormalizeLegacyTimeout(config.RequestTimeoutSeconds.Value);
                            RequestTimeoutSeconds = normalizedTimeout;
                            if (normalizedTimeout != config.RequestTimeoutSeconds.Value)
                            {
                                config.RequestTimeoutSeconds = normalizedTimeout;
                                shouldResave = true;
                            }
                        }

                        // The whole deserialized config is serialized back. ApiKey and LicenseKey
                        // are written as they were read, still in protected form, because only the
                        // timeout field of the object was changed.
                        if (shouldResave)
                        {
                            string updatedJson = JsonConvert.SerializeObject(config);
                            File.WriteAllText(jsonPath, updatedJson, Encoding.UTF8);
                        }
                    }
                }
                catch { }
            }
        }

        #region 锁定内容设置
        /// <summary>
        /// 是否处理锁定内容（默认 false）
        /// </summary>
        public bool ProcessLocked
        {
            // Every property follows this pattern: the getter passes the default to GetSetting,
            // and the setter fetches the same key without one. The key string must match the one
            // registered in CollectSettings.
            get { return GetSetting<bool>("ProcessLocked", DefaultProcessLocked).Value; }
            set { GetSetting<bool>("ProcessLocked").Value = value; }
        }
        #endregion

        #region 段落确认状态设置
        public bool ProcessDraft
        {
            get { return GetSetting<bool>("ProcessDraft", DefaultProcessDraft).Value; }
            set { GetSetting<bool>("ProcessDraft").Value = value; }
        }
        /// <summary>
        /// True only when Unspecified is on and all six other statuses are off. ProcessDraft and
        /// ProcessLocked do not take part in this result.
        /// </summary>
        public bool OnlyProcessUntranslated
        {
            get { return ProcessStatusUnspecified && !ProcessStatusDraft && !ProcessStatusTranslated && !ProcessStatusRejectedTranslation && !ProcessStatusApprovedTranslation && !ProcessStatusRejectedSignOff && !ProcessStatusApprovedSignOff; }
            // Setting true keeps only Unspecified, with ProcessDraft on. Setting false turns
            // ProcessDraft off and turns all seven statuses on, so reading the property back then
            // gives false.
            set
            {
                ProcessDraft = value;
                ProcessStatusUnspecified = value;
                if (value)
                {
                    ProcessStatusDraft = false;
                    ProcessStatusTranslated = false;
                    ProcessStatusRejectedTranslation = false;
                    ProcessStatusApprovedTranslation = false;
                    ProcessStatusRejectedSignOff = false;
                    ProcessStatusApprovedSignOff = false;
                }
                else
                {
                    // The false branch sets Unspecified back to true after the assignment above
                    // set it to false, so it ends enabled along with the other six.
                    ProcessStatusUnspecified = true;
                    ProcessStatusDraft = true;
                    ProcessStatusTranslated = true;
                    ProcessStatusRejectedTranslation = true;
                    ProcessStatusApprovedTranslation = true;
                    ProcessStatusRejectedSignOff = true;
                    ProcessStatusApprovedSignOff = true;
                }
            }
        }
        public bool ProcessStatusUnspecified
        {
            get { return GetSetting<bool>("ProcessStatusUnspecified", DefaultProcessStatusUnspecified).Value; }
            set { GetSetting<bool>("ProcessStatusUnspecified").Value = value; }
        }
        public bool ProcessStatusDraft
        {
            get { return GetSetting<bool>("ProcessStatusDraft", DefaultProcessStatusDraft).Value; }
            set { GetSetting<bool>("ProcessStatusDraft").Value = value; }
        }
        public bool ProcessStatusTranslated
        {
            get { return GetSetting<bool>("ProcessStatusTranslated", DefaultProcessStatusTranslated).Value; }
            set { GetSetting<bool>("ProcessStatusTranslated").Value = value; }
        }
        public bool ProcessStatusRejectedTranslation
        {
            get { return GetSetting<bool>("ProcessStatusRejectedTranslation", DefaultProcessStatusRejectedTranslation).Value; }
            set { GetSetting<bool>("ProcessStatusRejectedTranslation").Value = value; }
        }
        public bool ProcessStatusApprovedTranslation
        {
            get { return GetSetting<bool>("ProcessStatusApprovedTranslation", DefaultProcessStatusApprovedTranslation).Value; }
            set { GetSetting<bool>("ProcessStatusApprovedTranslation").Value = value; }
        }
        public bool ProcessStatusRejectedSignOff
        {
            get { return GetSetting<bool>("ProcessStatusRejectedSignOff", DefaultProcessStatusRejectedSignOff).Value; }
            set { GetSetting<bool>("ProcessStatusRejectedSignOff").Value = value; }
        }
        public bool ProcessStatusApprovedSignOff
        {
            get { return GetSetting<bool>("ProcessStatusApprovedSignOff", DefaultProcessStatusApprovedSignOff).Value; }
            set { GetSetting<bool>("ProcessStatusApprovedSignOff").Value = value; }
        }

        /// <summary>
        /// Covers only the seven confirmation-status flags; ProcessDraft and ProcessLocked do not
        /// count.
        /// </summary>
        public bool IsAnyConfirmationStatusSelected()
        {
            return ProcessStatusUnspecified
                || ProcessStatusDraft
                || ProcessStatusTranslated
                || ProcessStatusRejectedTranslation
                || ProcessStatusApprovedTranslation
                || ProcessStatusRejectedSignOff
                || ProcessStatusApprovedSignOff;
        }

        /// <summary>
        /// Maps each confirmation level to its flag, so segment filtering uses the same seven
        /// settings as the UI text below.
        /// </summary>
        public bool ShouldProcessConfirmationLevel(ConfirmationLevel level)
        {
            switch (level)
            {
                case ConfirmationLevel.Unspecified:
                    return ProcessStatusUnspecified;
                case ConfirmationLevel.Draft:
                    return ProcessStatusDraft;
                case ConfirmationLevel.Translated:
                    return ProcessStatusTranslated;
                case ConfirmationLevel.RejectedTranslation:
                    return ProcessStatusRejectedTranslation;
                case ConfirmationLevel.ApprovedTranslation:
                    return ProcessStatusApprovedTranslation;
                case ConfirmationLevel.RejectedSignOff:
                    return ProcessStatusRejectedSignOff;
                case ConfirmationLevel.ApprovedSignOff:
                    return ProcessStatusApprovedSignOff;
                // Any level outside the seven handled cases is processed, not skipped.
                default:
                    return true;
            }
        }

        /// <summary>
        /// Builds the labels in a fixed order from Unspecified to Sign-off Approved, each through
        /// UiLanguageService.T with English and Chinese text.
        /// </summary>
        public string GetSelectedConfirmationStatusesText()
        {
            var statuses = new List<string>();
            if (ProcessStatusUnspecified) statuses.Add(UiLanguageService.T("Unspecified", "未翻译"));
            if (ProcessStatusDraft) statuses.Add(UiLanguageService.T("Draft", "草稿"));
            if (ProcessStatusTranslated) statuses.Add(UiLanguageService.T("Translated", "已翻译"));
            if (ProcessStatusRejectedTranslation) statuses.Add(UiLanguageService.T("Translation Rejected", "翻译拒绝"));
            if (ProcessStatusApprovedTranslation) statuses.Add(UiLanguageService.T("Translation Approved", "翻译批准"));
            if (ProcessStatusRejectedSignOff) statuses.Add(UiLanguageService.T("Sign-off Rejected", "签发拒绝"));
            if (ProcessStatusApprovedSignOff) statuses.Add(UiLanguageService.T("Sign-off Approved", "签发批准"));
            // The separator is localized too. With Unspecified and Draft selected, the English
            // result is "Unspecified, Draft"; with nothing selected, the "(none selected)"
            // placeholder is returned.
            return statuses.Count > 0
                ? string.Join(UiLanguageService.T(", ", "、"), statuses)
                : UiLanguageService.T("(none selected)", "(未选择)");
        }
        #endregion

        #region 过滤选项
        public bool FilterHundredPercent
        {
            get { return GetSetting<bool>("FilterHundredPercent", DefaultFilterHundredPercent).Value; }
            set { GetSetting<bool>("FilterHundredPercent").Value = value; }
        }
        public bool FilterContextMatch
        {
            get { return GetSetting<bool>("FilterContextMatch", DefaultFilterContextMatch).Value; }
            set { GetSetting<bool>("FilterContextMatch").Value = value; }
        }
        #endregion

        #region 高级选项
        public bool KeepConfirmationLevel
        {
            get { return GetSetting<bool>("KeepConfirmationLevel", DefaultKeepConfirmationLevel).Value; }
            set { GetSetting<bool>("KeepConfirmationLevel").Value = value; }
        }
        public int FuzzyLowerBound
        {
            get { return GetSetting<int>("FuzzyLowerBound", DefaultFuzzyLowerBound).Value; }
            set { GetSetting<int>("FuzzyLowerBound").Value = value; }
        }
        public bool EnableCustomFuzzyRange
        {
            get { return GetSetting<bool>("EnableCustomFuzzyRange", DefaultEnableCustomFuzzyRange).Value; }
            set { GetSetting<bool>("EnableCustomFuzzyRange").Value = value; }
        }
        /// <summary>
        /// The setter does not clamp; the 0..100 range and min not above max are enforced only in
        /// ApplyLocalJsonOverrides.
        /// </summary>
        public int FuzzyRangeMin
        {
            get { return GetSetting<int>("FuzzyRangeMin", DefaultFuzzyRangeMin).Value; }
            set { GetSetting<int>("FuzzyRangeMin").Value = value; }
        }
        public int FuzzyRangeMax
        {
            get { return GetSetting<int>("FuzzyRangeMax", DefaultFuzzyRangeMax).Value; }
            set { GetSetting<int>("FuzzyRangeMax").Value = value; }
        }
        public bool UseDocStructure
        {
            get { return GetSetting<bool>("UseDocStructure", DefaultUseDocStructure).Value; }
            set { GetSetting<bool>("UseDocStructure").Value = value; }
        }
        public bool UseContext
        {
            get { return GetSetting<bool>("UseContext", DefaultUseContext).Value; }
            set { GetSetting<bool>("UseContext").Value = value; }
        }
        public bool UseTermbase
        {
            get { return GetSetting<bool>("UseTermbase", DefaultUseTermbase).Value; }
            set { GetSetting<bool>("UseTermbase").Value = value; }
        }

        /// <summary>
        /// 查询并使用翻译记忆库
        /// </summary>
        public bool UseTranslationMemory
        {
            get { return GetSetting<bool>("UseTranslationMemory", DefaultUseTranslationMemory).Value; }
            set { GetSetting<bool>("UseTranslationMemory").Value = value; }
        }
        #endregion

        #region AI质检提示词（三档）
        /// <summary>
        /// The prompt setters store text exactly as given, including null; trimming and built-in
        /// replacement happen only in NormalizeLegacyTierPrompts.
        /// </summary>
        public string PromptTier1
        {
            get { return GetSetting<string>("PromptTier1", DefaultPromptTier1).Value; }
            set { GetSetting<string>("PromptTier1").Value = value; }
        }
        public string PromptTier2
        {
            get { return GetSetting<string>("PromptTier2", DefaultPromptTier2).Value; }
            set { GetSetting<string>("PromptTier2").Value = value; }
        }
        public string PromptTier3
        {
            get { return GetSetting<string>("PromptTier3", DefaultPromptTier3).Value; }
            set { GetSetting<string>("PromptTier3").Value = value; }
        }
        public string PromptRoleTier3
        {
            get { return GetSetting<string>("PromptRoleTier3", DefaultPromptRoleTier3).Value; }
            set { GetSetting<string>("PromptRoleTier3").Value = value; }
        }
        #endregion

        #region StyleGuide profile 选择
        /// <summary>
        /// Null is stored as empty here and in the other selection and last-project setters, so
        /// readers of these keys get an empty string rather than null once a value has been set.
        /// </summary>
        public string SelectedStyleGuideClientId
        {
            get { return GetSetting<string>("SelectedStyleGuideClientId", DefaultSelectedStyleGuideClientId).Value; }
            set { GetSetting<string>("SelectedStyleGuideClientId").Value = value ?? ""; }
        }
        public string SelectedStyleGuideVersion
        {
            get { return GetSetting<string>("SelectedStyleGuideVersion", DefaultSelectedStyleGuideVersion).Value; }
            set { GetSetting<string>("SelectedStyleGuideVersion").Value = value ?? ""; }
        }
        /// <summary>
        /// Only the write goes through StyleGuideManager.NormalizeSource; the getter returns
        /// whatever is stored, or the "Auto" default.
        /// </summary>
        public string StyleGuideSelectionSource
        {
            get { return GetSetting<string>("StyleGuideSelectionSource", DefaultStyleGuideSelectionSource).Value; }
            set { GetSetting<string>("StyleGuideSelectionSource").Value = StyleGuideManager.NormalizeSource(value); }
        }
        public string StyleGuideLastProjectName
        {
            get { return GetSetting<string>("StyleGuideLastProjectName", DefaultStyleGuideLastProjectName).Value; }
            set { GetSetting<string>("StyleGuideLastProjectName").Value = value ?? ""; }
        }
        public string StyleGuideLastClientCode
        {
            get { return GetSetting<string>("StyleGuideLastClientCode", DefaultStyleGuideLastClientCode).Value; }
            set { GetSetting<string>("StyleGuideLastClientCode").Value = value ?? ""; }
        }

        public string SelectedApiProfileId
        {
            get { return GetSetting<string>("SelectedApiProfileId", DefaultSelectedApiProfileId).Value; }
            set { GetSetting<string>("SelectedApiProfileId").Value = value ?? ""; }
        }
        /// <summary>
        /// Same write-only normalization as the style-guide source, here via
        /// ApiProfileManager.NormalizeSource.
        /// </summary>
        public string ApiProfileSelectionSource
        {
            get { return GetSetting<string>("ApiProfileSelectionSource", DefaultApiProfileSelectionSource).Value; }
            set { GetSetting<string>("ApiProfileSelectionSource").Value = ApiProfileManager.NormalizeSource(value); }
        }
        public string ApiProfileLastProjectName
        {
            get { return GetSetting<string>("ApiProfileLastProjectName", DefaultApiProfileLastProjectName).Value; }
            set { GetSetting<string>("ApiProfileLastProjectName").Value = value ?? ""; }
        }
        public string ApiProfileLastClientCode
        {
            get { return GetSetting<string>("ApiProfileLastClientCode", DefaultApiProfileLastClientCode).Value; }
            set { GetSetting<string>("ApiProfileLastClientCode").Value = value ?? ""; }
        }
        /// <summary>
        /// These four flags are stored values only; nothing in this class reads them when the JSON
        /// file or the API fields are applied.
        /// </summary>
        public bool ApiProfileOverrideApiKey
        {
            get { return GetSetting<bool>("ApiProfileOverrideApiKey", DefaultApiProfileOverrideApiKey).Value; }
            set { GetSetting<bool>("ApiProfileOverrideApiKey").Value = value; }
        }
        public bool ApiProfileOverrideBaseUrl
        {
            get { return GetSetting<bool>("ApiProfileOverrideBaseUrl", DefaultApiProfileOverrideBaseUrl).Value; }
            set { GetSetting<bool>("ApiProfileOverrideBaseUrl").Value = value; }
        }
        public bool ApiProfileOverrideModelName
        {
            get { return GetSetting<bool>("ApiProfileOverrideModelName", DefaultApiProfileOverrideModelName).Value; }
            set { GetSetting<bool>("ApiProfileOverrideModelName").Value = value; }
        }
        public bool ApiProfileOverrideRequestTimeoutSeconds
        {
            get { return GetSetting<bool>("ApiProfileOverrideRequestTimeoutSeconds", DefaultApiProfileOverrideRequestTimeoutSeconds).Value; }
            set { GetSetting<bool>("ApiProfileOverrideRequestTimeoutSeconds").Value = value; }
        }
        #endregion

        #region 显示对象设置
        /// <summary>
        /// OverwriteOrigin and CustomOriginName use inline literal defaults, not the shared
        /// constants, so CollectSettings repeats them and both places must change together.
        /// </summary>
        public bool OverwriteOrigin
        {
            get { return GetSetting<bool>("OverwriteOrigin", false).Value; }
            set { GetSetting<bool>("OverwriteOrigin").Value = value; }
        }

        public string CustomOriginName
        {
            get { return GetSetting<string>("CustomOriginName", "").Value; }
            set { GetSetting<string>("CustomOriginName").Value = value; }
        }
        #endregion
        #region Token 统计设置
        public bool EnableTokenTracking
        {
            get { return GetSetting<bool>("EnableTokenTracking", DefaultEnableTokenTracking).Value; }
            set { GetSetting<bool>("EnableTokenTracking").Value = value; }
        }

        public int TokenBudgetLimit
        {
            get { return GetSetting<int>("TokenBudgetLimit", DefaultTokenBudgetLimit).Value; }
            set { GetSetting<int>("TokenBudgetLimit").Value = value; }
        }

        /// <summary>
        /// Normalized on both read and write, so a stored value in any casing, or a value that is
        /// not a strategy, reads back as one of the three canonical names.
        /// </summary>
        public string TokenBudgetStrategy
        {
            get { return TokenBudgetStrategies.Normalize(GetSetting<string>("TokenBudgetStrategy", DefaultTokenBudgetStrategy).Value); }
            set { GetSetting<string>("TokenBudgetStrategy").Value = TokenBudgetStrategies.Normalize(value); }
        }

        /// <summary>
        /// The price defaults are literals repeated in CollectSettings; change them in both places.
        /// </summary>
        public double InputTokenPrice
        {
            get { return GetSetting<double>("InputTokenPrice", 0.28).Value; }
            set { GetSetting<double>("InputTokenPrice").Value = value; }
        }

        public double OutputTokenPrice
        {
            get { return GetSetting<double>("OutputTokenPrice", 0.42).Value; }
            set { GetSetting<double>("OutputTokenPrice").Value = value; }
        }

        /// <summary>
        /// 输入缓存命中单价
        /// </summary>
        public double InputCacheHitTokenPrice
        {
            get { return GetSetting<double>("InputCacheHitTokenPrice", 0.028).Value; }
            set { GetSetting<double>("InputCacheHitTokenPrice").Value = value; }
        }
        #endregion

        #region API 连接设置
        /// <summary>
        /// API Key
        /// </summary>
        public string ApiKey
        {
            // The local JSON path stores the result of ProtectedSettings.Unprotect here. The
            // setter writes whatever it is given, including null.
            get { return GetSetting<string>("ApiKey", "").Value; }
            set { GetSetting<string>("ApiKey").Value = value; }
        }

        /// <summary>
        /// 授权模式
        /// </summary>
        public string AuthMode
        {
            // Writes go through CommercialAuthModes.Normalize; the getter returns the stored value
            // as it is, with empty as the default.
            get { return GetSetting<string>("AuthMode", "").Value; }
            set { GetSetting<string>("AuthMode").Value = CommercialAuthModes.Normalize(value); }
        }

        /// <summary>
        /// 商业授权令牌
        /// </summary>
        public string LicenseKey
        {
            get { return GetSetting<string>("LicenseKey", "").Value; }
            set { GetSetting<string>("LicenseKey").Value = value ?? ""; }
        }

        /// <summary>
        /// Base URL
        /// </summary>
        public string BaseUrl
        {
            // The default endpoint literal is repeated in CollectSettings; both must match, or
            // reads and the registered default will differ.
            get { return GetSetting<string>("BaseUrl", "https://dashscope.aliyuncs.com/compatible-mode/v1").Value; }
            set { GetSetting<string>("BaseUrl").Value = value; }
        }

        /// <summary>
        /// Model Name
        /// </summary>
        public string ModelName
        {
            get { return GetSetting<string>("ModelName", "qwen-plus").Value; }
            set { GetSetting<string>("ModelName").Value = value; }
        }

        /// <summary>
        /// AI 请求超时时间（秒）
        /// </summary>
        public int RequestTimeoutSeconds
        {
            // Default 120. A stored or JSON value of exactly 10 is rewritten to 30 by
            // ApplyLocalJsonOverrides.
            get { return GetSetting<int>("RequestTimeoutSeconds", 120).Value; }
            set { GetSetting<int>("RequestTimeoutSeconds").Value = value; }
        }
        #endregion

        #region 设置注册
        /// <summary>
        /// Touches every key with the same default its property getter uses, so the settings group
        /// knows each setting and its default. A key added as a property but left out here, or
        /// registered with a different default, will not match its getter.
        /// </summary>
        protected override void CollectSettings(ISettingsGroup settingsGroup, List<string> keys)
        {
            settingsGroup.GetSetting<bool>("ProcessLocked", DefaultProcessLocked);
            settingsGroup.GetSetting<bool>("ProcessDraft", DefaultProcessDraft);
            settingsGroup.GetSetting<bool>("ProcessStatusUnspecified", DefaultProcessStatusUnspecified);
            settingsGroup.GetSetting<bool>("ProcessStatusDraft", DefaultProcessStatusDraft);
            settingsGroup.GetSetting<bool>("ProcessStatusTranslated", DefaultProcessStatusTranslated);
            settingsGroup.GetSetting<bool>("ProcessStatusRejectedTranslation", DefaultProcessStatusRejectedTranslation);
            settingsGroup.GetSetting<bool>("ProcessStatusApprovedTranslation", DefaultProcessStatusApprovedTranslation);
            settingsGroup.GetSetting<bool>("ProcessStatusRejectedSignOff", DefaultProcessStatusRejectedSignOff);
            settingsGroup.GetSetting<bool>("ProcessStatusApprovedSignOff", DefaultProcessStatusApprovedSignOff);
            settingsGroup.GetSetting<bool>("FilterHundredPercent", DefaultFilterHundredPercent);
            settingsGroup.GetSetting<bool>("FilterContextMatch", DefaultFilterContextMatch);
            settingsGroup.GetSetting<bool>("KeepConfirmationLevel", DefaultKeepConfirmationLevel);
            settingsGroup.GetSetting<int>("FuzzyLowerBound", DefaultFuzzyLowerBound);
            settingsGroup.GetSetting<bool>("EnableCustomFuzzyRange", DefaultEnableCustomFuzzyRange);
            settingsGroup.GetSetting<int>("FuzzyRangeMin", DefaultFuzzyRangeMin);
            settingsGroup.GetSetting<int>("FuzzyRangeMax", DefaultFuzzyRangeMax);
            settingsGroup.GetSetting<bool>("UseDocStructure", DefaultUseDocStructure);
            settingsGroup.GetSetting<bool>("UseContext", DefaultUseContext);
            settingsGroup.GetSetting<bool>("UseTermbase", DefaultUseTermbase);
            settingsGroup.GetSetting<bool>("UseTranslationMemory", DefaultUseTranslationMemory);
            settingsGroup.GetSetting<string>("PromptTier1", DefaultPromptTier1);
            settingsGroup.GetSetting<string>("PromptTier2", DefaultPromptTier2);
            settingsGroup.GetSetting<string>("PromptTier3", DefaultPromptTier3);
            settingsGroup.GetSetting<string>("PromptRoleTier3", DefaultPromptRoleTier3);
            settingsGroup.GetSetting<string>("SelectedStyleGuideClientId", DefaultSelectedStyleGuideClientId);
            settingsGroup.GetSetting<string>("SelectedStyleGuideVersion", DefaultSelectedStyleGuideVersion);
            settingsGroup.GetSetting<string>("StyleGuideSelectionSource", DefaultStyleGuideSelectionSource);
            settingsGroup.GetSetting<string>("StyleGuideLastProjectName", DefaultStyleGuideLastProjectName);
            settingsGroup.GetSetting<string>("StyleGuideLastClientCode", DefaultStyleGuideLastClientCode);
            settingsGroup.GetSetting<string>("SelectedApiProfileId", DefaultSelectedApiProfileId);
            settingsGroup.GetSetting<string>("ApiProfileSelectionSource", DefaultApiProfileSelectionSource);
            settingsGroup.GetSetting<string>("ApiProfileLastProjectName", DefaultApiProfileLastProjectName);
            settingsGroup.GetSetting<string>("ApiProfileLastClientCode", DefaultApiProfileLastClientCode);
            settingsGroup.GetSetting<bool>("ApiProfileOverrideApiKey", DefaultApiProfileOverrideApiKey);
            settingsGroup.GetSetting<bool>("ApiProfileOverrideBaseUrl", DefaultApiProfileOverrideBaseUrl);
            settingsGroup.GetSetting<bool>("ApiProfileOverrideModelName", DefaultApiProfileOverrideModelName);
            settingsGroup.GetSetting<bool>("ApiProfileOverrideRequestTimeoutSeconds", DefaultApiProfileOverrideRequestTimeoutSeconds);

            // Token 统计设置
            settingsGroup.GetSetting<bool>("EnableTokenTracking", DefaultEnableTokenTracking);
            settingsGroup.GetSetting<int>("TokenBudgetLimit", DefaultTokenBudgetLimit);
            settingsGroup.GetSetting<string>("TokenBudgetStrategy", DefaultTokenBudgetStrategy);
            settingsGroup.GetSetting<double>("InputTokenPrice", 0.28);
            settingsGroup.GetSetting<double>("OutputTokenPrice", 0.42);
            settingsGroup.GetSetting<double>("InputCacheHitTokenPrice", 0.028);

            // API 设置
            settingsGroup.GetSetting<string>("ApiKey", "");
            // The API defaults are literals repeated from the getters above; ApiKey, AuthMode and
            // LicenseKey default to empty.
            settingsGroup.GetSetting<string>("AuthMode", "");
            settingsGroup.GetSetting<string>("LicenseKey", "");
            settingsGroup.GetSetting<string>("BaseUrl", "https://dashscope.aliyuncs.com/compatible-mode/v1");
            settingsGroup.GetSetting<string>("ModelName", "qwen-plus");
            settingsGroup.GetSetting<int>("RequestTimeoutSeconds", 120);

            // 显示对象设置
            settingsGroup.GetSetting<bool>("OverwriteOrigin", false);
            settingsGroup.GetSetting<string>("CustomOriginName", "");
        }
        #endregion
    }
}
