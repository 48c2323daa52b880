/*
 * Imported settings are applied to the batch settings page one module at a time, and the
 * style-guide profile picker is kept in step with a runtime context. The page also finds the
 * active Trados Studio project name, through the typed API first and reflection second, so that
 * manual selections saved under another project can be dropped. The methods share several fields:
 * the selection source ("Auto" or "Manual"), the persisted client id and version,
 * _styleGuideConfig, _styleGuideRuntimeContext and _currentProjectName.
 * ApplyStyleGuideSelectionFromCurrentContext rebuilds the combo, resolves a context, then selects
 * the combo entry with _isInternalStyleGuideSelectionChange set, so the SelectedIndexChanged
 * handler does not mistake these programmatic changes for a manual pick.
 * NormalizeProjectScopedSelectionsForUi reads _currentProjectName, so ResolveCurrentProjectContext
 * has to have set it first.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Newtonsoft.Json;
using Sdl.Desktop.IntegrationApi;
using Sdl.Desktop.IntegrationApi.Extensions;
using Sdl.TranslationStudioAutomation.IntegrationApi;
using Sdl.TranslationStudioAutomation.IntegrationApi.Internal;
using Sdl.ProjectAutomation.Core;
using Sdl.ProjectAutomation.FileBased;
using Sdl.Core.Globalization;
using Sdl.Core.Settings;

using Sdl.LanguagePlatform.TranslationMemory;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class AIBatchSettingsUI : AbstractSettingsPage
    {
        /// <summary>
        /// Only modules whose flag is set in modules are touched. Inside a module, a value is
        /// copied only when the import carries it (HasValue or non-null), so missing values leave
        /// the current control or field as it is. importMode only changes how imported API profile
        /// and style-guide collections combine with the ones already loaded.
        /// </summary>
        private void ApplyImportedConfigToUi(ApiLocalConfig imported, GlobalSettingsModuleOptions modules, StyleGuideConfig importedStyleGuideConfig, ApiProfileConfig importedApiProfileConfig, ImportApplyMode importMode = ImportApplyMode.FullReplace)
        {
            // With no imported config or no module selection there is nothing to apply, and no
            // control or stored config is changed.
            if (imported == null || modules == null)
            {
                return;
            }

            // The status and filter checkboxes below apply in every mode. The fuzzy-range values
            // after them are skipped in quality-assurance mode.
            if (modules.ProcessMatch)
            {
                if (imported.ProcessLocked.HasValue) chkProcessLocked.Checked = imported.ProcessLocked.Value;
                if (imported.ProcessStatusUnspecified.HasValue) chkProcessStatusUnspecified.Checked = imported.ProcessStatusUnspecified.Value;
                if (imported.ProcessStatusDraft.HasValue) chkProcessStatusDraft.Checked = imported.ProcessStatusDraft.Value;
                if (imported.ProcessStatusTranslated.HasValue) chkProcessStatusTranslated.Checked = imported.ProcessStatusTranslated.Value;
                if (imported.ProcessStatusRejectedTranslation.HasValue) chkProcessStatusRejectedTranslation.Checked = imported.ProcessStatusRejectedTranslation.Value;
                if (imported.ProcessStatusApprovedTranslation.HasValue) chkProcessStatusApprovedTranslation.Checked = imported.ProcessStatusApprovedTranslation.Value;
                if (imported.ProcessStatusRejectedSignOff.HasValue) chkProcessStatusRejectedSignOff.Checked = imported.ProcessStatusRejectedSignOff.Value;
                if (imported.ProcessStatusApprovedSignOff.HasValue) chkProcessStatusApprovedSignOff.Checked = imported.ProcessStatusApprovedSignOff.Value;
                if (imported.FilterHundredPercent.HasValue) chkFilterHundredPercent.Checked = imported.FilterHundredPercent.Value;
                if (imported.FilterContextMatch.HasValue) chkFilterContextMatch.Checked = imported.FilterContextMatch.Value;
                if (imported.KeepConfirmationLevel.HasValue) chkKeepConfirmationLevel.Checked = imported.KeepConfirmationLevel.Value;

                if (!this.IsQualityAssuranceMode)
                {
                    // Every numeric import goes through ClampDecimal with the control's own
                    // Minimum and Maximum, because assigning a NumericUpDown.Value outside that
                    // range throws ArgumentOutOfRangeException.
                    if (imported.FuzzyLowerBound.HasValue) numFuzzyLowerBound.Value = ClampDecimal(imported.FuzzyLowerBound.Value, numFuzzyLowerBound.Minimum, numFuzzyLowerBound.Maximum);
                }
                if (!this.IsQualityAssuranceMode)
                {
                    if (imported.EnableCustomFuzzyRange.HasValue) chkEnableCustomFuzzyRange.Checked = imported.EnableCustomFuzzyRange.Value;
                }
                if (!this.IsQualityAssuranceMode)
                {
                    if (imported.FuzzyRangeMin.HasValue) numFuzzyRangeMin.Value = ClampDecimal(imported.FuzzyRangeMin.Value, numFuzzyRangeMin.Minimum, numFuzzyRangeMin.Maximum);
                }
                if (!this.IsQualityAssuranceMode)
                {
                    if (imported.FuzzyRangeMax.HasValue) numFuzzyRangeMax.Value = ClampDecimal(imported.FuzzyRangeMax.Value, numFuzzyRangeMax.Minimum, numFuzzyRangeMax.Maximum);
                }
                if (!this.IsQualityAssuranceMode)
                {
                    // WinForms raises ValueChanged and CheckedChanged only when a value actually
                    // changes. Calling the handlers directly refreshes whatever state they derive
                    // even when the imported values equal the current ones.
                    FuzzyRange_ValueChanged(numFuzzyRangeMax, EventArgs.Empty);
                    ChkEnableCustomFuzzyRange_CheckedChanged(chkEnableCustomFuzzyRange, EventArgs.Empty);
                }
            }

            if (modules.PromptAndReference)
            {
                // Prompt tier texts are left untouched in quality-assurance mode. The
                // reference-source checkboxes that follow are applied in both modes.
                if (!this.IsQualityAssuranceMode)
                {
                    if (imported.PromptTier1 != null) txtPromptTier1.Text = imported.PromptTier1;
                    if (imported.PromptTier2 != null) txtPromptTier2.Text = imported.PromptTier2;
                    if (imported.PromptTier3 != null) txtPromptTier3.Text = imported.PromptTier3;
                    if (imported.PromptRoleTier3 != null) txtPromptRoleTier3.Text = imported.PromptRoleTier3;
                }
                if (imported.UseDocStructure.HasValue) chkUseDocStructure.Checked = imported.UseDocStructure.Value;
                if (imported.UseContext.HasValue) chkUseContext.Checked = imported.UseContext.Value;
                if (imported.UseTermbase.HasValue) chkUseTermbase.Checked = imported.UseTermbase.Value;
                if (imported.UseTranslationMemory.HasValue) chkUseTranslationMemory.Checked = imported.UseTranslationMemory.Value;
            }

            if (modules.CostAndBudget)
            {
                if (imported.EnableTokenTracking.HasValue) chkEnableTokenTracking.Checked = imported.EnableTokenTracking.Value;
                if (imported.TokenBudgetLimit.HasValue) numTokenBudgetLimit.Value = ClampDecimal(imported.TokenBudgetLimit.Value, numTokenBudgetLimit.Minimum, numTokenBudgetLimit.Maximum);
                // The strategy is applied only when it is non-blank. The other string settings
                // accept an empty string as a real value.
                if (!string.IsNullOrWhiteSpace(imported.TokenBudgetStrategy)) SetTokenBudgetStrategyInUi(imported.TokenBudgetStrategy);
                if (imported.InputTokenPrice.HasValue) numInputTokenPrice.Value = ClampDecimal(imported.InputTokenPrice.Value, numInputTokenPrice.Minimum, numInputTokenPrice.Maximum);
                if (imported.OutputTokenPrice.HasValue) numOutputTokenPrice.Value = ClampDecimal(imported.OutputTokenPrice.Value, numOutputTokenPrice.Minimum, numOutputTokenPrice.Maximum);
                if (imported.InputCacheHitTokenPrice.HasValue) numInputCacheHitTokenPrice.Value = ClampDecimal(imported.InputCacheHitTokenPrice.Value, numInputCacheHitTokenPrice.Minimum, numInputCacheHitTokenPrice.Maximum);
            }

            if (modules.ApiConnection)
            {
                // Stored keys go through ProtectedSettings.Unprotect before they are shown. An
                // empty but non-null imported value is still passed through and replaces the text
                // box content.
                if (imported.ApiKey != null) txtApiKey.Text = ProtectedSettings.Unprotect(imported.ApiKey);
                if (imported.LicenseKey != null) txtLicenseKey.Text = ProtectedSettings.Unprotect(imported.LicenseKey);
                if (imported.AuthMode != null) SetAuthModeInUi(imported.AuthMode);
                if (imported.BaseUrl != null) txtBaseUrl.Text = imported.BaseUrl;
                if (imported.ModelName != null) txtModelName.Text = imported.ModelName;
                // Override flags go into fields, not controls. They record which API profile
                // values the user overrode locally.
                if (imported.OverrideApiKey.HasValue) _apiProfileOverrideApiKey = imported.OverrideApiKey.Value;
                if (imported.OverrideBaseUrl.HasValue) _apiProfileOverrideBaseUrl = imported.OverrideBaseUrl.Value;
                if (imported.OverrideModelName.HasValue) _apiProfileOverrideModelName = imported.OverrideModelName.Value;

                if (imported.RequestTimeoutSeconds.HasValue)
                {
                    numRequestTimeout.Value = ClampDecimal(imported.RequestTimeoutSeconds.Value, numRequestTimeout.Minimum, numRequestTimeout.Maximum);
                }
                if (imported.OverrideRequestTimeoutSeconds.HasValue) _apiProfileOverrideRequestTimeout = imported.OverrideRequestTimeoutSeconds.Value;

                // The selection id, source and last project name are recorded before the profile
                // collection is replaced. ApplyApiProfileSelectionFromCurrentContext below reads
                // them to pick the profile.
                if (imported.SelectedApiProfileId != null) _persistedApiProfileId = imported.SelectedApiProfileId;
                if (imported.ApiProfileSelectionSource != null) _apiProfileSelectionSource = ApiProfileManager.NormalizeSource(imported.ApiProfileSelectionSource);
                if (imported.ApiProfileLastProjectName != null) _currentProjectName = imported.ApiProfileLastProjectName;

                // When the import carries a profile collection, it is either merged with the
                // current one or cloned in its place, then saved. Without one, the collection is
                // reloaded from storage so the page uses what is stored rather than a stale copy.
                if (importedApiProfileConfig != null)
                {
                    if (importMode == ImportApplyMode.IncrementalMerge)
                        _apiProfileConfig = ApiProfileManager.MergeIncremental(_apiProfileConfig, importedApiProfileConfig);
                    else
                        _apiProfileConfig = ApiProfileManager.Clone(importedApiProfileConfig);

                    ApiProfileManager.Save(_apiProfileConfig);
                }
                else
                {
                    _apiProfileConfig = ApiProfileManager.LoadOrInitialize();
                }

                // The selection is reapplied after the collection is final, and the auth-mode UI
                // state is refreshed after that, so both reflect the new profiles.
                ApplyApiProfileSelectionFromCurrentContext();
                UpdateAuthModeUiState();
            }

            if (modules.OriginOverride)
            {
                if (imported.OverwriteOrigin.HasValue) chkOverwriteOrigin.Checked = imported.OverwriteOrigin.Value;
                if (imported.CustomOriginName != null) txtCustomOriginName.Text = imported.CustomOriginName;
                // The name box is enabled from the checkbox's current state, so this also runs
                // when OverwriteOrigin was not part of the import.
                txtCustomOriginName.Enabled = chkOverwriteOrigin.Checked;
            }

            if (modules.StyleGuideSelection)
            {
                if (imported.SelectedStyleGuideClientId != null) _persistedStyleGuideClientId = imported.SelectedStyleGuideClientId;
                if (imported.SelectedStyleGuideVersion != null) _persistedStyleGuideVersion = imported.SelectedStyleGuideVersion;
                if (imported.StyleGuideSelectionSource != null) _styleGuideSelectionSource = StyleGuideManager.NormalizeSource(imported.StyleGuideSelectionSource);
                // The API module also writes _currentProjectName. When both modules are imported,
                // the style-guide project name applied here wins.
                if (imported.StyleGuideLastProjectName != null) _currentProjectName = imported.StyleGuideLastProjectName;
                // Same merge-or-replace-then-save pattern as the API profiles. Without an imported
                // style-guide config, the stored one is reloaded.
                if (importedStyleGuideConfig != null)
                {
                    if (importMode == ImportApplyMode.IncrementalMerge)
                        _styleGuideConfig = StyleGuideManager.MergeIncremental(_styleGuideConfig, importedStyleGuideConfig);
                    else
                        _styleGuideConfig = StyleGuideManager.Clone(importedStyleGuideConfig);

                    StyleGuideManager.Save(_styleGuideConfig);
                }
                else
                {
                    _styleGuideConfig = StyleGuideManager.LoadOrInitialize();
                }

                ApplyStyleGuideSelectionFromCurrentContext();
            }
        }

        /// <summary>
        /// Handles user picks in the profile combo. Programmatic rebinds and selections set
        /// _isInternalStyleGuideSelectionChange and return early here.
        /// </summary>
        private void CmbStyleGuideProfile_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_isInternalStyleGuideSelectionChange)
            {
                return;
            }

            var selectedProfile = GetSelectedStyleGuideProfile();
            // Any user pick, including the "(No Style Guide)" entry, switches the source to
            // Manual.
            _styleGuideSelectionSource = "Manual";
            if (selectedProfile != null)
            {
                // The runtime context is built straight from the chosen profile instead of going
                // through StyleGuideManager.ResolveRuntimeContext. Its hash and snippet are
                // computed from that profile.
                _styleGuideRuntimeContext = new StyleGuideRuntimeContext
                {
                    Profile = selectedProfile,
                    Source = "Manual",
                    Hash = StyleGuideManager.ComputeShortHash(selectedProfile),
                    Snippet = StyleGuideManager.BuildCompactSnippet(selectedProfile),
                    MatchedRule = Localize("Manual Selection", "手动选择")
                };
                // Storing the client id and version lets the Manual choice be restored later. A
                // null id or version is stored as an empty string.
                _persistedStyleGuideClientId = selectedProfile.ClientId ?? string.Empty;
                _persistedStyleGuideVersion = selectedProfile.Version ?? string.Empty;
            }
            else
            {
                // Choosing no profile is stored as Manual with an empty client id.
                // ApplyStyleGuideSelectionFromCurrentContext passes that empty id on, and the
                // missing-profile warning is skipped for it.
                _styleGuideRuntimeContext = new StyleGuideRuntimeContext
                {
                    Profile = null,
                    Source = "Manual",
                    Hash = "NA",
                    Snippet = string.Empty,
                    MatchedRule = string.Empty
                };
                _persistedStyleGuideClientId = string.Empty;
                _persistedStyleGuideVersion = string.Empty;
            }

            UpdateStyleGuideContextLabels();
        }

        /// <summary>
        /// Auto reloads the style-guide config from storage, replacing the in-memory copy, before
        /// resolving again.
        /// </summary>
        private void BtnStyleGuideAuto_Click(object sender, EventArgs e)
        {
            _styleGuideSelectionSource = "Auto";
            _styleGuideConfig = StyleGuideManager.LoadOrInitialize();
            ApplyStyleGuideSelectionFromCurrentContext();
        }

        /// <summary>
        /// Saving and re-resolving happen only when the manager dialog reports a change. Otherwise
        /// the page is left exactly as it was.
        /// </summary>
        private void BtnStyleGuideManage_Click(object sender, EventArgs e)
        {
            var changed = ShowStyleGuideManagerDialog();
            if (!changed)
            {
                return;
            }

            StyleGuideManager.Save(_styleGuideConfig);
            ApplyStyleGuideSelectionFromCurrentContext();
        }

        /// <summary>
        /// Central re-resolution. It rebuilds the combo, asks StyleGuideManager for the context
        /// that matches the current project and source, updates the persisted selection, selects
        /// the combo entry and refreshes the labels.
        /// </summary>
        private void ApplyStyleGuideSelectionFromCurrentContext()
        {
            if (cmbStyleGuideProfile == null)
            {
                return;
            }

            // The requested source and manual client id are captured before resolving. The fields
            // are overwritten below, but the warning check needs the values as they were
            // requested. A blank source is treated as Auto.
            var source = string.IsNullOrWhiteSpace(_styleGuideSelectionSource) ? "Auto" : _styleGuideSelectionSource.Trim();
            var manualClientId = _persistedStyleGuideClientId ?? string.Empty;

            // The rebind runs first so the combo lists only the current enabled profiles. It also
            // resets the selection to index 0 before the resolved one is set.
            RebindStyleGuideProfiles();
            var resolved = StyleGuideManager.ResolveRuntimeContext(
                _styleGuideConfig,
                _currentProjectName,
                string.Empty,
                manualClientId,
                source);

            // A null result becomes StyleGuideRuntimeContext.Empty, so the code below can read the
            // context without null checks.
            _styleGuideRuntimeContext = resolved ?? StyleGuideRuntimeContext.Empty;
            // The source shown afterwards is the one the resolved context reports. A requested
            // Manual may therefore come back as a different source.
            _styleGuideSelectionSource = StyleGuideManager.NormalizeSource(_styleGuideRuntimeContext.Source);
            // With a resolved profile, its client id and version become the persisted selection.
            // If nothing resolved under Manual, the persisted id is kept, so the user's choice is
            // not lost.
            if (_styleGuideRuntimeContext.HasProfile)
            {
                _persistedStyleGuideClientId = _styleGuideRuntimeContext.ClientId ?? string.Empty;
                _persistedStyleGuideVersion = _styleGuideRuntimeContext.Version ?? string.Empty;
            }
            else if (string.Equals(_styleGuideSelectionSource, "Auto", StringComparison.OrdinalIgnoreCase))
            {
                // When Auto cannot resolve any profile, keep explicit manual selection empty.
                _persistedStyleGuideClientId = string.Empty;
                _persistedStyleGuideVersion = string.Empty;
            }
            // The warning is checked against the source and id as requested, not as resolved.
            WarnManualSourceProfileMissingIfNeeded(source, manualClientId, _styleGuideRuntimeContext);

            // The guard flag is set around the programmatic selection and cleared in finally, so
            // an exception cannot leave user picks ignored.
            _isInternalStyleGuideSelectionChange = true;
            try
            {
                SetSelectedStyleGuideInCombo(_styleGuideRuntimeContext.ClientId);
            }
            finally
            {
                _isInternalStyleGuideSelectionChange = false;
            }

            UpdateStyleGuideContextLabels();
        }

        /// <summary>
        /// Logs a debug warning only when all three hold: Manual was requested, the client id is
        /// non-blank, and no profile resolved. For example, Manual with ClientId "C7" and an empty
        /// resolved context logs one line. Auto, or Manual with an empty id, logs nothing.
        /// </summary>
        private void WarnManualSourceProfileMissingIfNeeded(string requestedSource, string requestedClientId, StyleGuideRuntimeContext resolved)
        {
            if (!string.Equals(requestedSource, "Manual", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(requestedClientId))
            {
                return;
            }

            if (resolved != null && resolved.HasProfile)
            {
                return;
            }

            LocalLogger.AppendDebugLog(
                Localize(
                    "[UI SG Warning] Source=Manual, but no usable profile was found for ClientId=" + requestedClientId + ".",
                    "[UI SG Warning] Source=Manual 但 ClientId=" + requestedClientId + " 找不到可用 Profile。"));
        }

        /// <summary>
        /// Rebuilds the combo items under the guard flag. Index 0 is always the "(No Style Guide)"
        /// placeholder, whose Profile is null. It is followed by the enabled, non-null profiles
        /// sorted by name, ignoring case.
        /// </summary>
        private void RebindStyleGuideProfiles()
        {
            if (cmbStyleGuideProfile == null)
            {
                return;
            }

            _isInternalStyleGuideSelectionChange = true;
            try
            {
                cmbStyleGuideProfile.Items.Clear();
                cmbStyleGuideProfile.Items.Add(new StyleGuideComboItem
                {
                    Profile = null,
                    DisplayText = Localize("(No Style Guide)", "(不使用 Style Guide)")
                });

                // A null config or profile list gives an empty sequence, so the combo then holds
                // only the placeholder.
                var items = (_styleGuideConfig?.Profiles ?? new List<StyleGuideProfile>())
                    .Where(item => item != null && item.IsEnabled)
                    .OrderBy(item => item.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase);
                foreach (var profile in items)
                {
                    // Entries read as name, optional trimmed version and client id. Name "Legal",
                    // Version " 2 " and ClientId "C1" display as "Legal v2 (C1)". A blank version
                    // drops the " v" part.
                    var versionText = string.IsNullOrWhiteSpace(profile.Version) ? string.Empty : " v" + profile.Version.Trim();
                    cmbStyleGuideProfile.Items.Add(new StyleGuideComboItem
                    {
                        Profile = profile,
                        DisplayText = profile.Name + versionText + " (" + profile.ClientId + ")"
                    });
                }

                // After the placeholder is added the count is at least one, so index 0 is always
                // selected here.
                if (cmbStyleGuideProfile.Items.Count > 0)
                {
                    cmbStyleGuideProfile.SelectedIndex = 0;
                }
            }
            finally
            {
                _isInternalStyleGuideSelectionChange = false;
            }
        }

        /// <summary>
        /// Finds the first combo entry whose profile ClientId matches, ignoring case. With
        /// duplicate ids the earlier entry in the sorted list wins. A blank id or no match selects
        /// index 0, the "(No Style Guide)" entry.
        /// </summary>
        private void SetSelectedStyleGuideInCombo(string clientId)
        {
            var selectedIndex = 0;
            if (!string.IsNullOrWhiteSpace(clientId))
            {
                for (int i = 0; i < cmbStyleGuideProfile.Items.Count; i++)
                {
                    var comboItem = cmbStyleGuideProfile.Items[i] as StyleGuideComboItem;
                    var profile = comboItem?.Profile;
                    if (profile != null && string.Equals(profile.ClientId, clientId, StringComparison.OrdinalIgnoreCase))
                    {
                        selectedIndex = i;
                        break;
                    }
                }
            }

            if (cmbStyleGuideProfile.Items.Count > 0)
            {
                cmbStyleGuideProfile.SelectedIndex = selectedIndex;
            }
        }

        /// <summary>
        /// Returns null for the placeholder entry, for no selection, and when the combo does not
        /// exist.
        /// </summary>
        private StyleGuideProfile GetSelectedStyleGuideProfile()
        {
            return (cmbStyleGuideProfile?.SelectedItem as StyleGuideComboItem)?.Profile;
        }

        /// <summary>
        /// Writes the selection, project and matched-rule labels from the current fields. It
        /// returns early when the source or context label does not exist, and skips the rule label
        /// when that one does not exist.
        /// </summary>
        private void UpdateStyleGuideContextLabels()
        {
            if (lblStyleGuideSource == null || lblStyleGuideContext == null)
            {
                return;
            }

            // A blank source is shown as Auto, matching how
            // ApplyStyleGuideSelectionFromCurrentContext treats it.
            var source = string.IsNullOrWhiteSpace(_styleGuideSelectionSource) ? "Auto" : _styleGuideSelectionSource;
            var style = _styleGuideRuntimeContext?.ProfileName;
            var version = _styleGuideRuntimeContext?.Version;
            var hash = _styleGuideRuntimeContext?.Hash;

            lblStyleGuideSource.Text = string.Format(
                Localize("Selection: {0} | Profile: {1} | Version: {2} | Hash: {3}", "选择方式：{0} | Profile：{1} | Version：{2} | Hash：{3}"),
                source,
                FormatStyleGuideLabelValue(style),
                FormatStyleGuideLabelValue(version),
                FormatStyleGuideLabelValue(hash));

            var projectName = FormatStyleGuideLabelValue(_currentProjectName);
            lblStyleGuideContext.Text = string.Format(
                Localize("Project Context: Project={0}", "项目上下文：Project={0}"),
                projectName);
            if (lblStyleGuideRule != null)
            {
                var rule = _styleGuideRuntimeContext?.MatchedRule;
                lblStyleGuideRule.Text = string.Format(
                    Localize("Matched Rule: {0}", "匹配命中规则：{0}"),
                    FormatStyleGuideLabelValue(rule));
            }
        }

        /// <summary>
        /// Blank or null values show as "N/A", and anything else is trimmed. The "NA" hash set for
        /// a manual no-profile pick is not blank, so it is shown as "NA".
        /// </summary>
        private static string FormatStyleGuideLabelValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "N/A";
            }

            return value.Trim();
        }

        /// <summary>
        /// The saved StyleGuideLastProjectName is used only when no project name is known yet. A
        /// non-blank name reported by Studio then takes precedence over either.
        /// </summary>
        private void ResolveCurrentProjectContext(AIBatchSettings settings)
        {
            if (settings != null && string.IsNullOrWhiteSpace(_currentProjectName))
            {
                _currentProjectName = settings.StyleGuideLastProjectName ?? string.Empty;
            }

            string studioProjectName;
            if (TryGetActiveProjectContextFromStudio(out studioProjectName)
                && !string.IsNullOrWhiteSpace(studioProjectName))
            {
                _currentProjectName = studioProjectName;
            }
        }

        /// <summary>
        /// Drops selections saved under a different project. A Manual style-guide or API selection
        /// whose last project differs from the current one reverts to Auto with an empty persisted
        /// id.
        /// </summary>
        private void NormalizeProjectScopedSelectionsForUi(AIBatchSettings settings)
        {
            var currentProjectName = _currentProjectName ?? string.Empty;
            var lastSgProjectName = settings?.StyleGuideLastProjectName ?? string.Empty;
            var lastApiProjectName = settings?.ApiProfileLastProjectName ?? string.Empty;

            // Explicit project-scoped manual persistence: only Manual for current project is recovered.
            if (IsManualSelectionFromAnotherProject(_styleGuideSelectionSource, lastSgProjectName, currentProjectName))
            {
                LocalLogger.AppendDebugLog(
                    Localize(
                        "[UI SG] Ignored manual selection from another project: LastProject=" + lastSgProjectName + ", CurrentProject=" + currentProjectName + "; using Auto.",
                        "[UI SG] 忽略旧项目手动选择：LastProject=" + lastSgProjectName + ", CurrentProject=" + currentProjectName + "，改用 Auto。"));
                _styleGuideSelectionSource = "Auto";
                _persistedStyleGuideClientId = string.Empty;
                _persistedStyleGuideVersion = string.Empty;
            }

            if (IsManualSelectionFromAnotherProject(_apiProfileSelectionSource, lastApiProjectName, currentProjectName))
            {
                LocalLogger.AppendDebugLog(
                    Localize(
                        "[UI API] Ignored manual selection from another project: LastProject=" + lastApiProjectName + ", CurrentProject=" + currentProjectName + "; using Auto.",
                        "[UI API] 忽略旧项目手动选择：LastProject=" + lastApiProjectName + ", CurrentProject=" + currentProjectName + "，改用 Auto。"));
                _apiProfileSelectionSource = "Auto";
                _persistedApiProfileId = string.Empty;
                ResetApiProfileOverrideState();
            }

            // This check ignores the selection source. Any API project mismatch clears set
            // override flags, even under Auto.
            if (HasProjectMismatch(lastApiProjectName, currentProjectName))
            {
                // API override flags are not project-scoped by design; ignore them when project context switches.
                if (_apiProfileOverrideApiKey || _apiProfileOverrideBaseUrl || _apiProfileOverrideModelName || _apiProfileOverrideRequestTimeout)
                {
                    LocalLogger.AppendDebugLog(
                        Localize(
                            "[UI API] Ignored API override parameters from another project: LastProject=" + lastApiProjectName + ", CurrentProject=" + currentProjectName + ".",
                            "[UI API] 忽略旧项目 API 覆盖参数：LastProject=" + lastApiProjectName + ", CurrentProject=" + currentProjectName + "。"));
                    ResetApiProfileOverrideState();
                }
            }
        }

        /// <summary>
        /// True only for the Manual source combined with a real project mismatch. Auto selections
        /// are never treated as coming from another project.
        /// </summary>
        private static bool IsManualSelectionFromAnotherProject(string source, string lastProjectName, string currentProjectName)
        {
            return string.Equals(source, "Manual", StringComparison.OrdinalIgnoreCase)
                && HasProjectMismatch(lastProjectName, currentProjectName);
        }

        /// <summary>
        /// Both names must be non-blank and differ after trimming, ignoring case. "Alpha " and
        /// "alpha" do not mismatch, and a blank name on either side never counts as a mismatch.
        /// </summary>
        private static bool HasProjectMismatch(string lastProjectName, string currentProjectName)
        {
            return !string.IsNullOrWhiteSpace(lastProjectName)
                && !string.IsNullOrWhiteSpace(currentProjectName)
                && !string.Equals(lastProjectName.Trim(), currentProjectName.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The typed controller lookup is tried first. Reflection is used only when it yields no
        /// name.
        /// </summary>
        private bool TryGetActiveProjectContextFromStudio(out string projectName)
        {
            projectName = string.Empty;

            if (TryGetActiveProjectContextFromTypedController(out projectName))
            {
                return true;
            }

            return TryGetActiveProjectContextByReflection(out projectName);
        }

        /// <summary>
        /// Takes the current project, or else the first selected one, and returns its trimmed name.
        /// Any exception from the Studio API becomes false with an empty name.
        /// </summary>
        private static bool TryGetActiveProjectContextFromTypedController(out string projectName)
        {
            projectName = string.Empty;
            try
            {
                var app = ApplicationHost<SdlTradosStudioApplication>.Application;
                var projectsController = app?.GetController<ProjectsController>();
                if (projectsController == null)
                {
                    return false;
                }

                // CurrentProject is preferred. SelectedProjects is consulted only when it is null.
                var project = projectsController.CurrentProject
                              ?? projectsController.SelectedProjects?.FirstOrDefault();
                var name = project?.GetProjectInfo()?.Name ?? string.Empty;
                projectName = name.Trim();
                return !string.IsNullOrWhiteSpace(projectName);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reaches the same data without compile-time types. It follows the static Application
        /// property, a parameterless generic GetController method, a type named exactly
        /// ProjectsController in the application's assembly, a project, its project info, and
        /// finally Name.
        /// </summary>
        private static bool TryGetActiveProjectContextByReflection(out string projectName)
        {
            projectName = string.Empty;
            try
            {
                // Type.GetType with this assembly-qualified name returns null, not an exception,
                // when the type cannot be loaded, which is handled on the next line.
                const string fullTypeName = "Sdl.TranslationStudioAutomation.IntegrationApi.SdlTradosStudio, Sdl.TranslationStudioAutomation.IntegrationApi";
                var studioType = Type.GetType(fullTypeName);
                if (studioType == null) return false;

                var appProp = studioType.GetProperty("Application", BindingFlags.Public | BindingFlags.Static);
                var app = appProp?.GetValue(null, null);
                if (app == null) return false;

                var appType = app.GetType();
                // The match requires a generic method definition with no parameters. Any other
                // GetController overload is ignored.
                var getControllerMethod = appType.GetMethods()
                    .FirstOrDefault(method => method.Name == "GetController"
                        && method.IsGenericMethodDefinition
                        && method.GetParameters().Length == 0);
                if (getControllerMethod == null) return false;

                // Assembly.GetTypes can throw ReflectionTypeLoadException. That, like any failure
                // in this chain, lands in the catch below and returns false.
                var projectsControllerType = appType.Assembly.GetTypes()
                    .FirstOrDefault(type => string.Equals(type.Name, "ProjectsController", StringComparison.Ordinal));
                if (projectsControllerType == null) return false;

                var projectsController = getControllerMethod.MakeGenericMethod(projectsControllerType).Invoke(app, null);
                if (projectsController == null) return false;

                object project = GetPropertyOrFieldValue(projectsController, "CurrentProject");
                if (project == null)
                {
                    // Any IEnumerable is accepted. Only its first element is taken, and an empty
                    // sequence leaves project null.
                    var selectedProjects = GetPropertyOrFieldValue(projectsController, "SelectedProjects") as System.Collections.IEnumerable;
                    if (selectedProjects != null)
                    {
                        project = selectedProjects.Cast<object>().FirstOrDefault();
                    }
                }

                // SelectedProject and ActiveProject are extra fallbacks tried only after
                // CurrentProject and SelectedProjects found nothing.
                project = project
                          ?? GetPropertyOrFieldValue(projectsController, "SelectedProject")
                          ?? GetPropertyOrFieldValue(projectsController, "ActiveProject");
                if (project == null) return false;

                object projectInfo = null;
                // Only a parameterless GetProjectInfo is used. Without it, or when it returns
                // null, a ProjectInfo member is read instead.
                var getProjectInfoMethod = project.GetType().GetMethod("GetProjectInfo", Type.EmptyTypes);
                if (getProjectInfoMethod != null)
                {
                    projectInfo = getProjectInfoMethod.Invoke(project, null);
                }
                projectInfo = projectInfo ?? GetPropertyOrFieldValue(project, "ProjectInfo");
                if (projectInfo == null) return false;

                // A Name that is missing or not a string becomes empty and yields false. Unlike
                // the typed path, the name is not trimmed here.
                projectName = GetPropertyOrFieldValue(projectInfo, "Name") as string ?? string.Empty;
                return !string.IsNullOrWhiteSpace(projectName);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads an instance member, public or non-public, by name, trying a property first and
        /// then a field. A throwing getter falls through to the field lookup, and null is returned
        /// when neither yields a value.
        /// </summary>
        private static object GetPropertyOrFieldValue(object target, string memberName)
        {
            if (target == null || string.IsNullOrWhiteSpace(memberName))
            {
                return null;
            }

            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var property = target.GetType().GetProperty(memberName, flags);
            if (property != null)
            {
                try { return property.GetValue(target, null); } catch { }
            }

            var field = target.GetType().GetField(memberName, flags);
            if (field != null)
            {
                try { return field.GetValue(target); } catch { }
            }

            return null;
        }
    }
}
