/*
 * Keeps the TM Cleaner panel's controls, findings and revision history in step with what is saved.
 * Finding actions are withdrawing the last ignored finding, and clearing or refreshing findings.
 * Both clearing and refreshing first flush queued background upserts and then continue in a
 * callback. Control enablement is derived from the save-in-progress, scan-busy and LLM-audit flags
 * plus feature flags. Revision entries come from two paths: pending changes passed to
 * AppendRevision, and native Trados edits found by diffing snapshots of visible TUs keyed by
 * "id|guid". Writebacks by this tool mark their token in a suppression map so the following diff
 * for that TU is not logged as a native edit.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Data.SQLite;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Xml.Linq;
using System.Windows.Forms;
using System.Linq;
using Newtonsoft.Json;
using IxdeVel.Copilot.TradosStudio.TmCleaner;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Application;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;
using Sdl.Core.Globalization;
using Sdl.Desktop.IntegrationApi;
using Sdl.Desktop.IntegrationApi.Interfaces;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Action = System.Action;
using Sdl.TranslationStudioAutomation.IntegrationApi;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    /// <summary>
    /// 中文说明：
    /// 左侧窗格里的 TM Cleaner 工作区控件。
    ///
    /// 这里的修改需要立即生效，因此视图里尽量不要缓存：
    /// - 当前 TM 路径
    /// - 当前 internal TU ID
    /// - 当前选中的行
    /// - 扫描结果
    /// - 历史记录
    /// 它们都应该在操作、定时刷新或激活编辑器时重新加载。
    /// </summary>
    public sealed partial class TmCleanerTmViewPartControl : UserControl, IUIControl
    {
        // 撤回最近一次“忽略误报”操作
        private bool TryWithdrawLastIgnoredFinding()
        {
            // With no key stored by an earlier ignore there is nothing to withdraw, so the method
            // returns false and changes nothing.
            if (string.IsNullOrWhiteSpace(_lastIgnoredFindingKey))
            {
                return false;
            }

            // Deferred mutations are flushed first, with a five-second timeout passed in, so the
            // findings read next reflect the latest ignore write rather than an older status.
            FlushDeferredMutations(TimeSpan.FromSeconds(5));

            var findingService = EnsureFindingService();
            var findings = findingService.ListFindings();
            // The key match is case-insensitive, and null findings or null keys are tolerated
            // instead of throwing.
            var finding = findings.FirstOrDefault(x =>
                x != null && string.Equals(x.FindingKey ?? string.Empty, _lastIgnoredFindingKey, StringComparison.OrdinalIgnoreCase));
            // Only a finding still marked Skipped is reopened; if it has since changed status, the
            // withdraw is refused and the stored key and record id are kept.
            if (finding == null || finding.Status != TmCleanerFindingStatus.Skipped)
            {
                return false;
            }

            // 如果存在学习库记录，撤回时一并删除
            if (_lastIgnoredLearningRecordId > 0)
            {
                // If deleting the learning-store record fails, the error is only logged and the
                // finding is still reopened below.
                try
                {
                    var store = EnsureFalsePositiveStore();
                    store.DeleteRecord(_lastIgnoredLearningRecordId);
                }
                catch (Exception ex)
                {
                    _monitorConsole.AppendLog("撤回忽略误报时删除学习库记录失败：" + ex.Message);
                }
            }

            // Reopening sets Open, removes the finding from the manually resolved set, persists
            // it, unhides it for this session and refreshes the open-finding cache.
            finding.Status = TmCleanerFindingStatus.Open;
            ForgetManuallyResolvedFinding(finding);
            EnsureFindingService().UpsertFinding(finding);
            _sessionHiddenFindingKeys.Remove(finding.FindingKey ?? string.Empty);
            UpdateOpenFindingCache(new[] { finding });
            // Clearing the key and record id makes withdraw one-shot: a second call returns false
            // at the first check.
            _lastIgnoredFindingKey = string.Empty;
            _lastIgnoredLearningRecordId = 0;
            // Both lists are refreshed because the finding status and the learning store may both
            // have changed.
            RefreshFindingList();
            RefreshLearningStoreList();
            _statusLabel.Text = "已撤回最近一次忽略误报。";
            _monitorConsole.AppendLog("已撤回忽略误报：TU " + (finding.TuId ?? string.Empty) + "。");
            return true;
        }

        // 清空所有 Finding 记录
        private void ClearFindings()
        {
            // Clearing is refused while a TM save runs; only the status label changes.
            if (_isSaveInProgress)
            {
                _statusLabel.Text = "正在保存到 TM，暂时不能清空问题列表。";
                return;
            }

            // Clearing is also refused while the task coordinator reports busy, and the user is
            // told to cancel or wait.
            if (_taskCoordinator != null && _taskCoordinator.IsBusy)
            {
                _statusLabel.Text = L("当前扫描仍在运行，请先取消或等待任务结束后再清空 Findings。", "A scan is still running. Cancel it or wait for it to finish before clearing findings.");
                return;
            }

            _statusLabel.Text = L("正在清空 Findings...", "Clearing findings...");
            // The actual clear runs as the callback after queued background upserts are flushed,
            // so findings buffered before the clear are not written back after it.
            FlushQueuedFindingBackgroundUpsertsAsync(ClearFindingsAfterPendingWrites);
        }

        // 确保所有后台写入完成后再清空
        private void ClearFindingsAfterPendingWrites()
        {
            // The upsert buffer and the manually resolved keys are emptied together under the same
            // lock object, so no other holder of that lock sees one cleared without the other.
            lock (_findingBackgroundUpsertSyncRoot)
            {
                _findingBackgroundUpsertBuffer.Clear();
                _manuallyResolvedFindingKeys.Clear();
            }

            var findingService = EnsureFindingService();
            // After the store is cleared, every view-side copy is reset: session-hidden keys,
            // locate cache, finding cache, visible limit and filter choices (built from an empty
            // list). No UI element keeps a reference to a removed finding.
            findingService.ClearFindings();
            _sessionHiddenFindingKeys.Clear();
            ClearLocateCache();
            ResetFindingCacheToEmpty();
            ResetFindingListVisibleLimit();
            RefreshFindingFilterChoices(new List<TmCleanerFinding>());
            RefreshFindingList();
            _statusLabel.Text = "问题列表已清空。";
            _monitorConsole.AppendLog("已清空问题列表。");
        }

        // 立即刷新 Finding 列表
        private void RefreshFindingsNow()
        {
            // Nothing happens once the control has been disposed.
            if (IsDisposed)
            {
                return;
            }

            ResetFindingListVisibleLimit();
            _statusLabel.Text = L("正在刷新 Findings...", "Refreshing findings...");
            // The finding cache is invalidated only inside the flush callback, so the reload
            // includes upserts that were still queued. The final status says whether a scan is
            // still running.
            FlushQueuedFindingBackgroundUpsertsAsync(() =>
            {
                InvalidateFindingCache();
                RefreshFindingList();
                _statusLabel.Text = (_taskCoordinator != null && _taskCoordinator.IsBusy)
                    ? L("Findings 已刷新；扫描仍在后台运行。", "Findings refreshed; the scan is still running in the background.")
                    : L("Findings 已刷新。", "Findings refreshed.");
            });
        }

        // 设置交互控件启用状态
        private void SetInteractiveEnabled(bool enabled)
        {
            // Mutation controls need both enabled and no save in progress. For example, with
            // enabled true during a save, the text boxes stay editable but the queue, review,
            // withdraw, clear and save buttons are disabled.
            var mutationEnabled = enabled && !_isSaveInProgress;
            _sourceTextBox.ReadOnly = !enabled;
            _targetTextBox.ReadOnly = !enabled;
            _queueSourceButton.Enabled = mutationEnabled;
            _queueTargetButton.Enabled = mutationEnabled;
            _queueBothButton.Enabled = mutationEnabled;
            _queueDeleteButton.Enabled = mutationEnabled;
            _reviewPendingLocalButton.Enabled = mutationEnabled;
            _reviewPendingLlmButton.Enabled = mutationEnabled;
            // This button is blocked while either an LLM audit or a local-QA LLM review is
            // running.
            _reviewLocalQaWithLlmButton.Enabled = enabled && !_isLlmAuditInProgress && !_isLocalQaLlmReviewInProgress;
            _runLlmScopeButton.Enabled = enabled && !_isLlmAuditInProgress;
            _runLlmFullButton.Enabled = enabled && !_isLlmAuditInProgress;
            // While an audit runs and enabled is true, exactly one of pause and resume is enabled,
            // depending on whether the audit is paused.
            _pauseLlmButton.Enabled = enabled && _isLlmAuditInProgress && !_isLlmAuditPaused;
            _resumeLlmButton.Enabled = enabled && _isLlmAuditInProgress && _isLlmAuditPaused;
            _saveSettingsButton.Enabled = enabled && !_isLlmAuditInProgress;
            _resetSettingsButton.Enabled = enabled && !_isLlmAuditInProgress;
            _findingsRefreshIntervalBox.Enabled = enabled && !_isLlmAuditInProgress;
            _clearButton.Enabled = mutationEnabled;
            _runLocalQaButton.Enabled = enabled;
            _runLocalQaFullButton.Enabled = enabled;
            _importLlmFindingsButton.Enabled = enabled;
            _locateFindingButton.Enabled = enabled;
            _restoreTmPageButton.Enabled = enabled;
            SetFindingResolutionControlsEnabled(enabled);
            _withdrawPendingButton.Enabled = mutationEnabled;
            _clearFindingsButton.Enabled = enabled;
            _refreshFindingsButton.Enabled = enabled;
            _exportQaReportButton.Enabled = enabled;
            _exportRevisionHistoryButton.Enabled = enabled;
            _exportLearningStoreButton.Enabled = enabled;
            _refreshLearningStoreButton.Enabled = enabled;
            _addLearningRecordButton.Enabled = enabled;
            _deleteLearningRecordButton.Enabled = enabled;
            _importLearningStoreButton.Enabled = enabled;
            _exportLearningStoreTabButton.Enabled = enabled;
            _findingCategoryFilter.Enabled = enabled;
            _findingOriginFilter.Enabled = enabled;
            _findingIssueFilter.Enabled = enabled;
            _findingSeverityFilter.Enabled = enabled;
            _findingSortBox.Enabled = enabled;
            _fontSizeBox.Enabled = enabled;
            _showNonPrintingCharactersBox.Enabled = enabled;
            _uiLanguageBox.Enabled = enabled;
            _refreshGuideTermButton.Enabled = enabled;
            _addStyleGuideButton.Enabled = enabled;
            _editStyleGuideButton.Enabled = enabled;
            _toggleStyleGuideButton.Enabled = enabled;
            _deleteStyleGuideButton.Enabled = enabled;
            _addTerminologyButton.Enabled = enabled;
            _editTerminologyButton.Enabled = enabled;
            _toggleTerminologyButton.Enabled = enabled;
            _deleteTerminologyButton.Enabled = enabled;
            _importGuideTermButton.Enabled = enabled;
            _exportGuideTermButton.Enabled = enabled;
            // Save also requires the TM write service feature flag.
            _saveButton.Enabled = mutationEnabled && _featureFlags.EnableTmWriteService;
            // Cancel ignores the enabled argument. It follows only the coordinator's busy state
            // and the two workspace flags, so a running task can still be cancelled while other
            // controls are disabled.
            _cancelTaskButton.Enabled = _taskCoordinator != null && _taskCoordinator.IsBusy && _featureFlags.EnableWorkspace && _featureFlags.EnableTmViewPartEnhancement;
            _baseUrlTextBox.ReadOnly = !enabled;
            _apiKeyTextBox.ReadOnly = !enabled;
            _modelTextBox.ReadOnly = !enabled;
            _changedByTextBox.ReadOnly = !enabled;
            _timeoutBox.Enabled = enabled;
            _retriesBox.Enabled = enabled;
            _fullTmBatchSizeBox.Enabled = enabled;
            _maxParallelRequestsBox.Enabled = enabled;
            _reasonLanguageBox.Enabled = enabled;
            _systemPromptTextBox.ReadOnly = !enabled;
            _userPromptTextBox.ReadOnly = !enabled;
            _storageRootTextBox.ReadOnly = !enabled;
            _browseStorageRootButton.Enabled = enabled;
            _testLlmConnectionButton.Enabled = enabled && !_isLlmAuditInProgress;
        }

        // 设置写入相关控件启用状态
        private void SetPendingMutationControlsEnabled(bool enabled)
        {
            // This is the write-related subset of SetInteractiveEnabled. It does not check
            // _isSaveInProgress itself; the caller passes the combined value.
            _queueSourceButton.Enabled = enabled;
            _queueTargetButton.Enabled = enabled;
            _queueBothButton.Enabled = enabled;
            _queueDeleteButton.Enabled = enabled;
            _reviewPendingLocalButton.Enabled = enabled;
            _reviewPendingLlmButton.Enabled = enabled;
            // The local-QA LLM review button is still gated by the audit and review flags even
            // when enabled is true.
            _reviewLocalQaWithLlmButton.Enabled = enabled && !_isLlmAuditInProgress && !_isLocalQaLlmReviewInProgress;
            SetFindingResolutionControlsEnabled(enabled);
            _withdrawPendingButton.Enabled = enabled;
            _clearButton.Enabled = enabled;
            _saveButton.Enabled = enabled && _featureFlags.EnableTmWriteService;
        }

        // 设置保存进行中状态
        private void SetSaveInProgress(bool isInProgress, string statusText)
        {
            // The flag is set before the feature check; in disabled mode ApplyDisabledModeUi then
            // resets it to false whatever value was passed.
            _isSaveInProgress = isInProgress;
            if (!_featureFlags.EnableWorkspace || !_featureFlags.EnableTmViewPartEnhancement)
            {
                ApplyDisabledModeUi();
                return;
            }

            // During a save, all mutation controls are disabled first and then the four queue
            // buttons are re-enabled, so changes can still be queued. Swapping the order would
            // leave them disabled.
            SetPendingMutationControlsEnabled(!isInProgress);
            if (isInProgress)
            {
                _queueSourceButton.Enabled = true;
                _queueTargetButton.Enabled = true;
                _queueBothButton.Enabled = true;
                _queueDeleteButton.Enabled = true;
            }

            // A blank status text leaves the current status label untouched.
            if (!string.IsNullOrWhiteSpace(statusText))
            {
                _statusLabel.Text = statusText;
            }
        }

        // 应用禁用模式 UI
        private void ApplyDisabledModeUi()
        {
            // Disabled mode stops both timers and resets the failure count and every progress
            // flag, so no timer tick or stale flag re-enables controls.
            _refreshTimer.Stop();
            _heartbeatTimer.Stop();
            _refreshFailureCount = 0;
            _isSaveInProgress = false;
            _isLlmAuditInProgress = false;
            _isLlmAuditPaused = false;
            _tmPathLabel.Text = "TM: (disabled)";
            _activeTuLabel.Text = L("当前内部 TU ID: (已禁用)", "Active internal TU ID: (disabled)");
            _selectionLabel.Text = "Selection: 0 row(s)";
            SetInteractiveEnabled(false);
            // Cancel is disabled explicitly after SetInteractiveEnabled, because that method sets
            // it from the coordinator's busy state regardless of its argument.
            _cancelTaskButton.Enabled = false;
            _ignoreFindingButton.Enabled = false;
            _handledNativeButton.Enabled = false;
            // The status label shows the stored disabled reason, overwriting any earlier status.
            _statusLabel.Text = _disabledReason;
        }

        // 追加修订记录
        private void AppendRevision(TmCleanerPendingChange operation, string changedBy)
        {
            // A null operation produces no revision entry.
            if (operation == null)
            {
                return;
            }

            // Any action other than the three update kinds is recorded with field "delete".
            var fieldName = operation.Action == TmCleanerPendingAction.UpdateSource
                ? "source"
                : operation.Action == TmCleanerPendingAction.UpdateTarget
                    ? "target"
                    : operation.Action == TmCleanerPendingAction.UpdateBoth
                        ? "source+target"
                        : "delete";
            // Empty originals fall back to the new values. For example, UpdateTarget with
            // OriginalTarget "" and Target "B" gives originalTarget "B", so OldValue and NewValue
            // are both "B".
            var originalSource = string.IsNullOrEmpty(operation.OriginalSource) ? operation.Source ?? string.Empty : operation.OriginalSource;
            var originalTarget = string.IsNullOrEmpty(operation.OriginalTarget) ? operation.Target ?? string.Empty : operation.OriginalTarget;
            // ModifiedTarget is empty for Delete and the unchanged original target for
            // UpdateSource; otherwise it is the new target.
            var modifiedTarget = operation.Action == TmCleanerPendingAction.Delete
                ? string.Empty
                : operation.Action == TmCleanerPendingAction.UpdateSource
                    ? originalTarget
                    : operation.Target ?? string.Empty;
            // UpdateBoth and delete join source and target with " || ". For example, source "A"
            // and target "B" give "A || B".
            var oldValue = operation.Action == TmCleanerPendingAction.UpdateSource
                ? originalSource
                : operation.Action == TmCleanerPendingAction.UpdateTarget
                    ? originalTarget
                    : operation.Action == TmCleanerPendingAction.UpdateBoth
                        ? originalSource + " || " + originalTarget
                        : originalSource + " || " + originalTarget;
            // A delete records an empty new value; UpdateBoth joins the new source and target the
            // same way as the old value.
            var newValue = operation.Action == TmCleanerPendingAction.Delete
                ? string.Empty
                : operation.Action == TmCleanerPendingAction.UpdateSource
                    ? operation.Source ?? string.Empty
                    : operation.Action == TmCleanerPendingAction.UpdateTarget
                        ? operation.Target ?? string.Empty
                        : (operation.Source ?? string.Empty) + " || " + (operation.Target ?? string.Empty);

            var revisionService = EnsureRevisionService();
            // ReportId falls back to the active write report id when the operation has none. The
            // backup path comes from the active write backup.
            revisionService.AppendRevision(new TmCleanerRevisionEntry
            {
                TuId = operation.TuId ?? string.Empty,
                TuGuid = operation.TuGuid ?? string.Empty,
                Action = operation.Action,
                Field = fieldName,
                OldValue = oldValue ?? string.Empty,
                NewValue = newValue ?? string.Empty,
                OriginalSource = originalSource ?? string.Empty,
                OriginalTarget = originalTarget ?? string.Empty,
                ModifiedTarget = modifiedTarget ?? string.Empty,
                FieldValuesJson = operation.FieldValuesJson ?? string.Empty,
                ChangedBy = changedBy ?? string.Empty,
                ChangedAtUtc = DateTime.UtcNow,
                ReportId = string.IsNullOrWhiteSpace(operation.ReportId) ? _activeWriteReportId ?? string.Empty : operation.ReportId,
                BackupPath = ResolveActiveBackupReferencePath(),
                ReviewStatus = operation.ReviewStatus,
                ReviewerId = operation.ReviewerId ?? string.Empty,
                ReviewedAtUtc = operation.ReviewedAtUtc,
                ApprovedBy = operation.ApprovedBy ?? string.Empty,
                ApprovedAtUtc = operation.ApprovedAtUtc,
                SessionId = operation.SessionId ?? string.Empty
            });
        }

        /// <summary>
        /// Returns the backup file path, or the manifest path when that is blank, or empty when
        /// there is no active backup.
        /// </summary>
        private string ResolveActiveBackupReferencePath()
        {
            if (_activeWriteBackup == null)
            {
                return string.Empty;
            }

            return string.IsNullOrWhiteSpace(_activeWriteBackup.BackupFilePath)
                ? _activeWriteBackup.ManifestPath ?? string.Empty
                : _activeWriteBackup.BackupFilePath ?? string.Empty;
        }

        // 记录 Trados 原生编辑当前激活的 TU，并补充到修订历史
        private void RecordNativeEditsFromContext()
        {
            // No snapshots are taken or compared while a save is running.
            if (_isSaveInProgress)
            {
                return;
            }

            if (_context == null || string.IsNullOrWhiteSpace(_context.TmPath))
            {
                return;
            }

            try
            {
                // Expired suppressions are pruned first, so an old writeback mark cannot swallow a
                // later genuine native edit.
                PruneNativeRevisionSuppressions();
                var visibleUnits = CollectVisibleTranslationUnitsForNativeSnapshots();
                var recorded = 0;
                foreach (var unit in visibleUnits)
                {
                    var snapshot = CaptureNativeTuSnapshot(unit);
                    if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.TokenKey))
                    {
                        continue;
                    }

                    // The first sighting of a token only stores a baseline. Edits made before a TU
                    // was first seen are therefore never recorded.
                    if (!_nativeTuSnapshotsByToken.TryGetValue(snapshot.TokenKey, out var previous))
                    {
                        _nativeTuSnapshotsByToken[snapshot.TokenKey] = snapshot;
                        continue;
                    }

                    // Comparison is ordinal, so a case-only change counts as an edit.
                    var sourceChanged = !string.Equals(previous.Source, snapshot.Source, StringComparison.Ordinal);
                    var targetChanged = !string.Equals(previous.Target, snapshot.Target, StringComparison.Ordinal);
                    // The snapshot is replaced even when the text is unchanged, which keeps the
                    // stored field JSON current.
                    if (!sourceChanged && !targetChanged)
                    {
                        _nativeTuSnapshotsByToken[snapshot.TokenKey] = snapshot;
                        continue;
                    }

                    // A change on a suppressed token is treated as this tool's own writeback. The
                    // suppression is consumed, so only the first change after a writeback is
                    // skipped.
                    if (_writebackRevisionSuppressionByToken.ContainsKey(snapshot.TokenKey))
                    {
                        _writebackRevisionSuppressionByToken.Remove(snapshot.TokenKey);
                        _nativeTuSnapshotsByToken[snapshot.TokenKey] = snapshot;
                        continue;
                    }

                    // Source and target both changed gives UpdateBoth; otherwise the one changed
                    // side decides. Delete never arises here.
                    var action = sourceChanged && targetChanged
                        ? TmCleanerPendingAction.UpdateBoth
                        : sourceChanged
                            ? TmCleanerPendingAction.UpdateSource
                            : TmCleanerPendingAction.UpdateTarget;
                    AppendNativeEditRevision(previous, snapshot, action);
                    _nativeTuSnapshotsByToken[snapshot.TokenKey] = snapshot;
                    recorded++;
                }

                // The revision list refresh, log line and workspace flush happen only when at
                // least one edit was recorded. Flush errors are swallowed so they cannot abort the
                // capture.
                if (recorded > 0)
                {
                    RefreshRevisionList();
                    _monitorConsole.AppendLog("已记录原生 TM 编辑到 revision history：" + recorded.ToString(CultureInfo.InvariantCulture) + " 条。");
                    if (_featureFlags.EnableLifecycleGuards)
                    {
                        try { _workspaceStateService?.Flush(); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the pass with a debug log entry. Snapshots already updated
                // earlier in the loop keep their new values.
                LocalLogger.AppendDebugLog("[TmCleaner] Native edit revision capture failed: " + ex.Message);
            }
        }

        private List<TranslationUnit> CollectVisibleTranslationUnitsForNativeSnapshots()
        {
            // Page, selection and active units are merged in that order and de-duplicated by
            // formatted ResourceId, case-insensitively. The first occurrence wins, and units
            // without a ResourceId are dropped.
            var units = new List<TranslationUnit>();
            if (_context.ActivePageTranslationUnits != null)
            {
                units.AddRange(_context.ActivePageTranslationUnits);
            }

            if (_context.SelectedTranslationUnits != null)
            {
                units.AddRange(_context.SelectedTranslationUnits);
            }

            if (_context.ActiveTranslationUnit != null)
            {
                units.Add(_context.ActiveTranslationUnit);
            }

            return units
                .Where(x => x != null && x.ResourceId != null)
                .GroupBy(x => FormatToken(x.ResourceId), StringComparer.OrdinalIgnoreCase)
                .Select(x => x.First())
                .ToList();
        }

        private void AppendNativeEditRevision(NativeTuSnapshot previous, NativeTuSnapshot current, TmCleanerPendingAction action)
        {
            // Without both snapshots no revision is written.
            if (previous == null || current == null)
            {
                return;
            }

            // Any action other than UpdateTarget or UpdateSource is treated as a source+target
            // change.
            var field = action == TmCleanerPendingAction.UpdateTarget
                ? "target"
                : action == TmCleanerPendingAction.UpdateSource
                    ? "source"
                    : "source+target";
            var oldValue = action == TmCleanerPendingAction.UpdateTarget
                ? previous.Target
                : action == TmCleanerPendingAction.UpdateSource
                    ? previous.Source
                    : previous.Source + " || " + previous.Target;
            var newValue = action == TmCleanerPendingAction.UpdateTarget
                ? current.Target
                : action == TmCleanerPendingAction.UpdateSource
                    ? current.Source
                    : current.Source + " || " + current.Target;

            var revisionService = EnsureRevisionService();
            // Unlike AppendRevision, this entry carries no report, backup, review or session data,
            // and ChangedBy comes from ResolveWriteUserId. Blank field JSON falls back to the
            // previous snapshot's.
            revisionService.AppendRevision(new TmCleanerRevisionEntry
            {
                TuId = current.TuId ?? string.Empty,
                TuGuid = current.TuGuid ?? string.Empty,
                Action = action,
                Field = field,
                OldValue = oldValue ?? string.Empty,
                NewValue = newValue ?? string.Empty,
                OriginalSource = previous.Source ?? string.Empty,
                OriginalTarget = previous.Target ?? string.Empty,
                ModifiedTarget = action == TmCleanerPendingAction.UpdateSource
                    ? previous.Target ?? string.Empty
                    : current.Target ?? string.Empty,
                FieldValuesJson = string.IsNullOrWhiteSpace(current.FieldValuesJson)
                    ? previous.FieldValuesJson ?? string.Empty
                    : current.FieldValuesJson,
                ChangedBy = ResolveWriteUserId(),
                ChangedAtUtc = DateTime.UtcNow
            });
        }

        private NativeTuSnapshot CaptureNativeTuSnapshot(TranslationUnit unit)
        {
            if (unit == null || unit.ResourceId == null)
            {
                return null;
            }

            // The id is formatted with invariant culture, and an empty Guid becomes an empty
            // string. For example, Id 42 with Guid.Empty gives token "42|".
            var tuId = unit.ResourceId.Id.ToString(CultureInfo.InvariantCulture);
            var tuGuid = unit.ResourceId.Guid == Guid.Empty ? string.Empty : unit.ResourceId.Guid.ToString("D");
            var tokenKey = BuildNativeTuTokenKey(tuId, tuGuid);
            if (string.IsNullOrWhiteSpace(tokenKey))
            {
                return null;
            }

            return new NativeTuSnapshot
            {
                TokenKey = tokenKey,
                TuId = tuId,
                TuGuid = tuGuid,
                Source = SegmentToText(unit.SourceSegment),
                Target = SegmentToText(unit.TargetSegment),
                FieldValuesJson = CaptureTuFieldsJson(unit)
            };
        }

        private void SuppressNativeRevisionCaptureForWriteback(TmCleanerPendingChange operation)
        {
            // Deletes are not marked for suppression; only updates that change text on an existing
            // TU are.
            if (operation == null || operation.Action == TmCleanerPendingAction.Delete)
            {
                return;
            }

            // The suppression only matches a snapshot when the pending change's id and guid text
            // produce the same "id|guid" key as CaptureNativeTuSnapshot.
            var tokenKey = BuildNativeTuTokenKey(operation.TuId, operation.TuGuid);
            if (!string.IsNullOrWhiteSpace(tokenKey))
            {
                // The UTC timestamp is what PruneNativeRevisionSuppressions compares against its
                // cutoff.
                _writebackRevisionSuppressionByToken[tokenKey] = DateTime.UtcNow;
            }
        }

        private void PruneNativeRevisionSuppressions()
        {
            if (_writebackRevisionSuppressionByToken.Count == 0)
            {
                return;
            }

            // Marks older than five minutes are dropped. Keys are copied to a list first because
            // the dictionary cannot be modified while it is being enumerated.
            var cutoff = DateTime.UtcNow.AddMinutes(-5);
            foreach (var key in _writebackRevisionSuppressionByToken.Where(x => x.Value < cutoff).Select(x => x.Key).ToList())
            {
                _writebackRevisionSuppressionByToken.Remove(key);
            }
        }

        private static string BuildNativeTuTokenKey(string tuId, string tuGuid)
        {
            // The key is empty only when both parts are blank. Otherwise a missing part stays
            // empty, so ("", "abc") gives "|abc".
            if (string.IsNullOrWhiteSpace(tuId) && string.IsNullOrWhiteSpace(tuGuid))
            {
                return string.Empty;
            }

            return (tuId ?? string.Empty) + "|" + (tuGuid ?? string.Empty);
        }

        private List<TranslationUnit> ResolveTargetTranslationUnits(TmCleanerPendingAction action)
        {
            if (_context == null)
            {
                return new List<TranslationUnit>();
            }

            // Only Delete uses an explicit multi-row selection. Updates always target just the
            // active TU, and a missing context or active TU yields an empty list.
            if (action == TmCleanerPendingAction.Delete && _context.HasExplicitSelection && _context.SelectedTranslationUnits.Count > 0)
            {
                return _context.SelectedTranslationUnits.ToList();
            }

            return _context.ActiveTranslationUnit == null
                ? new List<TranslationUnit>()
                : new List<TranslationUnit> { _context.ActiveTranslationUnit };
        }

        private void RefreshPendingList()
        {
            // The list is rebuilt from the pending service on each call, with updates suspended
            // between BeginUpdate and EndUpdate.
            var sw = Stopwatch.StartNew();
            var currentKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var maxTextWidth = 0;
            _pendingList.BeginUpdate();
            _pendingList.Items.Clear();
            foreach (var item in EnsurePendingService().ListPending())
            {
                currentKeys.Add(BuildOperationKey(item.TuId, item.TuGuid, item.Action));
                var listItem = new TmCleanerPendingListItem(item, TranslateRuntimeText);
                _pendingList.Items.Add(listItem);
                maxTextWidth = Math.Max(maxTextWidth, MeasureListTextWidth(_pendingList, BuildPendingListDisplayText(listItem)));
            }

            _pendingList.EndUpdate();
            // The horizontal extent is the widest item text plus the scrollbar width plus 16
            // pixels, or 0 when the list is empty. For example, a 300-pixel widest item gives 316
            // plus the scrollbar width.
            _pendingList.HorizontalExtent = maxTextWidth <= 0
                ? 0
                : maxTextWidth + SystemInformation.VerticalScrollBarWidth + 16;

            // Review state, messages and in-progress marks are dropped for operation keys that are
            // no longer pending. Keys are matched case-insensitively and copied to a list before
            // removal.
            foreach (var key in _pendingReviewStates.Keys.ToList())
            {
                if (!currentKeys.Contains(key))
                {
                    _pendingReviewStates.Remove(key);
                    _pendingReviewMessages.Remove(key);
                    _pendingReviewKeysInProgress.Remove(key);
                }
            }

            // The elapsed time is passed to LogSlowUiOperation together with the
            // UiPerformanceWarningMs threshold.
            LogSlowUiOperation("RefreshPendingList", sw.ElapsedMilliseconds, UiPerformanceWarningMs);
        }
    }
}
