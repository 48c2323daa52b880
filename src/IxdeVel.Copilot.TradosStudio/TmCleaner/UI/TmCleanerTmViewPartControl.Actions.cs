/*
 * Handlers for the view part's buttons. They gather input from the selected grid rows, a file
 * dialog or the entry edit dialog, call a service obtained through an Ensure… method, then reload
 * the affected list and report through _statusLabel and _monitorConsole. Each Prompt… method only
 * picks a path and returns null on cancel; the matching …To or …From method does the work and, in
 * most file actions, routes exceptions to ShowActionError instead of letting them leave the UI.
 * ApplySelectedFindingFix queues pending changes and records each operation key against its
 * finding key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using Sdl.Desktop.IntegrationApi.Interfaces;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Application;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    /// <summary>
    /// Button jobs: one-click apply of a suggestion (also Ctrl+Shift+A from the ribbon), the
    /// learning store and style/terms tabs, exports, the health report, the legacy findings import
    /// and the settings reset. Each joins its button to the existing service.
    /// </summary>
    public sealed partial class TmCleanerTmViewPartControl : UserControl, IUIControl
    {
        #region Apply suggestion (Ctrl+Shift+A)

        /// <summary>
        /// Queues the suggestion of each selected open finding as a target update. The finding
        /// stays open, hidden for this session, and is closed when the write-back succeeds
        /// (OnSaveCompleted reads _oneClickFindingByOperationKey).
        /// </summary>
        private void ApplySelectedFindingFix()
        {
            // Both flags must be on; otherwise only a status message is shown.
            if (!_featureFlags.EnableWorkspace || !_featureFlags.EnableTmViewPartEnhancement)
            {
                _statusLabel.Text = "TM Cleaner 当前不可用，无法加入保存清单。";
                return;
            }

            // While a save is running nothing is queued and the selection is left as it is.
            if (_isSaveInProgress)
            {
                _statusLabel.Text = "正在保存到 TM，暂时不能采用建议。";
                return;
            }

            // Rows that are not open are dropped before counting, so a selection made only of
            // closed findings gets the "select a record first" message.
            List<TmCleanerFinding> selected = GetSelectedFindings()
                .Where(x => x != null && x.Status == TmCleanerFindingStatus.Open)
                .ToList();
            if (selected.Count == 0)
            {
                _statusLabel.Text = "请先选择一条问题记录。";
                return;
            }

            // Several findings share one opened TM direction instead of opening the file per
            // finding.
            ITranslationMemoryLanguageDirection bulkDirection = null;
            if (selected.Count > 1)
            {
                // A failure to open the TM is only logged; bulkDirection stays null and each
                // operation is still built.
                try
                {
                    FileBasedTranslationMemory tm = TryOpenCurrentFileBasedTm();
                    bulkDirection = tm == null ? null : ResolveLanguageDirection(tm);
                }
                catch (Exception ex)
                {
                    _monitorConsole.AppendLog("自动解析 TU 失败：" + ex.Message);
                }
            }

            var changes = new List<TmCleanerPendingChange>();
            foreach (TmCleanerFinding finding in selected)
            {
                string operationKey;
                TmCleanerPendingChange operation = BuildWritebackOperationForFinding(finding, out operationKey, bulkDirection);
                // A null operation is skipped; the log later reports the skipped ones as selected
                // count minus queued count.
                if (operation == null)
                {
                    continue;
                }

                // A null finding key is stored as an empty string; a repeated operation key
                // overwrites the earlier entry.
                _oneClickFindingByOperationKey[operationKey] = finding.FindingKey ?? string.Empty;
                SetPendingReviewState(operation, TmCleanerPendingReviewState.None, string.Empty);
                HideFindingForCurrentSession(finding);
                changes.Add(operation);
            }

            // When nothing was built, the method returns without refreshing the lists or setting a
            // status.
            if (changes.Count == 0)
            {
                return;
            }

            // Both lists are refreshed after queueing, so hidden findings leave the finding list
            // and the new items show as pending.
            QueuePendingChangesForPersistence(changes);
            RefreshPendingList();
            RefreshFindingList();
            _statusLabel.Text = L("已采用建议并加入保存清单：", "Suggestion applied and added to the pending list: ")
                + changes.Count.ToString(CultureInfo.InvariantCulture) + L(" 条。", " items.");
            _monitorConsole.AppendLog("一键应用建议已加入保存清单：" + changes.Count.ToString(CultureInfo.InvariantCulture)
                + " 条，跳过 " + (selected.Count - changes.Count).ToString(CultureInfo.InvariantCulture) + " 条。");
        }

        #endregion

        #region Exports, health report, legacy import

        private void ExportQaReport()
        {
            var path = PromptSaveFile("Excel (*.xlsx)|*.xlsx", "tm-cleaner-qa-report.xlsx");
            if (path != null)
            {
                // A null path means the dialog was cancelled, and nothing is exported.
                ExportQaReportTo(path);
            }
        }

        /// <summary>
        /// Findings of the current TM workspace to xlsx, and the health report (json + xlsx) of
        /// the same findings beside the other reports.
        /// </summary>
        private void ExportQaReportTo(string path)
        {
            try
            {
                var findings = EnsureFindingService().ListFindings() ?? new List<TmCleanerFinding>();
                var written = EnsureExportService().ExportFindingsToXlsx(path, findings);
                var tmPath = _context == null ? string.Empty : _context.TmPath ?? string.Empty;
                int scannedTuCount;
                // The TU count is taken from the TM file, starting at TuId 0. When that fails,
                // distinct TuIds among the findings are counted without regard to case: TuIds
                // "12", "12" and "7" give 2.
                if (!TmCleanerFileBasedTmDuplicateLookup.TryCountTranslationUnitsFromTuId(tmPath, 0, out scannedTuCount))
                {
                    scannedTuCount = findings.Select(x => x.TuId).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                }

                // The summary also carries the current pending and revision counts.
                var summary = EnsureHealthReportService().BuildSummary(
                    findings,
                    scannedTuCount,
                    L("QA 审查报告", "QA report"),
                    tmPath,
                    EnsurePendingService().ListPending().Count,
                    EnsureRevisionService().ListRevisions().Count);
                // A failed health report does not throw here: the QA xlsx is already written, the
                // status shows the export, and the failure is only logged through ErrorMessage.
                var health = EnsureHealthReportService().SaveReport(summary);
                _statusLabel.Text = L("QA 审查报告已导出：", "QA report exported: ") + written;
                _monitorConsole.AppendLog(L("QA 审查报告已导出：", "QA report exported: ") + written);
                _monitorConsole.AppendLog(health.Success
                    ? L("TM 健康报告：", "TM health report: ") + health.JsonPath + " | " + health.XlsxPath
                    : L("TM 健康报告保存失败：", "TM health report failed: ") + health.ErrorMessage);
            }
            catch (Exception ex)
            {
                ShowActionError(L("导出失败", "Export failed"), ex);
            }
        }

        private void ExportRevisionHistory()
        {
            var path = PromptSaveFile("Excel (*.xlsx)|*.xlsx|CSV (*.csv)|*.csv", "tm-cleaner-revision-history.xlsx");
            if (path != null)
            {
                ExportRevisionHistoryTo(path);
            }
        }

        private void ExportRevisionHistoryTo(string path)
        {
            try
            {
                var revisions = EnsureRevisionService().ListRevisions() ?? new List<TmCleanerRevisionEntry>();
                // The extension picks the format without regard to case, so "history.CSV" writes
                // CSV; any other extension writes xlsx.
                var written = string.Equals(Path.GetExtension(path), ".csv", StringComparison.OrdinalIgnoreCase)
                    ? EnsureExportService().ExportRevisionHistoryToCsv(path, revisions)
                    : EnsureExportService().ExportRevisionHistoryToXlsx(path, revisions);
                _statusLabel.Text = L("修订记录已导出：", "Revision history exported: ") + written;
            }
            catch (Exception ex)
            {
                ShowActionError(L("导出失败", "Export failed"), ex);
            }
        }

        private void ExportLearningStore()
        {
            var path = PromptSaveFile("JSON (*.json)|*.json|Excel (*.xlsx)|*.xlsx", "tm-cleaner-learning-store.json");
            if (path != null)
            {
                ExportLearningStoreTo(path);
            }
        }

        private void ExportLearningStoreTo(string path)
        {
            try
            {
                // Only ".xlsx" (in any case) writes Excel; every other extension writes JSON.
                var written = string.Equals(Path.GetExtension(path), ".xlsx", StringComparison.OrdinalIgnoreCase)
                    ? EnsureExportService().ExportLearningStoreToXlsx(path)
                    : EnsureExportService().ExportLearningStoreToJson(path);
                _statusLabel.Text = L("学习库已导出：", "Learning store exported: ") + written;
            }
            catch (Exception ex)
            {
                ShowActionError(L("导出失败", "Export failed"), ex);
            }
        }

        private void ImportLegacyFindings()
        {
            var path = PromptOpenFile("SQLite (*.sqlite;*.db)|*.sqlite;*.db|*.*|*.*");
            if (path != null)
            {
                ImportLegacyFindingsFrom(path);
            }
        }

        private void ImportLegacyFindingsFrom(string path)
        {
            try
            {
                var tmPath = _context == null ? string.Empty : _context.TmPath ?? string.Empty;
                var result = EnsureLegacyFindingImportService().ImportOpenFindings(path, tmPath);
                // Findings are upserted only when some were imported; the cache is dropped before
                // RefreshFindingList so the new rows can appear.
                if (result.ImportedFindings.Count > 0)
                {
                    EnsureFindingService().UpsertFindings(result.ImportedFindings);
                    InvalidateFindingCache();
                    RefreshFindingList();
                }

                // The service's message is shown even when nothing was imported.
                _statusLabel.Text = result.Message ?? string.Empty;
                _monitorConsole.AppendLog(result.Message ?? string.Empty);
            }
            catch (Exception ex)
            {
                ShowActionError(L("导入历史 Findings 失败", "Import of historical findings failed"), ex);
            }
        }

        #endregion

        #region Learning store tab

        private void AddSelectedFindingsToLearningStore()
        {
            // Unlike apply, findings of every status are taken.
            var findings = GetSelectedFindings().Where(x => x != null).ToList();
            if (findings.Count == 0)
            {
                _statusLabel.Text = "请先选择一条问题记录。";
                return;
            }

            var tmPath = _context == null ? string.Empty : _context.TmPath ?? string.Empty;
            foreach (var finding in findings)
            {
                // Cultures are resolved per finding, and each finding is recorded as ignored with
                // the category "Generic".
                var cultures = ResolveLearningCultures(finding);
                EnsureFalsePositiveStore().RecordIgnoredFinding(tmPath, finding, cultures.SourceCulture, cultures.TargetCulture, "Generic");
            }

            RefreshLearningStoreList();
            _statusLabel.Text = L("已加入学习库：", "Added to learning store: ") + findings.Count.ToString(CultureInfo.InvariantCulture);
        }

        private void DeleteSelectedLearningRecord()
        {
            var record = GetSelectedGridEntry<TmCleanerLearningRecord>(_learningStoreGrid);
            if (record == null)
            {
                _statusLabel.Text = L("请先选择一条学习记录。", "Select a learning record first.");
                return;
            }

            // The record is deleted by Id without confirmation.
            EnsureFalsePositiveStore().DeleteRecord(record.Id);
            RefreshLearningStoreList();
            _statusLabel.Text = L("已删除学习记录 ", "Deleted learning record ") + record.Id.ToString(CultureInfo.InvariantCulture);
        }

        private void ImportLearningStore()
        {
            var path = PromptOpenFile("JSON (*.json)|*.json");
            if (path != null)
            {
                ImportLearningStoreFrom(path);
            }
        }

        /// <summary>Reads the JSON the learning store export writes.</summary>
        private void ImportLearningStoreFrom(string path)
        {
            try
            {
                // The whole file is read at once; malformed JSON throws and ends in
                // ShowActionError.
                var records = JsonConvert.DeserializeObject<List<TmCleanerLearningRecord>>(File.ReadAllText(path));
                if (records == null || records.Count == 0)
                {
                    _statusLabel.Text = L("导入文件中没有学习记录。", "The import file contains no learning records.");
                    return;
                }

                // The status shows the count the store returns, not the count of records in the
                // file.
                var imported = EnsureFalsePositiveStore().ImportRecords(records);
                RefreshLearningStoreList();
                _statusLabel.Text = L("已导入学习记录：", "Imported learning records: ") + imported.ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                ShowActionError(L("导入学习库失败", "Learning store import failed"), ex);
            }
        }

        #endregion

        #region Style guides and terminology tab

        private void EditStyleGuide(TmCleanerStyleGuideEntry entry)
        {
            // A null entry means a new entry. The four labels and four values match by index 0–3,
            // which the assignments below rely on.
            var values = ShowEntryEditDialog(
                entry == null ? L("新增风格指南", "Add Style Guide") : L("编辑风格指南", "Edit Style Guide"),
                new[] { L("名称", "Name"), L("语言区域", "Locale"), L("领域", "Domain"), L("内容", "Content") },
                entry == null ? new string[4] : new[] { entry.Name, entry.Locale, entry.Domain, entry.Content });
            if (values == null)
            {
                return;
            }

            // An existing entry is changed in place before the store call, so a failed save still
            // leaves the new values on this object.
            var target = entry ?? new TmCleanerStyleGuideEntry();
            target.Name = values[0];
            target.Locale = values[1];
            target.Domain = values[2];
            target.Content = values[3];
            target.UpdatedAtUtc = DateTime.UtcNow;
            ChangeGuideTermConfig(() => EnsureGuideTermConfigStore().UpsertStyleGuide(target));
        }

        private void EditTerminology(TmCleanerTerminologyEntry entry)
        {
            var values = ShowEntryEditDialog(
                entry == null ? L("新增术语", "Add Term") : L("编辑术语", "Edit Term"),
                new[] { L("源语术语", "Source Term"), L("必用译法", "Required Target"), L("禁用译法", "Forbidden Target"), L("备注", "Note") },
                entry == null ? new string[4] : new[] { entry.SourceTerm, entry.RequiredTargetTerms, entry.ForbiddenTargetTerms, entry.Note });
            if (values == null)
            {
                return;
            }

            var target = entry ?? new TmCleanerTerminologyEntry();
            target.SourceTerm = values[0];
            target.RequiredTargetTerms = values[1];
            target.ForbiddenTargetTerms = values[2];
            target.Note = values[3];
            target.UpdatedAtUtc = DateTime.UtcNow;
            ChangeGuideTermConfig(() => EnsureGuideTermConfigStore().UpsertTerminology(target));
        }

        private void ToggleSelectedStyleGuide()
        {
            var entry = GetSelectedGridEntry<TmCleanerStyleGuideEntry>(_styleGuideGrid);
            if (entry != null)
            {
                // Flips Enabled in place, stamps the time and saves; with no selected row nothing
                // happens.
                entry.Enabled = !entry.Enabled;
                entry.UpdatedAtUtc = DateTime.UtcNow;
                ChangeGuideTermConfig(() => EnsureGuideTermConfigStore().UpsertStyleGuide(entry));
            }
        }

        private void ToggleSelectedTerminology()
        {
            var entry = GetSelectedGridEntry<TmCleanerTerminologyEntry>(_terminologyGrid);
            if (entry != null)
            {
                entry.Enabled = !entry.Enabled;
                entry.UpdatedAtUtc = DateTime.UtcNow;
                ChangeGuideTermConfig(() => EnsureGuideTermConfigStore().UpsertTerminology(entry));
            }
        }

        private void DeleteSelectedStyleGuide()
        {
            var entry = GetSelectedGridEntry<TmCleanerStyleGuideEntry>(_styleGuideGrid);
            if (entry != null)
            {
                // The entry is deleted by Id without confirmation.
                ChangeGuideTermConfig(() => EnsureGuideTermConfigStore().DeleteStyleGuide(entry.Id));
            }
        }

        private void DeleteSelectedTerminology()
        {
            var entry = GetSelectedGridEntry<TmCleanerTerminologyEntry>(_terminologyGrid);
            if (entry != null)
            {
                ChangeGuideTermConfig(() => EnsureGuideTermConfigStore().DeleteTerminology(entry.Id));
            }
        }

        /// <summary>
        /// Runs one change to the stored style guides and terms. A file that can't be read is
        /// left as it is and the failure is shown; the list is reloaded either way.
        /// </summary>
        private void ChangeGuideTermConfig(Action change)
        {
            // Each edit is passed in as a delegate so every change shares the same error handling
            // and reload.
            try
            {
                change();
            }
            catch (Exception ex)
            {
                ShowActionError(L("保存风格指南和术语失败", "Saving style guides and terms failed"), ex);
            }

            // The list is reloaded after a failure too, so the grid shows what the store now
            // holds.
            RefreshGuideTermConfigList();
        }

        private void ImportGuideTerms()
        {
            var path = PromptOpenFile("CSV/TSV/JSON (*.csv;*.tsv;*.txt;*.json)|*.csv;*.tsv;*.txt;*.json");
            if (path != null)
            {
                ImportGuideTermsFrom(path);
            }
        }

        private void ImportGuideTermsFrom(string path)
        {
            try
            {
                // Merges into the stored data; the counts of added and updated style guides and
                // terms are shown.
                var result = EnsureGuideTermConfigStore().ImportIncremental(path);
                RefreshGuideTermConfigList();
                _statusLabel.Text = string.Format(
                    CultureInfo.InvariantCulture,
                    L("增量导入完成：风格指南 新增 {0}/更新 {1}，术语 新增 {2}/更新 {3}。", "Import finished: style guides added {0}/updated {1}, terms added {2}/updated {3}."),
                    result.AddedStyleGuides,
                    result.UpdatedStyleGuides,
                    result.AddedTerms,
                    result.UpdatedTerms);
            }
            catch (Exception ex)
            {
                ShowActionError(L("增量导入失败", "Import failed"), ex);
            }
        }

        private void ExportGuideTerms()
        {
            var path = PromptSaveFile("JSON (*.json)|*.json", "tm_cleaner_style_terms.json");
            if (path == null)
            {
                return;
            }

            try
            {
                // Export returns the written path, which is shown in the status.
                _statusLabel.Text = L("已导出：", "Exported: ") + EnsureGuideTermConfigStore().Export(path);
            }
            catch (Exception ex)
            {
                ShowActionError(L("导出失败", "Export failed"), ex);
            }
        }

        #endregion

        #region Settings reset

        /// <summary>
        /// Writes the default TM Cleaner settings and shows them again; the storage folder is a
        /// separate setting and stays.
        /// </summary>
        private void ResetInlineSettingsToDefaults()
        {
            // A freshly constructed TmCleanerApiConfig is saved as the defaults, then reloaded
            // into the inline controls.
            EnsureApiConfigService().Save(new TmCleanerApiConfig());
            LoadInlineSettings();
            SetStatusText(L("设置已恢复默认。", "Settings were reset to defaults."));
        }

        #endregion

        #region Small dialog helpers

        private static T GetSelectedGridEntry<T>(DataGridView grid) where T : class
        {
            // The row's Tag holds the entry; no current row or a Tag of another type gives null.
            return grid == null || grid.CurrentRow == null ? null : grid.CurrentRow.Tag as T;
        }

        private static void ShowSelectedGridRecordDetail(DataGridView grid, TextBox detail)
        {
            if (grid == null || detail == null)
            {
                return;
            }

            var tag = grid.CurrentRow == null ? null : grid.CurrentRow.Tag;
            // The detail box shows the current row's Tag as indented JSON, or nothing when there
            // is no row or Tag.
            detail.Text = tag == null ? string.Empty : JsonConvert.SerializeObject(tag, Formatting.Indented);
        }

        private string PromptSaveFile(string filter, string fileName)
        {
            // OverwritePrompt asks before an existing file is replaced; a result other than OK
            // returns null, which callers treat as doing nothing.
            using (var dialog = new SaveFileDialog { Filter = filter, FileName = fileName, OverwritePrompt = true })
            {
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
            }
        }

        private string PromptOpenFile(string filter)
        {
            // CheckFileExists makes the dialog accept only an existing file.
            using (var dialog = new OpenFileDialog { Filter = filter, CheckFileExists = true })
            {
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
            }
        }

        private void ShowActionError(string title, Exception ex)
        {
            // The error goes to the status line and the log only; no message box is shown.
            _statusLabel.Text = title + ": " + ex.Message;
            _monitorConsole.AppendLog(title + ": " + ex.Message);
        }

        /// <summary>
        /// One text box per field (the last one multi-line); returns the values, or null when
        /// cancelled.
        /// </summary>
        private string[] ShowEntryEditDialog(string title, string[] labels, string[] values)
        {
            using (var dialog = new Form())
            {
                dialog.Text = title;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.Size = new System.Drawing.Size(560, 420);
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = false;
                // One row per label plus one for the buttons; the label column sizes to its text
                // and the box column takes the rest of the width.
                var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = labels.Length + 1, Padding = new Padding(8) };
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                var boxes = new TextBox[labels.Length];
                for (var i = 0; i < labels.Length; i++)
                {
                    var last = i == labels.Length - 1;
                    // The last field's row takes the remaining height, and its box is multi-line
                    // with a vertical scroll bar.
                    layout.RowStyles.Add(last ? new RowStyle(SizeType.Percent, 100f) : new RowStyle(SizeType.AutoSize));
                    layout.Controls.Add(new Label { Text = labels[i], AutoSize = true, Margin = new Padding(0, 6, 8, 0) }, 0, i);
                    // values must hold at least as many items as labels; null items become empty
                    // text.
                    boxes[i] = new TextBox { Dock = DockStyle.Fill, Multiline = last, ScrollBars = last ? ScrollBars.Vertical : ScrollBars.None, Text = values[i] ?? string.Empty };
                    layout.Controls.Add(boxes[i], 1, i);
                }

                var ok = new Button { Text = L("保存", "Save"), DialogResult = DialogResult.OK };
                var cancel = new Button { Text = L("取消", "Cancel"), DialogResult = DialogResult.Cancel };
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.Controls.Add(CreateFlow(ok, cancel), 1, labels.Length);
                dialog.Controls.Add(layout);
                // Enter triggers Save and Esc triggers Cancel.
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                TmCleanerUiTheme.Apply(dialog);
                // The values are read inside the using block, after the dialog closes but before
                // it is disposed, so the boxes still hold the typed text.
                return dialog.ShowDialog(this) == DialogResult.OK ? boxes.Select(x => x.Text ?? string.Empty).ToArray() : null;
            }
        }

        #endregion
    }
}
