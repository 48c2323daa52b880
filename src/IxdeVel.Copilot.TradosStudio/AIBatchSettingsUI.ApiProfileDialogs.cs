/*
 * Fills the settings page's API connection controls from a resolved API profile and tracks which
 * of those controls the user has changed by hand. It also runs modal dialogs for managing the
 * profile list. ApplyResolvedApiProfileToControls writes the key, base URL, model and timeout from
 * the runtime context into the controls, skipping any field whose override flag is set.
 * ApiConnectionControl_ValueChanged recomputes those flags by comparing the controls with the
 * context, then rewrites the summary labels. ShowApiProfileManagerDialog edits a clone of
 * _apiProfileConfig, using ShowApiProfileEditor for single profiles and the binding helpers to
 * replace a profile's binding rules, and copies the clone back only on OK after a change. The
 * prompt methods at the end swap tier prompts that match built-in text for the current built-in
 * value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Sdl.Core.Settings;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class AIBatchSettingsUI : AbstractSettingsPage
    {
        /// <summary>
        /// Returns without change when there is no context or no profile. A field is written only
        /// when its override flag is false and the context value is not blank, so a missing profile
        /// value keeps whatever the box already holds. Example: context ModelName "m1" with
        /// keepModelName false sets the box to "m1"; with keepModelName true the box keeps its
        /// text.
        /// </summary>
        private void ApplyResolvedApiProfileToControls(ApiProfileRuntimeContext context)
        {
            if (context == null || !context.HasProfile) return;
            // Each box's TextChanged recomputes the flags, so they are read once, before any box changes.
            bool keepApiKey = _apiProfileOverrideApiKey, keepBaseUrl = _apiProfileOverrideBaseUrl, keepModelName = _apiProfileOverrideModelName, keepRequestTimeout = _apiProfileOverrideRequestTimeout;
            if (!keepApiKey && !string.IsNullOrWhiteSpace(context.ApiKey))
            {
                txtApiKey.Text = context.ApiKey;
            }
            if (!keepBaseUrl && !string.IsNullOrWhiteSpace(context.BaseUrl))
            {
                txtBaseUrl.Text = context.BaseUrl;
            }
            if (!keepModelName && !string.IsNullOrWhiteSpace(context.ModelName))
            {
                txtModelName.Text = context.ModelName;
            }
            if (!keepRequestTimeout && context.RequestTimeoutSeconds.HasValue)
            {
                // The profile timeout is normalized, then clamped into the control's
                // Minimum..Maximum, because setting NumericUpDown.Value outside that range throws
                // ArgumentOutOfRangeException.
                int timeout = ApiProfileManager.NormalizeTimeout(context.RequestTimeoutSeconds.Value);
                numRequestTimeout.Value = ClampDecimal(timeout, numRequestTimeout.Minimum, numRequestTimeout.Maximum);
            }
        }
        /// <summary>
        /// Clears all four override flags; used when there is no profile to compare against, so no
        /// field counts as overridden.
        /// </summary>
        private void ResetApiProfileOverrideState()
        {
            _apiProfileOverrideApiKey = false;
            _apiProfileOverrideBaseUrl = false;
            _apiProfileOverrideModelName = false;
            _apiProfileOverrideRequestTimeout = false;
        }

        /// <summary>
        /// Shared handler for the connection controls. The flags must be recomputed before the
        /// labels are rebuilt, because the label summary reads them.
        /// </summary>
        private void ApiConnectionControl_ValueChanged(object sender, EventArgs e)
        {
            RefreshApiProfileOverrideStateFromCurrentUi();
            UpdateApiProfileContextLabels();
        }

        /// <summary>
        /// Each override flag becomes "the profile has a value for this field and the control
        /// differs from it". A field the profile leaves blank or null is never reported as an
        /// override.
        /// </summary>
        private void RefreshApiProfileOverrideStateFromCurrentUi()
        {
            if (_apiProfileRuntimeContext == null || !_apiProfileRuntimeContext.HasProfile)
            {
                ResetApiProfileOverrideState();
                return;
            }
            // Control text is trimmed before comparing, so leading or trailing spaces alone don't
            // count as an override; the profile values are compared as stored, untrimmed.
            string apiKey = txtApiKey.Text != null ? txtApiKey.Text.Trim() : "";
            string baseUrl = txtBaseUrl.Text != null ? txtBaseUrl.Text.Trim() : "";
            string model = txtModelName.Text != null ? txtModelName.Text.Trim() : "";
            _apiProfileOverrideApiKey = !string.IsNullOrWhiteSpace(_apiProfileRuntimeContext.ApiKey)
                && !string.Equals(apiKey, _apiProfileRuntimeContext.ApiKey, StringComparison.Ordinal);
            // A base URL that differs only in letter case is not an override, while the key and
            // model name above and below must match exactly.
            _apiProfileOverrideBaseUrl = !string.IsNullOrWhiteSpace(_apiProfileRuntimeContext.BaseUrl)
                && !string.Equals(baseUrl, _apiProfileRuntimeContext.BaseUrl, StringComparison.OrdinalIgnoreCase);
            _apiProfileOverrideModelName = !string.IsNullOrWhiteSpace(_apiProfileRuntimeContext.ModelName)
                && !string.Equals(model, _apiProfileRuntimeContext.ModelName, StringComparison.Ordinal);
            // The control's value is truncated to int and compared with the normalized profile
            // timeout, the same value ApplyResolvedApiProfileToControls computes before clamping.
            _apiProfileOverrideRequestTimeout = _apiProfileRuntimeContext.RequestTimeoutSeconds.HasValue
                && ((int)numRequestTimeout.Value != ApiProfileManager.NormalizeTimeout(_apiProfileRuntimeContext.RequestTimeoutSeconds.Value));
        }

        /// <summary>
        /// Returns early when either main label is null; the rule label is optional and filled only
        /// when it exists. Missing profile name, id, project or rule show as "N/A" through
        /// FormatApiProfileLabelValue, and an empty selection source shows as "Auto".
        /// </summary>
        private void UpdateApiProfileContextLabels()
        {
            if (lblApiProfileSource == null || lblApiProfileContext == null) return;
            string source = string.IsNullOrWhiteSpace(_apiProfileSelectionSource) ? "Auto" : _apiProfileSelectionSource;
            string profileName = _apiProfileRuntimeContext != null ? _apiProfileRuntimeContext.ProfileName : null;
            string profileId = _apiProfileRuntimeContext != null ? _apiProfileRuntimeContext.ProfileId : null;
            // The last placeholder takes the override summary, e.g. "ApiKey/Model" when just those
            // two flags are set.
            lblApiProfileSource.Text = string.Format(Localize("Selection: {0} | Profile: {1} | Id: {2} | Manual Override: {3}", "选择方式：{0} | Profile：{1} | Id：{2} | 手动覆盖：{3}"), source, FormatApiProfileLabelValue(profileName), FormatApiProfileLabelValue(profileId), BuildApiProfileOverrideSummaryForUi());
            string projectLabel = FormatApiProfileLabelValue(_currentProjectName);
            lblApiProfileContext.Text = string.Format(Localize("Project Context: Project={0}", "项目上下文：Project={0}"), projectLabel);
            if (lblApiProfileRule != null)
            {
                string matchedRule = _apiProfileRuntimeContext != null ? _apiProfileRuntimeContext.MatchedRule : null;
                lblApiProfileRule.Text = string.Format(Localize("Matched Rule: {0}", "匹配命中规则：{0}"), FormatApiProfileLabelValue(matchedRule));
            }
        }

        /// <summary>
        /// Trims non-blank values; null, empty or whitespace-only values become "N/A".
        /// </summary>
        private static string FormatApiProfileLabelValue(string value)
        {
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            return "N/A";
        }

        /// <summary>
        /// Joins the names of the set override flags with "/" in the fixed order ApiKey, BaseUrl,
        /// Model, Timeout. With no flag set it returns the localized "None" text. Example: base URL
        /// and timeout flags set gives "BaseUrl/Timeout".
        /// </summary>
        private string BuildApiProfileOverrideSummaryForUi()
        {
            List<string> parts = new List<string>();
            if (_apiProfileOverrideApiKey) parts.Add("ApiKey");
            if (_apiProfileOverrideBaseUrl) parts.Add("BaseUrl");
            if (_apiProfileOverrideModelName) parts.Add("Model");
            if (_apiProfileOverrideRequestTimeout) parts.Add("Timeout");
            if (parts.Count == 0) return Localize("None", "无");
            return string.Join("/", parts);
        }

        /// <summary>
        /// All edits go to workingConfig, a clone, so Cancel or closing the dialog discards them.
        /// Returns true and replaces _apiProfileConfig with a fresh clone only when the dialog ends
        /// with OK and at least one add, edit, delete or import went through; export alone does not
        /// set changed.
        /// </summary>
        private bool ShowApiProfileManagerDialog()
        {
            // Captured and set by the button handlers below, and read once the dialog has closed.
            bool changed = false;
            ApiProfileConfig workingConfig = ApiProfileManager.Clone(_apiProfileConfig);

            using (Form dialog = new Form())
            {
                dialog.Text = Localize("API Profile Manager", "API Profile 管理");
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.ClientSize = new Size(760, 420);

                // Holds ApiProfileComboItem entries; the Edit and Delete handlers read the
                // selected item's Profile back from them.
                ListBox listBox = new ListBox
                {
                    Location = new Point(16, 16),
                    Size = new Size(560, 330)
                };
                dialog.Controls.Add(listBox);

                Button btnAdd = new Button { Text = Localize("Add", "新增"), Location = new Point(600, 16), Size = new Size(140, 28) };
                Button btnEdit = new Button { Text = Localize("Edit", "编辑"), Location = new Point(600, 54), Size = new Size(140, 28) };
                Button btnDelete = new Button { Text = Localize("Delete", "删除"), Location = new Point(600, 92), Size = new Size(140, 28) };
                Button btnImport = new Button { Text = Localize("Import...", "导入..."), Location = new Point(600, 130), Size = new Size(140, 28) };
                Button btnExport = new Button { Text = Localize("Export...", "导出..."), Location = new Point(600, 168), Size = new Size(140, 28) };
                Button btnOk = new Button { Text = Localize("OK", "确定"), Location = new Point(600, 318), Size = new Size(65, 28), DialogResult = DialogResult.OK };
                Button btnCancel = new Button { Text = Localize("Cancel", "取消"), Location = new Point(675, 318), Size = new Size(65, 28), DialogResult = DialogResult.Cancel };

                dialog.Controls.Add(btnAdd);
                dialog.Controls.Add(btnEdit);
                dialog.Controls.Add(btnDelete);
                dialog.Controls.Add(btnImport);
                dialog.Controls.Add(btnExport);
                dialog.Controls.Add(btnOk);
                dialog.Controls.Add(btnCancel);
                // With these set, Enter and Esc close the dialog through the buttons, whose
                // DialogResult values become the dialog's result.
                dialog.AcceptButton = btnOk;
                dialog.CancelButton = btnCancel;

                // Rebuilds the list from workingConfig, skipping null entries and sorting by name
                // without regard to case, with a null name sorted as "". Each line shows name,
                // model and the binding's keywords, or "N/A" when there is no rule or no keyword.
                // The delegate reads the captured workingConfig each time, so it also shows a
                // config that import has replaced.
                Action refreshList = delegate
                {
                    listBox.Items.Clear();
                    foreach (ApiProfile p in (workingConfig.Profiles ?? new List<ApiProfile>()).Where(delegate (ApiProfile item) { return item != null; }).OrderBy(delegate (ApiProfile item) { return item.Name ?? ""; }, StringComparer.OrdinalIgnoreCase))
                    {
                        ApiProfileBindingRule binding = FindApiBindingRule(workingConfig, p.ProfileId);
                        string keywords = binding == null || binding.ProjectKeywords == null || binding.ProjectKeywords.Count == 0 ? "N/A" : string.Join(", ", binding.ProjectKeywords);
                        listBox.Items.Add(new ApiProfileComboItem
                        {
                            Profile = p,
                            DisplayText = p.Name + " | " + p.ModelName + " | KW=" + keywords
                        });
                    }
                    // Items.Clear leaves nothing selected, so each refresh ends with the first
                    // item selected when the list is not empty.
                    if (listBox.Items.Count > 0 && listBox.SelectedIndex < 0)
                    {
                        listBox.SelectedIndex = 0;
                    }
                };
                refreshList();

                // Adds the editor's draft and stores its binding. When the editor returns no
                // binding because no keywords were entered, UpsertApiBinding only removes any rule
                // under the new id.
                btnAdd.Click += delegate
                {
                    ApiProfile draft;
                    ApiProfileBindingRule draftBinding;
                    if (!ShowApiProfileEditor(null, null, workingConfig, out draft, out draftBinding)) return;

                    workingConfig.Profiles.Add(draft);
                    UpsertApiBinding(workingConfig, draft.ProfileId, draftBinding);
                    changed = true;
                    refreshList();
                };

                btnEdit.Click += delegate
                {
                    ApiProfileComboItem item = listBox.SelectedItem as ApiProfileComboItem;
                    ApiProfile existingProfile = item != null ? item.Profile : null;
                    if (existingProfile == null)
                    {
                        MessageBox.Show(Localize("Please select a profile first.", "请先选择一个 Profile。"), Localize("Notice", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    // The list box is sorted by name and its order differs from Profiles, so the
                    // position is found by ProfileId, ignoring case, instead of being taken from
                    // SelectedIndex.
                    int existingIndex = workingConfig.Profiles.FindIndex(delegate (ApiProfile p) { return p != null && string.Equals(p.ProfileId ?? "", existingProfile.ProfileId ?? "", StringComparison.OrdinalIgnoreCase); });
                    if (existingIndex < 0)
                    {
                        MessageBox.Show(Localize("Profile not found. Refresh and try again.", "未找到对应 Profile，请刷新后重试。"), Localize("Notice", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    ApiProfileBindingRule binding = FindApiBindingRule(workingConfig, existingProfile.ProfileId);
                    ApiProfile edited;
                    ApiProfileBindingRule editedBinding;
                    if (!ShowApiProfileEditor(existingProfile, binding, workingConfig, out edited, out editedBinding)) return;

                    // Replaces the entry in place, keeping its position, and swaps the rules found
                    // under the old id for the edited binding, or drops them when the editor
                    // returned none.
                    workingConfig.Profiles[existingIndex] = edited;
                    UpsertApiBinding(workingConfig, existingProfile.ProfileId, editedBinding);
                    changed = true;
                    refreshList();
                };

                btnDelete.Click += delegate
                {
                    ApiProfileComboItem item = listBox.SelectedItem as ApiProfileComboItem;
                    ApiProfile profile = item != null ? item.Profile : null;
                    if (profile == null)
                    {
                        MessageBox.Show(Localize("Please select a profile first.", "请先选择一个 Profile。"), Localize("Notice", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    // The question is assembled from two localized pieces placed around the
                    // profile name.
                    DialogResult confirm = MessageBox.Show(Localize("Delete profile \"", "确认删除 Profile \"") + profile.Name + Localize("\"?", "\" 吗？"), Localize("Confirm Deletion", "确认删除"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (confirm != DialogResult.Yes) return;
                    // Removes every profile with the same ProfileId in any letter case, not only
                    // the selected object, and then the binding rules under that id.
                    workingConfig.Profiles.RemoveAll(delegate (ApiProfile p) { return p != null && string.Equals(p.ProfileId ?? "", profile.ProfileId ?? "", StringComparison.OrdinalIgnoreCase); });
                    RemoveApiBinding(workingConfig, profile.ProfileId);
                    changed = true;
                    refreshList();
                };

                // On failure, TryImportFrom's error text is shown and nothing changes. Cancelling
                // the mode dialog also leaves workingConfig untouched. Incremental mode merges the
                // imported profiles into the working config; the other mode replaces it with a
                // clone of the imported config.
                btnImport.Click += delegate
                {
                    using (OpenFileDialog ofd = new OpenFileDialog())
                    {
                        ofd.Filter = "JSON Files (*.json)|*.json|All Files (*.*)|*.*";
                        ofd.Title = Localize("Import api_profiles.json", "导入 api_profiles.json");
                        if (ofd.ShowDialog(dialog) != DialogResult.OK) return;
                        ApiProfileConfig imported;
                        string error;
                        if (!ApiProfileManager.TryImportFrom(ofd.FileName, out imported, out error))
                        {
                            MessageBox.Show(Localize("Import failed: ", "导入失败：") + error, Localize("Import Failed", "导入失败"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        ImportApplyMode mode;
                        if (!ShowImportModeDialog(out mode)) return;
                        if (mode == ImportApplyMode.IncrementalMerge) workingConfig = ApiProfileManager.MergeIncremental(workingConfig, imported);
                        else workingConfig = ApiProfileManager.Clone(imported);
                        changed = true;
                        refreshList();
                    }
                };

                // Export writes workingConfig, including the unsaved edits made in this dialog,
                // not _apiProfileConfig. It does not set changed.
                btnExport.Click += delegate
                {
                    using (SaveFileDialog sfd = new SaveFileDialog())
                    {
                        sfd.Filter = "JSON Files (*.json)|*.json|All Files (*.*)|*.*";
                        sfd.Title = Localize("Export api_profiles.json", "导出 api_profiles.json");
                        sfd.FileName = "api_profiles.export.json";
                        if (sfd.ShowDialog(dialog) != DialogResult.OK) return;
                        string error;
                        if (!ApiProfileManager.TryExportTo(workingConfig, sfd.FileName, out error))
                        {
                            MessageBox.Show(Localize("Export failed: ", "导出失败：") + error, Localize("Export Failed", "导出失败"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        MessageBox.Show(Localize("Export succeeded.", "导出成功。"), Localize("Done", "完成"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                };

                // changed is checked so that pressing OK without any edit returns false and keeps
                // the existing config object.
                if (dialog.ShowDialog(_control) == DialogResult.OK && changed)
                {
                    _apiProfileConfig = ApiProfileManager.Clone(workingConfig);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Passing null as existingProfile opens the editor in add mode with a generated ProfileId.
        /// The OK handler validates the input and builds new objects, leaving the existing profile
        /// unmodified. Returns true only when OK produced a profile. Otherwise both out values stay
        /// null; bindingRule is also null when no keywords were entered.
        /// </summary>
        private bool ShowApiProfileEditor(ApiProfile existingProfile, ApiProfileBindingRule existingBinding, ApiProfileConfig currentConfig, out ApiProfile profile, out ApiProfileBindingRule bindingRule)
        {
            profile = null;
            bindingRule = null;
            ApiProfile editedProfile = null;
            ApiProfileBindingRule editedBinding = null;

            using (Form dialog = new Form())
            {
                dialog.Text = existingProfile == null ? Localize("Add API Profile", "新增 API Profile") : Localize("Edit API Profile", "编辑 API Profile");
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.ClientSize = new Size(760, 520);

                int labelLeft = 16;
                int inputLeft = 130;
                int inputWidth = 600;
                // y is the top of the next row and is captured by the helper delegates. addLabel
                // does not move it, while the text box helpers advance it after adding their
                // control, so each label must be added before its box to share the row.
                int y = 16;

                Action<string> addLabel = delegate (string text)
                {
                    Label lbl = new Label { Text = text, Location = new Point(labelLeft, y + 3), Size = new Size(110, 20) };
                    dialog.Controls.Add(lbl);
                };
                Func<TextBox> addTextBox = delegate
                {
                    TextBox tb = new TextBox { Location = new Point(inputLeft, y), Size = new Size(inputWidth, 20) };
                    dialog.Controls.Add(tb);
                    y += 30;
                    return tb;
                };
                Func<int, TextBox> addMultilineTextBox = delegate (int height)
                {
                    TextBox tb = new TextBox { Location = new Point(inputLeft, y), Size = new Size(inputWidth, height), Multiline = true, ScrollBars = ScrollBars.Vertical };
                    dialog.Controls.Add(tb);
                    y += height + 10;
                    return tb;
                };

                addLabel("ProfileId");
                TextBox txtProfileId = addTextBox();
                // Read-only: the id comes from the existing profile or from GenerateApiProfileId.
                txtProfileId.ReadOnly = true;
                txtProfileId.TabStop = false;

                addLabel("Name*");
                TextBox txtName = addTextBox();

                addLabel("BaseUrl*");
                TextBox txtBaseUrlEditor = addTextBox();

                addLabel("Model*");
                TextBox txtModelEditor = addTextBox();

                addLabel(Localize("Model API key", "模型 API Key"));
                TextBox txtApiKeyEditor = addTextBox();
                // Masks the key with the system password character.
                txtApiKeyEditor.UseSystemPasswordChar = true;

                addLabel(Localize("Timeout (s)", "超时(秒)"));
                // Range 10 to 600 seconds, default 30, step 10. A stored profile timeout is
                // normalized and clamped into this range when the editor loads.
                NumericUpDown numTimeoutEditor = new NumericUpDown
                {
                    Location = new Point(inputLeft, y),
                    Size = new Size(120, 20),
                    Minimum = 10,
                    Maximum = 600,
                    Value = 30,
                    Increment = 10
                };
                dialog.Controls.Add(numTimeoutEditor);
                y += 30;

                addLabel(Localize("Project Keywords", "项目关键字"));
                TextBox txtProjectKeywords = addMultilineTextBox(70);

                CheckBox chkProfileEnabled = new CheckBox
                {
                    Text = Localize("Enable this profile", "启用该 Profile"),
                    Location = new Point(inputLeft, y),
                    Size = new Size(180, 20),
                    Checked = existingProfile == null ? true : existingProfile.IsEnabled
                };
                dialog.Controls.Add(chkProfileEnabled);

                // Both checkboxes start checked for a new profile or when there is no existing
                // binding.
                CheckBox chkBindingEnabled = new CheckBox
                {
                    Text = Localize("Enable auto-match rule", "启用自动匹配规则"),
                    Location = new Point(inputLeft + 190, y),
                    Size = new Size(180, 20),
                    Checked = existingBinding == null ? true : existingBinding.IsEnabled
                };
                dialog.Controls.Add(chkBindingEnabled);

                Button btnOk = new Button { Text = Localize("OK", "确定"), Location = new Point(560, 480), Size = new Size(80, 28), DialogResult = DialogResult.OK };
                Button btnCancel = new Button { Text = Localize("Cancel", "取消"), Location = new Point(650, 480), Size = new Size(80, 28), DialogResult = DialogResult.Cancel };
                dialog.Controls.Add(btnOk);
                dialog.Controls.Add(btnCancel);
                dialog.AcceptButton = btnOk;
                dialog.CancelButton = btnCancel;

                if (existingProfile != null)
                {
                    txtProfileId.Text = existingProfile.ProfileId ?? "";
                    txtName.Text = existingProfile.Name ?? "";
                    txtBaseUrlEditor.Text = existingProfile.BaseUrl ?? "";
                    txtModelEditor.Text = existingProfile.ModelName ?? "";
                    txtApiKeyEditor.Text = existingProfile.ApiKey ?? "";
                    if (existingProfile.RequestTimeoutSeconds.HasValue)
                    {
                        int timeout = ApiProfileManager.NormalizeTimeout(existingProfile.RequestTimeoutSeconds.Value);
                        numTimeoutEditor.Value = ClampDecimal(timeout, numTimeoutEditor.Minimum, numTimeoutEditor.Maximum);
                    }
                }
                else
                {
                    txtProfileId.Text = GenerateApiProfileId(currentConfig);
                }

                if (existingBinding != null)
                {
                    // Keywords are shown one per line; ParseMultilineItems reads them back when OK
                    // is pressed.
                    txtProjectKeywords.Text = string.Join(Environment.NewLine, existingBinding.ProjectKeywords ?? new List<string>());
                }

                // Runs before the dialog closes. On failed validation it sets dialog.DialogResult
                // to None, which keeps the form open, so editedProfile stays null until an OK
                // press passes validation.
                btnOk.Click += delegate
                {
                    string profileId = (txtProfileId.Text ?? "").Trim();
                    string name = (txtName.Text ?? "").Trim();
                    string baseUrl = (txtBaseUrlEditor.Text ?? "").Trim();
                    string model = (txtModelEditor.Text ?? "").Trim();

                    // A blank id, e.g. when an edited profile had no ProfileId, is replaced by a
                    // newly generated one, and the box is updated to show it.
                    if (string.IsNullOrWhiteSpace(profileId))
                    {
                        profileId = GenerateApiProfileId(currentConfig);
                        txtProfileId.Text = profileId;
                    }

                    if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(model))
                    {
                        MessageBox.Show(Localize("Name, BaseUrl, and Model are required.", "Name、BaseUrl、Model 为必填项。"), Localize("Validation Failed", "验证失败"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        dialog.DialogResult = DialogResult.None;
                        return;
                    }

                    // The duplicate check skips the profile being edited, compared by reference,
                    // so keeping its own id is allowed; any other profile with the same id in any
                    // letter case blocks the save.
                    bool profileExists = ((currentConfig != null ? currentConfig.Profiles : null) ?? new List<ApiProfile>()).Any(delegate (ApiProfile item) { return item != null && item != existingProfile && string.Equals(item.ProfileId ?? "", profileId, StringComparison.OrdinalIgnoreCase); });
                    if (profileExists)
                    {
                        MessageBox.Show(Localize("ProfileId already exists. Use another value.", "ProfileId 已存在，请使用其他值。"), Localize("Validation Failed", "验证失败"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        dialog.DialogResult = DialogResult.None;
                        return;
                    }

                    // The timeout is passed through NormalizeTimeout again even though the control
                    // already limits it to 10..600.
                    int timeout = ApiProfileManager.NormalizeTimeout((int)numTimeoutEditor.Value);
                    editedProfile = new ApiProfile
                    {
                        ProfileId = profileId,
                        Name = name,
                        BaseUrl = baseUrl,
                        ModelName = model,
                        ApiKey = (txtApiKeyEditor.Text ?? "").Trim(),
                        RequestTimeoutSeconds = timeout,
                        IsEnabled = chkProfileEnabled.Checked
                    };

                    // No keywords means no binding rule, so the enable-rule checkbox has no effect
                    // in that case.
                    List<string> keywords = ParseMultilineItems(txtProjectKeywords.Text);
                    if (keywords.Count > 0)
                    {
                        editedBinding = new ApiProfileBindingRule
                        {
                            ProfileId = profileId,
                            ProjectKeywords = keywords,
                            IsEnabled = chkBindingEnabled.Checked
                        };
                    }
                };

                // editedProfile is checked as well as the result, since only the OK handler's
                // success path assigns it.
                if (dialog.ShowDialog(_control) == DialogResult.OK && editedProfile != null)
                {
                    profile = editedProfile;
                    bindingRule = editedBinding;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Collects the existing trimmed ids into a case-insensitive set. It then tries up to eight
        /// ids made of "api-", the UTC time to the second as 14 digits, "-" and the first six hex
        /// characters of a new GUID. If all eight are taken, it returns "api-" plus a full
        /// 32-character GUID without checking the set.
        /// </summary>
        private static string GenerateApiProfileId(ApiProfileConfig config)
        {
            HashSet<string> existing = new HashSet<string>(
                ((config != null ? config.Profiles : null) ?? new List<ApiProfile>()).Where(delegate (ApiProfile item)
                {
                    return item != null && !string.IsNullOrWhiteSpace(item.ProfileId);
                }).Select(delegate (ApiProfile item)
                {
                    return item.ProfileId.Trim();
                }),
                StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < 8; i++)
            {
                string suffix = Guid.NewGuid().ToString("N").Substring(0, 6);
                string candidate = string.Format("api-{0:yyyyMMddHHmmss}-{1}", DateTime.UtcNow, suffix);
                if (!existing.Contains(candidate)) return candidate;
            }
            return "api-" + Guid.NewGuid().ToString("N");
        }

        private static ApiProfileBindingRule FindApiBindingRule(ApiProfileConfig config, string profileId)
        {
            // Returns null for a null config, a blank id or missing bindings; otherwise it returns
            // the first rule whose id matches, ignoring case.
            if (config == null || string.IsNullOrWhiteSpace(profileId) || config.Bindings == null) return null;
            return config.Bindings.FirstOrDefault(delegate (ApiProfileBindingRule rule)
            {
                return rule != null && string.Equals(rule.ProfileId ?? "", profileId, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Every rule under the old id is removed first, even when newBinding is null, so a null
        /// newBinding deletes the rules and a changed binding never leaves an old rule behind.
        /// </summary>
        private static void UpsertApiBinding(ApiProfileConfig config, string oldProfileId, ApiProfileBindingRule newBinding)
        {
            RemoveApiBinding(config, oldProfileId);
            if (config == null || newBinding == null) return;
            if (config.Bindings == null) config.Bindings = new List<ApiProfileBindingRule>();
            config.Bindings.Add(newBinding);
        }

        private static void RemoveApiBinding(ApiProfileConfig config, string profileId)
        {
            if (config == null || config.Bindings == null || string.IsNullOrWhiteSpace(profileId)) return;
            // Rebuilds the list without the rules whose id matches, ignoring case. The second
            // filter also drops null entries, which the first one keeps.
            config.Bindings = config.Bindings.Where(delegate (ApiProfileBindingRule rule)
            {
                return rule == null || !string.Equals(rule.ProfileId ?? "", profileId, StringComparison.OrdinalIgnoreCase);
            }).Where(delegate (ApiProfileBindingRule rule) { return rule != null; }).ToList();
        }

        /// <summary>
        /// Runs NormalizeOnePromptV2 on each of the three tier prompt boxes and writes a box only
        /// when the result differs from its text. Returns whether any box was rewritten. Each tier
        /// pairs its Simplified...UserPrompt replacement with a short built-in text in Chinese,
        /// used as a second match.
        /// </summary>
        private bool NormalizeLegacyTierPromptsV2()
        {
            bool changed = false;
            string nt1 = NormalizeOnePromptV2(txtPromptTier1.Text, SimplifiedTier1UserPrompt, "保守审校。默认不改；仅修正数字、单位、日期、否定、标签、专名、药名、关键术语或关键信息的无歧义硬伤。");
            if (!string.Equals(txtPromptTier1.Text, nt1, StringComparison.Ordinal)) { txtPromptTier1.Text = nt1; changed = true; }
            string nt2 = NormalizeOnePromptV2(txtPromptTier2.Text, SimplifiedTier2UserPrompt, "差异修订。先定位源文差异，只改差异对应片段和明显错误；允许局部顺句，但不得整句重写。");
            if (!string.Equals(txtPromptTier2.Text, nt2, StringComparison.Ordinal)) { txtPromptTier2.Text = nt2; changed = true; }
            string nt3 = NormalizeOnePromptV2(txtPromptTier3.Text, SimplifiedTier3UserPrompt, "完整润色。在忠实原文、保留数字/标签/专名/术语一致性的前提下，输出自然专业译文。");
            if (!string.Equals(txtPromptTier3.Text, nt3, StringComparison.Ordinal)) { txtPromptTier3.Text = nt3; changed = true; }
            return changed;
        }

        /// <summary>
        /// null becomes the replacement. Whitespace-only text becomes empty, so a cleared prompt
        /// stays cleared. Text recognized as a built-in prompt becomes the replacement, and
        /// anything else is returned trimmed, so a custom prompt with surrounding spaces still
        /// counts as changed in the caller.
        /// </summary>
        private static string NormalizeOnePromptV2(string currentValue, string replacement, string shortChineseBuiltIn)
        {
            if (currentValue == null) return replacement;
            string trimmed = currentValue.Trim();
            if (trimmed.Length == 0) return string.Empty;
            if (LooksLikeBuiltInTierPromptV2(trimmed, replacement, shortChineseBuiltIn)) return replacement;
            return trimmed;
        }

        /// <summary>
        /// A prompt counts as built-in when, after NormalizePromptForComparisonV2, it equals the
        /// replacement or the short text ignoring case. It also counts when it contains
        /// "{TargetLang}", "[#TAG" and the markers "1.", "2." and "3.", so a custom prompt with all
        /// of these markers is replaced as well.
        /// </summary>
        private static bool LooksLikeBuiltInTierPromptV2(string candidate, string replacement, string shortChineseBuiltIn)
        {
            if (string.Equals(NormalizePromptForComparisonV2(candidate), NormalizePromptForComparisonV2(replacement), StringComparison.OrdinalIgnoreCase)
                || string.Equals(NormalizePromptForComparisonV2(candidate), NormalizePromptForComparisonV2(shortChineseBuiltIn), StringComparison.OrdinalIgnoreCase)) return true;
            return candidate.IndexOf("{TargetLang}", StringComparison.OrdinalIgnoreCase) >= 0
                && candidate.IndexOf("[#TAG", StringComparison.OrdinalIgnoreCase) >= 0
                && candidate.Contains("1.") && candidate.Contains("2.") && candidate.Contains("3.");
        }

        /// <summary>
        /// Removes CR, LF and ASCII spaces and maps the full-width comma, full stop, semicolon and
        /// colon to their ASCII forms, so line breaks, spacing and punctuation width don't affect
        /// the comparison.
        /// </summary>
        private static string NormalizePromptForComparisonV2(string value)
        {
            return (value ?? string.Empty).Trim().Replace("\r", string.Empty).Replace("\n", string.Empty).Replace(" ", string.Empty).Replace("，", ",").Replace("。", ".").Replace("；", ";").Replace("：", ":");
        }
    }
}
