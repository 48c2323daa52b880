using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Sdl.Core.Settings;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class AIBatchSettingsUI : AbstractSettingsPage
    {
        private void ReflowSettingsModules(int left, int top, int panelWidth, params Control[] modules)
        {
            int nextTop = top;
            foreach (var module in modules.Where(item => item != null))
            {
                module.Location = new Point(left, nextTop);
                nextTop += module.Height + 10;
            }

            _scrollHost.AutoScrollMinSize = new Size(panelWidth + 20, nextTop + 10);
        }

        private void EnableMouseWheelScrollForwarding(Control root)
        {
            if (root == null) return;

            root.MouseWheel -= ForwardMouseWheelToSettingsPage;
            root.MouseWheel += ForwardMouseWheelToSettingsPage;

            foreach (Control child in root.Controls)
            {
                EnableMouseWheelScrollForwarding(child);
            }
        }

        private void ForwardMouseWheelToSettingsPage(object sender, MouseEventArgs e)
        {
            if (_scrollHost == null) return;

            var combo = sender as ComboBox;
            if (combo != null && combo.DroppedDown) return;

            // In unvirtualized full-page mode, wheel over child controls should scroll settings page.
            int current = -_scrollHost.AutoScrollPosition.Y;
            int next = Math.Max(0, current - e.Delta);
            _scrollHost.AutoScrollPosition = new Point(0, next);
        }

        private void ChkOverwriteOrigin_CheckedChanged(object sender, EventArgs e)
        {
            txtCustomOriginName.Enabled = chkOverwriteOrigin.Checked;
        }

        private void ChkEnableCustomFuzzyRange_CheckedChanged(object sender, EventArgs e)
        {
            bool enabled = chkEnableCustomFuzzyRange != null && chkEnableCustomFuzzyRange.Checked;
            if (numFuzzyRangeMin != null) numFuzzyRangeMin.Enabled = enabled;
            if (numFuzzyRangeMax != null) numFuzzyRangeMax.Enabled = enabled;
        }

        private void FuzzyRange_ValueChanged(object sender, EventArgs e)
        {
            if (numFuzzyRangeMin == null || numFuzzyRangeMax == null) return;

            if (numFuzzyRangeMin.Value > numFuzzyRangeMax.Value)
            {
                if (sender == numFuzzyRangeMin)
                {
                    numFuzzyRangeMax.Value = numFuzzyRangeMin.Value;
                }
                else
                {
                    numFuzzyRangeMin.Value = numFuzzyRangeMax.Value;
                }
            }
        }

        private void AuthModeControl_ValueChanged(object sender, EventArgs e)
        {
            UpdateAuthModeUiState();
            UpdateApiProfileContextLabels();
        }

        private string GetSelectedAuthModeFromUi()
        {
            if (rbAuthLicense != null && rbAuthLicense.Checked)
            {
                return "License";
            }

            if (rbAuthByok != null && rbAuthByok.Checked)
            {
                return "Free";
            }

            return string.Empty;
        }

        private void SetAuthModeInUi(string authMode)
        {
            string normalized = CommercialAuthModes.Normalize(authMode);
            if (rbAuthByok == null || rbAuthLicense == null) return;
            if (LicenseLeaseManager.IsInternalUnlimitedBuild)
            {
                rbAuthByok.Checked = true;
                rbAuthLicense.Checked = false;
                UpdateAuthModeUiState();
                return;
            }

            bool wantsLicense =
                CommercialAuthModes.IsLicense(normalized) &&
                !string.IsNullOrWhiteSpace(txtLicenseKey?.Text);

            rbAuthByok.Checked = !wantsLicense;
            rbAuthLicense.Checked = wantsLicense;
            UpdateAuthModeUiState();
        }

        private void UpdateAuthModeUiState()
        {
            bool internalBuild = LicenseLeaseManager.IsInternalUnlimitedBuild;
            if (internalBuild)
            {
                if (rbAuthByok != null)
                {
                    rbAuthByok.Text = Localize("Internal", "Internal");
                    rbAuthByok.Checked = true;
                }

                if (rbAuthLicense != null)
                {
                    rbAuthLicense.Checked = false;
                    rbAuthLicense.Enabled = false;
                }
            }

            bool licenseSelected = !internalBuild && rbAuthLicense != null && rbAuthLicense.Checked;

            if (txtLicenseKey != null)
            {
                txtLicenseKey.Enabled = licenseSelected;
            }

            if (cmbApiProfile != null) cmbApiProfile.Enabled = true;
            if (btnApiProfileAuto != null) btnApiProfileAuto.Enabled = true;
            if (btnApiProfileManage != null) btnApiProfileManage.Enabled = true;
            if (txtApiKey != null) txtApiKey.Enabled = true;
            if (txtBaseUrl != null) txtBaseUrl.Enabled = true;
            if (txtModelName != null) txtModelName.Enabled = true;

            if (btnActivateLicense != null)
            {
                btnActivateLicense.Enabled = !internalBuild && licenseSelected;
            }
            if (btnBuyLicense != null) btnBuyLicense.Enabled = !internalBuild;
            if (rbAuthLicense != null) rbAuthLicense.Enabled = !internalBuild;

            if (lblAuthModeHint != null)
            {
                lblAuthModeHint.Text = internalBuild
                    ? Localize("Internal access is enabled. Configure model API below for AI calls.", "Internal access 已启用；AI 调用仍在下方配置模型 API。")
                    : (licenseSelected
                        ? Localize("Licensed plugin access controls feature limits; model API settings below control AI calls.", "插件授权控制功能限制；下方模型 API 设置控制 AI 调用。")
                        : Localize("Free/trial access controls feature limits; model API settings below control AI calls.", "免费/试用访问控制功能限制；下方模型 API 设置控制 AI 调用。"));
            }

            UpdateLicenseStatusLabel();
        }

        private void UpdateLicenseStatusLabel()
        {
            if (lblLicenseStatus == null) return;

            try
            {
                if (LicenseLeaseManager.IsInternalUnlimitedBuild)
                {
                    LicenseLeaseDecision internalSnapshot = LicenseLeaseManager.GetSnapshot(string.Empty);
                    lblLicenseStatus.Text = Localize("Internal: ", "Internal: ") + (internalSnapshot?.UserMessage ?? "Internal unlimited build.");
                    lblLicenseStatus.ForeColor = Color.DarkGreen;
                    return;
                }

                string licenseKey = (rbAuthLicense != null && rbAuthLicense.Checked)
                    ? (txtLicenseKey == null ? string.Empty : txtLicenseKey.Text.Trim())
                    : string.Empty;
                LicenseLeaseDecision snapshot = LicenseLeaseManager.GetSnapshot(licenseKey);
                string prefix = (rbAuthLicense != null && rbAuthLicense.Checked) ? Localize("Status: ", "状态：") : Localize("Access: ", "访问：");
                lblLicenseStatus.Text = prefix + (snapshot?.UserMessage ?? "N/A");
                lblLicenseStatus.ForeColor = snapshot != null && snapshot.Status == LicenseLeaseRuntimeStatus.AuthFailed
                    ? Color.DarkRed
                    : Color.DimGray;
            }
            catch
            {
                lblLicenseStatus.Text = Localize("Status: N/A", "状态：N/A");
                lblLicenseStatus.ForeColor = Color.DimGray;
            }
        }

        private async void BtnActivateLicense_Click(object sender, EventArgs e)
        {
            string licenseKey = (txtLicenseKey?.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                MessageBox.Show(Localize("Enter a plugin license key first.", "请先输入插件授权码。"), Localize("Plugin License", "插件授权"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (rbAuthLicense != null)
            {
                rbAuthLicense.Checked = true;
            }

            btnActivateLicense.Enabled = false;
            if (lblLicenseStatus != null)
            {
                lblLicenseStatus.Text = Localize("Status: activating...", "状态：正在激活...");
                lblLicenseStatus.ForeColor = Color.DimGray;
            }

            try
            {
                LicenseLeaseDecision result = await LicenseLeaseManager.ActivateAsync(licenseKey, default(CancellationToken));
                UpdateLicenseStatusLabel();
                if (result != null && result.IsUsableForLicenseApi)
                {
                    PersistCurrentAccessSettingsToLocalJson();
                    MessageBox.Show(result.UserMessage ?? Localize("Plugin license activated.", "插件授权已激活。"), Localize("Plugin License", "插件授权"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show(result?.UserMessage ?? Localize("Plugin license activation failed.", "插件授权激活失败。"), Localize("Plugin License", "插件授权"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Localize("Plugin license activation failed: ", "插件授权激活失败：") + ex.Message, Localize("Plugin License", "插件授权"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnActivateLicense.Enabled = true;
            }
        }

        private void PersistCurrentAccessSettingsToLocalJson()
        {
            try
            {
                AppConfig cfg = SettingsManager.LoadConfig();
                cfg.AuthMode = GetSelectedAuthModeFromUi();
                cfg.LicenseKey = (rbAuthLicense != null && rbAuthLicense.Checked
                    ? (txtLicenseKey?.Text?.Trim() ?? string.Empty)
                    : string.Empty);
                cfg.ApiKey = txtApiKey?.Text?.Trim() ?? string.Empty;
                cfg.BaseUrl = txtBaseUrl?.Text?.Trim() ?? string.Empty;
                cfg.ModelName = txtModelName?.Text?.Trim() ?? string.Empty;
                cfg.RequestTimeoutSeconds = numRequestTimeout == null ? 120 : (int)numRequestTimeout.Value;
                SettingsManager.SaveConfig(cfg);

                var settingsBundle = this.DataSource as ISettingsBundle;
                var aiSettings = settingsBundle?.GetSettingsGroup<AIBatchSettings>();
                if (aiSettings != null)
                {
                    aiSettings.AuthMode = cfg.AuthMode;
                    aiSettings.LicenseKey = cfg.LicenseKey;
                    aiSettings.ApiKey = cfg.ApiKey;
                    aiSettings.BaseUrl = cfg.BaseUrl;
                    aiSettings.ModelName = cfg.ModelName;
                    aiSettings.RequestTimeoutSeconds = cfg.RequestTimeoutSeconds;
                    SaveApiConfigToLocalJson(aiSettings);
                }
            }
            catch (Exception) { }
        }

        private void SetUiLanguageSelectionFromConfig()
        {
            if (cmbUiLanguage == null) return;
            string code = "System";
            try
            {
                code = UiLanguageCodes.Normalize(SettingsManager.LoadConfig()?.UiLanguage);
            }
            catch
            {
                code = "System";
            }

            _suppressUiLanguageSelectionChange = true;
            try
            {
                for (int i = 0; i < cmbUiLanguage.Items.Count; i++)
                {
                    var item = cmbUiLanguage.Items[i] as UiLanguageComboItem;
                    if (item != null && string.Equals(item.Code, code, StringComparison.Ordinal))
                    {
                        cmbUiLanguage.SelectedIndex = i;
                        return;
                    }
                }

                if (cmbUiLanguage.Items.Count > 0)
                {
                    cmbUiLanguage.SelectedIndex = 0;
                }
            }
            finally
            {
                _suppressUiLanguageSelectionChange = false;
            }
        }

        private void CmbUiLanguage_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_suppressUiLanguageSelectionChange) return;

            string selectedCode = UiLanguageCodes.Normalize((cmbUiLanguage?.SelectedItem as UiLanguageComboItem)?.Code);
            try
            {
                AppConfig cfg = SettingsManager.LoadConfig();
                string oldCode = UiLanguageCodes.Normalize(cfg?.UiLanguage);
                if (string.Equals(selectedCode, oldCode, StringComparison.Ordinal)) return;

                cfg.UiLanguage = selectedCode;
                SettingsManager.SaveConfig(cfg);
                UiLanguageService.SetCurrentLanguageForSession(selectedCode);

                MessageBox.Show(
                    Localize("Language preference saved. Reopen this settings window or restart Trados Studio to fully apply all UI text.", "语言偏好已保存。请重新打开此设置窗口或重启 Trados Studio 以完整应用界面语言。"),
                    Localize("Language", "语言"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Localize("Failed to save language preference: ", "保存语言偏好失败：") + ex.Message, Localize("Language", "语言"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private LLMEndpointConfig ResolveEndpointFromCurrentUi(bool requireAuth, int minimumTimeoutSeconds)
        {
            string authMode = GetSelectedAuthModeFromUi();
            string apiKey = txtApiKey?.Text?.Trim() ?? string.Empty;
            string licenseKey = (rbAuthLicense != null && rbAuthLicense.Checked
                ? (txtLicenseKey?.Text?.Trim() ?? string.Empty)
                : string.Empty);
            return CommercialAuthResolver.ResolveValues(
                authMode,
                apiKey,
                licenseKey,
                txtBaseUrl?.Text?.Trim() ?? string.Empty,
                txtModelName?.Text?.Trim() ?? string.Empty,
                numRequestTimeout == null ? 120 : (int)numRequestTimeout.Value,
                requireAuth,
                minimumTimeoutSeconds);
        }

        public override object GetControl()
        {
            if (_control == null) InitializeUI();
            if (!_localConfigLoaded)
            {
                LoadApiConfigFromJson();
                if (IsQualityAssuranceMode)
                {
                    ApplyQaSettingsToUi();
                }
                _localConfigLoaded = true;
            }
            UiLanguageService.ApplyControlLanguage(_control);
            return _control;
        }

        public override void OnActivate()
        {
            if (_control == null) InitializeUI();
            base.OnActivate();

            AIBatchSettings settings = null;
            var settingsBundle = this.DataSource as ISettingsBundle;
            if (settingsBundle != null)
            {
                var aiSettings = settingsBundle.GetSettingsGroup<AIBatchSettings>();
                if (aiSettings != null)
                {
                    settings = aiSettings;
                    chkProcessLocked.Checked = aiSettings.ProcessLocked;
                    chkProcessStatusUnspecified.Checked = aiSettings.ProcessStatusUnspecified;
                    chkProcessStatusDraft.Checked = aiSettings.ProcessStatusDraft;
                    chkProcessStatusTranslated.Checked = aiSettings.ProcessStatusTranslated;
                    chkProcessStatusRejectedTranslation.Checked = aiSettings.ProcessStatusRejectedTranslation;
                    chkProcessStatusApprovedTranslation.Checked = aiSettings.ProcessStatusApprovedTranslation;
                    chkProcessStatusRejectedSignOff.Checked = aiSettings.ProcessStatusRejectedSignOff;
                    chkProcessStatusApprovedSignOff.Checked = aiSettings.ProcessStatusApprovedSignOff;

                    bool onlyUnspecifiedSelected =
                        chkProcessStatusUnspecified.Checked &&
                        !chkProcessStatusDraft.Checked &&
                        !chkProcessStatusTranslated.Checked &&
                        !chkProcessStatusRejectedTranslation.Checked &&
                        !chkProcessStatusApprovedTranslation.Checked &&
                        !chkProcessStatusRejectedSignOff.Checked &&
                        !chkProcessStatusApprovedSignOff.Checked;

                    if (!aiSettings.ProcessDraft && onlyUnspecifiedSelected)
                    {
                        chkProcessStatusDraft.Checked = true;
                        chkProcessStatusTranslated.Checked = true;
                        chkProcessStatusRejectedTranslation.Checked = true;
                        chkProcessStatusApprovedTranslation.Checked = true;
                        chkProcessStatusRejectedSignOff.Checked = true;
                        chkProcessStatusApprovedSignOff.Checked = true;
                    }
                    chkFilterHundredPercent.Checked = aiSettings.FilterHundredPercent;
                    chkFilterContextMatch.Checked = aiSettings.FilterContextMatch;
                    chkKeepConfirmationLevel.Checked = aiSettings.KeepConfirmationLevel;
                    numFuzzyLowerBound.Value = (decimal)Math.Min(Math.Max(aiSettings.FuzzyLowerBound, 0), 100);
                    chkEnableCustomFuzzyRange.Checked = aiSettings.EnableCustomFuzzyRange;
                    numFuzzyRangeMin.Value = (decimal)Math.Min(Math.Max(aiSettings.FuzzyRangeMin, 0), 100);
                    numFuzzyRangeMax.Value = (decimal)Math.Min(Math.Max(aiSettings.FuzzyRangeMax, 0), 100);
                    FuzzyRange_ValueChanged(numFuzzyRangeMax, EventArgs.Empty);
                    ChkEnableCustomFuzzyRange_CheckedChanged(chkEnableCustomFuzzyRange, EventArgs.Empty);
                    chkUseDocStructure.Checked = aiSettings.UseDocStructure;
                    chkUseContext.Checked = aiSettings.UseContext;
                    chkUseTermbase.Checked = aiSettings.UseTermbase;
                    chkUseTranslationMemory.Checked = aiSettings.UseTranslationMemory;
                    txtPromptTier1.Text = aiSettings.PromptTier1;
                    txtPromptTier2.Text = aiSettings.PromptTier2;
                    txtPromptTier3.Text = aiSettings.PromptTier3;
                    txtPromptRoleTier3.Text = aiSettings.PromptRoleTier3;
                    chkEnableTokenTracking.Checked = aiSettings.EnableTokenTracking;
                    numTokenBudgetLimit.Value = (decimal)Math.Min(Math.Max(aiSettings.TokenBudgetLimit, 0), 10000000);
                    SetTokenBudgetStrategyInUi(aiSettings.TokenBudgetStrategy);
                    numInputTokenPrice.Value = (decimal)aiSettings.InputTokenPrice;
                    numOutputTokenPrice.Value = (decimal)aiSettings.OutputTokenPrice;
                    numInputCacheHitTokenPrice.Value = (decimal)aiSettings.InputCacheHitTokenPrice;
                    int normalizedTimeout = NormalizeLegacyTimeout(aiSettings.RequestTimeoutSeconds);
                    if (normalizedTimeout != aiSettings.RequestTimeoutSeconds)
                    {
                        aiSettings.RequestTimeoutSeconds = normalizedTimeout;
                    }
                    numRequestTimeout.Value = (decimal)Math.Min(Math.Max(normalizedTimeout, 10), 600);
                    txtLicenseKey.Text = aiSettings.LicenseKey ?? "";
                    SetAuthModeInUi(aiSettings.AuthMode);
                    chkOverwriteOrigin.Checked = aiSettings.OverwriteOrigin;
                    txtCustomOriginName.Text = aiSettings.CustomOriginName;
                    txtCustomOriginName.Enabled = aiSettings.OverwriteOrigin;
                    _persistedStyleGuideClientId = aiSettings.SelectedStyleGuideClientId ?? "";
                    _persistedStyleGuideVersion = aiSettings.SelectedStyleGuideVersion ?? "";
                    _styleGuideSelectionSource = StyleGuideManager.NormalizeSource(aiSettings.StyleGuideSelectionSource);
                    _currentProjectName = aiSettings.StyleGuideLastProjectName ?? "";
                    _persistedApiProfileId = aiSettings.SelectedApiProfileId ?? "";
                    _apiProfileSelectionSource = ApiProfileManager.NormalizeSource(aiSettings.ApiProfileSelectionSource);
                    _apiProfileOverrideApiKey = aiSettings.ApiProfileOverrideApiKey;
                    _apiProfileOverrideBaseUrl = aiSettings.ApiProfileOverrideBaseUrl;
                    _apiProfileOverrideModelName = aiSettings.ApiProfileOverrideModelName;
                    _apiProfileOverrideRequestTimeout = aiSettings.ApiProfileOverrideRequestTimeoutSeconds;
                    if (string.IsNullOrWhiteSpace(_currentProjectName))
                    {
                        _currentProjectName = aiSettings.ApiProfileLastProjectName ?? "";
                    }
                }
            }

            LoadApiConfigFromJson();
            EnsureCommercialModeSetup(settings);
            UpdateAuthModeUiState();

            if (IsQualityAssuranceMode)
            {
                ApplyQaSettingsToUi();
            }
            else if (NormalizeLegacyTierPromptsV2())
            {
                PersistPromptNormalizationToLocalJson();
            }

            _styleGuideConfig = StyleGuideManager.LoadOrInitialize();
            LocalLogger.AppendDebugLog(Localize(
                $"[UI SG] Loaded style_guides.json: Path={StyleGuideManager.StyleGuideConfigPath}, Profiles={_styleGuideConfig?.Profiles?.Count ?? 0}, Bindings={_styleGuideConfig?.Bindings?.Count ?? 0}",
                $"[UI SG] 加载 style_guides.json：Path={StyleGuideManager.StyleGuideConfigPath}, Profiles={_styleGuideConfig?.Profiles?.Count ?? 0}, Bindings={_styleGuideConfig?.Bindings?.Count ?? 0}"));
            _apiProfileConfig = ApiProfileManager.LoadOrInitialize();
            LocalLogger.AppendDebugLog(Localize(
                $"[UI API] Loaded api_profiles.json: Path={ApiProfileManager.ApiProfileConfigPath}, Profiles={_apiProfileConfig?.Profiles?.Count ?? 0}, Bindings={_apiProfileConfig?.Bindings?.Count ?? 0}",
                $"[UI API] 加载 api_profiles.json：Path={ApiProfileManager.ApiProfileConfigPath}, Profiles={_apiProfileConfig?.Profiles?.Count ?? 0}, Bindings={_apiProfileConfig?.Bindings?.Count ?? 0}"));
            ResolveCurrentProjectContext(settings);
            NormalizeProjectScopedSelectionsForUi(settings);
            ApplyStyleGuideSelectionFromCurrentContext();
            ApplyApiProfileSelectionFromCurrentContext();
            LogStyleGuideUiStateOnOpen();
            UiLanguageService.ApplyControlLanguage(_control);
        }

        // === Local API JSON load ===
        private void LoadApiConfigFromJson()
        {
            if (!File.Exists(ApiConfigPath)) return;
            try
            {
                string json = File.ReadAllText(ApiConfigPath, System.Text.Encoding.UTF8);
                JavaScriptSerializer jss = new JavaScriptSerializer();
                ApiLocalConfig config = jss.Deserialize<ApiLocalConfig>(json);
                if (config == null) return;

                bool migrated = false;
                string loadedApiKey = string.IsNullOrEmpty(config.ApiKey)
                    ? string.Empty
                    : ProtectedSettings.Unprotect(config.ApiKey);
                string loadedLicenseKey = string.IsNullOrEmpty(config.LicenseKey)
                    ? string.Empty
                    : ProtectedSettings.Unprotect(config.LicenseKey);

                if (!string.IsNullOrEmpty(config.ApiKey)) txtApiKey.Text = loadedApiKey;
                if (!string.IsNullOrEmpty(config.LicenseKey)) txtLicenseKey.Text = loadedLicenseKey;
                if (config.AuthMode != null) SetAuthModeInUi(config.AuthMode);
                if (!string.IsNullOrEmpty(config.BaseUrl)) txtBaseUrl.Text = config.BaseUrl;
                if (!string.IsNullOrEmpty(config.ModelName)) txtModelName.Text = config.ModelName;

                if (!IsQualityAssuranceMode)
                {
                    if (config.PromptTier1 != null) txtPromptTier1.Text = config.PromptTier1;
                    if (config.PromptTier2 != null) txtPromptTier2.Text = config.PromptTier2;
                    if (config.PromptTier3 != null) txtPromptTier3.Text = config.PromptTier3;
                    if (config.PromptRoleTier3 != null) txtPromptRoleTier3.Text = config.PromptRoleTier3;
                }

                if (config.InputTokenPrice.HasValue) numInputTokenPrice.Value = ClampDecimal(config.InputTokenPrice.Value, numInputTokenPrice.Minimum, numInputTokenPrice.Maximum);
                if (config.OutputTokenPrice.HasValue) numOutputTokenPrice.Value = ClampDecimal(config.OutputTokenPrice.Value, numOutputTokenPrice.Minimum, numOutputTokenPrice.Maximum);
                if (config.InputCacheHitTokenPrice.HasValue) numInputCacheHitTokenPrice.Value = ClampDecimal(config.InputCacheHitTokenPrice.Value, numInputCacheHitTokenPrice.Minimum, numInputCacheHitTokenPrice.Maximum);

                if (config.ProcessLocked.HasValue) chkProcessLocked.Checked = config.ProcessLocked.Value;
                if (config.ProcessStatusUnspecified.HasValue) chkProcessStatusUnspecified.Checked = config.ProcessStatusUnspecified.Value;
                if (config.ProcessStatusDraft.HasValue) chkProcessStatusDraft.Checked = config.ProcessStatusDraft.Value;
                if (config.ProcessStatusTranslated.HasValue) chkProcessStatusTranslated.Checked = config.ProcessStatusTranslated.Value;
                if (config.ProcessStatusRejectedTranslation.HasValue) chkProcessStatusRejectedTranslation.Checked = config.ProcessStatusRejectedTranslation.Value;
                if (config.ProcessStatusApprovedTranslation.HasValue) chkProcessStatusApprovedTranslation.Checked = config.ProcessStatusApprovedTranslation.Value;
                if (config.ProcessStatusRejectedSignOff.HasValue) chkProcessStatusRejectedSignOff.Checked = config.ProcessStatusRejectedSignOff.Value;
                if (config.ProcessStatusApprovedSignOff.HasValue) chkProcessStatusApprovedSignOff.Checked = config.ProcessStatusApprovedSignOff.Value;
                if (config.FilterHundredPercent.HasValue) chkFilterHundredPercent.Checked = config.FilterHundredPercent.Value;
                if (config.FilterContextMatch.HasValue) chkFilterContextMatch.Checked = config.FilterContextMatch.Value;
                if (config.KeepConfirmationLevel.HasValue) chkKeepConfirmationLevel.Checked = config.KeepConfirmationLevel.Value;
                if (config.FuzzyLowerBound.HasValue) numFuzzyLowerBound.Value = ClampDecimal(config.FuzzyLowerBound.Value, numFuzzyLowerBound.Minimum, numFuzzyLowerBound.Maximum);
                if (config.EnableCustomFuzzyRange.HasValue) chkEnableCustomFuzzyRange.Checked = config.EnableCustomFuzzyRange.Value;
                if (config.FuzzyRangeMin.HasValue) numFuzzyRangeMin.Value = ClampDecimal(config.FuzzyRangeMin.Value, numFuzzyRangeMin.Minimum, numFuzzyRangeMin.Maximum);
                if (config.FuzzyRangeMax.HasValue) numFuzzyRangeMax.Value = ClampDecimal(config.FuzzyRangeMax.Value, numFuzzyRangeMax.Minimum, numFuzzyRangeMax.Maximum);
                FuzzyRange_ValueChanged(numFuzzyRangeMax, EventArgs.Empty);
                ChkEnableCustomFuzzyRange_CheckedChanged(chkEnableCustomFuzzyRange, EventArgs.Empty);
                if (config.UseDocStructure.HasValue) chkUseDocStructure.Checked = config.UseDocStructure.Value;
                if (config.UseContext.HasValue) chkUseContext.Checked = config.UseContext.Value;
                if (config.UseTermbase.HasValue) chkUseTermbase.Checked = config.UseTermbase.Value;
                if (config.UseTranslationMemory.HasValue) chkUseTranslationMemory.Checked = config.UseTranslationMemory.Value;
                if (config.EnableTokenTracking.HasValue) chkEnableTokenTracking.Checked = config.EnableTokenTracking.Value;
                if (config.TokenBudgetLimit.HasValue) numTokenBudgetLimit.Value = ClampDecimal(config.TokenBudgetLimit.Value, numTokenBudgetLimit.Minimum, numTokenBudgetLimit.Maximum);
                if (!string.IsNullOrWhiteSpace(config.TokenBudgetStrategy)) SetTokenBudgetStrategyInUi(config.TokenBudgetStrategy);
                if (config.RequestTimeoutSeconds.HasValue)
                {
                    int normalizedTimeout = NormalizeLegacyTimeout(config.RequestTimeoutSeconds.Value);
                    numRequestTimeout.Value = ClampDecimal(normalizedTimeout, numRequestTimeout.Minimum, numRequestTimeout.Maximum);
                    if (normalizedTimeout != config.RequestTimeoutSeconds.Value)
                    {
                        config.RequestTimeoutSeconds = normalizedTimeout;
                        migrated = true;
                    }
                }
                if (migrated)
                {
                    string migratedJson = jss.Serialize(config);
                    File.WriteAllText(ApiConfigPath, migratedJson, System.Text.Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                LocalLogger.AppendDebugLog(Localize("[UI Settings] Failed to read api_config.json: " + ex.Message, "[UI Settings] 读取 api_config.json 失败：" + ex.Message));
            }
        }
    }
}
