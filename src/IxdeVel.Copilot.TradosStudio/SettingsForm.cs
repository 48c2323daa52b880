/*
 * Builds the settings dialog for the plugin's Editor actions. It loads one configuration object at
 * construction and writes user edits back through the settings manager. The constructor loads the
 * config and fixes the display language, then BuildUi creates the controls; once the window is
 * shown, a setup dialog may open to pick the access mode. Radio-button and license-text events
 * drive UpdateAuthModeUiState and UpdateLicenseStatusNotice, which enable controls and show lease
 * status. Four paths save the same shared _config instance, each with a different subset of
 * fields: the Save button, license activation, a language change and the setup dialog.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace IxdeVel.Copilot.TradosStudio
{
    public class SettingsForm : Form
    {
        private ComboBox cbProvider;
        private ComboBox cbUiLanguage;
        private RadioButton rbAuthByok;
        private RadioButton rbAuthLicense;
        private TextBox txtBaseUrl;
        private TextBox txtApiKey;
        private TextBox txtLicenseKey;
        private Button btnActivateLicense;
        private Button btnBuyLicense;
        private TextBox txtModelName;
        private NumericUpDown numRequestTimeout;
        private Label lblAuthModeHint;
        private Label lblLicenseStatus;
        private CheckBox chkStructure;
        private CheckBox chkContext;
        private CheckBox chkTermbase;
        private CheckBox chkTM;
        private ComboBox cmbEditorPolishMode;
        private TextBox txtPolishPrompt;
        private TextBox txtTranslatePrompt;
        private TextBox txtLQAPrompt;
        private TextBox txtExplainPrompt;
        /// <summary>
        /// Loaded once in the constructor and shared by every handler. Values from the controls are
        /// copied into it only by the save, activate, language and setup paths.
        /// </summary>
        private readonly AppConfig _config;
        /// <summary>
        /// Fixed at construction from the stored UI language. L therefore keeps returning the same
        /// language for this window's lifetime, even after the user picks another language.
        /// </summary>
        private readonly bool _isChineseUi;

        /// <summary>
        /// True while the language combo box is being selected in code, so
        /// CbUiLanguage_SelectedIndexChanged returns early instead of saving the config and showing
        /// a message.
        /// </summary>
        private bool _suppressLanguageSelectionEvent;

        public SettingsForm()
        {
            // Loaded before any control is built because BuildUi reads its members directly, so
            // the rest of the form relies on this returning a config object.
            _config = SettingsManager.LoadConfig();
            _isChineseUi = UiLanguageCodes.IsChinese(_config?.UiLanguage);

            this.Text = "IxdeVel Copilot for Trados Studio - " + L("Settings", "高级设置");
            this.Size = new Size(660, 820);
            this.MinimumSize = new Size(620, 680);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.AutoScroll = true;
            this.BackColor = Color.WhiteSmoke;
            // Subscribed before BuildUi but runs only once the window is first displayed. By then
            // every control exists, so the setup dialog can write into txtLicenseKey and the radio
            // buttons.
            this.Shown += (sender, args) => MaybeShowCommercialSetup(_config);

            BuildUi();
        }

        private void BuildUi()
        {
            // Controls are placed absolutely. y tracks the next free vertical position on the
            // form, while each group box uses its own local offset, such as authY, measured from
            // the group's top edge.
            int padding = 18;
            int innerWidth = 590;
            int y = 18;

            var lblTitle = new Label
            {
                Text = "IxdeVel Copilot for Trados Studio",
                Location = new Point(padding, y),
                Font = new Font("Microsoft YaHei", 12, FontStyle.Bold),
                ForeColor = Color.FromArgb(28, 74, 126),
                AutoSize = true
            };
            Controls.Add(lblTitle);

            var lblSub = new Label
            {
                Text = L("Configure Editor actions here. Project-level IxdeVel Copilot AI QA should be configured in the IxdeVel Copilot AI QA batch task page.",
                    "这里配置 Editor 右键/快捷键功能；项目级 IxdeVel Copilot AI QA 请在批任务“IxdeVel Copilot AI QA”的设置页中配置。"),
                Location = new Point(padding, y + 30),
                Size = new Size(innerWidth, 28),
                ForeColor = Color.DimGray
            };
            Controls.Add(lblSub);
            // Moves past the title at y and the subtitle at y + 30 with its 28-pixel height: 30 +
            // 28 = 58, plus a 10-pixel gap gives 68 before the first group.
            y += 68;

            var authGroup = CreateGroup(L("Plugin Access & AI Model API", "插件授权与 AI 模型 API"), padding, y, innerWidth, 322);
            int authY = 28;
            AddLabel(authGroup, L("UI language:", "界面语言："), 18, authY);
            cbUiLanguage = new ComboBox
            {
                Location = new Point(128, authY - 3),
                Width = 418,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // The first item carries the code "System" and becomes the fallback selection when the
            // stored language matches no item.
            cbUiLanguage.Items.Add(new UiLanguageItem("System", L("System (Trados language)", "系统（跟随 Trados 语言）")));
            cbUiLanguage.Items.Add(new UiLanguageItem("en", "English"));
            cbUiLanguage.Items.Add(new UiLanguageItem("zh-CN", "中文"));
            // The flag brackets the initial selection, so restoring the stored choice cannot
            // trigger a save and message box; the handler is also attached only afterwards.
            _suppressLanguageSelectionEvent = true;
            SelectUiLanguageItem(_config.UiLanguage);
            _suppressLanguageSelectionEvent = false;
            cbUiLanguage.SelectedIndexChanged += CbUiLanguage_SelectedIndexChanged;
            authGroup.Controls.Add(cbUiLanguage);
            authY += 34;

            AddLabel(authGroup, L("Plugin access:", "插件授权："), 18, authY);
            // The resolver combines the stored mode, model API key and license key into the mode
            // actually in effect. The License radio starts checked only when that mode is license,
            // a non-blank key is stored and this is not the internal build; for example, a stored
            // License mode with an empty key opens on Free / Trial.
            string effectiveAuthMode = CommercialAuthResolver.ResolveEffectiveAuthMode(_config.AuthMode, _config.ApiKey, _config.LicenseKey);
            bool initialLicenseAccess = !LicenseLeaseManager.IsInternalUnlimitedBuild
                && CommercialAuthModes.IsLicense(effectiveAuthMode)
                && !string.IsNullOrWhiteSpace(_config.LicenseKey);
            rbAuthByok = new RadioButton
            {
                Text = L("Free / Trial", "免费 / 试用"),
                Location = new Point(128, authY - 2),
                Width = 95,
                Checked = !initialLicenseAccess
            };
            rbAuthLicense = new RadioButton
            {
                Text = L("License key", "授权码"),
                Location = new Point(228, authY - 2),
                Width = 90,
                Checked = initialLicenseAccess
            };
            // Either radio changing re-runs UpdateAuthModeUiState, which reads only
            // rbAuthLicense.Checked to decide the mode. Because a Checked change can fire before
            // later controls are created, that method tolerates controls that are still null.
            rbAuthByok.CheckedChanged += (sender, args) => UpdateAuthModeUiState();
            rbAuthLicense.CheckedChanged += (sender, args) => UpdateAuthModeUiState();
            authGroup.Controls.Add(rbAuthByok);
            authGroup.Controls.Add(rbAuthLicense);
            // In the internal build the pair is forced to the first option and the License radio
            // is disabled, so the license-dependent controls below start disabled too once the
            // state update runs.
            if (LicenseLeaseManager.IsInternalUnlimitedBuild)
            {
                rbAuthByok.Text = L("Internal", "Internal");
                rbAuthByok.Checked = true;
                rbAuthLicense.Checked = false;
                rbAuthLicense.Enabled = false;
            }
            lblAuthModeHint = new Label
            {
                Text = "",
                Location = new Point(318, authY),
                Size = new Size(228, 34),
                ForeColor = Color.DimGray
            };
            authGroup.Controls.Add(lblAuthModeHint);
            authY += 38;

            AddLabel(authGroup, L("Plugin license:", "插件授权码："), 18, authY);
            txtLicenseKey = new TextBox
            {
                Location = new Point(128, authY - 3),
                Width = 250,
                Text = _config.LicenseKey,
                UseSystemPasswordChar = true
            };
            // Every keystroke refreshes the status line, which queries the lease manager with the
            // current trimmed key whenever License is selected.
            txtLicenseKey.TextChanged += (sender, args) => UpdateLicenseStatusNotice();
            authGroup.Controls.Add(txtLicenseKey);

            btnActivateLicense = new Button
            {
                Text = L("Activate", "激活"),
                Location = new Point(388, authY - 4),
                Size = new Size(76, 24)
            };
            btnActivateLicense.Click += BtnActivateLicense_Click;
            authGroup.Controls.Add(btnActivateLicense);

            btnBuyLicense = new Button
            {
                Text = L("Buy", "Buy"),
                Location = new Point(470, authY - 4),
                Size = new Size(76, 24)
            };
            btnBuyLicense.Click += (sender, args) => PurchaseLauncher.OpenPurchasePage(this);
            authGroup.Controls.Add(btnBuyLicense);
            authY += 34;

            lblLicenseStatus = new Label
            {
                Text = "",
                Location = new Point(128, authY),
                Size = new Size(418, 20),
                ForeColor = Color.DimGray
            };
            authGroup.Controls.Add(lblLicenseStatus);
            authY += 24;

            AddLabel(authGroup, L("Provider:", "平台："), 18, authY);
            cbProvider = new ComboBox
            {
                Location = new Point(128, authY - 3),
                Width = 418,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // The last entry is localized, so its text differs by UI language. A stored provider
            // that is not in the list, including null, selects that Custom entry.
            cbProvider.Items.AddRange(new object[] { "DeepSeek", "OpenAI", "Gemini", "Grok", "OpenRouter", "SiliconFlow", L("Custom", "自定义(Custom)") });
            cbProvider.SelectedItem = cbProvider.Items.Contains(_config.Provider) ? _config.Provider : L("Custom", "自定义(Custom)");
            authGroup.Controls.Add(cbProvider);
            authY += 34;

            AddLabel(authGroup, "Base URL:", 18, authY);
            txtBaseUrl = new TextBox { Location = new Point(128, authY - 3), Width = 418, Text = _config.BaseUrl };
            authGroup.Controls.Add(txtBaseUrl);
            authY += 34;

            AddLabel(authGroup, L("Model API key:", "模型 API Key："), 18, authY);
            txtApiKey = new TextBox { Location = new Point(128, authY - 3), Width = 418, Text = _config.ApiKey, UseSystemPasswordChar = true };
            authGroup.Controls.Add(txtApiKey);
            authY += 34;

            AddLabel(authGroup, L("Model name:", "模型名称："), 18, authY);
            txtModelName = new TextBox { Location = new Point(128, authY - 3), Width = 418, Text = _config.ModelName };
            authGroup.Controls.Add(txtModelName);
            authY += 34;

            AddLabel(authGroup, L("Timeout (s):", "超时（秒）："), 18, authY);
            // Minimum and Maximum are set before Value in the initializer. NumericUpDown throws
            // ArgumentOutOfRangeException when Value lies outside the current range, so the
            // normalized timeout has to fall within 10 to 600.
            numRequestTimeout = new NumericUpDown
            {
                Location = new Point(128, authY - 3),
                Width = 100,
                Minimum = 10,
                Maximum = 600,
                Increment = 10,
                Value = CommercialAuthResolver.NormalizeTimeout(_config.RequestTimeoutSeconds, 120)
            };
            authGroup.Controls.Add(numRequestTimeout);

            Controls.Add(authGroup);
            // Called once all auth controls exist, so the initial radio choice decides which
            // fields are enabled, the hint text and the first status line.
            UpdateAuthModeUiState();
            y += authGroup.Height + 12;

            var flagGroup = CreateGroup(L("Editor Feature Switches", "Editor 功能开关"), padding, y, innerWidth, 165);
            // Each check box mirrors one boolean of the config and is copied back only by
            // BtnSave_Click. Activation and language saves leave these flags as loaded.
            chkStructure = new CheckBox { Text = L("Attach document structure codes (TC/P/H1...) in requests.", "提交时附加文档结构代码（如 TC、P、H1 等）"), Location = new Point(18, 30), Width = 550, Checked = _config.UseDocStructure };
            flagGroup.Controls.Add(chkStructure);
            chkContext = new CheckBox { Text = L("Attach +/- 5 segment context.", "提交时附加前后 5 句上下文"), Location = new Point(18, 58), Width = 550, Checked = _config.UseContext };
            flagGroup.Controls.Add(chkContext);
            chkTermbase = new CheckBox { Text = L("Attach loaded termbase matches (TB).", "提交时参考当前句段的已加载术语库（TB）匹配项"), Location = new Point(18, 86), Width = 550, Checked = _config.UseTermbase };
            flagGroup.Controls.Add(chkTermbase);
            chkTM = new CheckBox { Text = L("Attach loaded TM matches (max 3).", "提交时参考当前句段的已加载记忆库（TM）匹配项（最多 3 条）"), Location = new Point(18, 114), Width = 550, Checked = _config.UseTranslationMemory };
            flagGroup.Controls.Add(chkTM);
            AddLabel(flagGroup, L("Polish mode:", "译员模式："), 18, 142);
            cmbEditorPolishMode = new ComboBox
            {
                Location = new Point(128, 139),
                Width = 418,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            cmbEditorPolishMode.Items.AddRange(new object[]
            {
                L("Conservative", "保守（只修硬伤）"),
                L("Standard", "标准（平衡润色）"),
                L("Enhanced", "增强（更自然表达）")
            });
            // Stored mode strings map to combo indexes and back through EditorPolishModeToIndex
            // and IndexToEditorPolishMode, so the item order here must stay Conservative,
            // Standard, Enhanced.
            cmbEditorPolishMode.SelectedIndex = EditorPolishModeToIndex(_config.EditorPolishMode);
            flagGroup.Controls.Add(cmbEditorPolishMode);
            Controls.Add(flagGroup);
            y += flagGroup.Height + 12;

            var promptGroup = CreateGroup(L("Editor Role Prompts", "Editor 角色设定（Role）"), padding, y, innerWidth, 325);
            // Prompt boxes sit 72 pixels apart (28, 100, 172, 244) and each is 58 pixels tall, so
            // the last ends at 302, inside the 325-pixel group.
            txtPolishPrompt = AddPromptBox(promptGroup, L("Polish:", "润色："), 28, ToRolePromptDisplay(_config.PolishPrompt));
            txtTranslatePrompt = AddPromptBox(promptGroup, L("Translate:", "翻译："), 100, ToRolePromptDisplay(_config.TranslatePrompt));
            txtLQAPrompt = AddPromptBox(promptGroup, "LQA:", 172, ToRolePromptDisplay(_config.LQAPrompt));
            txtExplainPrompt = AddPromptBox(promptGroup, L("Explain:", "解释："), 244, ToRolePromptDisplay(_config.ExplainPrompt));
            Controls.Add(promptGroup);
            y += promptGroup.Height + 14;

            var btnSave = new Button
            {
                Text = L("Save Settings", "保存所有设置"),
                Location = new Point(padding + 145, y),
                Width = 140,
                Height = 38,
                BackColor = Color.FromArgb(198, 239, 206)
            };
            btnSave.Click += BtnSave_Click;
            Controls.Add(btnSave);

            var btnHelp = new Button
            {
                Text = L("Quick Help", "快速帮助"),
                Location = new Point(padding + 300, y),
                Width = 115,
                Height = 38,
                BackColor = Color.FromArgb(221, 235, 247)
            };
            btnHelp.Click += BtnHelp_Click;
            Controls.Add(btnHelp);

            var btnControlCenter = new Button
            {
                Text = L("Control Center", "控制中心"),
                Location = new Point(padding + 430, y),
                Width = 118,
                Height = 38,
                BackColor = Color.FromArgb(226, 239, 218)
            };
            btnControlCenter.Click += BtnControlCenter_Click;
            Controls.Add(btnControlCenter);
            y += 52;

            var lblVersion = new Label
            {
                Text = L("Current version: ", "当前版本: ") + _config.ConfigVersion,
                AutoSize = true,
                ForeColor = Color.Gray,
                Font = new Font(Font.FontFamily, 8.5f),
                Location = new Point(padding, y)
            };
            Controls.Add(lblVersion);
            y += 22;

            var lnkLatestDownload = new LinkLabel
            {
                Text = L("Latest plugin downloads: ", "插件最新版下载页: ") + PurchaseLauncher.DownloadPageUrl,
                AutoSize = true,
                LinkColor = Color.RoyalBlue,
                Font = new Font(Font.FontFamily, 8.5f),
                Location = new Point(padding, y)
            };
            lnkLatestDownload.LinkClicked += (sender, args) => PurchaseLauncher.OpenPluginDownloadPage(this);
            Controls.Add(lnkLatestDownload);
        }

        private async void BtnSave_Click(object sender, EventArgs e)
        {
            // The sender is disabled for the duration of the save to block a second click. It is
            // re-enabled only on failure, since success closes the form.
            var saveButton = sender as Button;
            if (saveButton != null)
            {
                saveButton.Enabled = false;
            }

            // Provider stores the selected item's display text, which for the last entry depends
            // on the form's language; "Custom" applies only when nothing is selected.
            _config.Provider = cbProvider.SelectedItem?.ToString() ?? "Custom";
            // Only two mode strings are written: "License" when that radio is checked, otherwise
            // "Free".
            _config.AuthMode = rbAuthLicense.Checked ? "License" : "Free";
            _config.UiLanguage = cbUiLanguage.SelectedItem is UiLanguageItem selectedLang
                ? UiLanguageCodes.Normalize(selectedLang.Code)
                : "en";
            _config.BaseUrl = txtBaseUrl.Text.Trim();
            _config.ApiKey = txtApiKey.Text.Trim();
            // The license key is kept only in License mode. Choosing Free / Trial clears the
            // stored key even if the text box still holds one.
            _config.LicenseKey = rbAuthLicense.Checked ? txtLicenseKey.Text.Trim() : string.Empty;
            _config.ModelName = txtModelName.Text.Trim();
            _config.RequestTimeoutSeconds = (int)numRequestTimeout.Value;
            _config.UseDocStructure = chkStructure.Checked;
            _config.UseContext = chkContext.Checked;
            _config.UseTermbase = chkTermbase.Checked;
            _config.UseTranslationMemory = chkTM.Checked;
            _config.EditorPolishMode = IndexToEditorPolishMode(cmbEditorPolishMode.SelectedIndex);
            _config.PolishPrompt = NormalizeRolePromptInput(txtPolishPrompt.Text);
            _config.TranslatePrompt = NormalizeRolePromptInput(txtTranslatePrompt.Text);
            _config.LQAPrompt = NormalizeRolePromptInput(txtLQAPrompt.Text);
            // Prompts are trimmed and null becomes an empty string; ToRolePromptDisplay maps null
            // to empty in the other direction when the form loads.
            _config.ExplainPrompt = NormalizeRolePromptInput(txtExplainPrompt.Text);

            try
            {
                // Keep the click handler async so the UI can remain interactive while it completes.
                await System.Threading.Tasks.Task.Run(() => SettingsManager.SaveConfig(_config))
                    .ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                if (saveButton != null)
                {
                    saveButton.Enabled = true;
                }

                // The button is re-enabled before the error is shown, so the user can retry. The
                // form stays open and _config is not rolled back, so it keeps the values copied
                // above.
                MessageBox.Show(L("Settings save failed: ", "配置保存失败：") + ex.Message, L("Save Failed", "保存失败"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            // Reached only when SaveConfig returned without throwing. ConfigureAwait(true) resumed
            // on the UI thread, so showing the message box and closing the form here run on that
            // thread.
            MessageBox.Show(L("Settings saved.", "配置已保存。"), L("Saved", "成功"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }

        private void MaybeShowCommercialSetup(AppConfig config)
        {
            // The internal build never prompts. Otherwise the resolver decides from the stored
            // mode alone whether a setup choice is still needed.
            if (LicenseLeaseManager.IsInternalUnlimitedBuild)
            {
                return;
            }

            if (config == null || !CommercialAuthResolver.RequiresSetup(config.AuthMode))
            {
                return;
            }

            // The dialog receives whether a model API key is stored, plus the current license key
            // to prefill.
            using (var dialog = new CommercialModeSetupForm(
                !string.IsNullOrWhiteSpace(config.ApiKey),
                config.LicenseKey))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // The dialog's choice is pushed into the controls first and then copied from them
                // into the config. The saved key is therefore empty unless the License radio ended
                // up checked.
                txtLicenseKey.Text = dialog.LicenseKey ?? string.Empty;
                SetCommercialChoice(dialog.SelectedAuthMode, txtLicenseKey.Text);
                UpdateAuthModeUiState();

                config.AuthMode = dialog.SelectedAuthMode;
                config.LicenseKey = rbAuthLicense.Checked ? txtLicenseKey.Text.Trim() : string.Empty;
                // Saves right away, independent of the Save button, so the chosen mode persists
                // even if the user closes the window without saving.
                SettingsManager.SaveConfig(config);
            }
        }

        private void UpdateAuthModeUiState()
        {
            bool internalUnlimited = LicenseLeaseManager.IsInternalUnlimitedBuild;

            // In the internal build the radios are forced back to the first option on every call.
            // Changing Checked here raises CheckedChanged, which calls this method again; the
            // second pass finds the values already set and raises no further events.
            if (internalUnlimited)
            {
                if (rbAuthByok != null)
                {
                    rbAuthByok.Checked = true;
                }
                if (rbAuthLicense != null)
                {
                    rbAuthLicense.Checked = false;
                }
            }

            // The rest of the method keys on this single flag. The model API fields are enabled in
            // every mode.
            bool licenseAccessSelected = !internalUnlimited && rbAuthLicense != null && rbAuthLicense.Checked;

            if (txtLicenseKey != null) txtLicenseKey.Enabled = licenseAccessSelected;
            if (cbProvider != null) cbProvider.Enabled = true;
            if (txtBaseUrl != null) txtBaseUrl.Enabled = true;
            if (txtApiKey != null) txtApiKey.Enabled = true;
            if (txtModelName != null) txtModelName.Enabled = true;
            // Activate needs the License radio. Buy and the License radio itself are disabled only
            // in the internal build.
            if (btnActivateLicense != null) btnActivateLicense.Enabled = !internalUnlimited && licenseAccessSelected;
            if (btnBuyLicense != null) btnBuyLicense.Enabled = !internalUnlimited;
            if (rbAuthLicense != null) rbAuthLicense.Enabled = !internalUnlimited;
            if (lblAuthModeHint != null)
            {
                lblAuthModeHint.Text = internalUnlimited
                    ? L("Internal access is enabled. Configure model API below for AI calls.", "Internal access 已启用；AI 调用仍在下方配置模型 API。")
                    : licenseAccessSelected
                    ? L("Licensed plugin access controls feature limits; model API settings below control AI calls.", "插件授权控制功能限制；下方模型 API 设置控制 AI 调用。")
                    : L("Free/trial access controls feature limits; model API settings below control AI calls.", "免费/试用访问控制功能限制；下方模型 API 设置控制 AI 调用。");
            }
            // Ends by refreshing the status line, so any mode change also changes which key the
            // lease snapshot is requested for.
            UpdateLicenseStatusNotice();
        }

        private void CbUiLanguage_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_suppressLanguageSelectionEvent)
            {
                return;
            }

            // The new and stored codes are both normalized before an ordinal comparison, so
            // reselecting the current language saves nothing and shows no message.
            string code = cbUiLanguage.SelectedItem is UiLanguageItem lang
                ? UiLanguageCodes.Normalize(lang.Code)
                : "en";
            string current = UiLanguageCodes.Normalize(_config.UiLanguage);
            if (string.Equals(code, current, StringComparison.Ordinal))
            {
                return;
            }

            // Saves the whole config object, including any fields other paths have already copied
            // into it, and switches the session language. This window's text stays as built
            // because _isChineseUi was fixed at construction.
            _config.UiLanguage = code;
            SettingsManager.SaveConfig(_config);
            UiLanguageService.SetCurrentLanguageForSession(code);

            MessageBox.Show(
                L("Language preference saved. Reopen this settings window or restart Trados Studio to fully apply all UI text.",
                    "语言偏好已保存。请重新打开此设置窗口或重启 Trados Studio 以完整应用界面语言。"),
                L("Language", "语言"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        private void SetCommercialChoice(string authMode, string licenseKey)
        {
            // License is chosen only when the mode is license and a non-blank key was given; for
            // example, license mode with a whitespace-only key selects Free / Trial. Each radio
            // assignment that changes a value raises UpdateAuthModeUiState.
            bool licenseMode = CommercialAuthModes.IsLicense(authMode)
                && !string.IsNullOrWhiteSpace(licenseKey);
            rbAuthLicense.Checked = licenseMode;
            rbAuthByok.Checked = !licenseMode;
        }

        private void UpdateLicenseStatusNotice()
        {
            if (lblLicenseStatus == null)
            {
                return;
            }

            try
            {
                // The internal build requests a snapshot with an empty key, shows it in green and
                // skips the mode logic below.
                if (LicenseLeaseManager.IsInternalUnlimitedBuild)
                {
                    var internalSnapshot = LicenseLeaseManager.GetSnapshot(string.Empty);
                    lblLicenseStatus.Text = L("Internal: ", "Internal: ") + (internalSnapshot?.UserMessage ?? "Internal unlimited build.");
                    lblLicenseStatus.ForeColor = Color.DarkGreen;
                    return;
                }

                // Only a checked License radio sends the typed key. Free / Trial requests a
                // snapshot with an empty key, and the prefix switches from Status to Access to
                // match.
                string statusLicenseKey = rbAuthLicense != null && rbAuthLicense.Checked
                    ? (txtLicenseKey == null ? string.Empty : txtLicenseKey.Text.Trim())
                    : string.Empty;
                var snapshot = LicenseLeaseManager.GetSnapshot(statusLicenseKey);
                string prefix = rbAuthLicense != null && rbAuthLicense.Checked
                    ? L("Status: ", "状态：")
                    : L("Access: ", "访问：");
                lblLicenseStatus.Text = prefix + (snapshot?.UserMessage ?? "N/A");
                // Only an Expired status turns the text red; a null snapshot shows N/A in grey.
                lblLicenseStatus.ForeColor = snapshot != null && snapshot.Status == LicenseLeaseRuntimeStatus.Expired
                    ? Color.DarkRed
                    : Color.DimGray;
            }
            catch
            {
                // Any exception from the lease manager is reduced to N/A here, so typing in the
                // key box never raises an error dialog from this method.
                lblLicenseStatus.Text = L("Status: N/A", "状态：N/A");
                lblLicenseStatus.ForeColor = Color.DimGray;
            }
        }

        private async void BtnActivateLicense_Click(object sender, EventArgs e)
        {
            // Activation uses the trimmed text-box content, not the stored key. A blank entry
            // stops before any control state changes.
            string licenseKey = (txtLicenseKey?.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                MessageBox.Show(L("Enter a plugin license key first.", "请先输入插件授权码。"), L("Plugin License", "插件授权"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Checking License first raises UpdateAuthModeUiState, which enables the Activate
            // button. Disabling the button afterwards keeps it off while the request runs;
            // reversing these two steps would leave it enabled.
            rbAuthLicense.Checked = true;
            btnActivateLicense.Enabled = false;
            if (lblLicenseStatus != null)
            {
                lblLicenseStatus.Text = L("Status: activating...", "状态：正在激活...");
                lblLicenseStatus.ForeColor = Color.DimGray;
            }

            try
            {
                // Awaited without ConfigureAwait, so under the Windows Forms synchronization
                // context the code after it continues on the UI thread and can update controls.
                var snapshot = await LicenseLeaseManager.ActivateAsync(licenseKey);
                UpdateLicenseStatusNotice();

                // On a usable lease only the access and model API fields are copied and saved.
                // Provider, language, feature switches and prompts stay as loaded until Save is
                // pressed.
                if (snapshot != null && snapshot.IsUsableForLicenseApi)
                {
                    _config.AuthMode = "License";
                    _config.LicenseKey = licenseKey;
                    _config.ApiKey = txtApiKey.Text.Trim();
                    _config.BaseUrl = txtBaseUrl.Text.Trim();
                    _config.ModelName = txtModelName.Text.Trim();
                    _config.RequestTimeoutSeconds = (int)numRequestTimeout.Value;
                    SettingsManager.SaveConfig(_config);

                    MessageBox.Show(
                        snapshot.UserMessage ?? L("Plugin license activated.", "插件授权已激活。"),
                        L("Plugin License", "插件授权"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                else
                {
                    // A failed or unusable result leaves _config unchanged and shows the
                    // snapshot's own message when it has one.
                    MessageBox.Show(
                        snapshot?.UserMessage ?? L("Plugin license activation failed.", "插件授权激活失败。"),
                        L("Plugin License", "插件授权"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(L("Plugin license activation failed: ", "插件授权激活失败：") + ex.Message, L("Plugin License", "插件授权"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Re-enabled on every outcome, including exceptions; a later mode change can still
                // disable it through UpdateAuthModeUiState.
                btnActivateLicense.Enabled = true;
            }
        }
        private void BtnHelp_Click(object sender, EventArgs e)
        {
            // Both child forms open modally with this window as owner and are disposed once
            // closed.
            using (var helpForm = new HelpForm())
            {
                helpForm.ShowDialog(this);
            }
        }

        private void BtnControlCenter_Click(object sender, EventArgs e)
        {
            using (var controlCenterForm = new ControlCenterForm())
            {
                controlCenterForm.ShowDialog(this);
            }
        }

        /// <summary>
        /// Every group shares this font and white background. x and y are form coordinates, while
        /// controls later added to the group use coordinates inside it.
        /// </summary>
        private GroupBox CreateGroup(string title, int x, int y, int width, int height)
        {
            return new GroupBox
            {
                Text = title,
                Location = new Point(x, y),
                Size = new Size(width, height),
                Font = new Font("Microsoft YaHei", 9, FontStyle.Regular),
                BackColor = Color.White
            };
        }

        private static void AddLabel(Control parent, string text, int x, int y)
        {
            parent.Controls.Add(new Label
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(105, 20)
            });
        }

        /// <summary>
        /// Places the label at the left and a 58-pixel multiline box to its right at the same y. It
        /// returns the box so BtnSave_Click can read the prompt back.
        /// </summary>
        private static TextBox AddPromptBox(Control parent, string label, int y, string text)
        {
            parent.Controls.Add(new Label
            {
                Text = label,
                Location = new Point(18, y + 4),
                Size = new Size(90, 20)
            });

            var promptBox = new TextBox
            {
                Location = new Point(110, y),
                Size = new Size(436, 58),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Text = text
            };
            parent.Controls.Add(promptBox);
            return promptBox;
        }

        /// <summary>
        /// Returns one of the two literals based on the language fixed at construction, so both
        /// must be supplied even where they are equal, as with "Internal".
        /// </summary>
        private string L(string english, string chinese)
        {
            return _isChineseUi ? chinese : english;
        }

        private void SelectUiLanguageItem(string value)
        {
            // The stored value is normalized the same way UiLanguageItem normalizes its own code,
            // so both sides of the ordinal comparison share one form. An unmatched value falls
            // back to the first item, System.
            string code = UiLanguageCodes.Normalize(value);
            for (int i = 0; i < cbUiLanguage.Items.Count; i++)
            {
                if (cbUiLanguage.Items[i] is UiLanguageItem item
                    && string.Equals(item.Code, code, StringComparison.Ordinal))
                {
                    cbUiLanguage.SelectedIndex = i;
                    return;
                }
            }

            if (cbUiLanguage.Items.Count > 0)
            {
                cbUiLanguage.SelectedIndex = 0;
            }
        }

        private sealed class UiLanguageItem
        {
            public UiLanguageItem(string code, string label)
            {
                Code = UiLanguageCodes.Normalize(code);
                // A null label falls back to the raw code as passed in, before normalization; the
                // combo box displays this Label through ToString.
                Label = label ?? code;
            }

            public string Code { get; private set; }
            public string Label { get; private set; }

            public override string ToString()
            {
                return Label;
            }
        }

        private static string ToRolePromptDisplay(string text)
        {
            return text ?? string.Empty;
        }

        private static string NormalizeRolePromptInput(string text)
        {
            return (text ?? string.Empty).Trim();
        }

        /// <summary>
        /// Matching ignores case, and anything else, including null or "Standard", maps to the
        /// middle index; for example, "ENHANCED" gives 2.
        /// </summary>
        private static int EditorPolishModeToIndex(string mode)
        {
            if (string.Equals(mode, "Conservative", StringComparison.OrdinalIgnoreCase)) return 0;
            if (string.Equals(mode, "Enhanced", StringComparison.OrdinalIgnoreCase)) return 2;
            return 1;
        }

        /// <summary>
        /// Reverses EditorPolishModeToIndex. Any index other than 0 or 2, such as -1 when nothing
        /// is selected, saves "Standard".
        /// </summary>
        private static string IndexToEditorPolishMode(int index)
        {
            switch (index)
            {
                case 0: return "Conservative";
                case 2: return "Enhanced";
                default: return "Standard";
            }
        }
    }
}
