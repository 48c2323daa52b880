/*
 * Keeps the findings shown by this Trados Studio view in step with manual actions, AI reviews and
 * background tasks. Manual resolutions are recorded under _findingBackgroundUpsertSyncRoot, which
 * also guards the background upsert buffer, and are then persisted through a deferred mutation.
 * When an AI review of rule-precheck (Local QA) results comes back, it is matched to open
 * findings, those findings are updated, and the list box is patched without a full reload.
 * Task-coordinator events are marshalled to the UI thread and drive button state, the end of a
 * review and a throttled refresh timer.
 */
using Sdl.Desktop.IntegrationApi;
using Sdl.Desktop.IntegrationApi.Interfaces;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.TranslationStudioAutomation.IntegrationApi;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Application;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;
using Trados = Sdl.LanguagePlatform.TranslationMemoryApi;
using Action = System.Action;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    public sealed partial class TmCleanerTmViewPartControl : UserControl, IUIControl, IDisposable
    {
        /// <summary>
        /// Skips null entries and passes each through CloneFindingForUi. A null or all-null input
        /// returns before any cache, key or queue is touched. The locate cache is cleared for each
        /// finding before the deferred write is queued.
        /// </summary>
        private void QueueResolvedFindingsForPersistence(IReadOnlyList<TmCleanerFinding> findings)
        {
            var resolvedFindings = findings == null
                ? new List<TmCleanerFinding>()
                : findings
                    .Where(x => x != null)
                    .Select(CloneFindingForUi)
                    .ToList();
            if (resolvedFindings.Count == 0)
            {
                return;
            }

            foreach (var finding in resolvedFindings)
            {
                ForgetLocateCacheForFinding(finding);
            }

            // Recording the keys and pruning the background buffer happen in one lock, so no
            // buffered upsert for a resolved key can be taken out between the two steps.
            lock (_findingBackgroundUpsertSyncRoot)
            {
                RememberManuallyResolvedFindingsNoLock(resolvedFindings);
            }

            // The service write runs later through the deferred-mutation queue, not on this call,
            // so callers see only the in-memory effects right away.
            QueueDeferredMutation(new DeferredMutation("resolved findings", () =>
            {
                EnsureFindingService().UpsertFindings(resolvedFindings);
            }));
        }

        /// <summary>
        /// The caller must already hold _findingBackgroundUpsertSyncRoot. Null findings and blank
        /// keys are dropped, so an input with no usable key changes nothing.
        /// </summary>
        private void RememberManuallyResolvedFindingsNoLock(IEnumerable<TmCleanerFinding> findings)
        {
            var resolvedKeys = (findings ?? Enumerable.Empty<TmCleanerFinding>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.FindingKey))
                .Select(x => x.FindingKey)
                .ToList();
            if (resolvedKeys.Count == 0)
            {
                return;
            }

            // Keys that differ only in case are collapsed here, and the buffer match below ignores
            // case as well.
            var keySet = new HashSet<string>(resolvedKeys, StringComparer.OrdinalIgnoreCase);
            foreach (var key in keySet)
            {
                _manuallyResolvedFindingKeys.Add(key);
            }

            // Drops any buffered background upsert for a key that was just resolved by hand, so
            // the pending upsert is never written after the manual result. A buffered finding with
            // a null key is matched as empty, which is never in the set.
            _findingBackgroundUpsertBuffer.RemoveAll(x => x != null && keySet.Contains(x.FindingKey ?? string.Empty));
        }

        /// <summary>
        /// Undoes the resolved-key record for one finding; a null finding or a blank key is
        /// ignored.
        /// </summary>
        private void ForgetManuallyResolvedFinding(TmCleanerFinding finding)
        {
            var key = finding == null ? string.Empty : finding.FindingKey ?? string.Empty;
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            lock (_findingBackgroundUpsertSyncRoot)
            {
                _manuallyResolvedFindingKeys.Remove(key);
            }
        }

        /// <summary>
        /// Waits on a pool thread for the background upsert buffer to empty and the in-progress
        /// flag to read zero, then runs afterFlush on the UI thread. The wait gives up after 30
        /// seconds, and afterFlush still runs in that case.
        /// </summary>
        private void FlushQueuedFindingBackgroundUpsertsAsync(Action afterFlush)
        {
            Task.Run(() =>
            {
                var deadline = DateTime.UtcNow.AddSeconds(30);
                while (DateTime.UtcNow < deadline)
                {
                    bool hasQueuedWork;
                    lock (_findingBackgroundUpsertSyncRoot)
                    {
                        hasQueuedWork = _findingBackgroundUpsertBuffer.Count > 0;
                    }

                    // CompareExchange with equal value and comparand only reads the flag
                    // atomically; it never changes it.
                    if (!hasQueuedWork && Interlocked.CompareExchange(ref _findingBackgroundUpsertInProgress, 0, 0) == 0)
                    {
                        break;
                    }

                    Thread.Sleep(50);
                }

                // IsDisposed is checked here and again inside the posted delegate, because the
                // control can be disposed while the delegate waits in the message queue.
                if (afterFlush == null || IsDisposed)
                {
                    return;
                }

                BeginInvoke(new Action(() =>
                {
                    if (!IsDisposed)
                    {
                        afterFlush();
                    }
                }));
            });
        }

        /// <summary>
        /// Applies one AI review result to the matching open Local QA findings. The result is
        /// (false,false) when the input is not a LocalQAReview finding, (true,false) when nothing
        /// matches, and (true,true) once the matches have been updated and saved.
        /// </summary>
        private LocalQaReviewApplyResult HandleLocalQaReviewFinding(TmCleanerFinding reviewFinding)
        {
            if (reviewFinding == null || !string.Equals(reviewFinding.Origin ?? string.Empty, "LocalQAReview", StringComparison.OrdinalIgnoreCase))
            {
                return new LocalQaReviewApplyResult(false, false);
            }

            var matches = FindLocalQaFindingsForReviewResult(reviewFinding);
            if (matches.Count == 0)
            {
                return new LocalQaReviewApplyResult(true, false);
            }

            // Only the LocalQaConfirmed rule counts as a confirmation; any other RuleId, blank
            // included, is handled as a false positive.
            var confirmed = string.Equals(reviewFinding.RuleId ?? string.Empty, "LocalQaConfirmed", StringComparison.OrdinalIgnoreCase);
            foreach (var match in matches)
            {
                if (confirmed)
                {
                    // The in-progress AI notice is removed before the outcome message is added, so
                    // the summary does not show both at once.
                    match.AnalysisSummary = AppendReviewMessage(RemoveAiLocalQaStatusMessage(match.AnalysisSummary), L("AI 已确认该规则预筛问题需要保留，请人工复核后处理。", "AI confirmed this rule-precheck finding should remain; review it manually before action."));
                    match.Evidence = AppendReviewMessage(match.Evidence, reviewFinding.Reason);
                    if (HasUsableReviewSuggestion(reviewFinding, match))
                    {
                        match.Suggestion = reviewFinding.Suggestion ?? string.Empty;
                    }

                    match.ReviewStatus = TmCleanerReviewStatus.Reviewed;
                    match.ReviewerId = ResolveWriteUserId();
                    match.ReviewedAtUtc = DateTime.UtcNow;
                }
                else
                {
                    // A false positive is marked Skipped and is not only annotated, so it is no
                    // longer Open and TryAppendFindingsSilently will not add it to the list.
                    match.Status = TmCleanerFindingStatus.Skipped;
                    match.AnalysisSummary = AppendReviewMessage(
                        RemoveAiLocalQaStatusMessage(match.AnalysisSummary),
                        L("AI 确认为误报，已自动忽略并写入误报学习库。", "AI marked this as a false positive; it was ignored and added to the false-positive learning store."));
                    match.Evidence = AppendReviewMessage(match.Evidence, reviewFinding.Reason);
                    match.ReviewStatus = TmCleanerReviewStatus.Reviewed;
                    match.ReviewerId = ResolveWriteUserId();
                    match.ReviewedAtUtc = DateTime.UtcNow;

                    // Recording in the false-positive store is best effort: an exception here is
                    // discarded and the updated findings are still saved below.
                    try
                    {
                        var cultures = ResolveLearningCultures(match);
                        EnsureFalsePositiveStore().RecordIgnoredFinding(_context != null ? _context.TmPath : string.Empty, match, cultures.SourceCulture, cultures.TargetCulture, "Generic");
                    }
                    catch
                    {
                    }
                }
            }

            // The updates are saved and the open-finding cache refreshed for confirmed and
            // false-positive matches alike. Only confirmed matches stay Open, so only they are
            // passed to the silent list update.
            EnsureFindingService().UpsertFindings(matches);
            UpdateOpenFindingCache(matches);
            _monitorConsole.AppendLog((confirmed
                ? L("AI复核规则结果：确认真错 ", "AI rule-finding review: confirmed ")
                : L("AI复核规则结果：自动忽略误报并写入学习库 ", "AI rule-finding review: auto-ignored false positives and added to learning store ")) + matches.Count.ToString(CultureInfo.InvariantCulture) + L(" 条。", " item(s)."));
            if (confirmed)
            {
                TryAppendFindingsSilently(matches);
            }
            return new LocalQaReviewApplyResult(true, true);
        }

        /// <summary>
        /// A suggestion counts only when it is non-blank after NormalizeComparable and differs from
        /// the normalized current target. For example, a suggestion that normalizes to the same
        /// text as Target returns false, and the existing suggestion is kept.
        /// </summary>
        private static bool HasUsableReviewSuggestion(TmCleanerFinding reviewFinding, TmCleanerFinding originalFinding)
        {
            if (reviewFinding == null || originalFinding == null || string.IsNullOrWhiteSpace(reviewFinding.Suggestion))
            {
                return false;
            }

            var suggested = NormalizeComparable(reviewFinding.Suggestion);
            if (string.IsNullOrWhiteSpace(suggested))
            {
                return false;
            }

            var current = NormalizeComparable(originalFinding.Target);
            return !string.Equals(suggested, current, StringComparison.Ordinal);
        }

        /// <summary>
        /// Finding keys and rule IDs are read from the rows parsed out of the review's Evidence.
        /// The cache is tried first. The finding service is queried only when the cache has no
        /// match and at least one key was parsed. Without keys the cached result, which may be
        /// empty, is returned.
        /// </summary>
        private List<TmCleanerFinding> FindLocalQaFindingsForReviewResult(TmCleanerFinding reviewFinding)
        {
            var rows = ParseLocalQaReviewRows(reviewFinding == null ? string.Empty : reviewFinding.Evidence);
            var keys = new HashSet<string>(rows.Select(x => x.FindingKey).Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase);
            var rules = new HashSet<string>(rows.Select(x => x.RuleId).Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase);
            var tuId = reviewFinding == null ? string.Empty : reviewFinding.TuId ?? string.Empty;
            var tuGuid = reviewFinding == null ? string.Empty : reviewFinding.TuGuid ?? string.Empty;

            var cached = FindCachedLocalQaFindingsForReview(keys, rules, tuId, tuGuid);
            if (cached.Count > 0 || keys.Count == 0)
            {
                return cached;
            }

            // Unlike the cache search, this lookup ignores rule IDs and needs an exact key match.
            // A blank TuGuid on either side still counts as a match.
            return EnsureFindingService()
                .ListFindingsByKeys(keys)
                .Where(x => x != null && x.Status == TmCleanerFindingStatus.Open)
                .Where(x => string.Equals(x.Origin ?? string.Empty, "LocalQA", StringComparison.OrdinalIgnoreCase))
                .Where(x => string.Equals(x.TuId ?? string.Empty, tuId, StringComparison.OrdinalIgnoreCase))
                .Where(x => string.IsNullOrWhiteSpace(tuGuid) || string.IsNullOrWhiteSpace(x.TuGuid) || string.Equals(x.TuGuid ?? string.Empty, tuGuid, StringComparison.OrdinalIgnoreCase))
                .Where(x => keys.Contains(x.FindingKey ?? string.Empty))
                .ToList();
        }

        /// <summary>
        /// The cache is copied under _findingCacheSyncRoot and filtered after the lock is released.
        /// When keys exist, only their findings match. With no keys, findings on the same TU match
        /// by rule. For example, keys {} and rules {"R1"} match only RuleId R1, and empty keys and
        /// rules match every open Local QA finding on the TU.
        /// </summary>
        private List<TmCleanerFinding> FindCachedLocalQaFindingsForReview(HashSet<string> keys, HashSet<string> rules, string tuId, string tuGuid)
        {
            List<TmCleanerFinding> snapshot;
            lock (_findingCacheSyncRoot)
            {
                snapshot = _openFindingCache.Select(CloneFindingForUi).ToList();
            }

            return snapshot
                .Where(x => x != null && x.Status == TmCleanerFindingStatus.Open)
                .Where(x => string.Equals(x.Origin ?? string.Empty, "LocalQA", StringComparison.OrdinalIgnoreCase))
                .Where(x => string.Equals(x.TuId ?? string.Empty, tuId ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                .Where(x => string.IsNullOrWhiteSpace(tuGuid) || string.IsNullOrWhiteSpace(x.TuGuid) || string.Equals(x.TuGuid ?? string.Empty, tuGuid, StringComparison.OrdinalIgnoreCase))
                .Where(x => keys.Contains(x.FindingKey ?? string.Empty) || (keys.Count == 0 && (rules.Count == 0 || rules.Contains(x.RuleId ?? string.Empty))))
                .ToList();
        }

        /// <summary>
        /// Adds a trimmed message on a new line unless the text already contains it, ignoring case.
        /// For example, "a" plus " b " gives "a", a newline, then "b". "A b" plus "B" stays
        /// unchanged, and a blank message returns current with null turned into empty.
        /// </summary>
        private static string AppendReviewMessage(string current, string message)
        {
            var sanitized = (message ?? string.Empty).Trim();
            if (sanitized.Length == 0)
            {
                return current ?? string.Empty;
            }

            var baseline = current ?? string.Empty;
            if (baseline.IndexOf(sanitized, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return baseline;
            }

            return string.IsNullOrWhiteSpace(baseline)
                ? sanitized
                : baseline.TrimEnd() + Environment.NewLine + sanitized;
        }

        /// <summary>
        /// Removes the "AI is reviewing" notice in both its localized form from L and its fixed
        /// Chinese and English forms, so a notice written under either UI language is found.
        /// </summary>
        private string RemoveAiLocalQaStatusMessage(string value)
        {
            var cleaned = value ?? string.Empty;
            if (cleaned.Length == 0)
            {
                return string.Empty;
            }

            var candidates = new[]
            {
                L("AI 正在复核该 Local QA 结果；复核期间仍可人工采用建议、忽略误报或标记已处理。", "AI is reviewing this Local QA finding; manual review actions remain available while it runs."),
                L("AI 正在复核该规则预筛结果；复核期间仍可人工采用建议、忽略误报或标记已处理。", "AI is reviewing this rule-precheck finding; manual review actions remain available while it runs."),
                "AI 正在复核该 Local QA 结果；复核期间仍可人工采用建议、忽略误报或标记已处理。",
                "AI 正在复核该规则预筛结果；复核期间仍可人工采用建议、忽略误报或标记已处理。",
                "AI is reviewing this Local QA finding; manual review actions remain available while it runs.",
                "AI is reviewing this rule-precheck finding; manual review actions remain available while it runs."
            };

            foreach (var candidate in candidates)
            {
                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    cleaned = cleaned.Replace(candidate, string.Empty);
                }
            }

            // Each run of two or more line breaks left by the removals becomes a single newline
            // before trimming. For example, "x\n\n\ny" becomes "x", a newline, then "y".
            return System.Text.RegularExpressions.Regex.Replace(cleaned, @"(\r?\n){2,}", Environment.NewLine).Trim();
        }

        /// <summary>
        /// Called from the task coordinator on any thread. The handler posts itself to the UI
        /// thread so that OnSaveCompleted always runs there.
        /// </summary>
        private void TaskCoordinatorOnSaveCompleted(object sender, TmCleanerSaveCompletedEventArgs e)
        {
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke((Action)(() => TaskCoordinatorOnSaveCompleted(sender, e)));
                return;
            }

            OnSaveCompleted(e);
        }

        /// <summary>
        /// The same UI-thread re-entry as the save handler, then the task state is turned into
        /// status text, review completion, button state and a refresh when the task ends.
        /// </summary>
        private void TaskCoordinatorOnTaskStateChanged(object sender, TmCleanerTaskStateEventArgs e)
        {
            if (e == null || IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke((Action)(() => TaskCoordinatorOnTaskStateChanged(sender, e)));
                return;
            }

            var isLlmAuditTask = e.Kind == TmCleanerTaskKind.LlmAudit;
            var queueSuffix = e.QueuedCount > 0 ? "，后面还有 " + e.QueuedCount.ToString(CultureInfo.InvariantCulture) + " 个任务" : string.Empty;
            var status = e.IsPaused
                ? "LLM 检查已暂停：" + e.TaskName + queueSuffix
                : "任务进行中：" + e.TaskName + queueSuffix;
            // A pending-list review counts as done either when another running task follows its
            // own task or when the task ends, which the flush callback below handles. The started
            // flag stops an earlier unrelated task from ending the review too soon.
            if (_isPendingLlmReviewInProgress && e.IsRunning)
            {
                if (IsPendingReviewTaskName(e.TaskName))
                {
                    _pendingLlmReviewTaskStarted = true;
                }
                else if (_pendingLlmReviewTaskStarted)
                {
                    CompletePendingLlmReview();
                }
            }

            if (_isLocalQaLlmReviewInProgress && e.IsRunning)
            {
                if (IsLocalQaReviewTaskName(e.TaskName))
                {
                    _localQaLlmReviewTaskStarted = true;
                }
                else if (_localQaLlmReviewTaskStarted)
                {
                    CompleteLocalQaLlmReview();
                }
            }

            var isLocalQaReviewTask = IsLocalQaReviewTaskName(e.TaskName);
            // Local QA review tasks are kept out of the LLM-audit busy state, so manual actions on
            // findings stay possible while they run.
            SetLlmAuditInProgress(e.IsRunning && isLlmAuditTask && !isLocalQaReviewTask, e.IsRunning ? status : "任务已结束。", e.IsPaused);
            if (e.IsRunning && isLocalQaReviewTask)
            {
                _reviewLocalQaWithLlmButton.Enabled = false;
                _cancelTaskButton.Enabled = true;
                _statusLabel.Text = L("AI 正在复核规则预筛结果；可继续人工采用建议、忽略误报或标记已处理。", "AI is reviewing rule-precheck findings; manual actions remain available.");
            }

            // This final assignment sets the cancel button from IsRunning whatever the branch
            // above did.
            _cancelTaskButton.Enabled = e.IsRunning;

            // When a task ends, review completion and the refresh wait until the background
            // upserts have drained, so the refresh reads the saved state. The workspace state
            // flush runs separately on a pool thread, and any failure there is discarded.
            if (!e.IsRunning)
            {
                FlushQueuedFindingBackgroundUpsertsAsync(() =>
                {
                    CompletePendingLlmReview();
                    CompleteLocalQaLlmReview();
                    RequestFindingRefresh();
                });
                Task.Run(() =>
                {
                    try { _workspaceStateService?.Flush(); } catch { }
                });
            }
        }

        /// <summary>
        /// A task counts as a pending-list review when its name contains the fixed marker text,
        /// ignoring case.
        /// </summary>
        private static bool IsPendingReviewTaskName(string taskName)
        {
            return (taskName ?? string.Empty).IndexOf("保存清单复查", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Matches any of several Chinese and English name fragments, so each naming of the Local
        /// QA review task is recognised.
        /// </summary>
        private static bool IsLocalQaReviewTaskName(string taskName)
        {
            var name = taskName ?? string.Empty;
            return name.IndexOf("AI确认Local QA", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("AI复核本地QA", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("LLM复核本地QA", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("AI复核规则结果", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("AI Review Rule Findings", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Collapses repeated requests into one timer run. While _findingRefreshScheduled is
        /// already 1, a call changes nothing unless immediate is true, in which case the timer
        /// restarts at 250 ms.
        /// </summary>
        private void RequestFindingRefresh(bool immediate = false)
        {
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke((Action)(() => RequestFindingRefresh(immediate)));
                return;
            }

            if (Interlocked.Exchange(ref _findingRefreshScheduled, 1) != 0)
            {
                if (immediate)
                {
                    _findingRefreshTimer.Interval = 250;
                    _findingRefreshTimer.Stop();
                    _findingRefreshTimer.Start();
                }

                return;
            }

            var busy = _taskCoordinator != null && _taskCoordinator.IsBusy;
            // A delay of 250 ms is used when immediate is set or the coordinator is idle.
            // Otherwise the configured interval applies, which delays reloads while a task runs.
            _findingRefreshTimer.Interval = immediate || !busy ? 250 : ResolveFindingsRefreshIntervalMilliseconds();
            _findingRefreshTimer.Stop();
            _findingRefreshTimer.Start();
        }

        /// <summary>
        /// The configured seconds are clamped to 1–600 and turned into milliseconds. For example, 0
        /// gives 1000, 900 gives 600000 and 10 gives 10000. If the config fails to load or
        /// normalize, 5000 is returned.
        /// </summary>
        private int ResolveFindingsRefreshIntervalMilliseconds()
        {
            try
            {
                var config = EnsureApiConfigService().Load();
                config.Normalize();
                return Math.Max(1, Math.Min(600, config.FindingsRefreshIntervalSeconds)) * 1000;
            }
            catch
            {
                return 5000;
            }
        }

        /// <summary>
        /// Returns true if any single append reported a change. The call is placed before the || so
        /// that every finding is processed even after changed turns true.
        /// </summary>
        private bool TryAppendFindingsSilently(IReadOnlyList<TmCleanerFinding> findings)
        {
            if (findings == null || findings.Count == 0)
            {
                return false;
            }

            var changed = false;
            foreach (var finding in findings)
            {
                changed = TryAppendFindingSilently(finding) || changed;
            }

            return changed;
        }

        /// <summary>
        /// Updates one row in place instead of reloading the list. The result is false for a null
        /// or non-Open finding and when the visible-row cap stops an insert. It is true otherwise,
        /// including for a new finding that fails the filters and is not added.
        /// </summary>
        private bool TryAppendFindingSilently(TmCleanerFinding finding)
        {
            if (finding == null || finding.Status != TmCleanerFindingStatus.Open)
            {
                return false;
            }

            var existingIndex = FindFindingListIndex(finding.FindingKey);
            if (existingIndex >= 0)
            {
                // An existing row that no longer passes the filters is removed, and the detail
                // preview is updated because that row may have been the one shown.
                if (!FindingPassesCurrentFilters(finding))
                {
                    _findingList.Items.RemoveAt(existingIndex);
                    UpdateFindingDetailPreview();
                    return true;
                }

                _findingList.Items[existingIndex] = new TmCleanerFindingListItem(existingIndex + 1, finding, TranslateRuntimeText);
                return true;
            }

            if (!FindingPassesCurrentFilters(finding))
            {
                return true;
            }

            // The cap is at least 300 rows and higher if _findingListVisibleLimit is larger; once
            // it is reached, new findings wait for a full refresh.
            if (CountVisibleFindingItems() >= Math.Max(300, _findingListVisibleLimit))
            {
                return false;
            }

            _findingList.BeginUpdate();
            try
            {
                var insertIndex = _findingList.Items.Count;
                // A trailing load-more or status row must stay last, so the new row goes just
                // above it.
                if (insertIndex > 0 && (_findingList.Items[insertIndex - 1] is TmCleanerFindingLoadMoreItem || _findingList.Items[insertIndex - 1] is TmCleanerFindingListStatusItem))
                {
                    insertIndex--;
                }

                _findingList.Items.Insert(insertIndex, new TmCleanerFindingListItem(CountVisibleFindingItems() + 1, finding, TranslateRuntimeText));
            }
            finally
            {
                _findingList.EndUpdate();
            }

            return true;
        }

        /// <summary>
        /// Only real finding rows are counted; load-more and status rows are left out. These counts
        /// set both the cap and the number shown for a new row.
        /// </summary>
        private int CountVisibleFindingItems()
        {
            var count = 0;
            for (var index = 0; index < _findingList.Items.Count; index++)
            {
                if (_findingList.Items[index] is TmCleanerFindingListItem)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Runs the single finding through the same ApplyFindingFilters used for the full list, so
        /// the silent update and a full reload agree.
        /// </summary>
        private bool FindingPassesCurrentFilters(TmCleanerFinding finding)
        {
            return ApplyFindingFilters(new List<TmCleanerFinding> { finding }).Count > 0;
        }

        private bool FindingListContains(string findingKey)
        {
            return FindFindingListIndex(findingKey) >= 0;
        }

        /// <summary>
        /// A linear scan that ignores case; a blank key gives -1 without scanning.
        /// </summary>
        private int FindFindingListIndex(string findingKey)
        {
            if (string.IsNullOrWhiteSpace(findingKey))
            {
                return -1;
            }

            for (var index = 0; index < _findingList.Items.Count; index++)
            {
                var item = _findingList.Items[index] as TmCleanerFindingListItem;
                if (item != null && item.Finding != null && string.Equals(item.Finding.FindingKey ?? string.Empty, findingKey, StringComparison.OrdinalIgnoreCase))
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Rebuilds _context from the Translation Memories view controller and then switches
        /// workspace for its TM path. Any exception is discarded; if BuildContextSnapshot throws,
        /// the previous _context stays in place.
        /// </summary>
        private void RefreshContextSnapshot(bool includeVisibleRows)
        {
            try
            {
                var controller = SdlTradosStudio.Application.GetController<TranslationMemoriesViewController>();
                _context = BuildContextSnapshot(controller, includeVisibleRows);
                SwitchWorkspaceIfNeeded(_context.TmPath);
            }
            catch
            {
            }
        }
    }
}
