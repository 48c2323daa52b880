/*
 * A settings dialog for the TM cleaner that edits two separate stores: the shared application
 * config, which holds the license mode and key, and the cleaner config, which holds model
 * connection, scan, display and prompt settings, plus the storage root. The constructor loads both
 * stores, fixes the UI language used by T, builds every control, fills them through LoadValues and
 * then applies the theme. UpdateAuthUiState and UpdateLicenseStatusNotice keep the license
 * controls and status line in step with the radio buttons, the key box and the cached lease
 * snapshot. Save validates the base URL, writes all three targets on a worker thread and closes
 * with OK. Activate writes only the shared config.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    internal sealed class TmCleanerSettingsForm : Form
    {
        private readonly TmCleanerApiConfigService _apiConfigService;
        /// <summary>
        /// Holds auth mode and license key between load and save. LoadValues replaces it, Save
        /// swaps in the written instance, and Activate changes and persists this same object
        /// directly.
        /// </summary>
        private AppConfig _sharedConfig;
        /// <summary>
        /// Culture string compared by T with "zh-CN". Labels are built once in BuildUi with the
        /// constructor's value, so a later LoadValues changes only text produced afterwards, such
        /// as messages and the status line.
        /// </summary>
        private string _effectiveUiLanguage;
        /// <summary>
        /// Translates runtime messages from the license layer. It is rebuilt whenever
        /// _effectiveUiLanguage changes so both follow the same language.
        /// </summary>
        private TmCleanerLocalizer _localizer;

        private RadioButton _freeTrialRadio;
        private RadioButton _licenseRadio;
        private TextBox _licenseKeyBox;
        private Button _activateLicenseButton;
        private Button _buyLicenseButton;
        private Label _licenseStatusLabel;

        private ComboBox _uiLanguageBox;
        private TextBox _baseUrlBox;
        private TextBox _apiKeyBox;
        private TextBox _modelBox;
        private TextBox _changedByBox;
        private NumericUpDown _timeoutBox;
        private NumericUpDown _retriesBox;
        private NumericUpDown _fullTmBatchSizeBox;
        private NumericUpDown _fullTmStartTuIdBox;
        private NumericUpDown _findingsRefreshIntervalBox;
        private NumericUpDown _maxParallelRequestsBox;
        private NumericUpDown _fontSizeBox;
        private ComboBox _reasonLanguageBox;
        private ComboBox _learningReferenceModeBox;
        private CheckBox _autoLocateBox;
        private TextBox _storageRootBox;
        private TextBox _systemPromptBox;
        private TextBox _userPromptBox;
        private Button _saveButton;

        public TmCleanerSettingsForm()
        {
            _apiConfigService = new TmCleanerApiConfigService();
            _sharedConfig = LoadSharedConfig();
            // The language must be resolved before BuildUi runs, because every label built there
            // calls T. The value comes from a separate Load call; LoadValues then reads the config
            // again.
            _effectiveUiLanguage = TmCleanerApiConfig.ResolveEffectiveUiLanguage(_apiConfigService.Load().UiLanguage);
            _localizer = new TmCleanerLocalizer(_effectiveUiLanguage);

            Text = "IxdeVel TM Settings";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(780, 760);
            MinimumSize = new Size(700, 620);
            ShowIcon = false;

            // Order matters: LoadValues writes into controls that only exist after BuildUi, and
            // the theme is applied last so it reaches every control, including those added by
            // LoadValues.
            BuildUi();
            LoadValues();
            TmCleanerUiTheme.Apply(this);
        }

        private void BuildUi()
        {
            // Two rows: a percent row that takes all leftover height for the scrolling content,
            // and an auto-size row for the footer, so the buttons stay visible however tall the
            // groups become.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(14)
            };
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var scrollHost = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true
            };

            // Docked to the top with AutoSize inside an AutoScroll panel. It keeps its natural
            // height, and the host shows a scrollbar once that height exceeds the window.
            var contentLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 1,
                RowCount = 4
            };
            contentLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            var row = 0;
            contentLayout.Controls.Add(CreateHeader(), 0, row++);
            var accessGroup = CreateAccessGroup();
            contentLayout.Controls.Add(accessGroup, 0, row++);
            contentLayout.Controls.Add(CreateCleanerSettingsGroup(), 0, row++);
            contentLayout.Controls.Add(CreatePromptGroup(), 0, row++);
            // Resets the row count to the number of rows actually added, so the layout has no
            // empty trailing rows if a group is added or removed above.
            contentLayout.RowCount = row;

            scrollHost.Controls.Add(contentLayout);
            root.Controls.Add(scrollHost, 0, 0);
            root.Controls.Add(CreateFooter(), 0, 1);
            Controls.Add(root);
        }

        private Control CreateHeader()
        {
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 1,
                Padding = new Padding(0, 0, 0, 8),
                Margin = new Padding(0)
            };

            panel.Controls.Add(new Label
            {
                AutoSize = true,
                Text = "IxdeVel TM Settings",
                Font = TmCleanerUiTheme.BoldFont(14f),
                ForeColor = TmCleanerUiTheme.Text,
                Margin = new Padding(0, 0, 0, 4)
            }, 0, 0);

            panel.Controls.Add(new Label
            {
                AutoSize = true,
                Text = T(
                    "配置 TM Cleaner 授权、模型连接、整库扫描参数和本地缓存目录。",
                    "Configure TM Cleaner licensing, model connection, Full TM scan settings, and local storage."),
                ForeColor = TmCleanerUiTheme.MutedText,
                Margin = new Padding(0, 0, 0, 0)
            }, 0, 1);

            var downloadLink = new LinkLabel
            {
                AutoSize = true,
                Text = T("最新版下载页：", "Latest plugin downloads: ") + PurchaseLauncher.DownloadPageUrl,
                LinkColor = Color.RoyalBlue,
                Margin = new Padding(0, 4, 0, 0)
            };
            // The link text shows the download URL, and the click handler passes this form to the
            // launcher as the owner of whatever it opens.
            downloadLink.LinkClicked += (_, __) => PurchaseLauncher.OpenPluginDownloadPage(this);
            panel.Controls.Add(downloadLink, 0, 2);
            return panel;
        }

        private Control CreateAccessGroup()
        {
            var group = CreateGroup(T("商业授权", "Commercial License"));
            // Asks for five auto-size rows but fills rows 0 to 3 below; the extra row has no
            // controls.
            var layout = CreateTwoColumnLayout(5, 132);
            group.Controls.Add(layout);

            var modePanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                WrapContents = true
            };
            _freeTrialRadio = new RadioButton
            {
                Text = "Free / Trial",
                AutoSize = true,
                Margin = new Padding(0, 2, 18, 0)
            };
            _licenseRadio = new RadioButton
            {
                Text = "License key",
                AutoSize = true,
                Margin = new Padding(0, 2, 18, 0)
            };
            // Both radios notify because each one fires CheckedChanged when it is cleared and when
            // it is set. One click can therefore run UpdateAuthUiState twice with the same final
            // state.
            _freeTrialRadio.CheckedChanged += (_, __) => UpdateAuthUiState();
            _licenseRadio.CheckedChanged += (_, __) => UpdateAuthUiState();
            modePanel.Controls.Add(_freeTrialRadio);
            modePanel.Controls.Add(_licenseRadio);
            AddRow(layout, 0, T("授权模式", "License Mode"), modePanel);

            var keyRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                AutoSize = true
            };
            keyRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            keyRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            keyRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // Masked like a password. Each keystroke refreshes the status line, so the snapshot
            // shown tracks the key being typed.
            _licenseKeyBox = new TextBox
            {
                Dock = DockStyle.Fill,
                UseSystemPasswordChar = true
            };
            _licenseKeyBox.TextChanged += (_, __) => UpdateLicenseStatusNotice();
            _activateLicenseButton = CreateButton(T("激活", "Activate"));
            _activateLicenseButton.Click += ActivateLicenseButtonOnClick;
            _buyLicenseButton = CreateButton(T("购买", "Buy"));
            _buyLicenseButton.Click += (_, __) => PurchaseLauncher.OpenPurchasePage(this);
            keyRow.Controls.Add(_licenseKeyBox, 0, 0);
            keyRow.Controls.Add(_activateLicenseButton, 1, 0);
            keyRow.Controls.Add(_buyLicenseButton, 2, 0);
            AddRow(layout, 1, T("授权码", "License Key"), keyRow);

            _licenseStatusLabel = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                ForeColor = TmCleanerUiTheme.MutedText
            };
            AddRow(layout, 2, T("状态", "Status"), _licenseStatusLabel);

            AddRow(layout, 3, string.Empty, new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                ForeColor = TmCleanerUiTheme.MutedText,
                Text = T(
                    "授权只控制插件功能限制；下方模型设置只用于 TM Cleaner 扫描和复查。",
                    "Licensing only controls plugin feature limits. The model settings below are used only for TM Cleaner scans and rechecks.")
            });
            return group;
        }

        private Control CreateCleanerSettingsGroup()
        {
            var group = CreateGroup(T("TM Cleaner 设置", "TM Cleaner Settings"));
            var layout = CreateTwoColumnLayout(16, 132);
            group.Controls.Add(layout);

            // Display names here must match exactly the strings produced by
            // UiLanguageValueToDisplay, because LoadValues selects items by setting Text on a
            // drop-down list.
            _uiLanguageBox = CreateComboBox("System", "Chinese", "English");
            _baseUrlBox = new TextBox { Dock = DockStyle.Fill };
            _apiKeyBox = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
            _modelBox = new TextBox { Dock = DockStyle.Fill };
            _changedByBox = new TextBox { Dock = DockStyle.Fill };
            _timeoutBox = CreateNumberBox(10, 600, 10);
            _retriesBox = CreateNumberBox(0, 10, 1);
            _fullTmBatchSizeBox = CreateNumberBox(1, 100, 1);
            // The maximum of one billion still fits an int, so the cast in
            // BuildCleanerConfigFromUi cannot overflow.
            _fullTmStartTuIdBox = CreateNumberBox(0, 1000000000, 1);
            _findingsRefreshIntervalBox = CreateNumberBox(1, 600, 1);
            _maxParallelRequestsBox = CreateNumberBox(1, 16, 1);
            _fontSizeBox = CreateNumberBox(8, 24, 1);
            _reasonLanguageBox = CreateComboBox("System", "Chinese", "English");
            // Item texts are matched by substring in LearningReferenceModeFromDisplay: "Do Not
            // Reference" gives None and "All Learning" gives Global. Renaming an item changes how
            // it is read back.
            _learningReferenceModeBox = CreateComboBox("Do Not Reference Learning Store", "Reference Current TM Only", "Reference All Learning Stores");
            _autoLocateBox = new CheckBox
            {
                Dock = DockStyle.Left,
                AutoSize = true,
                Text = T("选中问题后自动定位 TU", "Auto-locate TU after selecting a finding")
            };

            AddRow(layout, 0, T("UI 语言", "UI Language"), _uiLanguageBox);
            AddRow(layout, 1, "Base URL", _baseUrlBox);
            AddRow(layout, 2, "API Key", _apiKeyBox);
            AddRow(layout, 3, "Model", _modelBox);
            AddRow(layout, 4, "Write User ID", _changedByBox);
            AddRow(layout, 5, T("Timeout (秒)", "Timeout (sec)"), _timeoutBox);
            AddRow(layout, 6, "Retries", _retriesBox);
            AddRow(layout, 7, T("整库每批条数", "Full TM Batch Size"), _fullTmBatchSizeBox);
            AddRow(layout, 8, T("起始内部 TU ID", "Start Internal TU ID"), _fullTmStartTuIdBox);
            AddRow(layout, 9, T("Findings 刷新秒数", "Findings Refresh (sec)"), _findingsRefreshIntervalBox);
            AddRow(layout, 10, T("LLM 并发", "LLM Concurrency"), _maxParallelRequestsBox);
            AddRow(layout, 11, T("Reason 语言", "Reason Language"), _reasonLanguageBox);
            AddRow(layout, 12, T("学习库引用", "Learning Store Reference"), _learningReferenceModeBox);
            AddRow(layout, 13, T("自动定位", "Auto Locate"), _autoLocateBox);
            AddRow(layout, 14, T("字体大小", "Font Size"), _fontSizeBox);

            var storageRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                AutoSize = true
            };
            storageRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            storageRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // Filled from the resolved root directory rather than from the cleaner config, and
            // saved through a separate storage-path call.
            _storageRootBox = new TextBox { Dock = DockStyle.Fill };
            var browse = CreateButton(T("选择目录", "Browse"));
            browse.Click += BrowseButtonOnClick;
            storageRow.Controls.Add(_storageRootBox, 0, 0);
            storageRow.Controls.Add(browse, 1, 0);
            AddRow(layout, 15, T("缓存目录", "Storage Folder"), storageRow);

            return group;
        }

        private Control CreatePromptGroup()
        {
            var group = CreateGroup("TM Cleaner Prompt");
            var layout = CreateTwoColumnLayout(2, 132);
            group.Controls.Add(layout);
            _systemPromptBox = CreatePromptBox();
            _userPromptBox = CreatePromptBox();
            AddRow(layout, 0, "System Prompt", _systemPromptBox);
            AddRow(layout, 1, "User Prompt", _userPromptBox);
            return group;
        }

        private Control CreateFooter()
        {
            // RightToLeft flow puts the first control added at the far right: Save, then Cancel,
            // then Reload to its left.
            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(0, 10, 0, 0)
            };

            _saveButton = CreateButton(T("保存设置", "Save Settings"));
            _saveButton.Width = 108;
            _saveButton.Height = 32;
            _saveButton.Click += SaveButtonOnClick;

            var cancel = CreateButton(T("取消", "Cancel"));
            cancel.Width = 88;
            cancel.Height = 32;
            // With CancelButton set below, Esc or this button sets DialogResult to Cancel. That
            // closes the form when it is shown modally, and nothing is saved.
            cancel.DialogResult = DialogResult.Cancel;

            var reload = CreateButton(T("重新读取", "Reload"));
            reload.Width = 96;
            reload.Height = 32;
            // Reload discards unsaved edits by reading both stores again, including the license
            // radios and the storage root.
            reload.Click += (_, __) => LoadValues();

            panel.Controls.Add(_saveButton);
            panel.Controls.Add(cancel);
            panel.Controls.Add(reload);
            // Enter triggers Save from any single-line field. The prompt boxes accept Return, so
            // Enter there inserts a newline instead.
            AcceptButton = _saveButton;
            CancelButton = cancel;
            return panel;
        }

        private void LoadValues()
        {
            _sharedConfig = LoadSharedConfig();
            var cleanerConfig = _apiConfigService.Load();
            // Normalize runs before values reach the controls. Even so, SetNumberValue still
            // clamps every number to its box range.
            cleanerConfig.Normalize();

            var effectiveMode = CommercialAuthResolver.ResolveEffectiveAuthMode(_sharedConfig.AuthMode, _sharedConfig.ApiKey, _sharedConfig.LicenseKey);
            var licenseKey = _sharedConfig?.LicenseKey?.Trim() ?? string.Empty;
            var cachedDecision = string.IsNullOrWhiteSpace(licenseKey) ? null : LicenseLeaseManager.GetSnapshot(licenseKey);
            // License mode is chosen only when the build is not internal and a key is stored, and
            // either the resolved auth mode is License or the cached lease entitles the cleaner. A
            // config saved as Free with a key whose snapshot grants "tm-cleaner" still opens in
            // license mode.
            var useLicenseMode = !LicenseLeaseManager.IsInternalUnlimitedBuild &&
                                 !string.IsNullOrWhiteSpace(licenseKey) &&
                                 (CommercialAuthModes.IsLicense(effectiveMode) || IsTmCleanerEntitled(cachedDecision));
            // Both radios are set explicitly. Each assignment fires CheckedChanged, and
            // UpdateAuthUiState runs again at the end anyway.
            _freeTrialRadio.Checked = !useLicenseMode;
            _licenseRadio.Checked = useLicenseMode;
            _licenseKeyBox.Text = licenseKey;

            _uiLanguageBox.Text = UiLanguageValueToDisplay(cleanerConfig.UiLanguage);
            // Recomputed so that messages and the status line after a reload follow the saved
            // language. Labels already built keep the constructor's language.
            _effectiveUiLanguage = TmCleanerApiConfig.ResolveEffectiveUiLanguage(cleanerConfig.UiLanguage);
            _localizer = new TmCleanerLocalizer(_effectiveUiLanguage);
            _baseUrlBox.Text = cleanerConfig.BaseUrl ?? string.Empty;
            _apiKeyBox.Text = cleanerConfig.ApiKey ?? string.Empty;
            _modelBox.Text = cleanerConfig.ModelName ?? string.Empty;
            // An empty stored writer ID falls back to the current OS user name. Save then persists
            // that name even if the user never touched the field.
            _changedByBox.Text = string.IsNullOrWhiteSpace(cleanerConfig.ChangedByUserId)
                ? (Environment.UserName ?? string.Empty)
                : cleanerConfig.ChangedByUserId;
            SetNumberValue(_timeoutBox, cleanerConfig.TimeoutSeconds);
            SetNumberValue(_retriesBox, cleanerConfig.MaxRetries);
            SetNumberValue(_fullTmBatchSizeBox, cleanerConfig.FullTmBatchSize);
            SetNumberValue(_fullTmStartTuIdBox, cleanerConfig.FullTmStartTuId);
            SetNumberValue(_findingsRefreshIntervalBox, cleanerConfig.FindingsRefreshIntervalSeconds);
            SetNumberValue(_maxParallelRequestsBox, cleanerConfig.MaxParallelLlmRequests);
            SetNumberValue(_fontSizeBox, cleanerConfig.UiFontSize);
            _reasonLanguageBox.Text = ReasonLanguageValueToDisplay(cleanerConfig.ReasonLanguage);
            _learningReferenceModeBox.Text = LearningReferenceModeToDisplay(cleanerConfig.LearningReferenceMode);
            _autoLocateBox.Checked = cleanerConfig.AutoLocateSelectedFinding;
            _storageRootBox.Text = TmCleanerStoragePaths.ResolveRootDirectory();
            _systemPromptBox.Text = cleanerConfig.CustomSystemPrompt ?? string.Empty;
            _userPromptBox.Text = cleanerConfig.CustomUserPrompt ?? string.Empty;

            // A final call here covers the case where setting the radios fired no CheckedChanged,
            // because they already held these values.
            UpdateAuthUiState();
        }

        private void ShowSettingsMessage(string message, MessageBoxIcon icon)
        {
            // Closing the form while an await is pending leaves handlers running on a disposed
            // form. This early return and the caught exceptions below keep message display from
            // throwing there.
            if (IsDisposed)
            {
                return;
            }

            try
            {
                MessageBox.Show(this, message ?? string.Empty, "IxdeVel TM Settings", MessageBoxButtons.OK, icon);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        private async void SaveButtonOnClick(object sender, EventArgs e)
        {
            // The loaded config object is changed in place, and Free mode clears the stored
            // license key. These fields are set before URL validation, so a failed validation
            // still leaves them on the in-memory object.
            var sharedConfig = _sharedConfig ?? new AppConfig();
            sharedConfig.AuthMode = _licenseRadio.Checked ? "License" : "Free";
            sharedConfig.LicenseKey = _licenseRadio.Checked ? (_licenseKeyBox.Text ?? string.Empty).Trim() : string.Empty;

            // All control values, including configuredRoot below, are read on the UI thread before
            // Task.Run. The worker thread receives only plain values and never touches a control.
            var cleanerConfig = BuildCleanerConfigFromUi();
            if (!TryValidateBaseUrl(cleanerConfig, out var baseUrlMessage))
            {
                ShowSettingsMessage(baseUrlMessage, MessageBoxIcon.Warning);
                return;
            }
            var configuredRoot = (_storageRootBox.Text ?? string.Empty).Trim();

            // Disabled for the whole save so a second click cannot start a parallel write. The
            // finally block turns it back on unless the form has been disposed.
            _saveButton.Enabled = false;
            try
            {
                // The three writes run in order: shared config, cleaner config, storage root. If
                // one throws, the ones before it stay written, and the catch shows the message.
                await Task.Run(() =>
                {
                    SettingsManager.SaveConfig(sharedConfig);
                    _apiConfigService.Save(cleanerConfig);
                    TmCleanerStoragePaths.SetConfiguredRootDirectory(configuredRoot);
                }).ConfigureAwait(true);

                if (IsDisposed)
                {
                    return;
                }

                _sharedConfig = sharedConfig;
                // Reads back the resolved root, so the box shows the effective folder rather than
                // the raw text that was typed.
                _storageRootBox.Text = TmCleanerStoragePaths.ResolveRootDirectory();
                ShowSettingsMessage(T(
                        "TM Cleaner 设置已保存。缓存目录调整会在重新打开 Trados 后完整生效。",
                        "TM Cleaner settings have been saved. Storage folder changes take full effect after reopening Trados."),
                    MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                if (IsDisposed)
                {
                    return;
                }

                ShowSettingsMessage(
                    T(
                        "设置保存失败：",
                        "Settings save failed: ") + ex.Message,
                    MessageBoxIcon.Warning);
            }
            finally
            {
                if (!IsDisposed)
                {
                    _saveButton.Enabled = true;
                }
            }
        }

        private async void ActivateLicenseButtonOnClick(object sender, EventArgs e)
        {
            var licenseKey = (_licenseKeyBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                ShowSettingsMessage(T("请先输入插件授权码。", "Enter the plugin license key first."), MessageBoxIcon.Warning);
                return;
            }

            // Checking the license radio runs UpdateAuthUiState, which turns the Activate button
            // on. It must happen before the next line disables the button, or the button would
            // stay clickable during activation.
            _licenseRadio.Checked = true;
            _activateLicenseButton.Enabled = false;
            _licenseStatusLabel.Text = T("状态：正在激活...", "Status: activating...");
            _licenseStatusLabel.ForeColor = TmCleanerUiTheme.MutedText;

            try
            {
                var decision = await LicenseLeaseManager.ActivateAsync(licenseKey).ConfigureAwait(true);
                if (IsDisposed)
                {
                    return;
                }

                // On success the key and License mode are saved to the shared config at once. They
                // are kept even if the dialog is then cancelled.
                if (IsTmCleanerEntitled(decision))
                {
                    _sharedConfig.AuthMode = "License";
                    _sharedConfig.LicenseKey = licenseKey;
                    SettingsManager.SaveConfig(_sharedConfig);
                    ShowSettingsMessage(FormatTmCleanerActivationSuccess(decision), MessageBoxIcon.Information);
                    return;
                }

                // A lease that works for the license service but does not entitle the cleaner gets
                // a warning. The key is not saved in this case.
                if (decision != null && decision.IsUsableForLicenseApi)
                {
                    ShowSettingsMessage(
                        LocalizeRuntime(decision.UserMessage) + Environment.NewLine + Environment.NewLine +
                        "This license is active, but it does not include TM Cleaner. Please use a TM Cleaner or bundle license.",
                        MessageBoxIcon.Warning);
                    return;
                }

                // If no decision comes back, a fixed failure text is passed through the runtime
                // localizer like any other message.
                ShowSettingsMessage(LocalizeRuntime(decision != null ? decision.UserMessage : "插件授权激活失败。"), MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                if (IsDisposed)
                {
                    return;
                }

                ShowSettingsMessage(T("插件授权激活失败：", "Plugin license activation failed: ") + ex.Message, MessageBoxIcon.Error);
            }
            finally
            {
                if (!IsDisposed)
                {
                    // Re-enabled only in license mode on a non-internal build, which matches the
                    // rule in UpdateAuthUiState.
                    _activateLicenseButton.Enabled = !LicenseLeaseManager.IsInternalUnlimitedBuild && _licenseRadio.Checked;
                    UpdateLicenseStatusNotice();
                }
            }
        }

        private void BrowseButtonOnClick(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = T(
                    "选择 TM Cleaner 缓存目录",
                    "Choose the TM Cleaner storage folder");
                dialog.ShowNewFolderButton = true;

                var current = (_storageRootBox.Text ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(current))
                {
                    dialog.SelectedPath = current;
                }

                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _storageRootBox.Text = dialog.SelectedPath;
                }
            }
        }

        private TmCleanerApiConfig BuildCleanerConfigFromUi()
        {
            return new TmCleanerApiConfig
            {
                BaseUrl = _baseUrlBox.Text ?? string.Empty,
                ApiKey = _apiKeyBox.Text ?? string.Empty,
                ModelName = _modelBox.Text ?? string.Empty,
                ChangedByUserId = _changedByBox.Text ?? string.Empty,
                TimeoutSeconds = (int)_timeoutBox.Value,
                MaxRetries = (int)_retriesBox.Value,
                FullTmBatchSize = (int)_fullTmBatchSizeBox.Value,
                FullTmStartTuId = (int)_fullTmStartTuIdBox.Value,
                FindingsRefreshIntervalSeconds = (int)_findingsRefreshIntervalBox.Value,
                MaxParallelLlmRequests = (int)_maxParallelRequestsBox.Value,
                ReasonLanguage = ReasonLanguageDisplayToValue(_reasonLanguageBox.Text),
                CustomSystemPrompt = _systemPromptBox.Text ?? string.Empty,
                CustomUserPrompt = _userPromptBox.Text ?? string.Empty,
                LearningReferenceMode = LearningReferenceModeFromDisplay(_learningReferenceModeBox.Text),
                AutoLocateSelectedFinding = _autoLocateBox.Checked,
                UiFontSize = (int)_fontSizeBox.Value,
                UiLanguage = UiLanguageDisplayToValue(_uiLanguageBox.Text)
            };
        }

        private void UpdateAuthUiState()
        {
            // An internal build forces Free mode with the radio text "Internal" and locks the
            // license controls. Setting Checked here re-enters this method through CheckedChanged,
            // but the second pass makes no further changes, so it ends.
            var isInternal = LicenseLeaseManager.IsInternalUnlimitedBuild;
            if (isInternal)
            {
                _freeTrialRadio.Text = "Internal";
                _freeTrialRadio.Checked = true;
                _licenseRadio.Checked = false;
            }

            // The key box and Activate button are usable only in license mode. Buy stays enabled
            // in Free mode so a license can be bought before switching.
            var licenseMode = !isInternal && _licenseRadio.Checked;
            _licenseKeyBox.Enabled = licenseMode;
            _licenseRadio.Enabled = !isInternal;
            _activateLicenseButton.Enabled = licenseMode;
            _buyLicenseButton.Enabled = !isInternal;
            UpdateLicenseStatusNotice();
        }

        private void UpdateLicenseStatusNotice()
        {
            // Returns early when called before the status label exists, for example from a control
            // event during construction.
            if (_licenseStatusLabel == null)
            {
                return;
            }

            try
            {
                if (LicenseLeaseManager.IsInternalUnlimitedBuild)
                {
                    var internalSnapshot = LicenseLeaseManager.GetSnapshot(string.Empty);
                    _licenseStatusLabel.Text = "Internal: " + (internalSnapshot != null ? internalSnapshot.UserMessage : "Internal unlimited build.");
                    _licenseStatusLabel.ForeColor = TmCleanerUiTheme.Success;
                    return;
                }

                // Looks up a snapshot for the typed key unless the form is in Free mode with no
                // stored key, in which case the empty key is used. In Free mode with a stored key,
                // the typed key is still checked, and the line reads "Access:" instead of
                // "Status:".
                var licenseKey = !_licenseRadio.Checked && string.IsNullOrWhiteSpace(_sharedConfig?.LicenseKey)
                    ? string.Empty
                    : (_licenseKeyBox.Text ?? string.Empty).Trim();
                var decision = LicenseLeaseManager.GetSnapshot(licenseKey);
                _licenseStatusLabel.Text = (_licenseRadio.Checked ? T("状态：", "Status: ") : T("访问：", "Access: "))
                    + LocalizeRuntime(decision != null ? decision.UserMessage : "N/A");
                if (decision != null && decision.IsUsableForLicenseApi && !IsTmCleanerEntitled(decision))
                {
                    _licenseStatusLabel.Text += " TM Cleaner is not included in this license.";
                }
                // Red for a blocked lease, or for a usable lease that lacks the cleaner; muted
                // otherwise, including when there is no snapshot.
                _licenseStatusLabel.ForeColor = decision != null && (
                    decision.Status == LicenseLeaseRuntimeStatus.Blocked ||
                    (decision.IsUsableForLicenseApi && !IsTmCleanerEntitled(decision)))
                    ? TmCleanerUiTheme.Danger
                    : TmCleanerUiTheme.MutedText;
            }
            catch
            {
                _licenseStatusLabel.Text = T("状态：", "Status: ") + "N/A";
                _licenseStatusLabel.ForeColor = TmCleanerUiTheme.MutedText;
            }
        }

        /// <summary>
        /// Internal builds are always entitled, and a null or unusable decision never is. Otherwise
        /// the decision needs either the "tm-cleaner" entitlement ID or a commercial plan equal to
        /// "Team", ignoring case. A usable lease with plan "team" and no entitlements therefore
        /// returns true.
        /// </summary>
        private static bool IsTmCleanerEntitled(LicenseLeaseDecision decision)
        {
            if (LicenseLeaseManager.IsInternalUnlimitedBuild)
            {
                return true;
            }

            if (decision == null || !decision.IsUsableForLicenseApi)
            {
                return false;
            }

            if (!ProductEntitlementIds.Contains(decision.ProductEntitlements, "tm-cleaner"))
            {
                return string.Equals(decision.CommercialPlan ?? string.Empty, "Team", StringComparison.OrdinalIgnoreCase);
            }

            return true;
        }

        private string FormatTmCleanerActivationSuccess(LicenseLeaseDecision decision)
        {
            if (decision == null)
            {
                return T("TM Cleaner 授权已激活。", "TM Cleaner license activated.");
            }

            var lines = new List<string>
            {
                T("TM Cleaner 授权已激活。", "TM Cleaner license activated.")
            };

            // The expiry line appears only when it is not earlier than the lease end. If the
            // license expires after the lease, both lines show. If it expires before the lease
            // end, only the lease line shows.
            if (decision.LicenseExpiresAtUtc.HasValue &&
                (!decision.LicenseValidUntilUtc.HasValue ||
                 decision.LicenseExpiresAtUtc.Value >= decision.LicenseValidUntilUtc.Value))
            {
                lines.Add("License expires: " + decision.LicenseExpiresAtUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
            }

            if (decision.LicenseValidUntilUtc.HasValue)
            {
                lines.Add("Offline lease refreshed until: " + decision.LicenseValidUntilUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
            }

            // The server message is added only when there is no expiry date, so it does not repeat
            // date information already listed.
            if (!decision.LicenseExpiresAtUtc.HasValue && !string.IsNullOrWhiteSpace(decision.UserMessage))
            {
                lines.Add(LocalizeRuntime(decision.UserMessage));
            }

            return string.Join(Environment.NewLine, lines);
        }

        private bool TryValidateBaseUrl(TmCleanerApiConfig config, out string message)
        {
            message = string.Empty;
            if (config == null)
            {
                message = T("无法读取 TM Cleaner 设置。", "Unable to read TM Cleaner settings.");
                return false;
            }

            // The normalized URL must parse as absolute and use http or https. An absolute address
            // with scheme ftp passes the first check and fails the second.
            var normalized = TmCleanerApiConfig.NormalizeBaseUrl(config.BaseUrl);
            if (!Uri.TryCreate(normalized, UriKind.Absolute, out var uri))
            {
                message = T(
                    "Base URL 无效，请填写完整地址，例如 https://api.openai.com/v1。",
                    "Invalid Base URL. Enter a full address, for example https://api.openai.com/v1.");
                return false;
            }

            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                message = T(
                    "Base URL 只支持 http 或 https。",
                    "Base URL supports only http or https.");
                return false;
            }

            // On success the normalized form is written back into the config, so Save persists the
            // normalized URL rather than the raw text.
            config.BaseUrl = normalized;
            return true;
        }

        /// <summary>
        /// Never returns null: both a missing config and a failed load fall back to a new
        /// AppConfig, so callers can change it without a null check.
        /// </summary>
        private static AppConfig LoadSharedConfig()
        {
            try
            {
                return SettingsManager.LoadConfig() ?? new AppConfig();
            }
            catch
            {
                return new AppConfig();
            }
        }

        private static GroupBox CreateGroup(string title)
        {
            return new GroupBox
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                Text = title,
                Padding = new Padding(10, 8, 10, 10),
                Margin = new Padding(0, 0, 0, 12)
            };
        }

        /// <summary>
        /// The label column has a fixed width and the control column takes the rest. Each requested
        /// row is auto-size, so rows grow to fit multi-line prompt boxes.
        /// </summary>
        private static TableLayoutPanel CreateTwoColumnLayout(int rows, int labelWidth)
        {
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 2,
                RowCount = rows
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, labelWidth));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (var i = 0; i < rows; i++)
            {
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }
            return layout;
        }

        private static void AddRow(TableLayoutPanel layout, int row, string labelText, Control control)
        {
            var label = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = labelText ?? string.Empty,
                Margin = new Padding(0, 6, 8, 6)
            };
            // Only an undocked control is stretched. Combos and number boxes are docked Left, so
            // they keep their fixed width instead of filling the column.
            control.Dock = control.Dock == DockStyle.None ? DockStyle.Fill : control.Dock;
            control.Margin = new Padding(0, 4, 0, 4);
            layout.Controls.Add(label, 0, row);
            layout.Controls.Add(control, 1, row);
        }

        private static Button CreateButton(string text)
        {
            return new Button
            {
                AutoSize = true,
                Text = text,
                Margin = new Padding(6, 0, 0, 6)
            };
        }

        private static ComboBox CreateComboBox(params string[] items)
        {
            var combo = new ComboBox
            {
                Dock = DockStyle.Left,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 180
            };
            // The first item is selected at once, so a drop-down list never starts empty. For
            // these combos that default is "System" or the do-not-reference mode.
            combo.Items.AddRange(items ?? Array.Empty<string>());
            if (combo.Items.Count > 0)
            {
                combo.SelectedIndex = 0;
            }
            return combo;
        }

        private static NumericUpDown CreateNumberBox(int minimum, int maximum, int increment)
        {
            return new NumericUpDown
            {
                Dock = DockStyle.Left,
                Minimum = minimum,
                Maximum = maximum,
                Increment = Math.Max(1, increment),
                Width = 120
            };
        }

        private static TextBox CreatePromptBox()
        {
            return new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                MinimumSize = new Size(0, 110),
                ScrollBars = ScrollBars.Vertical,
                AcceptsReturn = true,
                AcceptsTab = true,
                ShortcutsEnabled = true
            };
        }

        private static void SetNumberValue(NumericUpDown box, int value)
        {
            // NumericUpDown throws when Value is outside its range, so the stored value is clamped
            // first. A stored timeout of 5 shows as 10, and 900 shows as 600.
            box.Value = Math.Max(box.Minimum, Math.Min(box.Maximum, value));
        }

        private string T(string zh, string en)
        {
            return string.Equals(_effectiveUiLanguage, "zh-CN", StringComparison.OrdinalIgnoreCase) ? zh : en;
        }

        private string LocalizeRuntime(string text)
        {
            var source = text ?? string.Empty;
            try
            {
                // Falls back to a new localizer for the current language if none exists. If
                // translation throws, the original text is returned unchanged.
                return (_localizer ?? new TmCleanerLocalizer(_effectiveUiLanguage)).TranslateKnownFragments(source);
            }
            catch
            {
                return source;
            }
        }

        private static string UiLanguageValueToDisplay(string value)
        {
            var normalized = TmCleanerApiConfig.NormalizeUiLanguage(value);
            if (string.Equals(normalized, "zh-CN", StringComparison.OrdinalIgnoreCase))
            {
                return "Chinese";
            }

            if (string.Equals(normalized, "en-US", StringComparison.OrdinalIgnoreCase))
            {
                return "English";
            }

            return "System";
        }

        /// <summary>
        /// Also accepts the Chinese-script name, even though the combo offers only English names.
        /// Any other text, including "System", maps to "System".
        /// </summary>
        private static string UiLanguageDisplayToValue(string value)
        {
            var trimmed = (value ?? string.Empty).Trim();
            if (string.Equals(trimmed, "中文", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmed, "Chinese", StringComparison.OrdinalIgnoreCase))
            {
                return "zh-CN";
            }

            if (string.Equals(trimmed, "English", StringComparison.OrdinalIgnoreCase))
            {
                return "en-US";
            }

            return "System";
        }

        private static string ReasonLanguageValueToDisplay(string value)
        {
            var normalized = TmCleanerApiConfig.NormalizeReasonLanguage(value);
            if (string.Equals(normalized, "中文", StringComparison.OrdinalIgnoreCase))
            {
                return "Chinese";
            }

            if (string.Equals(normalized, "English", StringComparison.OrdinalIgnoreCase))
            {
                return "English";
            }

            return "System";
        }

        /// <summary>
        /// Unlike the UI language, which stores culture codes, the reason language stores the
        /// Chinese-script name or "English", matching what ReasonLanguageValueToDisplay expects
        /// after normalization.
        /// </summary>
        private static string ReasonLanguageDisplayToValue(string value)
        {
            var trimmed = (value ?? string.Empty).Trim();
            if (string.Equals(trimmed, "中文", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmed, "Chinese", StringComparison.OrdinalIgnoreCase))
            {
                return "中文";
            }

            if (string.Equals(trimmed, "English", StringComparison.OrdinalIgnoreCase))
            {
                return "English";
            }

            return "System";
        }

        private static string LearningReferenceModeToDisplay(TmCleanerLearningReferenceMode mode)
        {
            switch (mode)
            {
                case TmCleanerLearningReferenceMode.None:
                    return "Do Not Reference Learning Store";
                case TmCleanerLearningReferenceMode.Global:
                    return "Reference All Learning Stores";
                // CurrentTm and any other enum value both show as the current-TM option, which is
                // the same fallback LearningReferenceModeFromDisplay uses.
                default:
                    return "Reference Current TM Only";
            }
        }

        private static TmCleanerLearningReferenceMode LearningReferenceModeFromDisplay(string value)
        {
            var trimmed = value ?? string.Empty;
            // None is tested before Global, and CurrentTm is the default. "Reference Current TM
            // Only" matches neither substring test, so it falls through to CurrentTm. Chinese
            // fragments and the bare names "None" and "Global" are accepted as well.
            if (trimmed.IndexOf("不引用", StringComparison.OrdinalIgnoreCase) >= 0 ||
                trimmed.IndexOf("Do Not Reference", StringComparison.OrdinalIgnoreCase) >= 0 ||
                string.Equals(trimmed.Trim(), "None", StringComparison.OrdinalIgnoreCase))
            {
                return TmCleanerLearningReferenceMode.None;
            }

            if (trimmed.IndexOf("全部", StringComparison.OrdinalIgnoreCase) >= 0 ||
                trimmed.IndexOf("Global", StringComparison.OrdinalIgnoreCase) >= 0 ||
                trimmed.IndexOf("All Learning", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return TmCleanerLearningReferenceMode.Global;
            }

            return TmCleanerLearningReferenceMode.CurrentTm;
        }
    }
}
