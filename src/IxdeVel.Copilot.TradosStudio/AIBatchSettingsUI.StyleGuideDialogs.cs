/*
 * Runs modal WinForms dialogs that let the user manage style guide profiles and their
 * project-keyword bindings, and drives the API profile combo box on the settings page. The manager
 * dialog edits a clone of `_styleGuideConfig`, hands add and edit to the profile editor, and
 * copies the clone back only when OK is pressed after a change. Helper methods parse multiline
 * fields, generate ClientIds, and find, replace or remove bindings, matching ClientIds
 * case-insensitively. The API profile methods share `_apiProfileConfig`,
 * `_apiProfileSelectionSource`, `_persistedApiProfileId` and `_apiProfileRuntimeContext`.
 * Programmatic combo changes set `_isInternalApiProfileSelectionChange` so that the
 * SelectedIndexChanged handler ignores them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Sdl.Core.Settings;
using IxdeVel.Copilot;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class AIBatchSettingsUI : AbstractSettingsPage
    {
        /// <summary>
        /// Returns true only when the user closes with OK after at least one add, edit, delete or
        /// import; in that case `_styleGuideConfig` is replaced. Cancel, or OK with no change,
        /// leaves the stored configuration as it was and returns false.
        /// </summary>
        private bool ShowStyleGuideManagerDialog()
        {
            // The button lambdas capture and set this flag. Export does not set it, because
            // writing a file does not alter the configuration.
            bool changed = false;
            // Every edit goes to this copy rather than to `_styleGuideConfig`, so closing with
            // Cancel has nothing to undo.
            StyleGuideConfig workingConfig = StyleGuideManager.Clone(_styleGuideConfig);

            using (Form dialog = new Form())
            {
                dialog.Text = Localize("Style Guide Manager", "客户风格指南管理");
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.ClientSize = new Size(760, 420);

                ListBox listBox = new ListBox
                {
                    Location = new Point(12, 12),
                    Size = new Size(560, 360)
                };
                dialog.Controls.Add(listBox);

                // The list is rebuilt from whatever `workingConfig` refers to when the list is
                // refreshed, so it also shows the new object after an import reassigns the
                // variable. A null Profiles list shows as empty. Each item keeps a reference to
                // its profile, and Edit and Delete read that reference back.
                Action refreshList = () =>
                {
                    listBox.Items.Clear();
                    var ordered = (workingConfig.Profiles ?? new List<StyleGuideProfile>())
                        .OrderBy(item => item.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    foreach (var profile in ordered)
                    {
                        string enabledText = profile.IsEnabled ? "Enabled" : "Disabled";
                        // Blank or whitespace versions show as N/A and others are trimmed. For
                        // example, a version of " 2.1 " is listed as "Version=2.1".
                        string versionText = string.IsNullOrWhiteSpace(profile.Version)
                            ? "N/A"
                            : profile.Version.Trim();
                        listBox.Items.Add(new StyleGuideComboItem
                        {
                            Profile = profile,
                            DisplayText = profile.Name + " | ClientId=" + profile.ClientId + " | Version=" + versionText + " | " + enabledText
                        });
                    }
                };

                refreshList();

                Button btnAdd = new Button
                {
                    Text = Localize("Add", "新增"),
                    Location = new Point(590, 20),
                    Size = new Size(150, 28)
                };
                Button btnEdit = new Button
                {
                    Text = Localize("Edit", "编辑"),
                    Location = new Point(590, 58),
                    Size = new Size(150, 28)
                };
                Button btnDelete = new Button
                {
                    Text = Localize("Delete", "删除"),
                    Location = new Point(590, 96),
                    Size = new Size(150, 28)
                };
                Button btnImport = new Button
                {
                    Text = Localize("Import...", "导入..."),
                    Location = new Point(590, 134),
                    Size = new Size(150, 28)
                };
                Button btnExport = new Button
                {
                    Text = Localize("Export...", "导出..."),
                    Location = new Point(590, 172),
                    Size = new Size(150, 28)
                };
                // Setting DialogResult on OK and Cancel makes either button close the modal form
                // with that result, without a Click handler.
                Button btnOk = new Button
                {
                    Text = Localize("OK", "确定"),
                    Location = new Point(590, 306),
                    Size = new Size(150, 28),
                    DialogResult = DialogResult.OK
                };
                Button btnCancel = new Button
                {
                    Text = Localize("Cancel", "取消"),
                    Location = new Point(590, 344),
                    Size = new Size(150, 28),
                    DialogResult = DialogResult.Cancel
                };

                dialog.Controls.Add(btnAdd);
                dialog.Controls.Add(btnEdit);
                dialog.Controls.Add(btnDelete);
                dialog.Controls.Add(btnImport);
                dialog.Controls.Add(btnExport);
                dialog.Controls.Add(btnOk);
                dialog.Controls.Add(btnCancel);
                dialog.AcceptButton = btnOk;
                dialog.CancelButton = btnCancel;

                // Passing a null profile and binding puts the editor in add mode, where it
                // generates a fresh ClientId. If no keywords were entered the binding comes back
                // null, and the upsert then only removes any binding that already has this
                // ClientId.
                btnAdd.Click += (sender, e) =>
                {
                    StyleGuideProfile profile;
                    StyleGuideBindingRule binding;
                    if (!ShowStyleGuideProfileEditor(null, null, workingConfig, out profile, out binding))
                    {
                        return;
                    }

                    workingConfig.Profiles.Add(profile);
                    UpsertStyleGuideBinding(workingConfig, profile.ClientId, binding);
                    changed = true;
                    refreshList();
                };

                btnEdit.Click += (sender, e) =>
                {
                    // The item's profile is the same object held in `workingConfig.Profiles`,
                    // because `refreshList` builds each item from that list.
                    var item = listBox.SelectedItem as StyleGuideComboItem;
                    StyleGuideProfile existingProfile = item?.Profile;
                    if (existingProfile == null)
                    {
                        MessageBox.Show(Localize("Please select a profile first.", "请先选择一个 Profile。"), Localize("Notice", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // The profile is found by ClientId, compared case-insensitively, rather than
                    // by reference. An index of -1 means no profile in the current working
                    // configuration has that id any longer.
                    int index = workingConfig.Profiles.FindIndex(
                        candidate => candidate != null &&
                                     string.Equals(candidate.ClientId ?? "", existingProfile.ClientId ?? "", StringComparison.OrdinalIgnoreCase));
                    if (index < 0)
                    {
                        MessageBox.Show(Localize("Profile not found. Refresh and try again.", "未找到对应 Profile，请刷新后重试。"), Localize("Notice", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // The existing binding is passed in only so that its keywords can prefill the
                    // editor. The editor returns a new binding, or null, and never changes this
                    // one.
                    StyleGuideBindingRule existingBinding = FindBindingRule(workingConfig, existingProfile.ClientId);
                    StyleGuideProfile editedProfile;
                    StyleGuideBindingRule editedBinding;
                    if (!ShowStyleGuideProfileEditor(existingProfile, existingBinding, workingConfig, out editedProfile, out editedBinding))
                    {
                        return;
                    }

                    // The editor returns a new profile object, which replaces the old one at the
                    // same position. The ClientId box is read-only, so the id normally stays the
                    // same. The upsert removes the binding stored under the original ClientId and
                    // adds the edited binding, if there is one. Clearing every keyword therefore
                    // removes the profile's binding.
                    workingConfig.Profiles[index] = editedProfile;
                    UpsertStyleGuideBinding(
                        workingConfig,
                        existingProfile.ClientId,
                        editedBinding);
                    changed = true;
                    refreshList();
                };

                btnDelete.Click += (sender, e) =>
                {
                    var item = listBox.SelectedItem as StyleGuideComboItem;
                    StyleGuideProfile profile = item?.Profile;
                    if (profile == null)
                    {
                        MessageBox.Show(Localize("Please select a profile first.", "请先选择一个 Profile。"), Localize("Notice", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    DialogResult confirm = MessageBox.Show(
                        Localize("Delete profile \"", "确认删除 Profile \"") + profile.Name + Localize("\"?", "\" 吗？"),
                        Localize("Confirm Deletion", "确认删除"),
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning);
                    if (confirm != DialogResult.Yes)
                    {
                        return;
                    }

                    // Every profile whose ClientId matches case-insensitively is removed, not only
                    // the selected object. Its binding is then dropped as well, so no binding is
                    // left pointing at a missing profile.
                    workingConfig.Profiles.RemoveAll(
                        candidate => candidate != null &&
                                     string.Equals(candidate.ClientId ?? "", profile.ClientId ?? "", StringComparison.OrdinalIgnoreCase));
                    RemoveStyleGuideBinding(workingConfig, profile.ClientId);
                    changed = true;
                    refreshList();
                };

                btnImport.Click += (sender, e) =>
                {
                    using (OpenFileDialog openDialog = new OpenFileDialog())
                    {
                        openDialog.Filter = "JSON Files (*.json)|*.json|All Files (*.*)|*.*";
                        openDialog.Title = Localize("Import style_guides.json", "导入 style_guides.json");
                        if (openDialog.ShowDialog(dialog) != DialogResult.OK)
                        {
                            return;
                        }

                        StyleGuideConfig importedConfig;
                        string importError;
                        // On failure, only the message from `TryImportFrom` is shown and the
                        // working configuration is left as it was.
                        if (!StyleGuideManager.TryImportFrom(openDialog.FileName, out importedConfig, out importError))
                        {
                            MessageBox.Show(Localize("Import failed: ", "导入失败：") + importError, Localize("Import Failed", "导入失败"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }

                        ImportApplyMode importMode;
                        // The mode is asked for only after a successful read, so cancelling the
                        // mode dialog discards the imported data and changes nothing.
                        if (!ShowImportModeDialog(out importMode))
                        {
                            return;
                        }

                        // IncrementalMerge combines the current and imported configurations. Any
                        // other mode replaces the working copy with a clone of the import.
                        // Reassigning the captured variable means that later clicks, and the final
                        // copy back, all use the new object.
                        workingConfig = importMode == ImportApplyMode.IncrementalMerge
                            ? StyleGuideManager.MergeIncremental(workingConfig, importedConfig)
                            : StyleGuideManager.Clone(importedConfig);
                        changed = true;
                        refreshList();
                    }
                };

                btnExport.Click += (sender, e) =>
                {
                    using (SaveFileDialog saveDialog = new SaveFileDialog())
                    {
                        saveDialog.Filter = "JSON Files (*.json)|*.json|All Files (*.*)|*.*";
                        saveDialog.Title = Localize("Export style_guides.json", "导出 style_guides.json");
                        saveDialog.FileName = "style_guides.export.json";
                        if (saveDialog.ShowDialog(dialog) != DialogResult.OK)
                        {
                            return;
                        }

                        string exportError;
                        // The export includes edits made in this dialog that have not yet been
                        // applied with OK.
                        if (!StyleGuideManager.TryExportTo(workingConfig, saveDialog.FileName, out exportError))
                        {
                            MessageBox.Show(Localize("Export failed: ", "导出失败：") + exportError, Localize("Export Failed", "导出失败"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }

                        MessageBox.Show(Localize("Export succeeded.", "导出成功。"), Localize("Done", "完成"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                };

                // Both conditions are needed: pressing OK with no change, or Cancel after changes,
                // returns false. The stored configuration is set to another clone, so it never
                // shares an object with the working copy used in the dialog.
                if (dialog.ShowDialog(_control) == DialogResult.OK && changed)
                {
                    _styleGuideConfig = StyleGuideManager.Clone(workingConfig);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A null `existingProfile` means add mode. On OK the method returns true with a newly
        /// built profile and never changes `existingProfile`. The binding returned is null when no
        /// project keywords were entered. `currentConfig` supplies the ClientIds used to generate
        /// new ids and to check for duplicates.
        /// </summary>
        private bool ShowStyleGuideProfileEditor(
            StyleGuideProfile existingProfile,
            StyleGuideBindingRule existingBinding,
            StyleGuideConfig currentConfig,
            out StyleGuideProfile profile,
            out StyleGuideBindingRule bindingRule)
        {
            profile = null;
            bindingRule = null;
            // These locals are set only by the OK handler after validation passes, so a null
            // `editedProfile` at the end means nothing valid was accepted.
            StyleGuideProfile editedProfile = null;
            StyleGuideBindingRule editedBindingRule = null;

            using (Form dialog = new Form())
            {
                dialog.Text = existingProfile == null
                    ? Localize("Add Style Guide Profile", "新增 Style Guide Profile")
                    : Localize("Edit Style Guide Profile", "编辑 Style Guide Profile");
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.ClientSize = new Size(760, 700);

                // Layout is positional: each single-line row moves `top` down by 30, each
                // multiline box by its height plus 10, and each hint label by 34. OK and Cancel
                // sit at a fixed y of 660 within the 700-pixel client area.
                int labelLeft = 16;
                int inputLeft = 130;
                int inputWidth = 600;
                int top = 16;

                Func<string, int, Label> addLabel = (text, y) =>
                {
                    Label l = new Label
                    {
                        Text = text,
                        Location = new Point(labelLeft, y + 3),
                        Size = new Size(110, 20)
                    };
                    dialog.Controls.Add(l);
                    return l;
                };
                Func<int, TextBox> addInput = (y) =>
                {
                    TextBox textBox = new TextBox
                    {
                        Location = new Point(inputLeft, y),
                        Size = new Size(inputWidth, 20)
                    };
                    dialog.Controls.Add(textBox);
                    return textBox;
                };
                Func<int, int, TextBox> addMultiline = (y, height) =>
                {
                    TextBox textBox = new TextBox
                    {
                        Location = new Point(inputLeft, y),
                        Size = new Size(inputWidth, height),
                        Multiline = true,
                        ScrollBars = ScrollBars.Vertical
                    };
                    dialog.Controls.Add(textBox);
                    return textBox;
                };
                Func<int, string, Label> addHint = (y, text) =>
                {
                    Label l = new Label
                    {
                        Text = text,
                        Location = new Point(inputLeft, y),
                        Size = new Size(inputWidth, 30),
                        ForeColor = Color.DimGray
                    };
                    dialog.Controls.Add(l);
                    return l;
                };

                // AutoPopDelay is in milliseconds, so each tooltip stays up for 30 seconds.
                // ShowAlways makes tooltips appear even when the dialog is not the active window.
                ToolTip inputTooltip = new ToolTip
                {
                    ShowAlways = true,
                    AutoPopDelay = 30000,
                    InitialDelay = 200,
                    ReshowDelay = 100
                };

                addLabel("ClientId", top);
                TextBox txtClientId = addInput(top);
                // The ClientId is generated or copied, never typed. It also has TabStop turned
                // off, so keyboard focus skips it.
                txtClientId.ReadOnly = true;
                txtClientId.TabStop = false;
                inputTooltip.SetToolTip(txtClientId, Localize("Auto-generated and used for internal binding.", "系统自动生成并用于内部绑定。"));
                top += 30;

                addLabel("Name*", top);
                TextBox txtName = addInput(top);
                top += 30;

                addLabel("Version", top);
                TextBox txtVersion = addInput(top);
                top += 30;

                addLabel("Tone", top);
                TextBox txtTone = addInput(top);
                inputTooltip.SetToolTip(txtTone, Localize("Suggested: audience + tone + writing style. Example: for clinicians, professional, restrained, clear.", "建议填写：受众 + 语气 + 文体。例如：面向临床医生，专业、克制、表达清晰。"));
                top += 30;

                addLabel("Locale", top);
                TextBox txtLocale = addInput(top);
                inputTooltip.SetToolTip(txtLocale, Localize("Suggested language-locale code, e.g. zh-CN, en-US.", "建议填写语言与地区，例如：zh-CN、en-US。"));
                top += 30;

                addLabel("Domain", top);
                TextBox txtDomain = addInput(top);
                inputTooltip.SetToolTip(txtDomain, Localize("Suggested domain, e.g. Clinical Trial, CMC, Regulatory.", "建议填写专业领域，例如：Clinical Trial、CMC、Regulatory。"));
                top += 30;

                addHint(top, Localize("Input hints: Tone (audience/style); Locale (e.g. zh-CN); Domain (business area).", "填写建议：Tone(语气/受众)；Locale(语言地区，如 zh-CN)；Domain(业务领域)。"));
                top += 34;

                addLabel("Rules", top);
                TextBox txtRules = addMultiline(top, 70);
                top += 80;

                addLabel("DoNot", top);
                TextBox txtDoNot = addMultiline(top, 70);
                top += 80;

                addLabel(Localize("Project Keywords", "项目关键字"), top);
                TextBox txtProjectKeywords = addMultiline(top, 60);
                inputTooltip.SetToolTip(txtProjectKeywords, Localize("Used to match project names. Any keyword hit counts as match.", "用于匹配项目名称。任意关键字命中即视为命中。"));
                top += 70;

                addHint(top, Localize("Auto-match rule: project keywords use contains-match against project name; any hit applies automatically.", "自动匹配规则：项目关键字按字符包含匹配项目名，命中即自动应用。"));
                top += 34;

                CheckBox chkEnabled = new CheckBox
                {
                    Text = Localize("Enable this profile", "启用该 Profile"),
                    Location = new Point(inputLeft, top),
                    Size = new Size(200, 20),
                    Checked = existingProfile == null || existingProfile.IsEnabled
                };
                dialog.Controls.Add(chkEnabled);

                Button btnOk = new Button
                {
                    Text = Localize("OK", "确定"),
                    Location = new Point(560, 660),
                    Size = new Size(80, 28),
                    DialogResult = DialogResult.OK
                };
                Button btnCancel = new Button
                {
                    Text = Localize("Cancel", "取消"),
                    Location = new Point(650, 660),
                    Size = new Size(80, 28),
                    DialogResult = DialogResult.Cancel
                };
                dialog.Controls.Add(btnOk);
                dialog.Controls.Add(btnCancel);
                dialog.AcceptButton = btnOk;
                dialog.CancelButton = btnCancel;

                if (existingProfile != null)
                {
                    txtClientId.Text = existingProfile.ClientId ?? "";
                    txtName.Text = existingProfile.Name ?? "";
                    txtVersion.Text = existingProfile.Version ?? "";
                    txtTone.Text = existingProfile.Tone ?? "";
                    txtLocale.Text = existingProfile.Locale ?? "";
                    txtDomain.Text = existingProfile.Domain ?? "";
                    // List fields are shown one item per line; `ParseMultilineItems` turns the
                    // text back into a list when OK is pressed.
                    txtRules.Text = string.Join(Environment.NewLine, existingProfile.Rules ?? new List<string>());
                    txtDoNot.Text = string.Join(Environment.NewLine, existingProfile.DoNot ?? new List<string>());
                }
                else
                {
                    // Add mode shows a generated id at once, so the user can see what the profile
                    // and its binding will be keyed by.
                    txtClientId.Text = GenerateStyleGuideClientId(currentConfig);
                }

                if (existingBinding != null)
                {
                    txtProjectKeywords.Text = string.Join(Environment.NewLine, existingBinding.ProjectKeywords ?? new List<string>());
                }

                // This handler runs before the dialog closes. Setting DialogResult to None on a
                // validation failure keeps the form open, so the user's input is not lost.
                btnOk.Click += (sender, e) =>
                {
                    string clientId = (txtClientId.Text ?? "").Trim();
                    string name = (txtName.Text ?? "").Trim();
                    // A blank ClientId is regenerated rather than rejected. Because the box is
                    // read-only, this happens only if the box is somehow empty.
                    if (string.IsNullOrWhiteSpace(clientId))
                    {
                        clientId = GenerateStyleGuideClientId(currentConfig);
                        txtClientId.Text = clientId;
                    }
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        MessageBox.Show(Localize("Name is required.", "Name 不能为空。"), Localize("Validation Failed", "验证失败"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        dialog.DialogResult = DialogResult.None;
                        return;
                    }

                    // The duplicate check skips `existingProfile` by reference. That lets an
                    // edited profile keep its own id, because that object is the one stored in
                    // `currentConfig`. Comparison is case-insensitive, so "SG-A" clashes with
                    // "sg-a".
                    bool duplicate = (currentConfig?.Profiles ?? new List<StyleGuideProfile>())
                        .Any(item => item != null &&
                                     item != existingProfile &&
                                     string.Equals(item.ClientId ?? "", clientId, StringComparison.OrdinalIgnoreCase));
                    if (duplicate)
                    {
                        MessageBox.Show(Localize("ClientId already exists. Use another value.", "ClientId 已存在，请使用其他值。"), Localize("Validation Failed", "验证失败"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        dialog.DialogResult = DialogResult.None;
                        return;
                    }

                    // A new object is built rather than updating the old one. Terminology has no
                    // field in this dialog, so it is copied from the existing profile, or starts
                    // empty, to keep it from being lost. UpdatedAt uses local time.
                    editedProfile = new StyleGuideProfile
                    {
                        ClientId = clientId,
                        Name = name,
                        Version = (txtVersion.Text ?? "").Trim(),
                        Tone = (txtTone.Text ?? "").Trim(),
                        Locale = (txtLocale.Text ?? "").Trim(),
                        Domain = (txtDomain.Text ?? "").Trim(),
                        Rules = ParseMultilineItems(txtRules.Text),
                        DoNot = ParseMultilineItems(txtDoNot.Text),
                        Terminology = existingProfile?.Terminology != null
                            ? new List<string>(existingProfile.Terminology)
                            : new List<string>(),
                        UpdatedAt = DateTime.Now,
                        IsEnabled = chkEnabled.Checked
                    };

                    // A binding is created only when at least one keyword remains after parsing.
                    // It is keyed by the same ClientId as the profile and is always enabled.
                    List<string> projectKeywords = ParseMultilineItems(txtProjectKeywords.Text);
                    if (projectKeywords.Count > 0)
                    {
                        editedBindingRule = new StyleGuideBindingRule
                        {
                            ProfileClientId = clientId,
                            ProjectKeywords = projectKeywords,
                            IsEnabled = true
                        };
                    }
                };

                // The extra null check covers a dialog that ends with OK without the Click handler
                // having accepted the input.
                if (dialog.ShowDialog(_control) == DialogResult.OK && editedProfile != null)
                {
                    profile = editedProfile;
                    bindingRule = editedBindingRule;
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Splits on carriage returns, line feeds and semicolons, trims each item, drops blanks,
        /// and removes case-insensitive duplicates, keeping the first spelling. For example, "a;
        /// B\r\n\r\nb ;c" becomes [a, B, c]. A single item can therefore never contain a semicolon.
        /// Null or whitespace input gives an empty list rather than null.
        /// </summary>
        private static List<string> ParseMultilineItems(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return new List<string>();
            }

            return text
                .Split(new[] { '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(item => (item ?? "").Trim())
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static string GenerateStyleGuideClientId(StyleGuideConfig config)
        {
            // Existing ids are trimmed and compared case-insensitively. Null profiles and blank
            // ids are ignored, and a null config counts as having no ids.
            HashSet<string> existing = new HashSet<string>(
                (config?.Profiles ?? new List<StyleGuideProfile>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.ClientId))
                .Select(item => item.ClientId.Trim()),
                StringComparer.OrdinalIgnoreCase);

            // A candidate is "sg-" followed by the 14-digit UTC timestamp, a hyphen and the first
            // 6 hex characters of a new GUID. Up to 8 candidates are tried against the existing
            // ids.
            for (int i = 0; i < 8; i++)
            {
                string suffix = Guid.NewGuid().ToString("N").Substring(0, 6);
                string candidate = $"sg-{DateTime.UtcNow:yyyyMMddHHmmss}-{suffix}";
                if (!existing.Contains(candidate))
                {
                    return candidate;
                }
            }

            // The fallback uses all 32 hex characters of a new GUID and is not checked against the
            // existing ids.
            return $"sg-{Guid.NewGuid().ToString("N")}";
        }

        /// <summary>
        /// Returns the first binding whose ProfileClientId matches case-insensitively. It returns
        /// null when the config or its bindings are null, when the id is blank, or when nothing
        /// matches.
        /// </summary>
        private static StyleGuideBindingRule FindBindingRule(StyleGuideConfig config, string clientId)
        {
            if (config == null || string.IsNullOrWhiteSpace(clientId) || config.Bindings == null)
            {
                return null;
            }

            return config.Bindings.FirstOrDefault(rule =>
                rule != null && string.Equals(rule.ProfileClientId ?? "", clientId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Replaces rather than appends: it first removes every binding stored under `oldClientId`,
        /// so a profile never ends up with two. A null `newBinding` leaves only that removal. If
        /// `oldClientId` is blank, nothing is removed before the add.
        /// </summary>
        private static void UpsertStyleGuideBinding(StyleGuideConfig config, string oldClientId, StyleGuideBindingRule newBinding)
        {
            RemoveStyleGuideBinding(config, oldClientId);
            if (config == null || newBinding == null)
            {
                return;
            }

            if (config.Bindings == null)
            {
                config.Bindings = new List<StyleGuideBindingRule>();
            }

            config.Bindings.Add(newBinding);
        }

        /// <summary>
        /// Does nothing for a null config, a null bindings list or a blank id.
        /// </summary>
        private static void RemoveStyleGuideBinding(StyleGuideConfig config, string clientId)
        {
            if (config?.Bindings == null || string.IsNullOrWhiteSpace(clientId))
            {
                return;
            }

            // Builds a new list that drops every binding matching the id case-insensitively. The
            // second filter also drops null entries, so the list is cleaned as a side effect.
            config.Bindings = config.Bindings
                .Where(rule => rule == null || !string.Equals(rule.ProfileClientId ?? "", clientId, StringComparison.OrdinalIgnoreCase))
                .Where(rule => rule != null)
                .ToList();
        }

        /// <summary>
        /// Combo changes made by code while `_isInternalApiProfileSelectionChange` is set are
        /// ignored here, so only user picks reach the logic below. A user pick always counts as
        /// Manual and builds the runtime context directly, without a resolve step.
        /// </summary>
        private void CmbApiProfile_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_isInternalApiProfileSelectionChange)
            {
                return;
            }

            ApiProfile selectedProfile = GetSelectedApiProfile();
            ResetApiProfileOverrideState();
            _apiProfileSelectionSource = "Manual";

            // The placeholder item "(No API Profile)" has a null Profile. Picking it stores an
            // empty manual context and clears the persisted id.
            if (selectedProfile != null)
            {
                _apiProfileRuntimeContext = new ApiProfileRuntimeContext
                {
                    Profile = selectedProfile,
                    Source = "Manual",
                    MatchedRule = Localize("Manual Selection", "手动选择")
                };
                _persistedApiProfileId = selectedProfile.ProfileId ?? "";
            }
            else
            {
                _apiProfileRuntimeContext = new ApiProfileRuntimeContext
                {
                    Profile = null,
                    Source = "Manual",
                    MatchedRule = string.Empty
                };
                _persistedApiProfileId = "";
            }

            // The resolved context is pushed to the other controls first, and only then are the
            // context labels refreshed.
            ApplyResolvedApiProfileToControls(_apiProfileRuntimeContext);
            UpdateApiProfileContextLabels();
        }

        /// <summary>
        /// Switching back to Auto reloads the API profile configuration with `LoadOrInitialize` and
        /// then resolves again for the current project.
        /// </summary>
        private void BtnApiProfileAuto_Click(object sender, EventArgs e)
        {
            ResetApiProfileOverrideState();
            _apiProfileSelectionSource = "Auto";
            _apiProfileConfig = ApiProfileManager.LoadOrInitialize();
            ApplyApiProfileSelectionFromCurrentContext();
        }

        /// <summary>
        /// The configuration is saved and the selection resolved again only when the manager dialog
        /// reports a change.
        /// </summary>
        private void BtnApiProfileManage_Click(object sender, EventArgs e)
        {
            if (!ShowApiProfileManagerDialog())
            {
                return;
            }

            ApiProfileManager.Save(_apiProfileConfig);
            ApplyApiProfileSelectionFromCurrentContext();
        }

        /// <summary>
        /// Does nothing until the combo box exists.
        /// </summary>
        private void ApplyApiProfileSelectionFromCurrentContext()
        {
            if (cmbApiProfile == null)
            {
                return;
            }

            // The source and the persisted id are read before the combo is rebuilt. A blank source
            // is treated as Auto.
            string source = string.IsNullOrWhiteSpace(_apiProfileSelectionSource)
                ? "Auto"
                : _apiProfileSelectionSource.Trim();
            string selectedId = _persistedApiProfileId ?? "";
            RebindApiProfiles();
            ApiProfileRuntimeContext runtimeContext = ApiProfileManager.ResolveRuntimeContext(
                _apiProfileConfig,
                _currentProjectName,
                string.Empty,
                selectedId,
                source);
            // A null result is replaced with `ApiProfileRuntimeContext.Empty`, so the code below
            // never has to check for null. The stored source is then taken from the resolved
            // context rather than from the request.
            _apiProfileRuntimeContext = runtimeContext ?? ApiProfileRuntimeContext.Empty;
            _apiProfileSelectionSource = ApiProfileManager.NormalizeSource(_apiProfileRuntimeContext.Source);
            // A resolved profile becomes the persisted id. With no profile, the id is cleared only
            // in Auto mode. A Manual source with no profile keeps whatever id was already stored.
            if (_apiProfileRuntimeContext.HasProfile)
            {
                _persistedApiProfileId = _apiProfileRuntimeContext.ProfileId ?? "";
            }
            else if (string.Equals(_apiProfileSelectionSource, "Auto", StringComparison.OrdinalIgnoreCase))
            {
                _persistedApiProfileId = "";
            }

            // The flag stops the selection below from looking like a manual pick. The finally
            // block clears it even if selection throws, so later user picks are not ignored.
            _isInternalApiProfileSelectionChange = true;
            try
            {
                SetSelectedApiProfileInCombo(_apiProfileRuntimeContext.ProfileId);
            }
            finally
            {
                _isInternalApiProfileSelectionChange = false;
            }

            ApplyResolvedApiProfileToControls(_apiProfileRuntimeContext);
            UpdateApiProfileContextLabels();
        }

        /// <summary>
        /// Rebuilds the combo: the null-profile placeholder always comes first, followed by
        /// enabled, non-null profiles sorted by name, ignoring case. The internal flag is held for
        /// the whole rebuild, so clearing and selecting index 0 do not run the manual handler.
        /// </summary>
        private void RebindApiProfiles()
        {
            if (cmbApiProfile == null)
            {
                return;
            }

            _isInternalApiProfileSelectionChange = true;
            try
            {
                cmbApiProfile.Items.Clear();
                cmbApiProfile.Items.Add(new ApiProfileComboItem
                {
                    Profile = null,
                    DisplayText = Localize("(No API Profile)", "(不使用 API Profile)")
                });

                foreach (ApiProfile profile in (_apiProfileConfig?.Profiles ?? new List<ApiProfile>())
                    .Where(profile => profile != null && profile.IsEnabled)
                    .OrderBy(profile => profile.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase))
                {
                    // A blank name falls back to the ProfileId. For example, a profile with no
                    // name, id "p1" and model "m" is shown as "p1 (m)".
                    string title = string.IsNullOrWhiteSpace(profile.Name) ? profile.ProfileId : profile.Name;
                    cmbApiProfile.Items.Add(new ApiProfileComboItem
                    {
                        Profile = profile,
                        DisplayText = title + " (" + profile.ModelName + ")"
                    });
                }

                if (cmbApiProfile.Items.Count > 0)
                {
                    cmbApiProfile.SelectedIndex = 0;
                }
            }
            finally
            {
                _isInternalApiProfileSelectionChange = false;
            }
        }

        /// <summary>
        /// Selects the first item whose ProfileId matches the trimmed id, ignoring case. A blank
        /// id, or an id not among the enabled profiles, leaves index 0, the placeholder. This
        /// method does not set the internal flag itself; its caller does.
        /// </summary>
        private void SetSelectedApiProfileInCombo(string profileId)
        {
            int selectedIndex = 0;
            if (!string.IsNullOrWhiteSpace(profileId))
            {
                for (int i = 0; i < cmbApiProfile.Items.Count; i++)
                {
                    ApiProfileComboItem item = cmbApiProfile.Items[i] as ApiProfileComboItem;
                    if (item?.Profile == null)
                    {
                        continue;
                    }

                    if (string.Equals(item.Profile.ProfileId ?? "", profileId.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        selectedIndex = i;
                        break;
                    }
                }
            }

            if (cmbApiProfile.Items.Count > 0)
            {
                cmbApiProfile.SelectedIndex = selectedIndex;
            }
        }

        /// <summary>
        /// Returns null when the combo is missing, nothing is selected, or the placeholder is
        /// selected.
        /// </summary>
        private ApiProfile GetSelectedApiProfile()
        {
            ApiProfileComboItem item = cmbApiProfile?.SelectedItem as ApiProfileComboItem;
            return item?.Profile;
        }
    }
}
