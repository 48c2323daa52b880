/*
 * Starts LLM audits from the TM view and holds the storage-root and full-TM start controls that
 * feed them. A connection test checks the configured endpoint. A folder picker edits the
 * storage-root text box, which is persisted on save. Audits of the current scope or of the whole
 * TM are queued on the task coordinator. For a whole-TM run, ConfirmFullTmCheckpointMode gathers
 * the checkpoint count and the highest open-finding TU ID, then shows a dialog built in code and
 * returns the chosen mode, start TU ID and TU limit for enqueueing. Inside that dialog, the choice
 * is tracked in a local mode variable that radio-button handlers update.
 */
using Sdl.Desktop.IntegrationApi;
using Sdl.Desktop.IntegrationApi.Interfaces;
using Sdl.TranslationStudioAutomation.IntegrationApi;
using Sdl.TranslationStudioAutomation.IntegrationApi.Presentation.DefaultLocations;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    public sealed partial class TmCleanerTmViewPartControl : UserControl, IUIControl, IDisposable
    {
        /// <summary>
        /// The base URL is validated before anything is disabled, so an invalid URL returns at once
        /// with the button untouched. ConfigureAwait(true) resumes on the UI thread, which the
        /// status and button updates after the await need.
        /// </summary>
        private async Task TestLlmConnectionAsync()
        {
            var config = BuildInlineApiConfigFromUi();
            if (!config.TryValidateBaseUrl(out var validationError))
            {
                SetStatusText(validationError);
                AppendMonitorLog("LLM 连通测试未执行：" + validationError);
                return;
            }

            // Disabled for the duration of the test so a second click cannot start an overlapping
            // test.
            _testLlmConnectionButton.Enabled = false;
            SetStatusText("正在测试 LLM 连通性...");
            try
            {
                var service = new TmCleanerLlmAuditService(EnsureFalsePositiveStore());
                // The test uses CancellationToken.None, so it cannot be cancelled from here.
                // AppendMonitorLog is passed in so the service can write its progress lines to the
                // monitor console.
                var result = await service.TestConnectionAsync(
                    config,
                    CancellationToken.None,
                    AppendMonitorLog)
                    .ConfigureAwait(true);

                SetStatusText(result);
                AppendMonitorLog(result);
            }
            catch (Exception ex)
            {
                var message = "LLM 连通测试失败：" + ex.Message;
                SetStatusText(message);
                AppendMonitorLog(message);
            }
            finally
            {
                // The button is re-enabled only when no LLM audit is running, so a test that
                // finishes during an audit leaves it disabled.
                _testLlmConnectionButton.Enabled = !_isLlmAuditInProgress;
            }
        }

        /// <summary>
        /// Only fills the text box with the chosen folder. Nothing is persisted until
        /// SaveStorageRootSetting runs, and cancelling the dialog leaves the text unchanged.
        /// </summary>
        private void BrowseStorageRoot()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "选择 TM Cleaner 缓存、记录和学习库保存目录";
                dialog.ShowNewFolderButton = true;
                var initialPath = ResolveFolderDialogInitialPath(_storageRootTextBox.Text);
                if (!string.IsNullOrWhiteSpace(initialPath))
                {
                    dialog.SelectedPath = initialPath;
                }

                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                _storageRootTextBox.Text = dialog.SelectedPath ?? string.Empty;
            }
        }

        private void SaveStorageRootSetting()
        {
            // The trimmed text is stored and the box is then overwritten with the resolved root. A
            // blank entry therefore shows whatever directory ResolveRootDirectory now returns, not
            // an empty box.
            TmCleanerStoragePaths.SetConfiguredRootDirectory((_storageRootTextBox.Text ?? string.Empty).Trim());
            _storageRootTextBox.Text = TmCleanerStoragePaths.ResolveRootDirectory();
        }

        /// <summary>
        /// Returns the normalized directory if it exists, otherwise its parent if that exists,
        /// otherwise an empty string. Example: "D:\cache\new" where only D:\cache exists returns
        /// D:\cache. Any exception from normalization or the path APIs also yields an empty string,
        /// so the dialog opens at its default location.
        /// </summary>
        private static string ResolveFolderDialogInitialPath(string value)
        {
            var normalized = string.IsNullOrWhiteSpace(value)
                ? TmCleanerStoragePaths.ResolveRootDirectory()
                : value.Trim();
            try
            {
                normalized = TmCleanerStoragePaths.NormalizeConfiguredRootDirectory(normalized);
                if (Directory.Exists(normalized))
                {
                    return normalized;
                }

                var parent = Path.GetDirectoryName(normalized);
                return string.IsNullOrWhiteSpace(parent) || !Directory.Exists(parent) ? string.Empty : parent;
            }
            catch
            {
                return string.Empty;
            }
        }

        private void RunLlmAuditForCurrentScope()
        {
            // Materialized once so the count check and the enqueued list use the same items.
            var items = BuildCurrentScopeAuditItems().ToList();
            if (items.Count == 0)
            {
                _statusLabel.Text = "当前范围没有可审校的 TM 行。";
                _monitorConsole.AppendLog("当前范围无可审校条目。");
                return;
            }

            // When no TM context is open, an empty TM path is passed instead of null.
            EnsureTaskCoordinator().EnqueueScopeAudit(items, "当前选中/当前页", _context != null ? _context.TmPath : string.Empty);
            _statusLabel.Text = "已开始审校当前范围。";
        }

        private void RunLlmAuditForFullTm()
        {
            // A full scan needs a file path for the TM, because checkpoints are keyed by that
            // path.
            if (_context == null || string.IsNullOrWhiteSpace(_context.TmPath))
            {
                _statusLabel.Text = "审校整库需要先打开一个文件型 TM。";
                _monitorConsole.AppendLog("Full TM 审校未执行：TM路径不可用。");
                return;
            }

            var startSelection = ConfirmFullTmCheckpointMode(_context.TmPath, TmCleanerFullTmAuditKind.Llm);
            // Null means the dialog was cancelled. ConfirmFullTmCheckpointMode has already set the
            // status text, so nothing more is done.
            if (startSelection == null)
            {
                return;
            }

            // For Checkpoint and StartFromBeginning, StartTuId keeps its default of 0. A
            // MaxTuCount of 0 means no limit, as the dialog's hint text states.
            EnsureTaskCoordinator().EnqueueFullTmAudit(
                _context.TmPath,
                startSelection.Mode,
                startSelection.StartTuId,
                startSelection.MaxTuCount);
            _statusLabel.Text = "已开始审校整库。";
        }

        private FullTmStartSelection ConfirmFullTmCheckpointMode(
            string tmPath,
            TmCleanerFullTmAuditKind auditKind = TmCleanerFullTmAuditKind.Llm)
        {
            // The normalized saved config supplies the persisted start TU ID, which is used as the
            // fallback when the on-screen box is read.
            var effectiveConfig = EnsureApiConfigService().Load();
            effectiveConfig.Normalize();
            var currentStartTuId = ReadCurrentFullTmStartTuId(effectiveConfig.FullTmStartTuId);
            var count = TmCleanerFullTmAuditCheckpointStore.CountCompleted(tmPath, auditKind);
            // Resuming is offered only when a checkpoint file exists and it records at least one
            // completed TU, so an empty checkpoint file does not enable the option.
            var hasCheckpoint = TmCleanerFullTmAuditCheckpointStore.HasCheckpointFile(tmPath, auditKind) && count > 0;
            var maxFindingStartTuId = ResolveMaxOpenFindingTuIdFromCache();
            // The suggested start is one past the highest open finding. Example: a highest open TU
            // ID of 4520 gives 4521. With no open findings the value is 0, which disables that
            // option in the dialog.
            var afterMaxFindingStartTuId = maxFindingStartTuId > 0 ? maxFindingStartTuId + 1 : 0;
            var selection = ShowFullTmStartSelectionDialog(
                tmPath,
                hasCheckpoint,
                count,
                currentStartTuId,
                afterMaxFindingStartTuId);
            if (selection == null)
            {
                _statusLabel.Text = "已取消整库审校。";
                return null;
            }

            // The checkpoint is reset here, at confirmation time, before the audit is queued. The
            // other modes leave the checkpoint file untouched; only their log lines say it is
            // ignored for this run.
            if (selection.Mode == TmCleanerFullTmStartMode.StartFromBeginning)
            {
                TmCleanerFullTmAuditCheckpointStore.Reset(tmPath, auditKind);
                _monitorConsole.AppendLog("Full TM 断点已清除，将从头检查。TM=" + (tmPath ?? string.Empty));
            }
            else if (selection.Mode == TmCleanerFullTmStartMode.Checkpoint)
            {
                _monitorConsole.AppendLog("Full TM 将从断点续查：已处理 " + count.ToString(CultureInfo.InvariantCulture) + " 条。TM=" + (tmPath ?? string.Empty));
            }
            else if (selection.Mode == TmCleanerFullTmStartMode.AfterCurrentMaxFindingTuId)
            {
                _monitorConsole.AppendLog(
                    L("Full TM 将从当前开放问题的最大内部 TU ID 之后继续：从内部 TU ID >= ", "Full TM will continue after the highest internal TU ID in current open findings: internal TU ID >= ")
                    + selection.StartTuId.ToString(CultureInfo.InvariantCulture)
                    + L(" 开始，忽略断点。TM=", ", checkpoint ignored. TM=")
                    + (tmPath ?? string.Empty));
            }
            else
            {
                _monitorConsole.AppendLog(L("Full TM 将从内部 TU ID >= ", "Full TM will start from internal TU ID >= ")
                    + selection.StartTuId.ToString(CultureInfo.InvariantCulture)
                    + L(" 开始，忽略断点。TM=", ", checkpoint ignored. TM=")
                    + (tmPath ?? string.Empty));
            }

            // The checkpoint directory is logged for every confirmed selection, whichever mode was
            // chosen.
            _monitorConsole.AppendLog("Full TM 断点缓存目录：" + TmCleanerFullTmAuditCheckpointStore.GetCheckpointDirectory());
            return selection;
        }

        private int ReadCurrentFullTmStartTuId(int persistedStartTuId)
        {
            // The persisted config value is passed as the second argument of ReadNumericUpDownInt.
            return ReadNumericUpDownInt(_fullTmStartTuIdBox, persistedStartTuId);
        }

        /// <summary>
        /// Copies the cache under _findingCacheSyncRoot, using CloneFindingForUi, so the scan runs
        /// outside the lock. If the cache is not loaded, the result is 0. Null items, items that
        /// are not Open, and TU IDs that do not parse as integers are skipped. Example: open
        /// findings with TU IDs "12", " 40 " and "abc" give 40.
        /// </summary>
        private int ResolveMaxOpenFindingTuIdFromCache()
        {
            List<TmCleanerFinding> cache;
            lock (_findingCacheSyncRoot)
            {
                cache = _findingCacheLoaded
                    ? _openFindingCache.Select(CloneFindingForUi).ToList()
                    : new List<TmCleanerFinding>();
            }

            var maxTuId = 0;
            foreach (var item in cache)
            {
                if (item == null || item.Status != TmCleanerFindingStatus.Open)
                {
                    continue;
                }

                if (int.TryParse((item.TuId ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var tuId)
                    && tuId > maxTuId)
                {
                    maxTuId = tuId;
                }
            }

            return maxTuId;
        }

        /// <summary>
        /// Builds a modal form in code. The using blocks dispose the form and its named controls
        /// when the method returns. The mode is captured in selectedStartMode by closures and read
        /// after the dialog closes. The result is null if the dialog is cancelled.
        /// </summary>
        private FullTmStartSelection ShowFullTmStartSelectionDialog(
            string tmPath,
            bool hasCheckpoint,
            int checkpointCount,
            int configuredStartTuId,
            int afterMaxFindingStartTuId)
        {
            using (var dialog = new Form())
            using (var layout = new TableLayoutPanel())
            using (var checkpointOption = new RadioButton())
            using (var configuredOption = new RadioButton())
            using (var fromStartOption = new RadioButton())
            using (var afterFindingOption = new RadioButton())
            using (var configuredStartBox = new NumericUpDown())
            using (var maxTuCountBox = new NumericUpDown())
            using (var buttonPanel = new FlowLayoutPanel())
            using (var okButton = new Button())
            using (var cancelButton = new Button())
            {
                // The initial value matches the last-resort preselection below, so the mode has a
                // value before any radio button is checked.
                var selectedStartMode = TmCleanerFullTmStartMode.StartFromBeginning;
                dialog.Text = "选择整库扫描起点";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.Sizable;
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = true;
                dialog.ShowIcon = false;
                dialog.ClientSize = new Size(780, 610);
                dialog.MinimumSize = new Size(720, 580);
                dialog.BackColor = TmCleanerUiTheme.AppBackground;

                layout.Dock = DockStyle.Fill;
                layout.AutoScroll = true;
                layout.ColumnCount = 1;
                // Eight rows in order: heading, TM path, four start options, run limit, buttons.
                layout.RowCount = 8;
                layout.Padding = new Padding(16);
                layout.BackColor = TmCleanerUiTheme.AppBackground;
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

                layout.Controls.Add(new Label
                {
                    Text = "请选择本次 Full TM 扫描从哪里开始",
                    Dock = DockStyle.Fill,
                    AutoSize = true,
                    Font = TmCleanerUiTheme.BoldFont(11f),
                    ForeColor = TmCleanerUiTheme.Text,
                    Margin = new Padding(0, 0, 0, 8)
                }, 0, 0);

                layout.Controls.Add(new TextBox
                {
                    Dock = DockStyle.Fill,
                    ReadOnly = true,
                    Text = tmPath ?? string.Empty,
                    BackColor = TmCleanerUiTheme.Surface,
                    BorderStyle = BorderStyle.FixedSingle,
                    Margin = new Padding(0, 0, 0, 10)
                }, 0, 1);

                checkpointOption.Text = hasCheckpoint
                    ? "继续上次未完成的扫描"
                    : "继续上次未完成的扫描（暂无可用断点）";
                checkpointOption.Enabled = hasCheckpoint;
                configuredOption.Text = "从指定内部 TU ID 开始";
                configuredOption.Enabled = true;
                configuredStartBox.Minimum = 0;
                configuredStartBox.Maximum = 1000000000;
                configuredStartBox.Width = 120;
                // The value is clamped because assigning a Value outside Minimum..Maximum throws
                // ArgumentOutOfRangeException. Negative or very large configured IDs are pulled
                // into range instead.
                configuredStartBox.Value = Math.Max(configuredStartBox.Minimum, Math.Min(configuredStartBox.Maximum, configuredStartTuId));
                // This handler is attached after the initial Value is set, so setting the initial
                // value does not select this option. Later typing of a positive number does.
                configuredStartBox.ValueChanged += (_, __) =>
                {
                    if (configuredStartBox.Value > 0)
                    {
                        configuredOption.Checked = true;
                    }
                };
                configuredStartBox.Enter += (_, __) => configuredOption.Checked = true;
                // A range of 0 to 1,000,000,000 in steps of 1000. The value starts at 0, which the
                // hint label describes as no limit.
                maxTuCountBox.Minimum = 0;
                maxTuCountBox.Maximum = 1000000000;
                maxTuCountBox.Increment = 1000;
                maxTuCountBox.Width = 140;
                maxTuCountBox.ThousandsSeparator = true;
                maxTuCountBox.Value = 0;
                fromStartOption.Text = "从头重新扫描";
                afterFindingOption.Text = afterMaxFindingStartTuId > 0
                        ? "跳过现有问题后继续扫描"
                : "跳过现有问题后继续扫描（当前没有开放问题）";
                // Without any open findings, no skip position can be computed, so the option is
                // disabled.
                afterFindingOption.Enabled = afterMaxFindingStartTuId > 0;

                // Each radio button is placed in its own panel by CreateFullTmStartOption.
                // WinForms only groups radio buttons that share a container, so this wiring is
                // what clears the other options.
                WireExclusiveRadioGroup(checkpointOption, configuredOption, afterFindingOption, fromStartOption);
                // Each mode handler reacts only when its button becomes checked. The unchecking
                // done by the group wiring therefore never overwrites selectedStartMode.
                checkpointOption.CheckedChanged += (_, __) =>
                {
                    if (checkpointOption.Checked)
                    {
                        selectedStartMode = TmCleanerFullTmStartMode.Checkpoint;
                    }
                };
                configuredOption.CheckedChanged += (_, __) =>
                {
                    if (configuredOption.Checked)
                    {
                        selectedStartMode = TmCleanerFullTmStartMode.ConfiguredTuId;
                    }
                };
                afterFindingOption.CheckedChanged += (_, __) =>
                {
                    if (afterFindingOption.Checked)
                    {
                        selectedStartMode = TmCleanerFullTmStartMode.AfterCurrentMaxFindingTuId;
                    }
                };
                fromStartOption.CheckedChanged += (_, __) =>
                {
                    if (fromStartOption.Checked)
                    {
                        selectedStartMode = TmCleanerFullTmStartMode.StartFromBeginning;
                    }
                };
                // Preselection order: skipping past open findings wins when its start is higher
                // than the configured ID or no ID is configured; otherwise a positive configured
                // ID; otherwise the checkpoint; otherwise starting from the beginning. Example:
                // configured 3000 with a suggested 4521 selects skip; configured 5000 with a
                // suggested 4521 selects the configured ID.
                if (afterMaxFindingStartTuId > 0 && (configuredStartTuId <= 0 || afterMaxFindingStartTuId > configuredStartTuId))
                {
                    afterFindingOption.Checked = true;
                    selectedStartMode = TmCleanerFullTmStartMode.AfterCurrentMaxFindingTuId;
                }
                else if (configuredStartTuId > 0)
                {
                    configuredOption.Checked = true;
                    selectedStartMode = TmCleanerFullTmStartMode.ConfiguredTuId;
                }
                else if (hasCheckpoint)
                {
                    checkpointOption.Checked = true;
                    selectedStartMode = TmCleanerFullTmStartMode.Checkpoint;
                }
                else if (afterMaxFindingStartTuId > 0)
                {
                    afterFindingOption.Checked = true;
                    selectedStartMode = TmCleanerFullTmStartMode.AfterCurrentMaxFindingTuId;
                }
                else
                {
                    fromStartOption.Checked = true;
                    selectedStartMode = TmCleanerFullTmStartMode.StartFromBeginning;
                }

                // Rows 2 to 5 hold the option panels. The enabled flags passed here match the
                // Enabled values already set on the radio buttons.
                layout.Controls.Add(CreateFullTmStartOption(
                    checkpointOption,
                    "使用已保存的断点，跳过已经完成的 TU。已记录 " + checkpointCount.ToString(CultureInfo.InvariantCulture) + " 条完成记录。",
                    hasCheckpoint), 0, 2);
                layout.Controls.Add(CreateFullTmStartOption(
                    configuredOption,
                    configuredStartTuId > 0
                        ? "默认使用当前填写的内部 TU ID；可临时调整。本次会忽略旧断点。"
                        : "在这里填写本次要开始检查的内部 TU ID；它是 Trados 定位 ID，不是第 N 条。本次会忽略旧断点。",
                    true,
                    configuredStartBox), 0, 3);
                layout.Controls.Add(CreateFullTmStartOption(
                    afterFindingOption,
                    afterMaxFindingStartTuId > 0
                        ? "根据当前开放问题的最大内部 TU ID，下一条从内部 TU ID >= " + afterMaxFindingStartTuId.ToString(CultureInfo.InvariantCulture) + " 开始。"
                        : "当前没有开放问题，无法计算可跳过的位置。",
                    afterMaxFindingStartTuId > 0), 0, 4);
                layout.Controls.Add(CreateFullTmStartOption(
                    fromStartOption,
                    "清除本 TM 的整库扫描断点，从第一条 TU 重新检查。",
                    true), 0, 5);
                layout.Controls.Add(CreateFullTmRunLimitOption(maxTuCountBox), 0, 6);

                buttonPanel.Dock = DockStyle.Bottom;
                buttonPanel.FlowDirection = FlowDirection.RightToLeft;
                buttonPanel.AutoSize = true;
                buttonPanel.BackColor = TmCleanerUiTheme.AppBackground;
                buttonPanel.Margin = new Padding(0, 10, 0, 0);
                okButton.Text = "开始扫描";
                okButton.DialogResult = DialogResult.OK;
                // For the configured-ID mode, a start of 0 or less sets DialogResult back to None.
                // This stops the OK button's DialogResult from closing the form and keeps the user
                // in the dialog.
                okButton.Click += (_, __) =>
                {
                    if (selectedStartMode == TmCleanerFullTmStartMode.ConfiguredTuId)
                    {
                        var startTuId = ReadNumericUpDownInt(configuredStartBox, configuredStartTuId);
                        if (startTuId <= 0)
                        {
                            dialog.DialogResult = DialogResult.None;
                            MessageBox.Show(dialog, TranslateRuntimeText("请先填写大于 0 的起始内部 TU ID。"), "TM Cleaner", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                };
                cancelButton.Text = "取消";
                cancelButton.DialogResult = DialogResult.Cancel;
                TmCleanerUiTheme.StyleButton(okButton);
                TmCleanerUiTheme.StyleButton(cancelButton);
                buttonPanel.Controls.Add(okButton);
                buttonPanel.Controls.Add(cancelButton);

                layout.Controls.Add(buttonPanel, 0, 7);
                dialog.Controls.Add(layout);
                dialog.AcceptButton = okButton;
                dialog.CancelButton = cancelButton;
                // Translation runs after every control and its text exist and before the form is
                // shown, so the whole tree is covered.
                dialog.Text = TranslateRuntimeText(dialog.Text);
                TranslateControlTree(dialog);

                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return null;
                }

                // The boxes are read after the dialog closes. They are still alive because
                // disposal happens only at the end of the using blocks.
                var maxTuCount = ReadNumericUpDownInt(maxTuCountBox, 0);
                if (selectedStartMode == TmCleanerFullTmStartMode.Checkpoint)
                {
                    return new FullTmStartSelection
                    {
                        Mode = TmCleanerFullTmStartMode.Checkpoint,
                        MaxTuCount = maxTuCount
                    };
                }

                if (selectedStartMode == TmCleanerFullTmStartMode.ConfiguredTuId)
                {
                    // Re-read from the box rather than the configured default, so a change made in
                    // the dialog applies to this run only. The OK handler has already refused
                    // values of 0 or less.
                    var startTuId = ReadNumericUpDownInt(configuredStartBox, configuredStartTuId);
                    return new FullTmStartSelection
                    {
                        Mode = TmCleanerFullTmStartMode.ConfiguredTuId,
                        StartTuId = startTuId,
                        MaxTuCount = maxTuCount
                    };
                }

                if (selectedStartMode == TmCleanerFullTmStartMode.AfterCurrentMaxFindingTuId)
                {
                    return new FullTmStartSelection
                    {
                        Mode = TmCleanerFullTmStartMode.AfterCurrentMaxFindingTuId,
                        StartTuId = afterMaxFindingStartTuId,
                        MaxTuCount = maxTuCount
                    };
                }

                // Any other mode falls through to starting from the beginning.
                return new FullTmStartSelection
                {
                    Mode = TmCleanerFullTmStartMode.StartFromBeginning,
                    MaxTuCount = maxTuCount
                };
            }
        }

        /// <summary>
        /// Builds a bordered card with a title, a hint and the count box. Unlike the start options
        /// it has no radio button or click forwarding. The 24-pixel left margins line it up with
        /// the detail text of the option cards.
        /// </summary>
        private static Control CreateFullTmRunLimitOption(NumericUpDown maxTuCountBox)
        {
            var panel = new Panel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                BackColor = TmCleanerUiTheme.Surface,
                BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(10, 8, 10, 8),
                Margin = new Padding(0, 0, 0, 8)
            };
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = panel.BackColor,
                Margin = new Padding(0)
            };
            layout.Controls.Add(new Label
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                Text = "本次最多审校 TU 数",
                Font = TmCleanerUiTheme.BoldFont(9f),
                ForeColor = TmCleanerUiTheme.Text,
                BackColor = panel.BackColor,
                Margin = new Padding(0, 0, 0, 4)
            }, 0, 0);
            layout.Controls.Add(new Label
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                Text = "0 表示不限；填写 10000 或 20000 可控制本次进入审校的 TU 数量。",
                ForeColor = TmCleanerUiTheme.MutedText,
                BackColor = panel.BackColor,
                Margin = new Padding(24, 0, 0, 0)
            }, 0, 1);
            var numberRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = panel.BackColor,
                Margin = new Padding(24, 6, 0, 0)
            };
            numberRow.Controls.Add(maxTuCountBox);
            layout.Controls.Add(numberRow, 0, 2);
            panel.Controls.Add(layout);
            return panel;
        }

        /// <summary>
        /// Wraps a radio button in a bordered card with a detail label and an optional extra
        /// control in a third row. A disabled card is given muted colours and disabled along with
        /// its radio button. The panel, its layout, the detail label and any extra row are each
        /// passed to AttachFullTmOptionClick together with the option.
        /// </summary>
        private static Control CreateFullTmStartOption(RadioButton option, string detail, bool enabled, Control extraControl = null)
        {
            var panel = new Panel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                BackColor = enabled ? TmCleanerUiTheme.Surface : TmCleanerUiTheme.SurfaceMuted,
                BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(10, 8, 10, 8),
                Margin = new Padding(0, 0, 0, 8),
                Enabled = enabled
            };
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 1,
                RowCount = extraControl == null ? 2 : 3,
                BackColor = panel.BackColor,
                Margin = new Padding(0)
            };
            option.AutoSize = true;
            option.Dock = DockStyle.Top;
            option.Font = TmCleanerUiTheme.BoldFont(9f);
            // The muted text colour marks options that cannot be chosen, matching the muted panel
            // background.
            option.ForeColor = enabled ? TmCleanerUiTheme.Text : TmCleanerUiTheme.MutedText;
            option.Margin = new Padding(0, 0, 0, 4);
            option.BackColor = panel.BackColor;
            option.Enabled = enabled;
            var detailLabel = new Label
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                Text = detail ?? string.Empty,
                ForeColor = TmCleanerUiTheme.MutedText,
                BackColor = panel.BackColor,
                Margin = new Padding(24, 0, 0, 0)
            };
            layout.Controls.Add(option, 0, 0);
            layout.Controls.Add(detailLabel, 0, 1);
            if (extraControl != null)
            {
                var extraPanel = new FlowLayoutPanel
                {
                    Dock = DockStyle.Top,
                    AutoSize = true,
                    FlowDirection = FlowDirection.LeftToRight,
                    WrapContents = false,
                    BackColor = panel.BackColor,
                    Margin = new Padding(24, 6, 0, 0)
                };
                extraPanel.Controls.Add(extraControl);
                layout.Controls.Add(extraPanel, 0, 2);
                AttachFullTmOptionClick(extraPanel, option);
            }

            panel.Controls.Add(layout);
            AttachFullTmOptionClick(panel, option);
            AttachFullTmOptionClick(layout, option);
            AttachFullTmOptionClick(detailLabel, option);
            return panel;
        }

        /// <summary>
        /// A null or empty array does nothing, and null entries are skipped both when subscribing
        /// and when clearing.
        /// </summary>
        private static void WireExclusiveRadioGroup(params RadioButton[] options)
        {
            if (options == null || options.Length == 0)
            {
                return;
            }

            foreach (var option in options.Where(item => item != null))
            {
                // Clearing the other buttons raises their CheckedChanged as well, but those calls
                // return early because the sender is unchecked, so the handlers do not recurse.
                // Example: checking the configured option sets the checkpoint, skip and from-start
                // options to false.
                option.CheckedChanged += (sender, _) =>
                {
                    var selected = sender as RadioButton;
                    if (selected == null || !selected.Checked)
                    {
                        return;
                    }

                    foreach (var candidate in options)
                    {
                        if (candidate != null && !ReferenceEquals(candidate, selected))
                        {
                            candidate.Checked = false;
                        }
                    }
                };
            }
        }

    }
}
