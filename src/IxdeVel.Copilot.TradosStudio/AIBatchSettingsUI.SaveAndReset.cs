/*
 * Copies this settings page's controls into the AIBatchSettings group of the page's settings
 * bundle, checks them before saving, and puts them back to default values on reset. Save fills the
 * group field by field, then writes a full copy to a JSON file under the app data folder, with the
 * API key and license key passed through ProtectedSettings.Protect. In quality-assurance mode, the
 * first prompt box and the termbase checkbox go to LLMQASettingsStore instead of the group's
 * prompt fields, and the fuzzy settings are left alone. Selection and override fields shared with
 * the rest of the partial class, such as _persistedApiProfileId and the _apiProfileOverride*
 * flags, are read by Save and cleared by ResetToDefaults. Small nested types give combo boxes
 * their display text and describe a settings exchange package with per-module flags.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Text;
using System.Web.Script.Serialization;
using Sdl.Core.Settings;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class AIBatchSettingsUI : AbstractSettingsPage
    {
        /// <summary>
        /// Combo box entry for a style guide profile; ToString supplies the visible text and shows
        /// "(None)" when DisplayText is null, so an entry can stand for no selection.
        /// </summary>
        private sealed class StyleGuideComboItem
        {
            public StyleGuideProfile Profile { get; set; }
            public string DisplayText { get; set; }

            public override string ToString()
            {
                return DisplayText ?? "(None)";
            }
        }

        /// <summary>
        /// Combo box entry for an API profile, built the same way as the style guide entry, with
        /// "(None)" shown when DisplayText is null.
        /// </summary>
        private sealed class ApiProfileComboItem
        {
            public ApiProfile Profile { get; set; }
            public string DisplayText { get; set; }

            public override string ToString()
            {
                return DisplayText ?? "(None)";
            }
        }

        /// <summary>
        /// Combo box entry for a UI language; Code can only be set in the constructor and is stored
        /// after UiLanguageCodes.Normalize.
        /// </summary>
        private sealed class UiLanguageComboItem
        {
            public string Code { get; private set; }
            public string DisplayText { get; set; }

            public UiLanguageComboItem(string code, string displayText)
            {
                Code = UiLanguageCodes.Normalize(code);
                // The fallback text is the raw code argument, not the normalized Code, so the text
                // shown can differ from Code in case or form.
                DisplayText = displayText ?? code;
            }

            public override string ToString()
            {
                // DisplayText can still be null if both constructor arguments were null or it was
                // set to null later; Code is then shown instead.
                return DisplayText ?? Code;
            }
        }

        /// <summary>
        /// Combo box entry for a token budget strategy; both properties have private setters, so an
        /// item cannot change after construction, and Strategy is kept in its normalized form.
        /// </summary>
        private sealed class TokenBudgetStrategyItem
        {
            public string Strategy { get; private set; }
            public string DisplayText { get; private set; }

            public TokenBudgetStrategyItem(string strategy, string displayText)
            {
                Strategy = TokenBudgetStrategies.Normalize(strategy);
                // As with the language entry, a null display text falls back to the strategy as
                // passed in, before normalization.
                DisplayText = displayText ?? strategy;
            }

            public override string ToString()
            {
                return DisplayText ?? Strategy;
            }
        }

        /// <summary>
        /// Per-module flags saying which groups of settings an exchange package carries or an
        /// import applies.
        /// </summary>
        private sealed class GlobalSettingsModuleOptions
        {
            public bool ProcessMatch { get; set; }
            public bool PromptAndReference { get; set; }
            public bool CostAndBudget { get; set; }
            public bool ApiConnection { get; set; }
            public bool OriginOverride { get; set; }
            public bool StyleGuideSelection { get; set; }

            /// <summary>
            /// Defaults for export: every module on except ApiConnection, so connection data is
            /// left out unless the user picks it.
            /// </summary>
            public static GlobalSettingsModuleOptions CreateDefaultForExport()
            {
                return new GlobalSettingsModuleOptions
                {
                    ProcessMatch = true,
                    PromptAndReference = true,
                    CostAndBudget = true,
                    ApiConnection = false,
                    OriginOverride = true,
                    StyleGuideSelection = true
                };
            }

            /// <summary>
            /// Import defaults use the same values as export: all modules on except ApiConnection.
            /// </summary>
            public static GlobalSettingsModuleOptions CreateDefaultForImport()
            {
                return new GlobalSettingsModuleOptions
                {
                    ProcessMatch = true,
                    PromptAndReference = true,
                    CostAndBudget = true,
                    ApiConnection = false,
                    OriginOverride = true,
                    StyleGuideSelection = true
                };
            }
        }

        /// <summary>
        /// Shape of a settings exchange package: Modules records which parts were chosen, and
        /// Config, StyleGuideConfig and ApiProfileConfig hold the data; SchemaVersion and
        /// ExportedAt are kept as plain strings.
        /// </summary>
        private sealed class GlobalSettingsExchangePackage
        {
            public string SchemaVersion { get; set; }
            public string ExportedAt { get; set; }
            public GlobalSettingsModuleOptions Modules { get; set; }
            public ApiLocalConfig Config { get; set; }
            public StyleGuideConfig StyleGuideConfig { get; set; }
            public ApiProfileConfig ApiProfileConfig { get; set; }
        }

        /// <summary>
        /// Explicit values fix the integer each member maps to, 0 and 1.
        /// </summary>
        private enum ImportApplyMode
        {
            FullReplace = 0,
            IncrementalMerge = 1
        }

        /// <summary>
        /// Resolved once when the type loads; both local JSON writers in this file use this single
        /// path.
        /// </summary>
        private static readonly string ApiConfigPath = ProductBranding.GetAppDataPath("api_config.json");

        /// <summary>
        /// Read-modify-write of the local JSON: only the four prompt fields are replaced, so all
        /// other fields already in the file survive. A missing file, or JSON that deserializes to
        /// null, starts from a fresh ApiLocalConfig. Any exception, including malformed JSON or an
        /// I/O error, ends in the empty catch, so nothing reaches the caller.
        /// </summary>
        private void PersistPromptNormalizationToLocalJson()
        {
            try
            {
                var serializer = new JavaScriptSerializer();
                ApiLocalConfig cfg = new ApiLocalConfig();

                if (File.Exists(ApiConfigPath))
                {
                    string existingJson = File.ReadAllText(ApiConfigPath, Encoding.UTF8);
                    cfg = serializer.Deserialize<ApiLocalConfig>(existingJson) ?? new ApiLocalConfig();
                }

                cfg.PromptTier1 = txtPromptTier1.Text;
                cfg.PromptTier2 = txtPromptTier2.Text;
                cfg.PromptTier3 = txtPromptTier3.Text;
                cfg.PromptRoleTier3 = txtPromptRoleTier3.Text;

                // GetDirectoryName can return null or empty for a bare or root path, so the
                // directory is only created when a real folder name exists.
                string dir = Path.GetDirectoryName(ApiConfigPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                string outputJson = serializer.Serialize(cfg);
                File.WriteAllText(ApiConfigPath, outputJson, Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Loads the QA store and shows its custom prompt in the first prompt box, with
        /// DefaultAiQaCustomPrompt used when the stored prompt is null, empty or whitespace. The
        /// null checks let this run before the controls exist.
        /// </summary>
        private void ApplyQaSettingsToUi()
        {
            try
            {
                var qa = LLMQASettingsStore.Load();
                if (txtPromptTier1 != null)
                {
                    txtPromptTier1.Text = string.IsNullOrWhiteSpace(qa.CustomPrompt)
                        ? DefaultAiQaCustomPrompt
                        : qa.CustomPrompt;
                }
                if (chkUseTermbase != null)
                {
                    // The termbase checkbox stands for IncludeTerminologyInPrompt while in QA
                    // mode, which is why SaveQaSettingsFromUi writes it back to the QA store.
                    chkUseTermbase.Checked = qa.IncludeTerminologyInPrompt;
                }
            }
            catch
            {
                // On a load failure the default prompt is filled in only when the box is blank, so
                // text the user already typed is kept.
                if (txtPromptTier1 != null && string.IsNullOrWhiteSpace(txtPromptTier1.Text))
                {
                    txtPromptTier1.Text = DefaultAiQaCustomPrompt;
                }
            }
        }

        /// <summary>
        /// Counterpart of ApplyQaSettingsToUi: loads the stored QA settings first so fields not
        /// touched here keep their values, then saves the trimmed prompt and the termbase flag. A
        /// whitespace-only prompt is saved as empty and shows up as the default prompt on the next
        /// load. Failures go to the debug log with a localized message and are not thrown.
        /// </summary>
        private void SaveQaSettingsFromUi()
        {
            try
            {
                var qa = LLMQASettingsStore.Load();
                qa.CustomPrompt = txtPromptTier1.Text.Trim();
                qa.IncludeTerminologyInPrompt = chkUseTermbase.Checked;
                LLMQASettingsStore.Save(qa);
            }
            catch (Exception ex)
            {
                LocalLogger.AppendDebugLog(Localize(
                    "[AI QA UI] Failed to save QA prompt: " + ex.Message,
                    "[AI QA UI] 保存 QA 提示词失败：" + ex.Message));
            }
        }

        /// <summary>
        /// Writes only when DataSource is an ISettingsBundle that returns an AIBatchSettings group;
        /// base.Save runs in every case. Order matters: controls are copied first, then the prompts
        /// are routed by mode, override state is refreshed before the override fields are read, and
        /// the JSON copy is written last so it matches the group.
        /// </summary>
        public override void Save()
        {
            var bundle = DataSource as ISettingsBundle;
            if (bundle != null)
            {
                var settings = bundle.GetSettingsGroup<AIBatchSettings>();
                if (settings != null)
                {
                    settings.ProcessLocked = chkProcessLocked.Checked;
                    settings.ProcessStatusUnspecified = chkProcessStatusUnspecified.Checked;
                    settings.ProcessStatusDraft = chkProcessStatusDraft.Checked;
                    settings.ProcessStatusTranslated = chkProcessStatusTranslated.Checked;
                    settings.ProcessStatusRejectedTranslation = chkProcessStatusRejectedTranslation.Checked;
                    settings.ProcessStatusApprovedTranslation = chkProcessStatusApprovedTranslation.Checked;
                    settings.ProcessStatusRejectedSignOff = chkProcessStatusRejectedSignOff.Checked;
                    settings.ProcessStatusApprovedSignOff = chkProcessStatusApprovedSignOff.Checked;
                    // Sets the older ProcessDraft flag only when Unspecified is the one status
                    // checked. Example: Unspecified alone gives true; Unspecified plus Draft gives
                    // false; nothing checked gives false, and ValidateInput refuses that case
                    // anyway.
                    bool legacyDraftEnabled =
                        settings.ProcessStatusUnspecified
                        && !settings.ProcessStatusDraft
                        && !settings.ProcessStatusTranslated
                        && !settings.ProcessStatusRejectedTranslation
                        && !settings.ProcessStatusApprovedTranslation
                        && !settings.ProcessStatusRejectedSignOff
                        && !settings.ProcessStatusApprovedSignOff;
                    settings.ProcessDraft = legacyDraftEnabled;
                    settings.FilterHundredPercent = chkFilterHundredPercent.Checked;
                    settings.FilterContextMatch = chkFilterContextMatch.Checked;
                    settings.KeepConfirmationLevel = chkKeepConfirmationLevel.Checked;
                    // In QA mode the fuzzy bounds are not read from the controls, so the values
                    // already stored in the group stay as they were.
                    if (!IsQualityAssuranceMode)
                    {
                        settings.FuzzyLowerBound = (int)numFuzzyLowerBound.Value;
                        settings.EnableCustomFuzzyRange = chkEnableCustomFuzzyRange.Checked;
                        settings.FuzzyRangeMin = (int)numFuzzyRangeMin.Value;
                        settings.FuzzyRangeMax = (int)numFuzzyRangeMax.Value;
                    }
                    settings.UseDocStructure = chkUseDocStructure.Checked;
                    settings.UseContext = chkUseContext.Checked;
                    settings.UseTermbase = chkUseTermbase.Checked;
                    settings.UseTranslationMemory = chkUseTranslationMemory.Checked;
                    settings.EnableTokenTracking = chkEnableTokenTracking.Checked;
                    settings.TokenBudgetLimit = (int)numTokenBudgetLimit.Value;
                    settings.TokenBudgetStrategy = GetSelectedTokenBudgetStrategyFromUi();
                    settings.InputTokenPrice = (double)numInputTokenPrice.Value;
                    settings.OutputTokenPrice = (double)numOutputTokenPrice.Value;
                    settings.InputCacheHitTokenPrice = (double)numInputCacheHitTokenPrice.Value;
                    // In QA mode the group's prompt fields are not overwritten; the first prompt
                    // box holds the QA prompt and goes to the QA store instead.
                    if (IsQualityAssuranceMode)
                    {
                        SaveQaSettingsFromUi();
                    }
                    else
                    {
                        settings.PromptTier1 = txtPromptTier1.Text;
                        settings.PromptTier2 = txtPromptTier2.Text;
                        settings.PromptTier3 = txtPromptTier3.Text;
                        settings.PromptRoleTier3 = txtPromptRoleTier3.Text;
                    }
                    // Runs before the _apiProfileOverride* fields are copied below, so whatever
                    // state it derives from the current controls is what gets saved.
                    RefreshApiProfileOverrideStateFromCurrentUi();
                    settings.AuthMode = GetSelectedAuthModeFromUi();
                    settings.ApiKey = txtApiKey.Text;
                    // The license key is kept only while the license auth option is selected;
                    // saving under any other auth mode stores an empty string and so clears it.
                    settings.LicenseKey = rbAuthLicense != null && rbAuthLicense.Checked
                        ? txtLicenseKey.Text
                        : string.Empty;
                    settings.BaseUrl = txtBaseUrl.Text;
                    settings.ModelName = txtModelName.Text;
                    settings.RequestTimeoutSeconds = (int)numRequestTimeout.Value;
                    // Null selection state is stored as "" for ids and "Auto" for the selection
                    // sources, so the group never holds null for these fields.
                    settings.SelectedApiProfileId = _persistedApiProfileId ?? "";
                    settings.ApiProfileSelectionSource = _apiProfileSelectionSource ?? "Auto";
                    settings.ApiProfileOverrideApiKey = _apiProfileOverrideApiKey;
                    settings.ApiProfileOverrideBaseUrl = _apiProfileOverrideBaseUrl;
                    settings.ApiProfileOverrideModelName = _apiProfileOverrideModelName;
                    settings.ApiProfileOverrideRequestTimeoutSeconds = _apiProfileOverrideRequestTimeout;
                    settings.OverwriteOrigin = chkOverwriteOrigin.Checked;
                    settings.CustomOriginName = txtCustomOriginName.Text;
                    settings.SelectedStyleGuideClientId = _persistedStyleGuideClientId ?? "";
                    settings.SelectedStyleGuideVersion = _persistedStyleGuideVersion ?? "";
                    settings.StyleGuideSelectionSource = _styleGuideSelectionSource ?? "Auto";
                    // Both last-project names are updated only when a current project name is
                    // known; otherwise the earlier values are kept, with null turned into "".
                    if (!string.IsNullOrWhiteSpace(_currentProjectName))
                    {
                        settings.StyleGuideLastProjectName = _currentProjectName;
                        settings.ApiProfileLastProjectName = _currentProjectName;
                    }
                    else
                    {
                        settings.StyleGuideLastProjectName = settings.StyleGuideLastProjectName ?? "";
                        settings.ApiProfileLastProjectName = settings.ApiProfileLastProjectName ?? "";
                    }
                    // The last client codes are always cleared on save, whatever the selection
                    // source.
                    settings.StyleGuideLastClientCode = "";
                    settings.ApiProfileLastClientCode = "";

                    // Called after every field above is set, so the file reflects the final state
                    // of the group, including the normalized selection fields.
                    SaveApiConfigToLocalJson(settings);
                }
            }
            base.Save();
        }

        /// <summary>
        /// Checks run in order and the first failure shows a localized message box and returns
        /// false. Fuzzy checks are skipped in QA mode, matching Save, which ignores those controls
        /// there. Example: custom range on, min 80 and max 70 passes the 0-100 check but fails min
        /// &gt; max.
        /// </summary>
        public override bool ValidateInput()
        {
            if (!IsQualityAssuranceMode
                && (numFuzzyLowerBound.Value < 0 || numFuzzyLowerBound.Value > 100))
            {
                MessageBox.Show(
                    Localize("Fuzzy lower bound must be in 0-100.", "模糊匹配下限必须在 0-100 之间！"),
                    Localize("Validation Failed", "验证失败"),
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
            if (!IsQualityAssuranceMode && chkEnableCustomFuzzyRange.Checked)
            {
                if (numFuzzyRangeMin.Value < 0 || numFuzzyRangeMin.Value > 100 ||
                    numFuzzyRangeMax.Value < 0 || numFuzzyRangeMax.Value > 100)
                {
                    MessageBox.Show(
                        Localize("Custom fuzzy range must be in 0-100.", "自定义 fuzzy 区间必须在 0-100 之间。"),
                        Localize("Validation Failed", "验证失败"),
                        MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return false;
                }

                if (numFuzzyRangeMin.Value > numFuzzyRangeMax.Value)
                {
                    MessageBox.Show(
                        Localize("Custom fuzzy min cannot be greater than max.", "自定义 fuzzy 最小值不能大于最大值。"),
                        Localize("Validation Failed", "验证失败"),
                        MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return false;
                }
            }
            // Applies in every mode: at least one confirmation status must be checked, which also
            // keeps Save from storing a set with no status at all.
            if (!chkProcessStatusUnspecified.Checked
                && !chkProcessStatusDraft.Checked
                && !chkProcessStatusTranslated.Checked
                && !chkProcessStatusRejectedTranslation.Checked
                && !chkProcessStatusApprovedTranslation.Checked
                && !chkProcessStatusRejectedSignOff.Checked
                && !chkProcessStatusApprovedSignOff.Checked)
            {
                MessageBox.Show(
                    Localize("Select at least one segment confirmation status to process.", "请至少勾选一个要处理的句段确认状态。"),
                    Localize("Validation Failed", "验证失败"),
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Resets only the controls and this page's backing fields; nothing is persisted until Save
        /// runs.
        /// </summary>
        public override void ResetToDefaults()
        {
            chkProcessLocked.Checked = AIBatchSettings.DefaultProcessLocked;
            chkProcessStatusUnspecified.Checked = AIBatchSettings.DefaultProcessStatusUnspecified;
            chkProcessStatusDraft.Checked = AIBatchSettings.DefaultProcessStatusDraft;
            chkProcessStatusTranslated.Checked = AIBatchSettings.DefaultProcessStatusTranslated;
            chkProcessStatusRejectedTranslation.Checked = AIBatchSettings.DefaultProcessStatusRejectedTranslation;
            chkProcessStatusApprovedTranslation.Checked = AIBatchSettings.DefaultProcessStatusApprovedTranslation;
            chkProcessStatusRejectedSignOff.Checked = AIBatchSettings.DefaultProcessStatusRejectedSignOff;
            chkProcessStatusApprovedSignOff.Checked = AIBatchSettings.DefaultProcessStatusApprovedSignOff;
            chkFilterHundredPercent.Checked = AIBatchSettings.DefaultFilterHundredPercent;
            chkFilterContextMatch.Checked = AIBatchSettings.DefaultFilterContextMatch;
            chkKeepConfirmationLevel.Checked = AIBatchSettings.DefaultKeepConfirmationLevel;
            numFuzzyLowerBound.Value = AIBatchSettings.DefaultFuzzyLowerBound;
            chkEnableCustomFuzzyRange.Checked = AIBatchSettings.DefaultEnableCustomFuzzyRange;
            numFuzzyRangeMin.Value = AIBatchSettings.DefaultFuzzyRangeMin;
            numFuzzyRangeMax.Value = AIBatchSettings.DefaultFuzzyRangeMax;
            // Setting Checked to the value it already has raises no CheckedChanged event, so the
            // handler is called directly to bring its dependent state in line with the reset
            // value.
            ChkEnableCustomFuzzyRange_CheckedChanged(
                chkEnableCustomFuzzyRange,
                EventArgs.Empty);
            chkUseDocStructure.Checked = AIBatchSettings.DefaultUseDocStructure;
            chkUseContext.Checked = AIBatchSettings.DefaultUseContext;
            chkUseTermbase.Checked = AIBatchSettings.DefaultUseTermbase;
            chkUseTranslationMemory.Checked = AIBatchSettings.DefaultUseTranslationMemory;
            // QA mode puts the QA default prompt in the first box and empties tiers 2 and 3; both
            // modes use the same default role prompt.
            if (IsQualityAssuranceMode)
            {
                txtPromptTier1.Text = DefaultAiQaCustomPrompt;
                txtPromptTier2.Text = string.Empty;
                txtPromptTier3.Text = string.Empty;
                txtPromptRoleTier3.Text = AIBatchSettings.DefaultPromptRoleTier3;
            }
            else
            {
                txtPromptTier1.Text = SimplifiedTier1UserPrompt;
                txtPromptTier2.Text = SimplifiedTier2UserPrompt;
                txtPromptTier3.Text = SimplifiedTier3UserPrompt;
                txtPromptRoleTier3.Text = AIBatchSettings.DefaultPromptRoleTier3;
            }
            chkEnableTokenTracking.Checked = AIBatchSettings.DefaultEnableTokenTracking;
            numTokenBudgetLimit.Value = AIBatchSettings.DefaultTokenBudgetLimit;
            SetTokenBudgetStrategyInUi(AIBatchSettings.DefaultTokenBudgetStrategy);
            // Prices, endpoint, model name and timeout are set from literal values here, not from
            // AIBatchSettings default constants.
            numInputTokenPrice.Value = 0.28m;
            numOutputTokenPrice.Value = 0.42m;
            numInputCacheHitTokenPrice.Value = 0.028m;
            txtApiKey.Text = "";
            txtBaseUrl.Text = "https://dashscope.aliyuncs.com/compatible-mode/v1";
            txtModelName.Text = "qwen-plus";
            numRequestTimeout.Value = 30m;
            chkOverwriteOrigin.Checked = false;
            txtCustomOriginName.Text = "";
            // Disabled directly next to the unchecked overwrite box, since setting Checked to
            // false does not reach any handler when it was already false.
            txtCustomOriginName.Enabled = false;
            // Style guide and API profile state go back to automatic selection: ids emptied,
            // override flags off and runtime contexts set to Empty.
            _styleGuideSelectionSource = "Auto";
            _persistedStyleGuideClientId = "";
            _persistedStyleGuideVersion = "";
            _styleGuideRuntimeContext = StyleGuideRuntimeContext.Empty;
            _apiProfileSelectionSource = "Auto";
            _persistedApiProfileId = "";
            _apiProfileOverrideApiKey = false;
            _apiProfileOverrideBaseUrl = false;
            _apiProfileOverrideModelName = false;
            _apiProfileOverrideRequestTimeout = false;
            _apiProfileRuntimeContext = ApiProfileRuntimeContext.Empty;
            // The flag is raised while index 0 is selected and lowered in finally even if the
            // assignment throws, so handlers that check it can tell this change from a user pick.
            // The item-count check avoids setting index 0 on an empty list, which would throw.
            if (cmbStyleGuideProfile != null && cmbStyleGuideProfile.Items.Count > 0)
            {
                _isInternalStyleGuideSelectionChange = true;
                try
                {
                    cmbStyleGuideProfile.SelectedIndex = 0;
                }
                finally
                {
                    _isInternalStyleGuideSelectionChange = false;
                }
            }
            // Same guarded reset for the API profile combo box, using its own internal-change
            // flag.
            if (cmbApiProfile != null && cmbApiProfile.Items.Count > 0)
            {
                _isInternalApiProfileSelectionChange = true;
                try
                {
                    cmbApiProfile.SelectedIndex = 0;
                }
                finally
                {
                    _isInternalApiProfileSelectionChange = false;
                }
            }
            // Labels are refreshed last, after every selection field and runtime context has been
            // reset.
            UpdateStyleGuideContextLabels();
            UpdateApiProfileContextLabels();
        }

        /// <summary>
        /// Unlike the prompt-only writer above, this builds a full ApiLocalConfig from the group
        /// and overwrites the whole file. In QA mode the four prompt fields written here are the
        /// group's earlier values, because Save did not replace them.
        /// </summary>
        private void SaveApiConfigToLocalJson(AIBatchSettings settings)
        {
            try
            {
                string dir = Path.GetDirectoryName(ApiConfigPath);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                var cfg = new ApiLocalConfig
                {
                    AuthMode = settings.AuthMode,
                    ApiKey = ProtectedSettings.Protect(settings.ApiKey),
                    LicenseKey = ProtectedSettings.Protect(settings.LicenseKey),
                    BaseUrl = settings.BaseUrl,
                    ModelName = settings.ModelName,
                    OverrideApiKey = settings.ApiProfileOverrideApiKey,
                    OverrideBaseUrl = settings.ApiProfileOverrideBaseUrl,
                    OverrideModelName = settings.ApiProfileOverrideModelName,
                    OverrideRequestTimeoutSeconds = settings.ApiProfileOverrideRequestTimeoutSeconds,
                    PromptTier1 = settings.PromptTier1,
                    PromptTier2 = settings.PromptTier2,
                    PromptTier3 = settings.PromptTier3,
                    PromptRoleTier3 = settings.PromptRoleTier3,
                    InputTokenPrice = settings.InputTokenPrice,
                    OutputTokenPrice = settings.OutputTokenPrice,
                    InputCacheHitTokenPrice = settings.InputCacheHitTokenPrice,
                    ProcessLocked = settings.ProcessLocked,
                    ProcessDraft = settings.ProcessDraft,
                    ProcessStatusUnspecified = settings.ProcessStatusUnspecified,
                    ProcessStatusDraft = settings.ProcessStatusDraft,
                    ProcessStatusTranslated = settings.ProcessStatusTranslated,
                    ProcessStatusRejectedTranslation = settings.ProcessStatusRejectedTranslation,
                    ProcessStatusApprovedTranslation = settings.ProcessStatusApprovedTranslation,
                    ProcessStatusRejectedSignOff = settings.ProcessStatusRejectedSignOff,
                    ProcessStatusApprovedSignOff = settings.ProcessStatusApprovedSignOff,
                    FilterHundredPercent = settings.FilterHundredPercent,
                    FilterContextMatch = settings.FilterContextMatch,
                    KeepConfirmationLevel = settings.KeepConfirmationLevel,
                    FuzzyLowerBound = settings.FuzzyLowerBound,
                    EnableCustomFuzzyRange = settings.EnableCustomFuzzyRange,
                    FuzzyRangeMin = settings.FuzzyRangeMin,
                    FuzzyRangeMax = settings.FuzzyRangeMax,
                    UseDocStructure = settings.UseDocStructure,
                    UseContext = settings.UseContext,
                    UseTermbase = settings.UseTermbase,
                    UseTranslationMemory = settings.UseTranslationMemory,
                    EnableTokenTracking = settings.EnableTokenTracking,
                    TokenBudgetLimit = settings.TokenBudgetLimit,
                    TokenBudgetStrategy = settings.TokenBudgetStrategy,
                    RequestTimeoutSeconds = settings.RequestTimeoutSeconds,
                    OverwriteOrigin = settings.OverwriteOrigin,
                    CustomOriginName = settings.CustomOriginName,
                    SelectedStyleGuideClientId = settings.SelectedStyleGuideClientId,
                    SelectedStyleGuideVersion = settings.SelectedStyleGuideVersion,
                    StyleGuideSelectionSource = settings.StyleGuideSelectionSource,
                    StyleGuideLastProjectName = settings.StyleGuideLastProjectName,
                    SelectedApiProfileId = settings.SelectedApiProfileId,
                    ApiProfileSelectionSource = settings.ApiProfileSelectionSource,
                    ApiProfileLastProjectName = settings.ApiProfileLastProjectName,
                };

                // The serialized text replaces the file contents entirely, so fields not listed in
                // the initializer are written with their ApiLocalConfig defaults.
                var serializer = new JavaScriptSerializer();
                string json = serializer.Serialize(cfg);
                File.WriteAllText(ApiConfigPath, json, Encoding.UTF8);
            }
            catch (Exception)
            {
                // Silently ignore any config persistence errors
            }
        }

        /// <summary>
        /// Disposes _control only when it has been created.
        /// </summary>
        public override void Dispose()
        {
            if (_control != null)
            {
                _control.Dispose();
            }
        }
    }
}
