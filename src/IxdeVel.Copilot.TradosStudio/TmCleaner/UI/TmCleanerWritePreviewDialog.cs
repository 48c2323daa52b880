/*
 * Shows a modal preview of pending translation-memory writes and reports whether the user chose to
 * continue. ShowPreview builds the dialog, which lays out a summary line, a filter combo, a
 * read-only grid and action buttons. RefreshRows projects the preview's rows through the chosen
 * filter into display rows. UpdateOkEnabled gates the confirm button on the writable count and,
 * when delete or high-risk items exist, on a confirmation checkbox. All UI text is picked between
 * Chinese and English by the culture given at construction, and the combo's localized labels are
 * mapped back to fixed filter keys.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    internal sealed class TmCleanerWritePreviewDialog : Form
    {
        private readonly TmCleanerWritePreviewResult _preview;
        private readonly bool _allowConfirm;
        private readonly string _cultureName;
        private readonly TmCleanerLocalizer _localizer;
        private readonly DataGridView _grid;
        private readonly ComboBox _filterBox;
        private readonly CheckBox _confirmRiskBox;
        private readonly Button _okButton;

        private TmCleanerWritePreviewDialog(TmCleanerWritePreviewResult preview, bool allowConfirm, string cultureName)
        {
            // A null preview is replaced with an empty result, so later count and row reads need
            // no null checks.
            _preview = preview ?? new TmCleanerWritePreviewResult();
            _allowConfirm = allowConfirm;
            // Any culture other than zh-CN (case-insensitive) collapses to en-US, so T and
            // IsChinese only ever see these two values.
            _cultureName = string.Equals(cultureName, "zh-CN", StringComparison.OrdinalIgnoreCase) ? "zh-CN" : "en-US";
            _localizer = new TmCleanerLocalizer(_cultureName);
            Text = T("写回预览", "Writeback Preview");
            StartPosition = FormStartPosition.CenterParent;
            Width = 1100;
            Height = 640;
            MinimizeBox = false;
            MaximizeBox = true;

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(10)
            };
            // Summary and toolbar size to their content, the grid takes all remaining height, and
            // the action row sits at the bottom.
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            Label summary = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                Text = BuildSummaryText(_preview)
            };
            root.Controls.Add(summary, 0, 0);

            FlowLayoutPanel toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                WrapContents = true
            };
            toolbar.Controls.Add(new Label
            {
                Text = T("筛选", "Filter"),
                AutoSize = true,
                Margin = new Padding(0, 6, 6, 0)
            });
            _filterBox = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 150
            };
            _filterBox.Items.AddRange(new object[]
            {
                T("全部", "All"),
                T("可写入", "Writable"),
                T("阻断", "Blocked"),
                T("高风险", "High Risk"),
                T("删除", "Delete")
            });
            // The selection is set before the handler is attached, so no refresh fires here; the
            // constructor calls RefreshRows itself at the end.
            _filterBox.SelectedIndex = 0;
            _filterBox.SelectedIndexChanged += delegate { RefreshRows(); };
            toolbar.Controls.Add(_filterBox);
            root.Controls.Add(toolbar, 0, 1);

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoGenerateColumns = false,
                ReadOnly = true,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect
            };
            // With AutoGenerateColumns off, each first argument must match a PreviewGridRow
            // property name for the column to be filled.
            AddColumn("Risk", T("风险", "Risk"), 80);
            AddColumn("Action", T("动作", "Action"), 90);
            AddColumn("TuId", T("内部 TU ID", "Internal TU ID"), 110);
            AddColumn("Review", T("复查状态", "Review State"), 90);
            AddColumn("Reason", T("原因", "Reason"), 260);
            AddColumn("CurrentTarget", T("当前译文", "Current Target"), 260);
            AddColumn("ProposedTarget", T("拟写回译文", "Proposed Target"), 260);
            root.Controls.Add(_grid, 0, 2);

            FlowLayoutPanel actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft
            };
            // In confirm mode this button returns OK. In view-only mode it is labelled Close and
            // returns Cancel, so ShowPreview then reports false.
            _okButton = new Button
            {
                Text = allowConfirm ? T("继续备份并写回", "Continue Backup and Writeback") : T("关闭", "Close"),
                AutoSize = true,
                DialogResult = allowConfirm ? DialogResult.OK : DialogResult.Cancel
            };
            Button cancelButton = new Button
            {
                Text = T("取消", "Cancel"),
                AutoSize = true,
                DialogResult = DialogResult.Cancel
            };
            // Starts checked when there are no delete or high-risk items, so it never blocks OK in
            // that case. It is visible only in confirm mode when such items exist.
            _confirmRiskBox = new CheckBox
            {
                Text = T("确认继续处理删除项或高风险项", "Confirm processing delete or high-risk items"),
                AutoSize = true,
                Checked = _preview.HighRiskCount == 0 && _preview.DeleteCount == 0,
                Visible = allowConfirm && (_preview.HighRiskCount > 0 || _preview.DeleteCount > 0),
                Margin = new Padding(0, 6, 16, 0)
            };
            _confirmRiskBox.CheckedChanged += delegate { UpdateOkEnabled(); };
            // The flow runs right to left, so OK ends up rightmost, then Cancel, then the checkbox
            // to their left.
            actions.Controls.Add(_okButton);
            if (allowConfirm)
            {
                actions.Controls.Add(cancelButton);
            }
            actions.Controls.Add(_confirmRiskBox);
            root.Controls.Add(actions, 0, 3);

            Controls.Add(root);
            AcceptButton = _okButton;
            // Escape triggers Cancel in confirm mode. In view-only mode it triggers the Close
            // button, which also yields Cancel.
            CancelButton = allowConfirm ? cancelButton : _okButton;
            // The change handlers fire only on later edits, so the initial grid contents and
            // button state are set explicitly here.
            RefreshRows();
            UpdateOkEnabled();
        }

        /// <summary>
        /// Returns true only when the dialog closes with DialogResult.OK, which only the enabled
        /// confirm-mode button produces. Closing the window or view-only mode gives false. The
        /// dialog is disposed on return.
        /// </summary>
        public static bool ShowPreview(IWin32Window owner, TmCleanerWritePreviewResult preview, bool allowConfirm, string cultureName)
        {
            using (TmCleanerWritePreviewDialog dialog = new TmCleanerWritePreviewDialog(preview, allowConfirm, cultureName))
            {
                return dialog.ShowDialog(owner) == DialogResult.OK;
            }
        }

        private void AddColumn(string propertyName, string headerText, int width)
        {
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = propertyName,
                HeaderText = headerText,
                Width = width
            });
        }

        /// <summary>
        /// Rebuilds the grid source on every call from the full row list, so each filter applies to
        /// the original rows and not to the previous display.
        /// </summary>
        private void RefreshRows()
        {
            List<TmCleanerWritePreviewRow> allRows = _preview.Rows ?? new List<TmCleanerWritePreviewRow>();
            // The combo shows localized text, which is mapped back to a fixed key so the
            // comparisons below work in either language.
            string filter = NormalizeFilter(_filterBox.Text ?? string.Empty);
            IEnumerable<TmCleanerWritePreviewRow> filtered = allRows;
            if (filter == "Writable")
            {
                // Writable means anything not Blocked, so high-risk rows are included here.
                filtered = filtered.Where(x => x.RiskLevel != TmCleanerWriteRiskLevel.Blocked);
            }
            else if (filter == "Blocked")
            {
                filtered = filtered.Where(x => x.RiskLevel == TmCleanerWriteRiskLevel.Blocked);
            }
            else if (filter == "High Risk")
            {
                filtered = filtered.Where(x => x.RiskLevel == TmCleanerWriteRiskLevel.High);
            }
            else if (filter == "Delete")
            {
                filtered = filtered.Where(x => x.Action == TmCleanerPendingAction.Delete);
            }
            // Risk shows the raw enum name. Targets are cut to 180 characters, and ToList
            // materializes the rows for binding.
            _grid.DataSource = filtered.Select(x => new PreviewGridRow
            {
                Risk = x.RiskLevel.ToString(),
                Action = ActionToText(x.Action),
                TuId = x.TuId ?? string.Empty,
                Review = x.ReviewState ?? string.Empty,
                Reason = _localizer.TranslateKnownFragments(x.RiskReason ?? string.Empty),
                CurrentTarget = Truncate(x.CurrentTarget, 180),
                ProposedTarget = Truncate(x.ProposedTarget, 180)
            }).ToList();
        }

        private void UpdateOkEnabled()
        {
            // In view-only mode the button is always enabled. In confirm mode it needs at least
            // one writable row, plus the checkbox when any high-risk or delete item exists.
            // Example: WritableCount 3, DeleteCount 1, box unchecked gives disabled; checking the
            // box enables it.
            _okButton.Enabled = !_allowConfirm || (_preview.WritableCount > 0 && ((_preview.HighRiskCount == 0 && _preview.DeleteCount == 0) || _confirmRiskBox.Checked));
        }

        /// <summary>
        /// Counts are formatted with the invariant culture, so digits never pick up locale
        /// grouping.
        /// </summary>
        private string BuildSummaryText(TmCleanerWritePreviewResult preview)
        {
            TmCleanerWritePreviewResult value = preview ?? new TmCleanerWritePreviewResult();
            if (IsChinese())
            {
                return "写回预览：总数 " + value.TotalCount.ToString(CultureInfo.InvariantCulture)
                    + "，可写入 " + value.WritableCount.ToString(CultureInfo.InvariantCulture)
                    + "，阻断 " + value.BlockedCount.ToString(CultureInfo.InvariantCulture)
                    + "，高风险 " + value.HighRiskCount.ToString(CultureInfo.InvariantCulture)
                    + "，删除 " + value.DeleteCount.ToString(CultureInfo.InvariantCulture)
                    + "。阻断项不会写入，会保留在保存清单。";
            }
            return "Writeback preview: total " + value.TotalCount.ToString(CultureInfo.InvariantCulture)
                + ", writable " + value.WritableCount.ToString(CultureInfo.InvariantCulture)
                + ", blocked " + value.BlockedCount.ToString(CultureInfo.InvariantCulture)
                + ", high risk " + value.HighRiskCount.ToString(CultureInfo.InvariantCulture)
                + ", delete " + value.DeleteCount.ToString(CultureInfo.InvariantCulture)
                + ". Blocked items will not be written and will remain in the pending list.";
        }

        /// <summary>
        /// Actions without a case here fall back to their enum name.
        /// </summary>
        private string ActionToText(TmCleanerPendingAction action)
        {
            switch (action)
            {
                case TmCleanerPendingAction.UpdateSource:
                    return T("改源文", "Update Source");
                case TmCleanerPendingAction.UpdateTarget:
                    return T("改译文", "Update Target");
                case TmCleanerPendingAction.UpdateBoth:
                    return T("改源文+译文", "Update Source and Target");
                case TmCleanerPendingAction.Delete:
                    return T("删除", "Delete");
                default:
                    return action.ToString();
            }
        }

        /// <summary>
        /// Compares against the same T labels used to fill the combo. Any other text, including the
        /// All label, maps to "All".
        /// </summary>
        private string NormalizeFilter(string filter)
        {
            string value = filter ?? string.Empty;
            if (string.Equals(value, T("可写入", "Writable"), StringComparison.OrdinalIgnoreCase))
            {
                return "Writable";
            }
            if (string.Equals(value, T("阻断", "Blocked"), StringComparison.OrdinalIgnoreCase))
            {
                return "Blocked";
            }
            if (string.Equals(value, T("高风险", "High Risk"), StringComparison.OrdinalIgnoreCase))
            {
                return "High Risk";
            }
            if (string.Equals(value, T("删除", "Delete"), StringComparison.OrdinalIgnoreCase))
            {
                return "Delete";
            }
            return "All";
        }

        /// <summary>
        /// Returns the Chinese text when the culture is zh-CN and the English text otherwise.
        /// </summary>
        private string T(string zh, string en)
        {
            return IsChinese() ? zh : en;
        }

        private bool IsChinese()
        {
            return string.Equals(_cultureName, "zh-CN", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keeps maxLength - 1 characters and appends "...". Example: a 200-character target with
        /// maxLength 180 becomes 179 characters plus "...", 182 in all. Math.Max stops a negative
        /// length when maxLength is 0.
        /// </summary>
        private static string Truncate(string value, int maxLength)
        {
            string text = value ?? string.Empty;
            return text.Length <= maxLength ? text : text.Substring(0, Math.Max(0, maxLength - 1)) + "...";
        }

        /// <summary>
        /// Display-only projection of a preview row. Its property names are the keys the grid
        /// columns bind to, so renaming one requires changing the matching AddColumn call.
        /// </summary>
        private sealed class PreviewGridRow
        {
            public string Risk { get; set; }
            public string Action { get; set; }
            public string TuId { get; set; }
            public string Review { get; set; }
            public string Reason { get; set; }
            public string CurrentTarget { get; set; }
            public string ProposedTarget { get; set; }
        }
    }
}
