/*
 * Drives the findings list and its source/target preview panes. Each selection change increments
 * `_findingDetailResolveRequestId` and shows the finding's cached Source/Target as plain text at
 * once. A debounced native-display timer then resolves the real translation unit, first from a
 * loaded TU or a saved snapshot, otherwise on a background task that reads the TM file. Any result
 * is applied only while its request id is still current and the same finding is still selected.
 * Auto-locate is debounced through `_autoLocateTimer` and cancelled by incrementing
 * `_findingToTmLocateRequestId`, while `_isSyncingFindingSelection` marks programmatic selection
 * so the change handler only redraws the preview.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sdl.LanguagePlatform.TranslationMemory;
using Action = System.Action;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Application;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    public sealed partial class TmCleanerTmViewPartControl : UserControl, Sdl.Desktop.IntegrationApi.Interfaces.IUIControl
    {
        #region Cancel pending locate
        /// <summary>
        /// Incrementing the locate request id makes any locate already started for an older
        /// selection see itself as stale. Clearing `_isLocatingFinding` lets
        /// `ScheduleAutoLocateSelectedFinding` run again.
        /// </summary>
        private void CancelPendingLocate()
        {
            _autoLocateTimer.Stop();
            Interlocked.Increment(ref _findingToTmLocateRequestId);
            _isLocatingFinding = false;
        }

        /// <summary>
        /// Debounces auto-locate. It does nothing during programmatic selection, an active locate,
        /// a save or a busy task coordinator, or when the auto-locate checkbox is absent or
        /// unchecked.
        /// </summary>
        private void ScheduleAutoLocateSelectedFinding()
        {
            if (_isSyncingFindingSelection
                || _isLocatingFinding
                || _isSaveInProgress
                || _taskCoordinator != null && _taskCoordinator.IsBusy
                || _autoLocateEnabledBox == null
                || !_autoLocateEnabledBox.Checked)
            {
                return;
            }

            // Auto-locate needs exactly one selected row, so a multi-selection such as one made
            // with Ctrl+A, or an empty selection, never schedules it.
            if (_findingList.SelectedItems.Count != 1)
            {
                return;
            }

            // Stopping before starting restarts the interval, so rapid selection changes collapse
            // into a single tick after the last one.
            _autoLocateTimer.Stop();
            _autoLocateTimer.Start();
        }
        #endregion

        #region Finding list navigation

        /// <summary>
        /// Runs `CompleteOpenFindingsSnapshot` on the thread pool. Calls made while a load is
        /// running return at once rather than queuing a second load.
        /// </summary>
        private void StartOpenFindingCacheCompletionAsync()
        {
            if (IsDisposed)
            {
                return;
            }

            // `Exchange` returns the previous value, so a non-zero result means another load
            // already owns the flag.
            if (Interlocked.Exchange(ref _findingCacheLoadInProgress, 1) != 0)
            {
                return;
            }

            Task.Run(() =>
            {
                // The exception is captured here and reported on the UI thread, not rethrown on
                // the pool thread.
                Exception failure = null;
                try
                {
                    CompleteOpenFindingsSnapshot();
                }
                catch (Exception ex)
                {
                    failure = ex;
                }

                // Once disposed, `BeginInvoke` has no live control to post to, so the flag is
                // released here and nothing is reported.
                if (IsDisposed)
                {
                    Interlocked.Exchange(ref _findingCacheLoadInProgress, 0);
                    return;
                }

                BeginInvoke((Action)(() =>
                {
                    // The flag is released before reporting or refreshing, so a later request can
                    // start a new load.
                    Interlocked.Exchange(ref _findingCacheLoadInProgress, 0);
                    if (failure != null)
                    {
                        _statusLabel.Text = L("后台补齐问题列表失败：", "Background findings catch-up failed: ") + failure.Message;
                        return;
                    }

                    // On success, a refresh is requested so the list reflects the completed
                    // snapshot.
                    RequestFindingRefresh(false);
                }));
            });
        }

        /// <summary>
        /// Out-of-range indexes are ignored. While the flag is set,
        /// `FindingListOnSelectedIndexChanged` only redraws the preview, skipping locate
        /// cancellation, load-more and rescheduling. `finally` clears the flag even if the setter
        /// throws.
        /// </summary>
        private void SelectFindingListIndexSilently(int index)
        {
            if (index < 0 || index >= _findingList.Items.Count)
            {
                return;
            }

            _isSyncingFindingSelection = true;
            try
            {
                _findingList.SelectedIndex = index;
            }
            finally
            {
                _isSyncingFindingSelection = false;
            }
        }

        /// <summary>
        /// With a multi-selection, ListBox reports the first selected row. The key is empty when
        /// nothing or a non-finding row is selected.
        /// </summary>
        private FindingListNavigationState CaptureFindingListNavigationState()
        {
            var item = _findingList.SelectedItem as TmCleanerFindingListItem;
            return new FindingListNavigationState
            {
                SelectedIndex = _findingList.SelectedIndex,
                TopIndex = _findingList.TopIndex,
                FindingKey = item == null || item.Finding == null
                    ? string.Empty
                    : (item.Finding.FindingKey ?? string.Empty)
            };
        }

        /// <summary>
        /// Reselects the same finding by key when it still exists, so selection follows it even if
        /// it moved. Otherwise it picks the nearest finding row to the old index; if no finding row
        /// remains, only the detail pane is reset.
        /// </summary>
        private void RestoreFindingListNavigationAfterMutation(FindingListNavigationState state)
        {
            if (state == null || _findingList.Items.Count == 0)
            {
                return;
            }

            // Scroll position is restored before selecting, so the selection can still scroll the
            // chosen row into view if it lies outside the restored window.
            RestoreFindingListTopIndex(state.TopIndex);
            int index = !string.IsNullOrWhiteSpace(state.FindingKey) ? FindFindingListIndex(state.FindingKey) : -1;
            if (index < 0)
            {
                index = FindNearestFindingListItemIndex(state.SelectedIndex);
            }

            if (index >= 0)
            {
                // The silent select skips the handler's warm-up and scheduling, so both are called
                // explicitly here. The flag is already cleared, so scheduling is not blocked.
                SelectFindingListIndexSilently(index);
                BeginWarmExactLocateCacheForFinding(GetSelectedFinding());
                ScheduleAutoLocateSelectedFinding();
            }
            else
            {
                UpdateFindingDetailPreview();
            }

            // Focus failures are ignored so the restore never throws after the selection has been
            // set.
            try
            {
                if (_findingList.CanFocus)
                {
                    _findingList.Focus();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clamps the preferred index into the list, searches forward first and then backward, and
        /// skips non-finding rows. Example: with five rows where row 4 is not a finding item, a
        /// preferred index of 9 clamps to 4. The forward search finds nothing, so row 3 is
        /// returned. The result is -1 only when no finding row exists.
        /// </summary>
        private int FindNearestFindingListItemIndex(int preferredIndex)
        {
            if (_findingList.Items.Count == 0)
            {
                return -1;
            }

            int startIndex = Math.Min(Math.Max(0, preferredIndex), _findingList.Items.Count - 1);
            for (int index = startIndex; index < _findingList.Items.Count; index++)
            {
                if (_findingList.Items[index] is TmCleanerFindingListItem)
                {
                    return index;
                }
            }

            for (int index = startIndex - 1; index >= 0; index--)
            {
                if (_findingList.Items[index] is TmCleanerFindingListItem)
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Negative indexes and empty lists are skipped. An index past the end is clamped to the
        /// last row, and failures from the setter are ignored.
        /// </summary>
        private void RestoreFindingListTopIndex(int previousTopIndex)
        {
            if (_findingList.Items.Count == 0 || previousTopIndex < 0)
            {
                return;
            }

            try
            {
                _findingList.TopIndex = Math.Min(previousTopIndex, _findingList.Items.Count - 1);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Programmatic changes only refresh the preview. Selecting the load-more row pages instead
        /// of showing it. A user selection runs the full path.
        /// </summary>
        private void FindingListOnSelectedIndexChanged(object sender, EventArgs e)
        {
            if (_isSyncingFindingSelection)
            {
                RenderSelectedFindingSnapshotPreview();
                return;
            }

            if (_findingList.SelectedItem is TmCleanerFindingLoadMoreItem)
            {
                LoadMoreFindingsFromList();
                return;
            }

            // The previous locate is cancelled first so it cannot run for a row the user has
            // already left.
            CancelPendingLocate();
            RenderSelectedFindingSnapshotPreview();
            RefreshCurrentFindingIssueFilterChoice();
            BeginWarmExactLocateCacheForFinding(GetSelectedFinding());
            ScheduleAutoLocateSelectedFinding();
        }

        #endregion

        #region Cached Source/Target for fast finding navigation

        /// <summary>
        /// Stops the debounced detail timer and increments the request id, which invalidates any
        /// pending or background native display for an earlier selection. Unlike
        /// `UpdateFindingDetailPreview`, an empty selection here also clears the source and target
        /// panes, tag hint and highlights.
        /// </summary>
        private void RenderSelectedFindingSnapshotPreview()
        {
            if (_findingList == null || IsDisposed)
            {
                return;
            }

            if (_findingDetailTimer != null)
            {
                _findingDetailTimer.Stop();
            }

            // This id is carried to the native display and compared in
            // `NativeFindingDisplayTimerOnTick` and `CanApplyNativeFindingDisplay`.
            int requestId = Interlocked.Increment(ref _findingDetailResolveRequestId);
            var item = _findingList.SelectedItem as TmCleanerFindingListItem;
            if (item == null || item.Finding == null)
            {
                CancelPendingNativeFindingDisplay();
                _findingDetailTextBox.Text = L("选择一条 Finding 后，这里会显示完整的错误分析和建议。", "Select a finding to show the full reason and suggestion.");
                SetRichTextPlain(_sourceTextBox, string.Empty);
                SetRichTextPlain(_targetTextBox, string.Empty);
                UpdateActiveTuTagHint(null, null);
                ApplyFindingHighlights(null);
                RenderFindingDiff(null, string.Empty, string.Empty);
                return;
            }

            // Built only from the finding's cached fields, with no TM access.
            _findingDetailTextBox.Text = BuildFindingDetailText(item.Finding,
                TranslateRuntimeText(item.Finding.Reason), TranslateRuntimeText(item.Finding.Suggestion), IsChineseUi());

            // Cached text appears immediately; the native projection may replace it later if it
            // resolves in time.
            ShowFindingSourceTarget(item.Finding, requestId);
            // The diff compares the current target with the suggestion, treating null as empty.
            RenderFindingDiff(item.Finding, item.Finding.Target ?? string.Empty, item.Finding.Suggestion ?? string.Empty);
        }

        /// <summary>
        /// Same flow as `RenderSelectedFindingSnapshotPreview`, except that an empty selection
        /// resets only the detail text and diff and leaves the source and target panes as they are.
        /// </summary>
        private void UpdateFindingDetailPreview()
        {
            if (_findingDetailTimer != null)
            {
                _findingDetailTimer.Stop();
            }

            int requestId = Interlocked.Increment(ref _findingDetailResolveRequestId);
            var item = _findingList.SelectedItem as TmCleanerFindingListItem;
            if (item == null || item.Finding == null)
            {
                CancelPendingNativeFindingDisplay();
                _findingDetailTextBox.Text = L("选择一条 Finding 后，这里会显示完整的错误分析和建议。", "Select a finding to show the full reason and suggestion.");
                RenderFindingDiff(null, string.Empty, string.Empty);
                return;
            }

            // Fast path: show cached finding data directly without querying TM whole-file findings list.
            _findingDetailTextBox.Text = BuildFindingDetailText(item.Finding,
                TranslateRuntimeText(item.Finding.Reason), TranslateRuntimeText(item.Finding.Suggestion), IsChineseUi());

            ShowFindingSourceTarget(item.Finding, requestId);
            RenderFindingDiff(item.Finding, item.Finding.Target ?? string.Empty, item.Finding.Suggestion ?? string.Empty);
        }

        /// <summary>
        /// Shows plain text first and clears the tag hint, since plain text carries no tags. It
        /// then schedules the native display under the same request id.
        /// </summary>
        private void ShowFindingSourceTarget(TmCleanerFinding finding, int requestId)
        {
            if (finding == null)
            {
                return;
            }

            SetRichTextPlain(_sourceTextBox, finding.Source ?? string.Empty);
            SetRichTextPlain(_targetTextBox, finding.Target ?? string.Empty);
            UpdateActiveTuTagHint(null, null);
            ApplyFindingHighlights(finding);
            ScheduleNativeFindingDisplay(finding, requestId);
        }

        /// <summary>
        /// Falls back to an immediate update when no timer exists or the control is disposed.
        /// Otherwise it invalidates the current request and drops any pending native display, so
        /// nothing from the old selection lands during the wait.
        /// </summary>
        private void ScheduleFindingDetailPreview()
        {
            if (_findingDetailTimer == null || IsDisposed)
            {
                UpdateFindingDetailPreview();
                return;
            }

            Interlocked.Increment(ref _findingDetailResolveRequestId);
            CancelPendingNativeFindingDisplay();
            _findingDetailTimer.Stop();
            _findingDetailTimer.Start();
        }

        /// <summary>
        /// Stopping makes each scheduling produce a single tick.
        /// </summary>
        private void FindingDetailTimerOnTick(object sender, EventArgs e)
        {
            _findingDetailTimer.Stop();
            UpdateFindingDetailPreview();
        }

        /// <summary>
        /// Only one pending request is kept, and a newer one replaces the older. Restarting the
        /// timer delays the TM lookup until selection settles.
        /// </summary>
        private void ScheduleNativeFindingDisplay(TmCleanerFinding finding, int requestId)
        {
            CancelPendingNativeFindingDisplay();
            if (finding == null || IsDisposed)
            {
                return;
            }

            _pendingNativeFindingDisplayRequest = new NativeFindingDisplayRequest
            {
                Finding = finding,
                RequestId = requestId
            };
            _nativeFindingDisplayTimer.Stop();
            _nativeFindingDisplayTimer.Start();
        }

        private void CancelPendingNativeFindingDisplay()
        {
            if (_nativeFindingDisplayTimer != null)
            {
                _nativeFindingDisplayTimer.Stop();
            }

            _pendingNativeFindingDisplayRequest = null;
        }

        /// <summary>
        /// Takes and clears the pending request before any check, so it runs at most once. It is
        /// dropped if a newer request id has been issued since it was scheduled.
        /// </summary>
        private void NativeFindingDisplayTimerOnTick(object sender, EventArgs e)
        {
            _nativeFindingDisplayTimer.Stop();
            NativeFindingDisplayRequest request = _pendingNativeFindingDisplayRequest;
            _pendingNativeFindingDisplayRequest = null;
            if (request == null
                || request.Finding == null
                || IsDisposed
                || request.RequestId != Volatile.Read(ref _findingDetailResolveRequestId))
            {
                return;
            }

            TmCleanerSegmentProjection sourceProjection;
            TmCleanerSegmentProjection targetProjection;
            // The fast path runs synchronously on the UI thread. Only when it fails does the TM
            // file get read in the background.
            if (TryResolveNativeFindingDisplayFast(request.Finding, out sourceProjection, out targetProjection))
            {
                // `fromBackground` is passed as true here too, so the focus and displayed-text
                // checks in `CanApplyNativeFindingDisplay` also guard the fast path.
                ApplyNativeFindingDisplayIfCurrent(request.Finding, request.RequestId,
                    sourceProjection, targetProjection, string.Empty, true);
                return;
            }

            StartNativeFindingDisplayResolveAsync(request.Finding, request.RequestId);
        }

        /// <summary>
        /// Only Ctrl+A is handled. Marking it handled and suppressed keeps the ListBox from also
        /// processing the key.
        /// </summary>
        private void FindingListOnKeyDown(object sender, KeyEventArgs e)
        {
            if (e == null || !e.Control || e.KeyCode != Keys.A)
            {
                return;
            }

            e.Handled = true;
            e.SuppressKeyPress = true;
            SelectAllFindingsFromKeyboard();
        }

        /// <summary>
        /// Cancels locate and records the request in `_selectAllFindingsAfterRefresh` before
        /// rebuilding the list, so selection can be applied to the rebuilt items.
        /// </summary>
        private void SelectAllFindingsFromKeyboard()
        {
            CancelPendingLocate();
            _selectAllFindingsAfterRefresh = true;
            RefreshFindingList();
        }

        /// <summary>
        /// The handler is detached so selecting many rows does not run preview and locate for each
        /// one. `BeginUpdate` suspends repainting. Only finding rows are selected, and the count of
        /// selected rows is returned; an empty list returns 0 after resetting the preview.
        /// </summary>
        private int SelectAllVisibleFindingItems()
        {
            if (_findingList == null || _findingList.Items.Count == 0)
            {
                UpdateFindingDetailPreview();
                return 0;
            }

            int previousTopIndex = _findingList.TopIndex;
            int selectedCount = 0;
            _findingList.SelectedIndexChanged -= FindingListOnSelectedIndexChanged;
            _findingList.BeginUpdate();
            try
            {
                _findingList.ClearSelected();
                for (int index = 0; index < _findingList.Items.Count; index++)
                {
                    if (_findingList.Items[index] is TmCleanerFindingListItem)
                    {
                        _findingList.SetSelected(index, true);
                        selectedCount++;
                    }
                }
            }
            finally
            {
                // `finally` re-attaches the handler even if selection throws, so later user
                // selections still reach it.
                _findingList.EndUpdate();
                _findingList.SelectedIndexChanged += FindingListOnSelectedIndexChanged;
            }

            RestoreFindingListTopIndex(previousTopIndex);
            // A single preview update after the batch. With many rows selected, it shows the first
            // one.
            UpdateFindingDetailPreview();
            return selectedCount;
        }

        /// <summary>
        /// Right-click selects the row under the pointer unless it is already selected, so a
        /// context menu keeps a multi-selection that includes that row. `IndexFromPoint` yields -1
        /// away from any row.
        /// </summary>
        private void FindingListOnMouseDown(object sender, MouseEventArgs e)
        {
            if (e == null || e.Button != MouseButtons.Right)
            {
                return;
            }

            int index = _findingList.IndexFromPoint(e.Location);
            if (index >= 0 && index < _findingList.Items.Count && !_findingList.SelectedIndices.Contains(index))
            {
                _findingList.SelectedIndex = index;
            }
        }
        #endregion

        #region Paged finding list

        /// <summary>
        /// The limit grows from at least the initial count. For example, a limit below
        /// `FindingListInitialVisibleCount` becomes that count plus `FindingListLoadMoreCount`. The
        /// selection is cleared silently so the load-more row is not left selected and clearing
        /// does not re-enter the handler.
        /// </summary>
        private void LoadMoreFindingsFromList()
        {
            _findingListVisibleLimit = Math.Max(FindingListInitialVisibleCount, _findingListVisibleLimit) + FindingListLoadMoreCount;
            int previousTopIndex = _findingList.TopIndex;
            _isSyncingFindingSelection = true;
            try
            {
                _findingList.ClearSelected();
            }
            finally
            {
                _isSyncingFindingSelection = false;
            }

            RefreshFindingList();
            // The rebuilt list would otherwise reset scrolling, so the old top row is restored.
            RestoreFindingListTopIndex(previousTopIndex);
            _statusLabel.Text = L("已加载更多问题。", "Loaded more findings.");
        }

        private void ResetFindingListVisibleLimit()
        {
            _findingListVisibleLimit = FindingListInitialVisibleCount;
        }

        #endregion

        #region Pending list and UI timing

        /// <summary>
        /// Unlike the findings list, right-click always replaces the selection with the row under
        /// the pointer.
        /// </summary>
        private void PendingListOnMouseDown(object sender, MouseEventArgs e)
        {
            if (e == null || e.Button != MouseButtons.Right)
            {
                return;
            }

            int index = _pendingList.IndexFromPoint(e.Location);
            if (index >= 0 && index < _pendingList.Items.Count)
            {
                _pendingList.SelectedIndex = index;
            }
        }

        private void PendingListOnDoubleClick(object sender, EventArgs e)
        {
            ShowSelectedPendingDetailDialog();
        }

        /// <summary>
        /// Cancels any debounced locate so it cannot fire during the action. Timing is logged in
        /// `finally`, so slow actions are reported even when they throw. The threshold is 1500 ms.
        /// </summary>
        private void RunUiAction(Action action)
        {
            CancelPendingLocate();
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                if (action == null)
                {
                    return;
                }

                action();
            }
            finally
            {
                LogSlowUiOperation("RunUiAction", stopwatch.ElapsedMilliseconds, 1500);
            }
        }

        /// <summary>
        /// The threshold is floored at 1 ms. With the 1500 ms threshold, 1499 ms is skipped and
        /// 1500 ms is logged.
        /// </summary>
        private static void LogSlowUiOperation(string operationName, long elapsedMilliseconds, int thresholdMilliseconds = UiPerformanceWarningMs)
        {
            if (elapsedMilliseconds < Math.Max(1, thresholdMilliseconds))
            {
                return;
            }

            LocalLogger.AppendDebugLog("[TmCleanerPerf] " + (operationName ?? string.Empty) + " took "
                + elapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " ms.");
        }

        /// <summary>
        /// Logs unconditionally, using invariant digits so the log format does not depend on
        /// culture.
        /// </summary>
        private static void LogPerfOperation(string operationName, long elapsedMilliseconds)
        {
            LocalLogger.AppendDebugLog("[TmCleanerPerf] " + (operationName ?? string.Empty) + " took "
                + elapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " ms.");
        }

        #endregion

        #region Native display and edit

        /// <summary>
        /// Tries cheap sources in order: a loaded TU with this `TuId` that passes
        /// `TranslationUnitDisplayMatchesFinding`, then a saved native snapshot. False sends the
        /// caller to the background TM-file read.
        /// </summary>
        private bool TryResolveNativeFindingDisplayFast(TmCleanerFinding finding, out TmCleanerSegmentProjection sourceProjection, out TmCleanerSegmentProjection targetProjection)
        {
            sourceProjection = null;
            targetProjection = null;
            if (finding == null)
            {
                return false;
            }

            var unit = FindTranslationUnitByTuId(finding.TuId);
            if (TranslationUnitDisplayMatchesFinding(unit, finding))
            {
                sourceProjection = TmCleanerSegmentProjectionService.Project(unit.SourceSegment);
                targetProjection = TmCleanerSegmentProjectionService.Project(unit.TargetSegment);
                if (unit.ResourceId != null && unit.ResourceId.Guid != Guid.Empty)
                {
                    // Records the GUID of the TU actually found, in "D" form (hyphenated hex).
                    UpdateFindingResolvedTuGuid(finding, unit.ResourceId.Guid.ToString("D"));
                }
                return true;
            }

            // Do not scan the full TM or auto-relocate a finding by Find text during
            // ordinary selection/editing. Rows without a loaded TU fall back to their
            // saved native snapshot.
            NativeTuSnapshot nativeSnapshot = TryGetNativeSnapshotForFinding(finding);
            if (nativeSnapshot != null)
            {
                sourceProjection = TmCleanerSegmentProjectionService.ProjectNativeText(nativeSnapshot.Source ?? string.Empty);
                targetProjection = TmCleanerSegmentProjectionService.ProjectNativeText(nativeSnapshot.Target ?? string.Empty);
                return true;
            }

            return false;
        }

        /// <summary>
        /// TM path and a cloned finding are captured on the UI thread, so the pool thread reads no
        /// control state. Nothing happens without a TM path.
        /// </summary>
        private void StartNativeFindingDisplayResolveAsync(TmCleanerFinding finding, int requestId)
        {
            if (finding == null || IsDisposed)
            {
                return;
            }

            string tmPath = _context != null ? (_context.TmPath ?? string.Empty) : string.Empty;
            if (string.IsNullOrWhiteSpace(tmPath))
            {
                return;
            }

            var findingSnapshot = CloneFindingForUi(finding);
            Task.Run(() =>
            {
                NativeFindingDisplayResolution result = null;
                try
                {
                    result = ResolveNativeFindingDisplayFromTmFile(findingSnapshot, tmPath, requestId);
                }
                catch
                {
                    // A failed read leaves the panes showing the cached plain text.
                    result = null;
                }

                if (result == null || IsDisposed || !IsHandleCreated)
                {
                    return;
                }

                // The handle can be destroyed between the check above and `BeginInvoke`; the two
                // exceptions raised in that case are ignored.
                try
                {
                    BeginInvoke((Action)(() =>
                    {
                        if (IsDisposed)
                        {
                            return;
                        }

                        // Request id, selection and focus are checked again on the UI thread
                        // inside `ApplyNativeFindingDisplayIfCurrent`.
                        ApplyNativeFindingDisplayIfCurrent(result.Finding, requestId,
                            result.SourceProjection, result.TargetProjection, result.TuGuid, true);
                    }));
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            });
        }

        private NativeFindingDisplayResolution ResolveNativeFindingDisplayFromTmFile(TmCleanerFinding finding, string tmPath, int requestId)
        {
            if (finding == null || string.IsNullOrWhiteSpace(tmPath))
            {
                return null;
            }

            // The predicate turns true once a newer request has been issued, letting the search
            // stop for a finding the user has left.
            var unit = FindTranslationUnitInTmFileQuiet(finding, tmPath, () => requestId != Volatile.Read(ref _findingDetailResolveRequestId));
            if (!TranslationUnitDisplayMatchesFinding(unit, finding))
            {
                return null;
            }

            // Projections are built on the background thread, so the UI thread only applies them.
            var sourceProjection = TmCleanerSegmentProjectionService.Project(unit.SourceSegment);
            var targetProjection = TmCleanerSegmentProjectionService.Project(unit.TargetSegment);

            return new NativeFindingDisplayResolution
            {
                Finding = finding,
                SourceProjection = sourceProjection,
                TargetProjection = targetProjection,
                TuGuid = unit.ResourceId != null && unit.ResourceId.Guid != Guid.Empty
                    ? unit.ResourceId.Guid.ToString("D")
                    : string.Empty
            };
        }

        /// <summary>
        /// Replaces the plain text with native projections, updates the tag hint, and reapplies
        /// highlights because the text was replaced. The resolved GUID is recorded when one is
        /// present.
        /// </summary>
        private void ApplyNativeFindingDisplayIfCurrent(TmCleanerFinding finding, int requestId,
            TmCleanerSegmentProjection sourceProjection, TmCleanerSegmentProjection targetProjection,
            string tuGuid, bool fromBackground)
        {
            if (!CanApplyNativeFindingDisplay(finding, requestId, fromBackground))
            {
                return;
            }

            SetRichTextProjection(_sourceTextBox, sourceProjection);
            SetRichTextProjection(_targetTextBox, targetProjection);
            UpdateActiveTuTagHint(sourceProjection, targetProjection);
            ApplyFindingHighlights(finding);

            if (!string.IsNullOrWhiteSpace(tuGuid))
            {
                UpdateFindingResolvedTuGuid(finding, tuGuid);
            }
        }

        /// <summary>
        /// Requires a current request id, a live control, and a selected finding with the same
        /// display identity, compared ignoring case. For background results it also refuses while
        /// either box has focus, and requires both boxes to still show exactly the finding's cached
        /// Source and Target after normalization, so user edits are never overwritten.
        /// </summary>
        private bool CanApplyNativeFindingDisplay(TmCleanerFinding finding, int requestId, bool fromBackground)
        {
            if (finding == null || requestId != Volatile.Read(ref _findingDetailResolveRequestId) || IsDisposed)
            {
                return false;
            }

            TmCleanerFinding currentFinding = GetSelectedFinding();
            if (currentFinding == null
                || !string.Equals(BuildFindingDisplayIdentity(currentFinding),
                    BuildFindingDisplayIdentity(finding), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!fromBackground)
            {
                return true;
            }

            // Never rewrite text while the user may be editing it or while the shown text changed.
            if ((_sourceTextBox != null && _sourceTextBox.ContainsFocus)
                || (_targetTextBox != null && _targetTextBox.ContainsFocus))
            {
                return false;
            }

            return string.Equals(NormalizeComparable(_sourceTextBox.Text), NormalizeComparable(finding.Source), StringComparison.Ordinal)
                && string.Equals(NormalizeComparable(_targetTextBox.Text), NormalizeComparable(finding.Target), StringComparison.Ordinal);
        }

        /// <summary>
        /// Uses `FindingKey` when present; otherwise it builds a composite key. Example: TuId "12",
        /// no GUID, rule "R1", category "tag" gives "tu:12|guid:|rule:R1|cat:tag".
        /// </summary>
        private static string BuildFindingDisplayIdentity(TmCleanerFinding finding)
        {
            if (finding == null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(finding.FindingKey))
            {
                return "key:" + finding.FindingKey.Trim();
            }

            return "tu:" + (finding.TuId ?? string.Empty).Trim()
                 + "|guid:" + (finding.TuGuid ?? string.Empty).Trim()
                 + "|rule:" + (finding.RuleId ?? string.Empty).Trim()
                 + "|cat:" + (finding.Category ?? string.Empty).Trim();
        }

        /// <summary>
        /// True when either tag-context JSON holds a non-empty tag array, or either text contains
        /// numbered tag markup.
        /// </summary>
        private static bool FindingMayHaveNativeTags(TmCleanerFinding finding)
        {
            if (finding == null)
            {
                return false;
            }

            return HasTagContextPayload(finding.SourceTagContextJson)
                || HasTagContextPayload(finding.TargetTagContextJson)
                || LooksLikeNativeTagText(finding.Source)
                || LooksLikeNativeTagText(finding.Target);
        }

        /// <summary>
        /// A plain text search for a Tags array whose first element is an object, compared ignoring
        /// case, with or without one space after the colon. Other whitespace, such as a line break
        /// there, does not match.
        /// </summary>
        private static bool HasTagContextPayload(string value)
        {
            string text = value ?? string.Empty;
            return text.IndexOf("\"Tags\":[{", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("\"Tags\": [{", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("\"tags\":[{", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("\"tags\": [{", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Matches "&lt;" followed by an optional "/" and digits, with optional spaces between,
        /// such as "&lt;1&gt;", "&lt;/ 2&gt;" or "&lt; 3 id".
        /// </summary>
        private static bool LooksLikeNativeTagText(string value)
        {
            return Regex.IsMatch(value ?? string.Empty, @"<\s*/?\s*\d+\b");
        }

        /// <summary>
        /// The `TuId` must parse and equal the unit's id. If the finding has no usable GUID, the id
        /// alone matches, and an equal GUID also matches. With a different GUID, the unit is still
        /// accepted when each non-blank expected text equals the unit's normalized review text.
        /// Example: id 7 matches, GUIDs differ, expected source is blank and target equals, so the
        /// result is true.
        /// </summary>
        private static bool TranslationUnitDisplayMatchesFinding(TranslationUnit unit, TmCleanerFinding finding)
        {
            if (unit == null || unit.ResourceId == null || finding == null)
            {
                return false;
            }

            int expectedTuId;
            if (!int.TryParse((finding.TuId ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out expectedTuId)
                || unit.ResourceId.Id != expectedTuId)
            {
                return false;
            }

            Guid expectedTuGuid;
            if (!Guid.TryParse((finding.TuGuid ?? string.Empty).Trim(), out expectedTuGuid) || expectedTuGuid == Guid.Empty)
            {
                return true;
            }

            if (unit.ResourceId.Guid == expectedTuGuid)
            {
                return true;
            }

            string expectedSource = NormalizeComparable(finding.Source ?? string.Empty);
            string expectedTarget = NormalizeComparable(finding.Target ?? string.Empty);
            TmCleanerSegmentProjection actualSource = TmCleanerSegmentProjectionService.Project(unit.SourceSegment);
            TmCleanerSegmentProjection actualTarget = TmCleanerSegmentProjectionService.Project(unit.TargetSegment);
            string actualSourceText = NormalizeComparable(actualSource.ReviewText ?? string.Empty);
            string actualTargetText = NormalizeComparable(actualTarget.ReviewText ?? string.Empty);

            bool sourceMatches = string.IsNullOrWhiteSpace(expectedSource)
                || string.Equals(expectedSource, actualSourceText, StringComparison.Ordinal);
            bool targetMatches = string.IsNullOrWhiteSpace(expectedTarget)
                || string.Equals(expectedTarget, actualTargetText, StringComparison.Ordinal);
            return sourceMatches && targetMatches;
        }

        /// <summary>
        /// Same id and GUID rules as `TranslationUnitDisplayMatchesFinding`, but with no text
        /// fallback, so differing GUIDs always fail.
        /// </summary>
        private static bool TranslationUnitTokenMatchesFinding(TranslationUnit unit, TmCleanerFinding finding)
        {
            if (unit == null || unit.ResourceId == null || finding == null)
            {
                return false;
            }

            int expectedTuId;
            if (!int.TryParse((finding.TuId ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out expectedTuId)
                || unit.ResourceId.Id != expectedTuId)
            {
                return false;
            }

            Guid expectedTuGuid;
            return !Guid.TryParse((finding.TuGuid ?? string.Empty).Trim(), out expectedTuGuid)
                || expectedTuGuid == Guid.Empty
                || unit.ResourceId.Guid == expectedTuGuid;
        }

        /// <summary>
        /// Looks up by a token built from the trimmed `TuId` and the GUID in canonical "D" form, or
        /// empty when absent, invalid or all-zero. This way the GUID's original spelling does not
        /// affect the key.
        /// </summary>
        private NativeTuSnapshot TryGetNativeSnapshotForFinding(TmCleanerFinding finding)
        {
            if (finding == null || _nativeTuSnapshotsByToken.Count == 0)
            {
                return null;
            }

            string tuId = (finding.TuId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(tuId))
            {
                return null;
            }

            Guid tuGuid;
            string tuGuidText = Guid.TryParse((finding.TuGuid ?? string.Empty).Trim(), out tuGuid) && tuGuid != Guid.Empty
                ? tuGuid.ToString("D")
                : string.Empty;
            NativeTuSnapshot snapshot;
            return _nativeTuSnapshotsByToken.TryGetValue(BuildNativeTuTokenKey(tuId, tuGuidText), out snapshot)
                ? snapshot
                : null;
        }

        /// <summary>
        /// `TuId` is compared ignoring case and without trimming. The GUID is checked in "D" form
        /// only when the finding carries a usable one.
        /// </summary>
        private static bool NativeSnapshotTokenMatchesFinding(NativeTuSnapshot snapshot, TmCleanerFinding finding)
        {
            if (snapshot == null || finding == null
                || !string.Equals(snapshot.TuId ?? string.Empty, finding.TuId ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            Guid expectedGuid;
            if (Guid.TryParse((finding.TuGuid ?? string.Empty).Trim(), out expectedGuid) && expectedGuid != Guid.Empty)
            {
                return string.Equals(snapshot.TuGuid ?? string.Empty, expectedGuid.ToString("D"), StringComparison.OrdinalIgnoreCase);
            }

            return true;
        }

        /// <summary>
        /// Shown when the segment editor reports an attempt to edit a protected tag.
        /// </summary>
        private void ProtectedTagTextBoxOnProtected(object sender, EventArgs e)
        {
            if (_statusLabel != null)
            {
                _statusLabel.Text = L("Tag 是受保护的 RWS 原生结构，不能在 TM Cleaner 中当作普通字符编辑；需要修改 Tag 时请使用 Trados 原生 TM 界面。",
                    "Tags are protected RWS native structures and cannot be edited as plain text in TM Cleaner. Use the Trados native TM view to change tags.");
            }
        }

        /// <summary>
        /// A null projection becomes an empty one, so the box is cleared rather than left showing
        /// old text.
        /// </summary>
        private static void SetRichTextProjection(TmCleanerSegmentEditorControl box, TmCleanerSegmentProjection projection)
        {
            if (box == null)
            {
                return;
            }

            box.SetProjection(projection ?? new TmCleanerSegmentProjection());
        }

        /// <summary>
        /// Null becomes empty, so the box is cleared.
        /// </summary>
        private static void SetRichTextPlain(TmCleanerSegmentEditorControl box, string text)
        {
            if (box == null)
            {
                return;
            }
            box.SetPlainText(text ?? string.Empty);
        }

        #endregion
    }
}
