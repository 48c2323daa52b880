/*
 * Turns a selected finding's suggested target into a pending update operation, and saves the
 * pending list to the translation memory through a guarded, multi-step writeback. An operation is
 * built from the finding's own snapshot (TU id, GUID, source, target) when that works; otherwise
 * the unit is looked up in the open TM, and the suggestion is always re-fitted to the original
 * target's native tags. Saving checks feature flags, shutdown, review states and user
 * confirmations, then builds a preview off the UI thread and asks for confirmation. It then takes
 * a TM lock, picks a full or lightweight backup, and finally enqueues the write on the task
 * coordinator. The steps share the control's state: `_pendingReviewStates`, the
 * `_activeWritePreview`/`_activeTmLock`/`_activeWriteBackup` fields, and a per-path cache of full
 * backups that later runs can reuse.
 */
using Sdl.Desktop.IntegrationApi.Interfaces;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Action = System.Action;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Core;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;
using DataTable = System.Data.DataTable;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    public sealed partial class TmCleanerTmViewPartControl : UserControl, IUIControl
    {
        /// <summary>
        /// Returns null and explains why in the status label whenever no operation can be built.
        /// The snapshot path is tried first; TM lookup runs only if that returns null.
        /// `bulkDirection`, when given, makes the fallback search that language direction instead
        /// of the TM file.
        /// </summary>
        private TmCleanerPendingChange BuildWritebackOperationForFinding(TmCleanerFinding finding, out string operationKey, ITranslationMemoryLanguageDirection bulkDirection = null)
        {
            // The out parameter must be assigned on every path, so it starts empty and stays empty
            // on every null return.
            operationKey = string.Empty;
            if (finding == null)
            {
                _statusLabel.Text = "Selected finding is invalid.";
                return null;
            }
            // Rejects a blank suggestion, or one that normalizes to the same text as the current
            // target, because applying it would change nothing.
            if (!HasActionableSuggestion(finding))
            {
                _statusLabel.Text = "这条 Finding 没有可直接采用的修改建议；请人工确认后再编辑或忽略。";
                return null;
            }
            // The suggestion actually written comes from this resolver, not straight from
            // `finding.Suggestion`, which was only used for the actionable check above.
            string suggestion = ResolveSelectedFindingSuggestion(finding);
            Stopwatch snapshotStopwatch = Stopwatch.StartNew();
            // The snapshot builder also returns null when tag recovery fails or the result is
            // empty. Reaching the fallback below therefore does not prove that the snapshot was
            // unusable.
            TmCleanerPendingChange snapshotOperation = BuildWritebackOperationFromFindingSnapshot(finding, suggestion, out operationKey);
            if (snapshotOperation != null)
            {
                LogPerfOperation("BuildWritebackOperationForFinding.snapshot", snapshotStopwatch.ElapsedMilliseconds);
                return snapshotOperation;
            }
            Stopwatch resolveStopwatch = Stopwatch.StartNew();
            // A unit found by id is dropped when it does not match the finding, so the write is
            // not aimed at a different unit that happens to carry the same id.
            TranslationUnit foundUnit = FindTranslationUnitByTuId(finding.TuId);
            TranslationUnit translationUnit = (foundUnit != null && !TranslationUnitMatchesFinding(foundUnit, finding)) ? null : foundUnit;
            if (translationUnit == null)
            {
                // With no bulk direction, the TM file is searched. Otherwise the given direction
                // is searched, with the context TM path, or an empty path when there is no
                // context.
                translationUnit = ((bulkDirection == null)
                    ? FindTranslationUnitInTmFile(finding)
                    : FindTranslationUnitInTmDirection(bulkDirection, finding, (_context != null) ? _context.TmPath : string.Empty));
            }
            LogPerfOperation("BuildWritebackOperationForFinding.fallbackResolve", resolveStopwatch.ElapsedMilliseconds);
            // The snapshot is only a fallback here, used when no TU could be resolved at all.
            bool useSnapshot = translationUnit == null && HasUsableFindingSnapshot(finding);
            string tuId;
            string tuGuid;
            string source;
            string originalTarget;
            string fieldValuesJson;
            // A resolved unit is used only if its resource id is positive and its GUID is
            // non-empty. The GUID is written in "D" form (hyphenated, 36 characters) and copied
            // back onto the finding through UpdateFindingResolvedTuGuid.
            if (translationUnit != null && translationUnit.ResourceId != null && translationUnit.ResourceId.Id > 0 && translationUnit.ResourceId.Guid != Guid.Empty)
            {
                PersistentObjectToken resourceId = translationUnit.ResourceId;
                tuId = resourceId.Id.ToString(CultureInfo.InvariantCulture);
                tuGuid = resourceId.Guid.ToString("D");
                source = SegmentToText(translationUnit.SourceSegment);
                originalTarget = SegmentToText(translationUnit.TargetSegment);
                fieldValuesJson = CaptureTuFieldsJson(translationUnit);
                UpdateFindingResolvedTuGuid(finding, tuGuid);
            }
            else if (useSnapshot)
            {
                tuId = (finding.TuId ?? string.Empty).Trim();
                tuGuid = (finding.TuGuid ?? string.Empty).Trim();
                source = (finding.Source ?? string.Empty);
                originalTarget = (finding.Target ?? string.Empty);
                // "{}" stands for "no captured fields", so the operation always carries a JSON
                // object rather than null or blank text.
                fieldValuesJson = ((!string.IsNullOrWhiteSpace(finding.FieldValuesJson)) ? finding.FieldValuesJson : "{}");
            }
            else
            {
                _statusLabel.Text = "无法解析 TU " + (finding.TuId ?? string.Empty) + "，请确认已打开对应 SDLTM 或先定位该 TU。";
                return null;
            }
            string normalizedSuggestion;
            bool usedTagRecovery;
            string error;
            // The original target is the tag template. If the suggestion's tags cannot be mapped
            // back onto it, the finding is sent to the native Trados editor instead of being
            // written.
            if (!TryNormalizeSuggestionWithOriginalTags(suggestion, originalTarget, out normalizedSuggestion, out usedTagRecovery, out error))
            {
                _statusLabel.Text = "该建议无法安全还原原生 Tag，请在 Trados 原生 TM 界面修改。";
                _monitorConsole.AppendLog("无法安全还原原生Tag：TU " + tuId + "。原因：" + error);
                return null;
            }
            // Checked after normalization, because tag recovery can change the text, and an empty
            // target is never queued.
            if (string.IsNullOrWhiteSpace(normalizedSuggestion))
            {
                _statusLabel.Text = "Cannot apply empty suggested target.";
                return null;
            }
            if (usedTagRecovery)
            {
                _monitorConsole.AppendLog("已自动还原原生Tag：TU " + tuId + "。");
            }
            // Building the operation also refreshes the source and target editors with the
            // projected native text.
            SetRichTextProjection(_sourceTextBox, TmCleanerSegmentProjectionService.ProjectNativeText(source));
            SetRichTextProjection(_targetTextBox, TmCleanerSegmentProjectionService.ProjectNativeText(normalizedSuggestion));
            // Only the target changes, so Source and OriginalSource are the same. The "resolved"
            // marker in Reason tells this path apart from the "snapshot" one.
            TmCleanerPendingChange operation = new TmCleanerPendingChange
            {
                TuId = tuId,
                TuGuid = tuGuid,
                Action = TmCleanerPendingAction.UpdateTarget,
                Source = source,
                Target = normalizedSuggestion,
                OriginalSource = source,
                OriginalTarget = originalTarget,
                FieldValuesJson = fieldValuesJson,
                FindingKey = (finding.FindingKey ?? string.Empty),
                Reason = "llm-oneclick-apply|resolved|" + (finding.FindingKey ?? string.Empty),
                CreatedAtUtc = DateTime.UtcNow
            };
            // This key (TuId, TuGuid, Action) is the same one used to look up review states in
            // SavePending and to match preview rows in HasWritableDeleteOrHighRisk.
            operationKey = BuildOperationKey(operation.TuId, operation.TuGuid, operation.Action);
            return operation;
        }

        /// <summary>
        /// Builds the update entirely from the finding's stored fields, without touching the TM. It
        /// returns null without a status message when the snapshot is unusable, and with one when
        /// tag recovery fails or the result is empty.
        /// </summary>
        private TmCleanerPendingChange BuildWritebackOperationFromFindingSnapshot(TmCleanerFinding finding, string suggestion, out string operationKey)
        {
            operationKey = string.Empty;
            if (!HasUsableFindingSnapshot(finding))
            {
                return null;
            }

            string originalTarget = finding.Target ?? string.Empty;
            string normalizedSuggestion;
            bool usedTagRecovery;
            string error;
            if (!TryNormalizeSuggestionWithOriginalTags(suggestion, originalTarget, out normalizedSuggestion, out usedTagRecovery, out error))
            {
                _statusLabel.Text = "该建议无法安全还原原生 Tag，请在 Trados 原生 TM 界面修改。";
                _monitorConsole.AppendLog("无法安全还原原生Tag：TU " + (finding.TuId ?? string.Empty) + "。原因：" + error);
                return null;
            }

            if (string.IsNullOrWhiteSpace(normalizedSuggestion))
            {
                _statusLabel.Text = "Cannot apply empty suggested target.";
                return null;
            }

            if (usedTagRecovery)
            {
                _monitorConsole.AppendLog("已自动还原原生Tag：TU " + (finding.TuId ?? string.Empty) + "。");
            }

            string source = finding.Source ?? string.Empty;
            SetRichTextProjection(
                _sourceTextBox,
                TmCleanerSegmentProjectionService.ProjectNativeText(source));
            SetRichTextProjection(
                _targetTextBox,
                TmCleanerSegmentProjectionService.ProjectNativeText(normalizedSuggestion));

            // Ids are trimmed here just as in HasUsableFindingSnapshot, so the operation key
            // matches the values that passed validation.
            TmCleanerPendingChange operation = new TmCleanerPendingChange
            {
                TuId = (finding.TuId ?? string.Empty).Trim(),
                TuGuid = (finding.TuGuid ?? string.Empty).Trim(),
                Action = TmCleanerPendingAction.UpdateTarget,
                Source = source,
                Target = normalizedSuggestion,
                OriginalSource = source,
                OriginalTarget = originalTarget,
                FieldValuesJson = string.IsNullOrWhiteSpace(finding.FieldValuesJson) ? "{}" : finding.FieldValuesJson,
                FindingKey = (finding.FindingKey ?? string.Empty),
                Reason = "llm-oneclick-apply|snapshot|" + (finding.FindingKey ?? string.Empty),
                CreatedAtUtc = DateTime.UtcNow
            };
            operationKey = BuildOperationKey(operation.TuId, operation.TuGuid, operation.Action);
            return operation;
        }

        /// <summary>
        /// A snapshot is usable only with a positive integer id, a parseable non-empty GUID, and at
        /// least one non-blank side of text. For example, TuId "0" fails; TuId " 42 " with a valid
        /// GUID and target "x" passes.
        /// </summary>
        private static bool HasUsableFindingSnapshot(TmCleanerFinding finding)
        {
            if (finding == null || string.IsNullOrWhiteSpace(finding.TuId) || string.IsNullOrWhiteSpace(finding.TuGuid))
            {
                return false;
            }

            int tuId;
            Guid tuGuid;
            // Both ids are parsed with invariant culture after trimming, so the locale cannot
            // change the result.
            return int.TryParse(finding.TuId.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out tuId)
                && tuId > 0
                && Guid.TryParse(finding.TuGuid.Trim(), out tuGuid)
                && tuGuid != Guid.Empty
                && (!string.IsNullOrWhiteSpace(finding.Source) || !string.IsNullOrWhiteSpace(finding.Target));
        }

        /// <summary>
        /// Wraps the tag service for the "target" field, turning a null suggestion into an empty
        /// one and trimming it. Note that the callee takes `error` before `usedTagRecovery`.
        /// </summary>
        private static bool TryNormalizeSuggestionWithOriginalTags(
            string suggestion,
            string originalTarget,
            out string normalizedSuggestion,
            out bool usedTagRecovery,
            out string error)
        {
            return TmCleanerNativeTagTextService.TryPrepareCandidateWithTemplateMarkers(
                "target",
                originalTarget,
                (suggestion ?? string.Empty).Trim(),
                out normalizedSuggestion,
                out error,
                out usedTagRecovery);
        }

        /// <summary>
        /// Null findings and blank suggestions are never actionable.
        /// </summary>
        private static bool HasActionableSuggestion(TmCleanerFinding finding)
        {
            if (finding == null || string.IsNullOrWhiteSpace(finding.Suggestion))
            {
                return false;
            }

            // Both sides go through NormalizeComparable and are compared ordinally, so differences
            // that normalization removes do not count as a change.
            return !string.Equals(NormalizeComparable(finding.Suggestion), NormalizeComparable(finding.Target), StringComparison.Ordinal);
        }

        /// <summary>
        /// Entry point for saving the pending list. Each gate below stops with a status message and
        /// no side effects, until the final await hands the list to the writeback pipeline.
        /// </summary>
        private async void SavePending()
        {
            Stopwatch totalStopwatch = Stopwatch.StartNew();
            if (!_featureFlags.EnableWorkspace || !_featureFlags.EnableTmViewPartEnhancement)
            {
                _statusLabel.Text = "TM Cleaner 当前不可用，无法保存到 TM。";
                return;
            }

            if (!_featureFlags.EnableTmWriteService)
            {
                _statusLabel.Text = "TM 写入服务当前不可用。";
                return;
            }

            if (_featureFlags.EnableLifecycleGuards && TmCleanerLifecycleCoordinator.IsShutdownRequested)
            {
                _statusLabel.Text = "Trados 正在关闭，已停止保存。";
                return;
            }

            // Guards against re-entry while a previous writeback still holds the in-progress
            // state.
            if (_isSaveInProgress)
            {
                _statusLabel.Text = "正在保存到 TM。";
                return;
            }

            // Deferred edits are flushed, waiting up to five seconds, before the list is read, so
            // changes queued just before the click are included.
            FlushDeferredMutations(TimeSpan.FromSeconds(5));

            IReadOnlyList<TmCleanerPendingChange> pending = EnsurePendingService().ListPending();
            if (pending == null || pending.Count == 0)
            {
                _statusLabel.Text = "保存清单为空。";
                return;
            }

            if (_context == null || string.IsNullOrWhiteSpace(_context.TmPath))
            {
                _statusLabel.Text = "当前 TM 路径不可用，无法保存。";
                return;
            }

            // ToList copies the non-null entries, so later changes to the pending service do not
            // alter the list being previewed and written.
            List<TmCleanerPendingChange> operationSnapshot = pending.Where(x => x != null).ToList();
            if (operationSnapshot.Count == 0)
            {
                _statusLabel.Text = "保存清单里没有有效修改。";
                return;
            }

            // Counts entries whose review, found by operation key, ended in Failed. Entries with
            // no recorded state are not counted here.
            int redReviewCount = operationSnapshot.Count(x =>
            {
                TmCleanerPendingReviewState reviewState;
                return _pendingReviewStates.TryGetValue(BuildOperationKey(x.TuId, x.TuGuid, x.Action), out reviewState)
                    && reviewState == TmCleanerPendingReviewState.Failed;
            });
            if (redReviewCount > 0)
            {
                // The default button is the second one (No), so pressing Enter does not save past
                // failed reviews.
                DialogResult confirmResult = MessageBox.Show(
                    this,
                    "保存清单中有 " + redReviewCount.ToString(CultureInfo.InvariantCulture) + " 条红色复查问题。是否仍然保存到 TM？",
                    "IxdeVel TM Cleaner",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);
                if (confirmResult != DialogResult.Yes)
                {
                    _statusLabel.Text = "已暂停保存。请先确认红色问题、忽略误报或继续修改。";
                    return;
                }
            }

            // An entry counts as unreviewed when it has no recorded state, or its state is None or
            // Checking. Failed entries were already handled above.
            int unreviewedCount = operationSnapshot.Count(x =>
            {
                TmCleanerPendingReviewState reviewState;
                return !_pendingReviewStates.TryGetValue(BuildOperationKey(x.TuId, x.TuGuid, x.Action), out reviewState)
                    || reviewState == TmCleanerPendingReviewState.None
                    || reviewState == TmCleanerPendingReviewState.Checking;
            });
            if (unreviewedCount > 0)
            {
                DialogResult confirmResult = MessageBox.Show(
                    this,
                    "保存清单中有 " + unreviewedCount.ToString(CultureInfo.InvariantCulture) + " 条尚未完成复查。是否仍然保存到 TM？",
                    "IxdeVel TM Cleaner",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2);
                if (confirmResult != DialogResult.Yes)
                {
                    _statusLabel.Text = "已暂停保存。可先点击本地复查或 LLM 复查保存清单。";
                    return;
                }
            }

            // The total time logged after this await includes every dialog the user spends time
            // in.
            await StartSafeWritebackAsync(operationSnapshot, "保存清单");
            LogPerfOperation("SavePending.total", totalStopwatch.ElapsedMilliseconds);
        }

        /// <summary>
        /// Pipeline order: preview, confirm, lock, backup, enqueue. Each failure or cancel clears
        /// the in-progress state; only a successful enqueue leaves it set.
        /// </summary>
        private async Task StartSafeWritebackAsync(List<TmCleanerPendingChange> operationSnapshot, string sourceLabel)
        {
            Stopwatch totalStopwatch = Stopwatch.StartNew();
            if (operationSnapshot == null || operationSnapshot.Count == 0)
            {
                _statusLabel.Text = "没有可写回的项目。";
                return;
            }

            if (_context == null || string.IsNullOrWhiteSpace(_context.TmPath))
            {
                _statusLabel.Text = "当前 TM 路径不可用，无法写回。";
                return;
            }

            // The path is trimmed once and used for the preview, the lock, the backup and the
            // enqueue, so every step targets the same file.
            string tmPath = _context.TmPath.Trim();
            string changedBy = ResolveWriteUserId();
            // The report id is a local-time stamp in yyyyMMdd-HHmmss form, precise to the second.
            // It is shared by the lock, the backups and the reports of this run.
            _activeWriteReportId = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            SetSaveInProgress(true, L("正在生成写回预览...", "Generating writeback preview..."));
            _monitorConsole.AppendLog(L("正在生成写回预览：", "Generating writeback preview: ") + TranslateRuntimeText(sourceLabel) + L("，数量=", ", count=") + operationSnapshot.Count.ToString(CultureInfo.InvariantCulture) + L("。", "."));

            TmCleanerWritePreviewResult preview;
            try
            {
                Stopwatch previewStopwatch = Stopwatch.StartNew();
                // Review states are captured on the UI thread before the preview work moves to the
                // thread pool.
                Dictionary<string, string> reviewStates = BuildPendingReviewStateMap(operationSnapshot);
                preview = await Task.Run(() => EnsureWritePreviewService().BuildPreview(
                    tmPath,
                    operationSnapshot,
                    reviewStates,
                    UpdateWritePreviewProgress));
                LogPerfOperation("StartSafeWriteback.preview", previewStopwatch.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                SetSaveInProgress(false, string.Empty);
                _statusLabel.Text = L("写回预览生成失败：", "Writeback preview generation failed: ") + ex.Message;
                _monitorConsole.AppendLog(L("写回预览生成失败：", "Writeback preview generation failed: ") + ex.Message);
                return;
            }

            // The preview is kept in a field even when it blocks everything, so the rest of the
            // control can read the last result.
            _activeWritePreview = preview;
            if (preview.WritableCount == 0)
            {
                SetSaveInProgress(false, string.Empty);
                Stopwatch blockedPreviewDialogStopwatch = Stopwatch.StartNew();
                // The false flag shows the preview only for reading; the writeback is not offered.
                TmCleanerWritePreviewDialog.ShowPreview(this, preview, false, _effectiveUiLanguage);
                LogPerfOperation("StartSafeWriteback.previewBlockedDialog", blockedPreviewDialogStopwatch.ElapsedMilliseconds);
                _statusLabel.Text = L("写回预览发现所有项目均被阻断，未执行写回。", "Writeback preview found that all items are blocked; writeback was not run.");
                _monitorConsole.AppendLog(L("写回预览阻断：没有可写入项目。", "Writeback preview blocked: no writable items."));
                return;
            }

            Stopwatch previewDialogStopwatch = Stopwatch.StartNew();
            // The true flag shows the preview as a confirmation dialog; a false result means the
            // user declined.
            bool confirmed = TmCleanerWritePreviewDialog.ShowPreview(this, preview, true, _effectiveUiLanguage);
            LogPerfOperation("StartSafeWriteback.previewDialog", previewDialogStopwatch.ElapsedMilliseconds);
            if (!confirmed)
            {
                SetSaveInProgress(false, string.Empty);
                _statusLabel.Text = "已取消写回。";
                return;
            }

            // The writable set is taken from the preview rows, not from the pending snapshot: each
            // row that is neither blocked nor missing an operation.
            List<TmCleanerPendingChange> writableOperations = preview.Rows
                .Where(x => x != null && x.RiskLevel != TmCleanerWriteRiskLevel.Blocked && x.Operation != null)
                .Select(x => x.Operation)
                .ToList();
            if (writableOperations.Count == 0)
            {
                SetSaveInProgress(false, string.Empty);
                _statusLabel.Text = "没有可写入项目。";
                return;
            }

            string pluginVersion = ResolvePluginVersion();
            Stopwatch lockStopwatch = Stopwatch.StartNew();
            // The lock is taken only after the user confirms, and before any backup, so the backup
            // and the write see the same locked file.
            TmCleanerTmLockResult lockResult = EnsureTmLockService().TryAcquire(tmPath, changedBy, pluginVersion, _activeWriteReportId);
            LogPerfOperation("StartSafeWriteback.lock", lockStopwatch.ElapsedMilliseconds);
            if (lockResult == null || !lockResult.Success)
            {
                SetSaveInProgress(false, string.Empty);
                string lockError = lockResult != null ? lockResult.ErrorMessage : "Unknown lock error.";
                _statusLabel.Text = "写回锁定失败，已停止写回：" + lockError;
                _monitorConsole.AppendLog("写回锁定失败，已停止写回：" + lockError);
                // A lock failure is still written to a report covering the whole snapshot, with a
                // null result and a failure flag.
                SaveWritebackReport(tmPath, changedBy, operationSnapshot, null, false, "写回锁定失败：" + lockError);
                return;
            }

            // The lock is kept in a field; cancelling at the backup choice releases it through
            // ReleaseActiveTmLock.
            _activeTmLock = lockResult.LockInfo;
            WritebackBackupChoice backupChoice = ResolveWritebackBackupChoice(tmPath, preview, writableOperations);
            if (backupChoice == WritebackBackupChoice.Cancel)
            {
                SetSaveInProgress(false, string.Empty);
                _statusLabel.Text = "已取消写回。";
                ReleaseActiveTmLock();
                return;
            }

            SetSaveInProgress(true, backupChoice == WritebackBackupChoice.Full ? "正在创建写回前完整备份..." : "正在记录轻量写回快照...");
            Stopwatch backupStopwatch = Stopwatch.StartNew();
            // The backup covers every pending entry, including those the preview blocked, not just
            // the writable ones.
            TmCleanerBackupResult backup = await CreateWritebackBackupAsync(
                tmPath,
                operationSnapshot,
                pluginVersion,
                changedBy,
                backupChoice);
            LogPerfOperation("StartSafeWriteback.backup." + backupChoice.ToString(), backupStopwatch.ElapsedMilliseconds);
            // Stored before the success check, so a failed backup result is also visible
            // afterwards.
            _activeWriteBackup = backup;
            if (backup == null || !backup.Success)
            {
                SetSaveInProgress(false, string.Empty);
                string backupError = backup != null ? backup.ErrorMessage : "Unknown backup error.";
                _statusLabel.Text = "写回前备份失败，已停止写回：" + backupError;
                _monitorConsole.AppendLog("写回前备份失败，已停止写回：" + backupError);
                SaveWritebackReport(tmPath, changedBy, operationSnapshot, null, false, "写回前备份失败：" + backupError);
                return;
            }

            SetSaveInProgress(true, "正在保存到 TM...");
            // The log names the full backup file for a full backup, or the manifest for a
            // lightweight record.
            _monitorConsole.AppendLog("已提交安全写回任务：可写入 " + writableOperations.Count.ToString(CultureInfo.InvariantCulture) + " 项；备份模式=" + (backup.BackupMode ?? string.Empty) + "；记录=" + (backup.IsFullBackup ? backup.BackupFilePath : backup.ManifestPath) + "。");
            Stopwatch enqueueStopwatch = Stopwatch.StartNew();
            // EnqueueSave only queues the write, so this method returns before the TM is actually
            // changed; the last timing measures up to the hand-off.
            EnsureTaskCoordinator().EnqueueSave(
                tmPath,
                writableOperations,
                changedBy);
            LogPerfOperation("StartSafeWriteback.enqueue", enqueueStopwatch.ElapsedMilliseconds);
            LogPerfOperation("StartSafeWriteback.totalBeforeBackgroundSave", totalStopwatch.ElapsedMilliseconds);
        }

        /// <summary>
        /// A full backup is chosen unless the TM is at least the lightweight threshold in size.
        /// Size zero or less also gives a full backup. A large TM with no delete and no high-risk
        /// writable row gets a lightweight record without asking; otherwise the user picks.
        /// </summary>
        private WritebackBackupChoice ResolveWritebackBackupChoice(
            string tmPath,
            TmCleanerWritePreviewResult preview,
            IReadOnlyList<TmCleanerPendingChange> writableOperations)
        {
            long tmSize = ResolveFileSize(tmPath);
            if (tmSize > 0 && tmSize < LargeTmLightweightBackupThresholdBytes)
            {
                return WritebackBackupChoice.Full;
            }

            if (tmSize <= 0)
            {
                return WritebackBackupChoice.Full;
            }

            if (!HasWritableDeleteOrHighRisk(preview, writableOperations))
            {
                _monitorConsole.AppendLog("大 TM 写回采用轻量备份记录：TM 大小=" + FormatFileSize(tmSize) + "，未复制完整 SDLTM。");
                return WritebackBackupChoice.Lightweight;
            }

            // Yes gives a full backup, No gives lightweight, and any other result, such as Cancel
            // or closing the dialog, stops the writeback. The default is No (Button2).
            DialogResult result = MessageBox.Show(
                this,
                "当前 TM 大小约 " + FormatFileSize(tmSize) + "，完整备份会复制整个 SDLTM 文件。"
                    + Environment.NewLine + Environment.NewLine
                    + "本次包含删除项或高风险项。"
                    + Environment.NewLine
                    + "点“是”：创建完整备份后写回。"
                    + Environment.NewLine
                    + "点“否”：只生成轻量写回记录并继续。"
                    + Environment.NewLine
                    + "点“取消”：停止写回。",
                "IxdeVel TM Cleaner",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2);

            if (result == DialogResult.Yes)
            {
                return WritebackBackupChoice.Full;
            }

            if (result == DialogResult.No)
            {
                return WritebackBackupChoice.Lightweight;
            }

            return WritebackBackupChoice.Cancel;
        }

        /// <summary>
        /// A full backup reuses one already cached for the same normalized path. Otherwise a new
        /// one is made on the thread pool and cached only when it succeeds as a full backup. The
        /// lightweight path writes a record with a fixed explanation and the inline append limit.
        /// </summary>
        private async Task<TmCleanerBackupResult> CreateWritebackBackupAsync(
            string tmPath,
            IReadOnlyList<TmCleanerPendingChange> operationSnapshot,
            string pluginVersion,
            string changedBy,
            WritebackBackupChoice backupChoice)
        {
            if (backupChoice == WritebackBackupChoice.Full)
            {
                TmCleanerBackupResult reusableBackup = ResolveReusableFullWritebackBackup(tmPath);
                if (reusableBackup != null)
                {
                    _monitorConsole.AppendLog("复用本轮已有完整 TM 备份：" + reusableBackup.BackupFilePath);
                    return reusableBackup;
                }

                TmCleanerBackupResult fullBackup = await Task.Run(() => EnsureBackupService().CreateBackup(
                    tmPath,
                    operationSnapshot,
                    pluginVersion,
                    changedBy));
                // Failed results and non-full results never enter the cache, so reuse can only
                // return a real full copy.
                if (fullBackup != null && fullBackup.Success && fullBackup.IsFullBackup)
                {
                    string cacheKey = NormalizeTmBackupCacheKey(tmPath);
                    if (!string.IsNullOrWhiteSpace(cacheKey))
                    {
                        _fullWritebackBackupByTmPath[cacheKey] = fullBackup;
                    }
                }
                return fullBackup;
            }

            string reason = "Large TM lightweight mode: no full SDLTM copy was created. The writeback report keeps TU IDs, GUIDs, original source/target, proposed values, and field snapshots for manual or assisted recovery.";
            return await Task.Run(() => EnsureBackupService().CreateLightweightRecord(
                tmPath,
                operationSnapshot,
                pluginVersion,
                changedBy,
                reason,
                LocalQaInlineUiAppendLimit));
        }

        /// <summary>
        /// A cached entry is reused only if it succeeded, is a full backup, has a path, and that
        /// file still exists. Anything else is removed, so a deleted backup file leads to a fresh
        /// copy.
        /// </summary>
        private TmCleanerBackupResult ResolveReusableFullWritebackBackup(string tmPath)
        {
            string cacheKey = NormalizeTmBackupCacheKey(tmPath);
            if (string.IsNullOrWhiteSpace(cacheKey))
            {
                return null;
            }

            TmCleanerBackupResult backup;
            if (!_fullWritebackBackupByTmPath.TryGetValue(cacheKey, out backup))
            {
                return null;
            }

            if (backup != null
                && backup.Success
                && backup.IsFullBackup
                && !string.IsNullOrWhiteSpace(backup.BackupFilePath)
                && File.Exists(backup.BackupFilePath))
            {
                return backup;
            }

            _fullWritebackBackupByTmPath.Remove(cacheKey);
            return null;
        }

        /// <summary>
        /// GetFullPath makes relative and absolute spellings of one file share a key. If it throws,
        /// for example on an invalid path, the trimmed raw text is used as the key.
        /// </summary>
        private static string NormalizeTmBackupCacheKey(string tmPath)
        {
            if (string.IsNullOrWhiteSpace(tmPath))
            {
                return string.Empty;
            }

            try
            {
                return Path.GetFullPath(tmPath.Trim());
            }
            catch
            {
                return tmPath.Trim();
            }
        }

        /// <summary>
        /// Decides whether a large TM needs the user asked about a full backup: true for any
        /// writable delete, for any non-blocked delete row, or for a high-risk row whose key is
        /// among the writable operations.
        /// </summary>
        private static bool HasWritableDeleteOrHighRisk(
            TmCleanerWritePreviewResult preview,
            IReadOnlyList<TmCleanerPendingChange> writableOperations)
        {
            // Keys are compared case-insensitively, so a row's key still matches an operation
            // whose GUID text differs only in case.
            HashSet<string> writableKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (TmCleanerPendingChange operation in writableOperations ?? new List<TmCleanerPendingChange>())
            {
                if (operation == null)
                {
                    continue;
                }

                // The key is added before the delete check; a delete returns at once, because the
                // set is only needed for the high-risk check below.
                writableKeys.Add(BuildOperationKey(operation.TuId, operation.TuGuid, operation.Action));
                if (operation.Action == TmCleanerPendingAction.Delete)
                {
                    return true;
                }
            }

            foreach (TmCleanerWritePreviewRow row in preview == null || preview.Rows == null ? new List<TmCleanerWritePreviewRow>() : preview.Rows)
            {
                if (row == null || row.RiskLevel == TmCleanerWriteRiskLevel.Blocked)
                {
                    continue;
                }

                // A non-blocked delete row counts even when it is not in the writable set.
                if (row.Action == TmCleanerPendingAction.Delete)
                {
                    return true;
                }

                // For example, a high-risk row whose operation the preview left out of the
                // writable list does not force the question.
                if (row.RiskLevel == TmCleanerWriteRiskLevel.High
                    && writableKeys.Contains(BuildOperationKey(row.TuId, row.TuGuid, row.Action)))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
