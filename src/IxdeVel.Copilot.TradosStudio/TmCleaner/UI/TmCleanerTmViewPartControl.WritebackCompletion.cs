/*
 * Finishes a TM writeback on the control and records its outcome. OnSaveCompleted takes the save
 * execution and checks each operation against the confirmed keys and tokens in the write result.
 * Operations that are skipped or not confirmed go back into the pending service. Confirmed ones
 * get a revision entry and their findings are closed. SaveWritebackReport then snapshots the
 * shared _activeWritePreview, _activeWriteBackup and _activeWriteReportId state and writes the
 * report on a background task, which also releases the TM lock. The task posts back to the UI
 * thread, which logs the result and clears that shared state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Sdl.Desktop.IntegrationApi;
using Sdl.Desktop.IntegrationApi.Interfaces;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Core;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;
using Action = System.Action;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    public sealed partial class TmCleanerTmViewPartControl : UserControl, IUIControl
    {
        /// <summary>
        /// Gives the length of an existing file after trimming the path. A blank path, a missing
        /// file or any exception from FileInfo gives 0, which FormatFileSize shows as "unknown".
        /// </summary>
        private static long ResolveFileSize(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return 0L;
            }

            try
            {
                var info = new FileInfo(path.Trim());
                return info.Exists ? info.Length : 0L;
            }
            catch
            {
                return 0L;
            }
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or TB is reached, using invariant culture.
        /// Plain bytes print with no decimals and larger units with up to two, so 500 gives "500
        /// B", 1536 gives "1.5 KB" and 1048576 gives "1 MB". Zero or negative input gives
        /// "unknown".
        /// </summary>
        private static string FormatFileSize(long bytes)
        {
            if (bytes <= 0L)
            {
                return "unknown";
            }

            double value = bytes;
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            int unitIndex = 0;
            while (value >= 1024d && unitIndex < units.Length - 1)
            {
                value /= 1024d;
                unitIndex++;
            }

            return value.ToString(unitIndex == 0 ? "0" : "0.##", CultureInfo.InvariantCulture) + " " + units[unitIndex];
        }

        /// <summary>
        /// Throttles status updates to the first item, the last item and every 25th item, so 100
        /// items update at 1, 25, 50, 75 and 100. The update is posted with BeginInvoke, so this
        /// can be called off the UI thread. Any exception from posting is ignored, because a
        /// progress message is not worth failing the preview for.
        /// </summary>
        private void UpdateWritePreviewProgress(int completed, int total)
        {
            if (total <= 0)
            {
                return;
            }

            if (completed != 1 && completed != total && completed % 25 != 0)
            {
                return;
            }

            try
            {
                if (IsDisposed || !IsHandleCreated)
                {
                    return;
                }

                BeginInvoke(new Action(() =>
                {
                    // Checked again because the control can be disposed between posting the
                    // delegate and running it.
                    if (IsDisposed)
                    {
                        return;
                    }

                    SetSaveInProgress(
                        true,
                        L("正在生成写回预览 ", "Generating writeback preview ")
                        + completed.ToString(CultureInfo.InvariantCulture)
                        + "/"
                        + total.ToString(CultureInfo.InvariantCulture)
                        + "...");
                }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps each operation key to the name of its review state in _pendingReviewStates, or to
        /// None when the key has no state. Keys compare case-insensitively, so operations whose
        /// keys differ only in case share one entry. Null operations are skipped, and a null
        /// sequence gives an empty map.
        /// </summary>
        private Dictionary<string, string> BuildPendingReviewStateMap(IEnumerable<TmCleanerPendingChange> operations)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var op in operations ?? Enumerable.Empty<TmCleanerPendingChange>())
            {
                if (op == null)
                {
                    continue;
                }

                var key = BuildOperationKey(op.TuId, op.TuGuid, op.Action);
                TmCleanerPendingReviewState state;
                result[key] = _pendingReviewStates.TryGetValue(key, out state)
                    ? state.ToString()
                    : TmCleanerPendingReviewState.None.ToString();
            }

            return result;
        }

        /// <summary>
        /// Returns the version of this control's assembly as text, or an empty string when it is
        /// missing or cannot be read.
        /// </summary>
        private string ResolvePluginVersion()
        {
            try
            {
                var version = typeof(TmCleanerTmViewPartControl).Assembly.GetName().Version;
                return version == null ? string.Empty : version.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        private void OnSaveCompleted(TmCleanerSaveCompletedEventArgs execution)
        {
            var uiStopwatch = Stopwatch.StartNew();
            // Clearing the in-progress state and the locate cache comes first on both paths, so
            // the UI is unlocked even when later steps fail.
            SetSaveInProgress(false, string.Empty);
            ClearLocateCache();
            // On failure, including a null execution, the report is still written with isSuccess
            // false. The one-click map and every session-hidden finding key are then cleared, so
            // hidden findings show again after the refresh. The pending list is not rebuilt on
            // this path.
            if (execution == null || !execution.IsSuccess)
            {
                var failureMessage = execution != null && execution.Error != null ? execution.Error.Message : "Unknown error.";
                _statusLabel.Text = "保存到 TM 失败：" + failureMessage;
                _monitorConsole.AppendLog("保存到 TM 失败：" + failureMessage);
                var failedOps = execution != null && execution.Operations != null
                    ? execution.Operations.Where(x => x != null).ToList()
                    : new List<TmCleanerPendingChange>();
                SaveWritebackReport(
                    _context == null ? string.Empty : (_context.TmPath ?? string.Empty),
                    execution == null ? string.Empty : (execution.ChangedBy ?? string.Empty),
                    failedOps,
                    execution == null ? null : execution.Result,
                    false,
                    failureMessage);
                _oneClickFindingByOperationKey.Clear();
                _sessionHiddenFindingKeys.Clear();
                RequestFindingRefresh(false);
                LogPerfOperation("OnSaveCompleted.failure", uiStopwatch.ElapsedMilliseconds);
                return;
            }

            // On success, a missing result becomes an empty one and null operations are dropped,
            // so the loops below never see nulls.
            var result = execution.Result ?? new TmCleanerTmWriteResult();
            var operations = execution.Operations == null
                ? new List<TmCleanerPendingChange>()
                : execution.Operations.Where(x => x != null).ToList();
            var changedBy = execution.ChangedBy ?? string.Empty;

            // A skipped item sends its operation back to pending even if the same key also appears
            // among the saved or deleted entries.
            var skippedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var skipped in result.SkippedItems ?? new List<TmCleanerSkippedItem>())
            {
                skippedKeys.Add(BuildOperationKey(skipped.TuId, skipped.TuGuid, skipped.Action));
            }

            // Token sets hold normalized "id|guid" pairs and key sets hold trimmed operation keys.
            // IsOperationWriteSuccessful accepts a match in either set.
            var saveTokens = BuildTokenSet(result.SavedTuIds);
            var deleteTokens = BuildTokenSet(result.DeletedTuIds);
            var savedOperationKeys = BuildKeySet(result.SavedOperationKeys);
            var deletedOperationKeys = BuildKeySet(result.DeletedOperationKeys);
            var writtenOperationKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var successfulCount = 0;
            var originalOperationKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var op in operations)
            {
                originalOperationKeys.Add(BuildOperationKey(op.TuId, op.TuGuid, op.Action));
            }

            // Rebuilds the pending list by taking a snapshot, clearing the list, and re-adding
            // only entries that were not part of this batch, with their findings made visible
            // again. The snapshot must be taken before ClearPending. Batch operations are re-added
            // in the loop below only if their write is not confirmed.
            var pendingBeforeWriteback = EnsurePendingService().ListPending().Where(x => x != null).ToList();
            EnsurePendingService().ClearPending();
            foreach (var pending in pendingBeforeWriteback)
            {
                var pendingKey = BuildOperationKey(pending.TuId, pending.TuGuid, pending.Action);
                if (!originalOperationKeys.Contains(pendingKey))
                {
                    EnsurePendingService().AddPending(pending);
                    RestoreCurrentSessionFindingsForPending(pending);
                }
            }

            foreach (var op in operations)
            {
                var operationKey = BuildOperationKey(op.TuId, op.TuGuid, op.Action);
                // Read before the branches below, because both branches remove the key from the
                // one-click map.
                var wasOneClickOperation = _oneClickFindingByOperationKey.ContainsKey(operationKey);
                if (skippedKeys.Contains(operationKey) || !IsOperationWriteSuccessful(op, saveTokens, deleteTokens, savedOperationKeys, deletedOperationKeys))
                {
                    EnsurePendingService().AddPending(op);
                    RestoreCurrentSessionFindingsForPending(op);
                    if (wasOneClickOperation)
                    {
                        _monitorConsole.AppendLog("一键应用写回失败：TU " + (op.TuId ?? string.Empty) + " 保留在列表中。");
                        _oneClickFindingByOperationKey.Remove(operationKey);
                    }
                    else
                    {
                        _monitorConsole.AppendLog("写回未确认成功：TU " + (op.TuId ?? string.Empty) + " 已保留在保存清单中。");
                    }
                    continue;
                }

                // Only confirmed writes reach this point. Each gets a revision entry attributed to
                // changedBy and is counted in writtenOperationKeys.
                SuppressNativeRevisionCaptureForWriteback(op);
                AppendRevision(op, changedBy);
                writtenOperationKeys.Add(operationKey);
                // A delete closes every open finding for its TU. A one-click operation first
                // closes its own recorded finding, then any open findings matching the change.
                // Other operations close only the matching findings. successfulCount adds up the
                // findings closed.
                if (op.Action == TmCleanerPendingAction.Delete)
                {
                    successfulCount += CloseOpenFindingsForTu(op.TuId, op.TuGuid);
                }
                else if (wasOneClickOperation)
                {
                    if (CloseFindingByOperationKey(operationKey, op))
                    {
                        successfulCount++;
                        _monitorConsole.AppendLog("一键应用写回成功：TU " + (op.TuId ?? string.Empty) + "，该卡片已自动隐藏。");
                    }
                    successfulCount += CloseCurrentSessionFindingsForPending(op);
                }
                else
                {
                    successfulCount += CloseCurrentSessionFindingsForPending(op);
                }
                if (wasOneClickOperation)
                {
                    _oneClickFindingByOperationKey.Remove(operationKey);
                }
            }

            // Lists are refreshed only after the pending service has been rebuilt, so they show
            // the requeued operations.
            var refreshPendingSw = Stopwatch.StartNew();
            RefreshPendingList();
            RefreshRevisionList();
            RequestFindingRefresh(false);
            LogPerfOperation("OnSaveCompleted.refresh", refreshPendingSw.ElapsedMilliseconds);

            // Workspace state is flushed only when the lifecycle-guard flag is set, and any
            // failure there is ignored.
            if (_featureFlags.EnableLifecycleGuards)
            {
                try
                {
                    var workspaceStateService = _workspaceStateService;
                    if (workspaceStateService != null)
                    {
                        workspaceStateService.Flush();
                    }
                }
                catch
                {
                }
            }

            // Passes the number of confirmed writes, so nothing is logged when every operation was
            // requeued.
            KeepNativeTmViewUnchangedAfterWriteback(writtenOperationKeys.Count);

            _statusLabel.Text = string.IsNullOrWhiteSpace(result.Message) ? "已保存到 TM。" : result.Message;
            if (result.SkippedCount > 0)
            {
                _monitorConsole.AppendLog("保存提醒：本次有 " + result.SkippedCount.ToString(CultureInfo.InvariantCulture) + " 条跳过，请检查原因。");
            }

            // The report path prefers the execution's TmPath and falls back to the context's path,
            // then to an empty string.
            var reportTmPath = execution.TmPath ?? (_context == null ? string.Empty : (_context.TmPath ?? string.Empty));
            SaveWritebackReport(
                reportTmPath,
                changedBy,
                operations,
                result,
                true,
                string.Empty);
            LogPerfOperation("OnSaveCompleted.total", uiStopwatch.ElapsedMilliseconds);
        }

        /// <summary>
        /// Builds the snapshot on the calling thread, because it reads the _active* fields that the
        /// completion step later clears. The service, lock and lock service are copied into locals
        /// for the task for the same reason. If building the snapshot or getting the service
        /// throws, the catch logs the error, releases the lock and clears the state at once.
        /// </summary>
        private void SaveWritebackReport(
            string tmPath,
            string changedBy,
            IReadOnlyList<TmCleanerPendingChange> operations,
            TmCleanerTmWriteResult result,
            bool isSuccess,
            string errorMessage)
        {
            try
            {
                var report = BuildWritebackReportSnapshot(
                    tmPath,
                    changedBy,
                    operations,
                    result,
                    isSuccess,
                    errorMessage);
                var reportService = EnsureWritebackReportService();
                var lockInfo = _activeTmLock;
                var lockService = _tmLockService;
                var backupSw = Stopwatch.StartNew();

                // The report is written off the UI thread. The lock is released in finally, so it
                // is freed even when SaveReport throws.
                Task.Run(() =>
                {
                    TmCleanerWritebackReportResult reportResult = null;
                    Exception reportError = null;
                    try
                    {
                        reportResult = reportService.SaveReport(report);
                    }
                    catch (Exception ex)
                    {
                        reportError = ex;
                    }
                    finally
                    {
                        try
                        {
                            // Falls back to a new TmCleanerTmLockService when none is held, and
                            // ignores release errors so the completion step still runs.
                            if (lockInfo != null && !string.IsNullOrWhiteSpace(lockInfo.TmPath))
                            {
                                (lockService ?? new TmCleanerTmLockService()).Release(
                                    lockInfo.TmPath,
                                    lockInfo.SessionId,
                                    false);
                            }
                        }
                        catch
                        {
                        }
                    }

                    backupSw.Stop();
                    TryCompleteWritebackReportOnUi(reportResult, reportError, backupSw.ElapsedMilliseconds);
                });
            }
            catch (Exception ex)
            {
                _monitorConsole.AppendLog("写回报告生成失败：" + ex.Message);
                ReleaseActiveTmLock();
                _activeWritePreview = null;
                _activeWriteBackup = null;
                _activeWriteReportId = string.Empty;
            }
        }

        /// <summary>
        /// Copies the active preview, backup and report id into a report object. Without an active
        /// id, the id is local time to the second in "yyyyMMdd-HHmmss" form. IsSuccess needs both
        /// the flag and an empty error message. Preview rows and operations are copied into new
        /// lists, and null operations are dropped.
        /// </summary>
        private TmCleanerWritebackReport BuildWritebackReportSnapshot(
            string tmPath,
            string changedBy,
            IReadOnlyList<TmCleanerPendingChange> operations,
            TmCleanerTmWriteResult result,
            bool isSuccess,
            string errorMessage)
        {
            return new TmCleanerWritebackReport
            {
                ReportId = string.IsNullOrWhiteSpace(_activeWriteReportId)
                    ? DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                    : _activeWriteReportId,
                TmPath = tmPath ?? string.Empty,
                ChangedBy = changedBy ?? string.Empty,
                BackupFilePath = _activeWriteBackup == null ? string.Empty : (_activeWriteBackup.BackupFilePath ?? string.Empty),
                BackupManifestPath = _activeWriteBackup == null ? string.Empty : (_activeWriteBackup.ManifestPath ?? string.Empty),
                BackupMode = _activeWriteBackup == null ? string.Empty : (_activeWriteBackup.BackupMode ?? string.Empty),
                HasFullBackup = _activeWriteBackup != null && _activeWriteBackup.IsFullBackup,
                BackupWarning = _activeWriteBackup == null ? string.Empty : (_activeWriteBackup.WarningMessage ?? string.Empty),
                IsSuccess = isSuccess && string.IsNullOrWhiteSpace(errorMessage),
                ErrorMessage = errorMessage ?? string.Empty,
                PreviewRows = _activeWritePreview != null && _activeWritePreview.Rows != null
                    ? _activeWritePreview.Rows.ToList()
                    : new List<TmCleanerWritePreviewRow>(),
                Operations = operations == null
                    ? new List<TmCleanerPendingChange>()
                    : operations.Where(x => x != null).ToList(),
                Result = result ?? new TmCleanerTmWriteResult(),
                CreatedAtUtc = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Called from the background task. It posts to the UI thread, logs one of three outcomes
        /// (exception, success with paths, or failure message), then clears the lock reference and
        /// the active write state in finally. If the control is disposed or has no handle, it
        /// returns without posting. If BeginInvoke throws, the catch clears the same fields
        /// directly.
        /// </summary>
        private void TryCompleteWritebackReportOnUi(
            TmCleanerWritebackReportResult reportResult,
            Exception failure,
            long elapsedMilliseconds)
        {
            try
            {
                if (IsDisposed || !IsHandleCreated)
                {
                    return;
                }

                BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (IsDisposed)
                        {
                            return;
                        }

                        if (failure != null)
                        {
                            _monitorConsole.AppendLog("写回报告生成失败：" + failure.Message);
                        }
                        else if (reportResult != null && reportResult.Success)
                        {
                            _monitorConsole.AppendLog("写回报告已生成：JSON=" + reportResult.JsonPath + "；XLSX=" + reportResult.XlsxPath);
                            // Appends the XLSX path to the status text already set by
                            // OnSaveCompleted.
                            _statusLabel.Text = (_statusLabel.Text ?? string.Empty) + " 写回报告：" + reportResult.XlsxPath;
                        }
                        else
                        {
                            _monitorConsole.AppendLog("写回报告生成失败：" + (reportResult == null ? "Unknown error." : reportResult.ErrorMessage));
                        }

                        LogPerfOperation("SaveWritebackReport.background", elapsedMilliseconds);
                    }
                    finally
                    {
                        _activeTmLock = null;
                        _activeWritePreview = null;
                        _activeWriteBackup = null;
                        _activeWriteReportId = string.Empty;
                    }
                }));
            }
            catch
            {
                _activeTmLock = null;
                _activeWritePreview = null;
                _activeWriteBackup = null;
                _activeWriteReportId = string.Empty;
            }
        }

        /// <summary>
        /// Releases the held TM lock when it has a path. The field is set to null in every case,
        /// and release errors are ignored.
        /// </summary>
        private void ReleaseActiveTmLock()
        {
            if (_activeTmLock == null || string.IsNullOrWhiteSpace(_activeTmLock.TmPath))
            {
                _activeTmLock = null;
                return;
            }

            try
            {
                EnsureTmLockService().Release(_activeTmLock.TmPath, _activeTmLock.SessionId, false);
            }
            catch
            {
            }
            finally
            {
                _activeTmLock = null;
            }
        }

        /// <summary>
        /// Normalizes each token and drops any that fail NormalizeTokenKey. A null sequence gives
        /// an empty set.
        /// </summary>
        private static HashSet<string> BuildTokenSet(IEnumerable<string> tokens)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (tokens == null)
            {
                return result;
            }

            foreach (var token in tokens)
            {
                var normalized = NormalizeTokenKey(token);
                if (!string.IsNullOrWhiteSpace(normalized))
                {
                    result.Add(normalized);
                }
            }

            return result;
        }

        /// <summary>
        /// Only trims and drops blank keys. A key must therefore equal BuildOperationKey output
        /// apart from case and outer whitespace to match.
        /// </summary>
        private static HashSet<string> BuildKeySet(IEnumerable<string> keys)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (keys == null)
            {
                return result;
            }

            foreach (var key in keys)
            {
                if (!string.IsNullOrWhiteSpace(key))
                {
                    result.Add(key.Trim());
                }
            }

            return result;
        }

        /// <summary>
        /// When the operation has no valid token (TuId not a positive integer, or GUID invalid or
        /// empty), only its operation key can confirm it. Otherwise either the key or the token
        /// confirms it. Deletes check the deleted sets and every other action checks the saved
        /// sets. For example, an update with TuId "42" and a valid GUID is confirmed by its key in
        /// savedOperationKeys or by "42|guid" in savedTokens.
        /// </summary>
        private static bool IsOperationWriteSuccessful(
            TmCleanerPendingChange operation,
            HashSet<string> savedTokens,
            HashSet<string> deletedTokens,
            HashSet<string> savedOperationKeys,
            HashSet<string> deletedOperationKeys)
        {
            if (operation == null)
            {
                return false;
            }

            var operationKey = BuildOperationKey(operation.TuId, operation.TuGuid, operation.Action);
            var token = BuildOperationTokenKey(operation);
            if (string.IsNullOrWhiteSpace(token))
            {
                return operation.Action == TmCleanerPendingAction.Delete
                    ? (deletedOperationKeys != null && deletedOperationKeys.Contains(operationKey))
                    : (savedOperationKeys != null && savedOperationKeys.Contains(operationKey));
            }

            if (operation.Action == TmCleanerPendingAction.Delete)
            {
                return (deletedOperationKeys != null && deletedOperationKeys.Contains(operationKey))
                    || (deletedTokens != null && deletedTokens.Contains(token));
            }

            return (savedOperationKeys != null && savedOperationKeys.Contains(operationKey))
                || (savedTokens != null && savedTokens.Contains(token));
        }

        /// <summary>
        /// Joins TuId and TuGuid with '|' before normalizing, so a null part becomes empty and the
        /// token fails validation.
        /// </summary>
        private static string BuildOperationTokenKey(TmCleanerPendingChange operation)
        {
            if (operation == null)
            {
                return string.Empty;
            }

            return NormalizeTokenKey((operation.TuId ?? string.Empty) + "|" + (operation.TuGuid ?? string.Empty));
        }

        /// <summary>
        /// Reads only the first two '|' parts and ignores any extra parts. Both parts are parsed,
        /// so " 007 | {…} " becomes "7|" followed by the GUID in lowercase hyphenated "D" form
        /// without braces. A TuId of zero or below, an unparsable value or an empty GUID gives an
        /// empty string.
        /// </summary>
        private static string NormalizeTokenKey(string token)
        {
            var parts = (token ?? string.Empty).Split('|');
            if (parts.Length < 2)
            {
                return string.Empty;
            }

            var tuId = parts[0].Trim();
            var tuGuid = parts[1].Trim();
            int parsedTuId;
            Guid parsedGuid;
            if (!int.TryParse(tuId, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedTuId)
                || parsedTuId <= 0
                || !Guid.TryParse(tuGuid, out parsedGuid)
                || parsedGuid == Guid.Empty)
            {
                return string.Empty;
            }

            return parsedTuId.ToString(CultureInfo.InvariantCulture) + "|" + parsedGuid.ToString("D");
        }

        /// <summary>
        /// Only writes a log line, and only when at least one operation was written.
        /// </summary>
        private void KeepNativeTmViewUnchangedAfterWriteback(int successfulCount)
        {
            if (successfulCount <= 0)
            {
                return;
            }

            _monitorConsole.AppendLog("写回完成：已刷新插件列表；未自动触发 Studio 查询句段/筛选。");
        }

        /// <summary>
        /// Takes the finding key from the one-click map or, failing that, from the operation's
        /// Reason. It looks in the open-finding cache first, then asks the finding service and
        /// matches the key case-insensitively. A found finding is closed, stored as manually
        /// resolved, updated in the cache and unhidden. Returns false when there is no key or no
        /// finding.
        /// </summary>
        private bool CloseFindingByOperationKey(string operationKey, TmCleanerPendingChange operation)
        {
            string findingKey;
            if (!_oneClickFindingByOperationKey.TryGetValue(operationKey, out findingKey))
            {
                findingKey = ExtractFindingKeyFromPendingReason(operation == null ? string.Empty : operation.Reason);
            }

            if (string.IsNullOrWhiteSpace(findingKey))
            {
                return false;
            }

            var finding = TryFindOpenFindingInCacheByKey(findingKey)
                ?? EnsureFindingService().ListFindingsByKeys(new[] { findingKey })
                .FirstOrDefault(x => x != null && string.Equals(x.FindingKey, findingKey, StringComparison.OrdinalIgnoreCase));
            if (finding == null)
            {
                return false;
            }

            finding.Status = TmCleanerFindingStatus.Closed;
            UpsertManuallyResolvedFindings(new[] { finding });
            UpdateOpenFindingCache(new[] { finding });
            _sessionHiddenFindingKeys.Remove(finding.FindingKey ?? string.Empty);
            return true;
        }

        /// <summary>
        /// Returns 0 when the TU key built from the id alone is blank. A finding closes if its
        /// id-only key matches or its full id-and-GUID key matches, so a finding with the same id
        /// and a different GUID still closes. Returns the number closed, and stores them only when
        /// there are any.
        /// </summary>
        private int CloseOpenFindingsForTu(string tuId, string tuGuid)
        {
            var tuKey = BuildTuKey(tuId, tuGuid);
            var rawTuKey = BuildTuKey(tuId, string.Empty);
            if (string.IsNullOrWhiteSpace(rawTuKey))
            {
                return 0;
            }

            var changed = new List<TmCleanerFinding>();
            foreach (var finding in EnsureFindingService().ListFindingsByTu(tuId, tuGuid, TmCleanerFindingStatus.Open))
            {
                if (finding == null)
                {
                    continue;
                }

                var findingTuKey = BuildTuKey(finding.TuId, finding.TuGuid);
                if (!string.Equals(BuildTuKey(finding.TuId, string.Empty), rawTuKey, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(findingTuKey, tuKey, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                finding.Status = TmCleanerFindingStatus.Closed;
                changed.Add(finding);
            }

            if (changed.Count > 0)
            {
                UpsertManuallyResolvedFindings(changed);
                UpdateOpenFindingCache(changed);
                foreach (var finding in changed)
                {
                    _sessionHiddenFindingKeys.Remove(finding.FindingKey ?? string.Empty);
                }
            }

            return changed.Count;
        }

        /// <summary>
        /// Drops the finding's locate-cache entry and hides it for this session by key. Null
        /// findings and blank keys change nothing in the hidden set.
        /// </summary>
        private void HideFindingForCurrentSession(TmCleanerFinding finding)
        {
            if (finding == null)
            {
                return;
            }

            ForgetLocateCacheForFinding(finding);
            var findingKey = finding.FindingKey ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(findingKey))
            {
                _sessionHiddenFindingKeys.Add(findingKey);
            }
        }

        /// <summary>
        /// Hides every open finding that matches the pending change and clears locate-cache entries
        /// for the change and for each finding. RestoreCurrentSessionFindingsForPending undoes only
        /// the hiding.
        /// </summary>
        private void HideCurrentSessionFindingsForPending(TmCleanerPendingChange change)
        {
            ForgetLocateCacheForPending(change);
            foreach (var finding in ListOpenFindingsMatchingPending(change))
            {
                ForgetLocateCacheForFinding(finding);
                var findingKey = finding.FindingKey ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(findingKey))
                {
                    _sessionHiddenFindingKeys.Add(findingKey);
                }
            }
        }

        /// <summary>
        /// Removes matching open findings from the session-hidden set, leaving their status and the
        /// locate cache unchanged.
        /// </summary>
        private void RestoreCurrentSessionFindingsForPending(TmCleanerPendingChange change)
        {
            foreach (var finding in ListOpenFindingsMatchingPending(change))
            {
                var findingKey = finding.FindingKey ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(findingKey))
                {
                    _sessionHiddenFindingKeys.Remove(findingKey);
                }
            }
        }

        /// <summary>
        /// Closes every open finding that matches the change and unhides it. Changes are stored and
        /// cached only when at least one finding closed. The count returned is what OnSaveCompleted
        /// adds to successfulCount.
        /// </summary>
        private int CloseCurrentSessionFindingsForPending(TmCleanerPendingChange change)
        {
            var changed = new List<TmCleanerFinding>();
            foreach (var finding in ListOpenFindingsMatchingPending(change))
            {
                finding.Status = TmCleanerFindingStatus.Closed;
                changed.Add(finding);
                var findingKey = finding.FindingKey ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(findingKey))
                {
                    _sessionHiddenFindingKeys.Remove(findingKey);
                }
            }

            if (changed.Count > 0)
            {
                UpsertManuallyResolvedFindings(changed);
                UpdateOpenFindingCache(changed);
            }

            return changed.Count;
        }
    }
}
