/*
 * Handles the task coordinator's events for the TM Cleaner view-part control and the background
 * work they start. Log lines, progress and findings arrive on worker threads, are moved to the UI
 * thread with BeginInvoke, and are throttled before they touch the status label or monitor
 * console. Incoming findings go to local QA review handling first; the rest are buffered and saved
 * in batches of 250 by one background loop, which skips keys the user resolved by hand. A second
 * single-worker queue runs deferred mutations such as workspace flushes, and
 * FlushDeferredMutations polls until that queue and its worker are idle. Each loop is started
 * through an Interlocked flag, and each buffer is guarded by its own lock object.
 */
using Sdl.Desktop.IntegrationApi;
using Sdl.Desktop.IntegrationApi.Interfaces;
using Sdl.LanguagePlatform.TranslationMemory;
using Action = System.Action;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.TranslationStudioAutomation.IntegrationApi;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Application;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Core;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    public sealed partial class TmCleanerTmViewPartControl : UserControl, IUIControl
    {
        /// <summary>
        /// Reads a NumericUpDown as a non-negative int, preferring the typed text over Value
        /// because typed text may not have reached Value yet. Text is parsed with the current
        /// culture first and the invariant culture second. The result is clamped, written back and
        /// truncated: text "12.7" with range 0..100 gives 12, and "250" sets the box to 100 and
        /// returns 100. A null box returns the fallback floored at 0, so -3 gives 0.
        /// </summary>
        private static int ReadNumericUpDownInt(NumericUpDown box, int fallback)
        {
            if (box == null)
            {
                return Math.Max(0, fallback);
            }

            decimal value = box.Value;
            if (!string.IsNullOrWhiteSpace(box.Text))
            {
                decimal parsed;
                if (decimal.TryParse(box.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out parsed)
                    || decimal.TryParse(box.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed))
                {
                    value = parsed;
                }
            }

            // Writing the clamped value back keeps the box display in step with the number
            // returned; a negative Minimum still yields 0 through the final Math.Max.
            value = Math.Max(box.Minimum, Math.Min(box.Maximum, value));
            box.Value = value;
            return Math.Max(0, decimal.ToInt32(decimal.Truncate(value)));
        }

        /// <summary>
        /// Lets clicking a companion control select the given radio option, but only while that
        /// option is enabled; a null option makes the click do nothing.
        /// </summary>
        private static void AttachFullTmOptionClick(Control control, RadioButton option)
        {
            control.Click += delegate
            {
                if (option != null && option.Enabled)
                {
                    option.Checked = true;
                }
            };
        }

        /// <summary>
        /// Returns the highest numeric TU id among open findings, parsed with the invariant culture
        /// after trimming. Null findings, other statuses, and blank or non-numeric ids are skipped,
        /// so the result is 0 when nothing qualifies.
        /// </summary>
        private int ResolveMaxOpenFindingTuId()
        {
            int maxTuId = 0;
            foreach (TmCleanerFinding finding in EnsureFindingService().ListFindings())
            {
                if (finding == null || finding.Status != TmCleanerFindingStatus.Open)
                {
                    continue;
                }

                int parsed;
                if (int.TryParse((finding.TuId ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)
                    && parsed > maxTuId)
                {
                    maxTuId = parsed;
                }
            }

            return maxTuId;
        }

        /// <summary>
        /// Only asks the coordinator to cancel; the running task stops whenever the coordinator
        /// acts on it, and the label shows a fixed message straight away.
        /// </summary>
        private void CancelCurrentTask()
        {
            EnsureTaskCoordinator().CancelCurrentTask();
            _statusLabel.Text = "\u5df2\u8bf7\u6c42\u53d6\u6d88\u5f53\u524d\u4efb\u52a1\u3002";
        }

        /// <summary>
        /// Like cancel, this only records a pause request with the coordinator and sets a fixed
        /// status message; button states are updated elsewhere through SetLlmAuditInProgress.
        /// </summary>
        private void PauseLlmAudit()
        {
            EnsureTaskCoordinator().PauseAudit();
            _statusLabel.Text = "\u5df2\u8bf7\u6c42\u6682\u505c LLM \u68c0\u67e5\u3002";
        }

        private void ResumeLlmAudit()
        {
            EnsureTaskCoordinator().ResumeAudit();
            _statusLabel.Text = "\u5df2\u8bf7\u6c42\u7ee7\u7eed LLM \u68c0\u67e5\u3002";
        }

        /// <summary>
        /// Builds audit items for the current scope in this order: an explicit non-empty selection,
        /// then the active page, then the single active unit, else an empty list. A missing context
        /// also yields an empty list.
        /// </summary>
        private IReadOnlyList<TmCleanerAuditItem> BuildCurrentScopeAuditItems()
        {
            if (_context == null)
            {
                return new List<TmCleanerAuditItem>();
            }

            IEnumerable<TranslationUnit> source = _context.HasExplicitSelection && _context.SelectedTranslationUnits.Count > 0
                ? (IEnumerable<TranslationUnit>)_context.SelectedTranslationUnits
                : (_context.ActivePageTranslationUnits.Count > 0
                    ? (IEnumerable<TranslationUnit>)_context.ActivePageTranslationUnits
                    : (_context.ActiveTranslationUnit != null
                        ? new List<TranslationUnit> { _context.ActiveTranslationUnit }
                        : new List<TranslationUnit>()));
            object languageDirection = null;
            // Opening the TM is best effort: any failure leaves the language direction null, so
            // cultures are resolved from each unit alone.
            try
            {
                FileBasedTranslationMemory tm = TryOpenCurrentFileBasedTm();
                languageDirection = ResolveLanguageDirection(tm);
            }
            catch
            {
                languageDirection = null;
            }

            // Units without a ResourceId are dropped, and units whose formatted id matches
            // case-insensitively are collapsed so only the first one becomes an audit item.
            return source
                .Where(x => x != null && x.ResourceId != null)
                .GroupBy(x => FormatToken(x.ResourceId), StringComparer.OrdinalIgnoreCase)
                .Select(x => ToAuditItem(x.First(), _context == null ? string.Empty : (_context.TmPath ?? string.Empty), languageDirection))
                .ToList();
        }

        /// <summary>
        /// Projects the source and target segments once each and reuses each projection for review,
        /// native and plain text, tag context and the tag markers taken from the native text. TuId
        /// uses the invariant culture and TuGuid the hyphenated "D" format. unit.ResourceId must be
        /// non-null; BuildCurrentScopeAuditItems filters out units without one.
        /// </summary>
        private static TmCleanerAuditItem ToAuditItem(TranslationUnit unit, string tmPath, object languageDirection)
        {
            TmCleanerAuditCultures cultures = TmCleanerAuditCultureResolver.Resolve(unit, languageDirection);
            TmCleanerSegmentProjection sourceProjection = TmCleanerSegmentProjectionService.Project(unit.SourceSegment);
            TmCleanerSegmentProjection targetProjection = TmCleanerSegmentProjectionService.Project(unit.TargetSegment);
            return new TmCleanerAuditItem
            {
                TuId = unit.ResourceId.Id.ToString(CultureInfo.InvariantCulture),
                TuGuid = unit.ResourceId.Guid.ToString("D"),
                TmPath = tmPath ?? string.Empty,
                Source = sourceProjection.ReviewText,
                Target = targetProjection.ReviewText,
                SourceRawText = sourceProjection.NativeText,
                TargetRawText = targetProjection.NativeText,
                SourcePlainText = sourceProjection.PlainText,
                TargetPlainText = targetProjection.PlainText,
                SourceCulture = cultures.SourceCulture,
                TargetCulture = cultures.TargetCulture,
                FieldValuesJson = CaptureTuFieldsJson(unit),
                SourceTagMarkers = TmCleanerNativeTagTextService.ExtractNativeTagMarkers(sourceProjection.NativeText),
                TargetTagMarkers = TmCleanerNativeTagTextService.ExtractNativeTagMarkers(targetProjection.NativeText),
                SourceTagContextJson = sourceProjection.TagContextJson,
                TargetTagContextJson = targetProjection.TagContextJson,
                TagProjectionSchemaVersion = 1
            };
        }

        /// <summary>
        /// Tries the unit's own cultures first and opens the TM file only when either culture is
        /// blank. If opening or resolving throws, the unit-only result is returned even if it is
        /// still incomplete. A null unit is passed through to the resolver in both attempts.
        /// </summary>
        private TmCleanerAuditCultures ResolveCurrentTmCultures(TranslationUnit unit = null)
        {
            TmCleanerAuditCultures unitScoped = TmCleanerAuditCultureResolver.Resolve(unit, null);
            if (!string.IsNullOrWhiteSpace(unitScoped.SourceCulture)
                && !string.IsNullOrWhiteSpace(unitScoped.TargetCulture))
            {
                return unitScoped;
            }

            try
            {
                FileBasedTranslationMemory tm = TryOpenCurrentFileBasedTm();
                ITranslationMemoryLanguageDirection languageDirection = ResolveLanguageDirection(tm);
                return TmCleanerAuditCultureResolver.Resolve(unit, languageDirection);
            }
            catch
            {
                return unitScoped;
            }
        }

        /// <summary>
        /// Returns null when there is no context, the path is blank, or no file exists at the
        /// trimmed path. Otherwise it builds a FileBasedTranslationMemory; exceptions from that
        /// constructor reach the caller, and both callers here catch them.
        /// </summary>
        private FileBasedTranslationMemory TryOpenCurrentFileBasedTm()
        {
            if (_context == null || string.IsNullOrWhiteSpace(_context.TmPath))
            {
                return null;
            }

            string path = _context.TmPath.Trim();
            if (!File.Exists(path))
            {
                return null;
            }

            return new FileBasedTranslationMemory(path);
        }

        /// <summary>
        /// Sets button states for an LLM audit run. The paused flag counts only while a run is in
        /// progress, so Pause is enabled only while running and not paused, and Resume only while
        /// running and paused. The local QA LLM review button also stays off while that review
        /// runs. Refresh and finding resolution are re-enabled either way, the latter still subject
        /// to its own conditions. A blank status text leaves the label as it was.
        /// </summary>
        private void SetLlmAuditInProgress(bool isInProgress, string statusText, bool isPaused)
        {
            _isLlmAuditInProgress = isInProgress;
            _isLlmAuditPaused = isInProgress && isPaused;
            _runLlmScopeButton.Enabled = !isInProgress;
            _runLlmFullButton.Enabled = !isInProgress;
            _reviewLocalQaWithLlmButton.Enabled = !isInProgress && !_isLocalQaLlmReviewInProgress;
            _runLocalQaButton.Enabled = !isInProgress;
            _runLocalQaFullButton.Enabled = !isInProgress;
            _importLlmFindingsButton.Enabled = !isInProgress;
            _refreshFindingsButton.Enabled = true;
            _pauseLlmButton.Enabled = isInProgress && !isPaused;
            _resumeLlmButton.Enabled = isInProgress && isPaused;
            SetFindingResolutionControlsEnabled(true);
            _saveSettingsButton.Enabled = !isInProgress;
            _resetSettingsButton.Enabled = !isInProgress;
            _testLlmConnectionButton.Enabled = !isInProgress;
            if (!string.IsNullOrWhiteSpace(statusText))
            {
                _statusLabel.Text = statusText;
            }
        }

        /// <summary>
        /// The resolution buttons need all of: the caller's enabled flag, no save in progress, and
        /// both the workspace and view-part enhancement feature flags.
        /// </summary>
        private void SetFindingResolutionControlsEnabled(bool enabled)
        {
            bool writable = enabled && !_isSaveInProgress && _featureFlags.EnableWorkspace && _featureFlags.EnableTmViewPartEnhancement;
            _applyFindingFixButton.Enabled = writable;
            _ignoreFindingButton.Enabled = writable;
            _handledNativeButton.Enabled = writable;
        }

        /// <summary>
        /// Re-enters itself on the UI thread. While the coordinator is busy, at most one log line
        /// per second reaches the console and the rest are dropped, not queued. When it is idle,
        /// every line is appended. A null argument appends an empty string.
        /// </summary>
        private void TaskCoordinatorOnLogReceived(object sender, TmCleanerLogEventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke((Action)(() => TaskCoordinatorOnLogReceived(sender, e)));
                return;
            }

            if (_taskCoordinator != null && _taskCoordinator.IsBusy)
            {
                DateTime now = DateTime.UtcNow;
                if ((now - _lastLogUiAppendUtc).TotalMilliseconds < 1000.0)
                {
                    return;
                }
                _lastLogUiAppendUtc = now;
            }

            _monitorConsole.AppendLog(e == null ? string.Empty : e.Message);
        }

        /// <summary>
        /// The throttle is checked on the raising thread before marshalling, so dropped updates
        /// never cost a BeginInvoke. The disposed check comes first so nothing is posted to a
        /// disposed control.
        /// </summary>
        private void TaskCoordinatorOnProgressChanged(object sender, TmCleanerProgressEventArgs e)
        {
            if (e == null)
            {
                return;
            }
            if (IsDisposed)
            {
                return;
            }
            if (!ShouldRenderProgressUpdate())
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke((Action)(() => ApplyTaskProgress(e)));
                return;
            }

            ApplyTaskProgress(e);
        }

        /// <summary>
        /// Allows one update per 500 ms window and stamps the time only when it allows one. With
        /// updates at 0, 300 and 600 ms after a stamp, only the one at 600 ms is shown.
        /// </summary>
        private bool ShouldRenderProgressUpdate()
        {
            DateTime now = DateTime.UtcNow;
            if ((now - _lastProgressUiUpdateUtc).TotalMilliseconds < 500.0)
            {
                return false;
            }

            _lastProgressUiUpdateUtc = now;
            return true;
        }

        /// <summary>
        /// Disposal is checked again because the control can be disposed between BeginInvoke and
        /// this call. With Total 100 and Completed 42 the label ends in "42/100"; with Total 0 or
        /// less only the completed count is shown.
        /// </summary>
        private void ApplyTaskProgress(TmCleanerProgressEventArgs e)
        {
            if (e == null || IsDisposed)
            {
                return;
            }

            if (e.Total > 0)
            {
                _statusLabel.Text = e.TaskName + "\uff1a\u5df2\u5904\u7406 " + e.Completed.ToString(CultureInfo.InvariantCulture) + "/" + e.Total.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                _statusLabel.Text = e.TaskName + "\uff1a\u5df2\u5904\u7406 " + e.Completed.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// A single finding is offered to local QA review handling first. When that handling claims
        /// it, the list is refreshed only if something changed and no local QA LLM review is still
        /// running. Otherwise the finding takes the regular path.
        /// </summary>
        private void TaskCoordinatorOnFindingReceived(object sender, TmCleanerFindingEventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke((Action)(() => TaskCoordinatorOnFindingReceived(sender, e)));
                return;
            }

            if (e == null || e.Finding == null)
            {
                return;
            }

            LocalQaReviewApplyResult reviewResult = HandleLocalQaReviewFinding(e.Finding);
            if (reviewResult.Handled)
            {
                if (reviewResult.Changed && !_isLocalQaLlmReviewInProgress)
                {
                    RequestFindingRefresh(false);
                }
                return;
            }

            HandleIncomingRegularFindings(new[] { e.Finding });
        }

        /// <summary>
        /// Batch variant of the single-finding handler: it splits the batch into review-handled and
        /// regular findings. The regular ones are processed together, and at most one refresh is
        /// requested for the whole batch.
        /// </summary>
        private void TaskCoordinatorOnFindingsReceived(object sender, TmCleanerFindingsEventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke((Action)(() => TaskCoordinatorOnFindingsReceived(sender, e)));
                return;
            }

            if (e == null || e.Findings == null || e.Findings.Count == 0)
            {
                return;
            }

            bool handledAny = false;
            bool changedAny = false;
            var regularFindings = new List<TmCleanerFinding>();
            foreach (TmCleanerFinding finding in e.Findings)
            {
                LocalQaReviewApplyResult reviewResult = HandleLocalQaReviewFinding(finding);
                handledAny = reviewResult.Handled || handledAny;
                changedAny = reviewResult.Changed || changedAny;
                if (!reviewResult.Handled)
                {
                    regularFindings.Add(finding);
                }
            }

            if (regularFindings.Count > 0)
            {
                HandleIncomingRegularFindings(regularFindings);
            }

            if (handledAny && changedAny && !_isLocalQaLlmReviewInProgress)
            {
                RequestFindingRefresh(false);
            }
        }

        /// <summary>
        /// Persistence, the open-finding cache and locate-cache warm-up all run before any UI
        /// decision. While the coordinator is busy it only requests a refresh and skips per-finding
        /// review marks. When idle, each finding is marked. Up to LocalQaInlineUiAppendLimit
        /// findings are appended in place, and a full refresh follows if there are more or the
        /// silent append fails.
        /// </summary>
        private void HandleIncomingRegularFindings(IReadOnlyList<TmCleanerFinding> findings)
        {
            List<TmCleanerFinding> incoming = findings == null
                ? new List<TmCleanerFinding>()
                : findings.Where(x => x != null).ToList();
            if (incoming.Count == 0)
            {
                return;
            }

            QueueFindingBackgroundUpsert(incoming);
            UpdateOpenFindingCache(incoming);
            BeginWarmExactLocateCacheForFindings(incoming);

            if (_taskCoordinator != null && _taskCoordinator.IsBusy)
            {
                RequestFindingRefresh(false);
                return;
            }

            foreach (TmCleanerFinding finding in incoming)
            {
                MarkPendingReviewIssueForFinding(finding);
            }

            if (incoming.Count <= LocalQaInlineUiAppendLimit
                && TryAppendFindingsSilently(incoming))
            {
                return;
            }

            RequestFindingRefresh(false);
        }

        /// <summary>
        /// Each finding passes through CloneFindingForUi and is filtered against manually resolved
        /// keys under the buffer lock before it is buffered. The drain loop is started only when
        /// something was added.
        /// </summary>
        private void QueueFindingBackgroundUpsert(IReadOnlyList<TmCleanerFinding> findings)
        {
            List<TmCleanerFinding> toCache = findings == null
                ? new List<TmCleanerFinding>()
                : findings.Where(x => x != null).Select(CloneFindingForUi).ToList();

            lock (_findingBackgroundUpsertSyncRoot)
            {
                toCache = FilterFindingBackgroundUpsertsNoLock(toCache);
                if (toCache.Count == 0)
                {
                    return;
                }
                _findingBackgroundUpsertBuffer.AddRange(toCache);
            }

            StartFindingBackgroundUpsertAsync();
        }

        /// <summary>
        /// The Interlocked exchange lets only one drain loop start; the flag is cleared under the
        /// buffer lock when the loop finds the buffer empty. Each pass removes up to 250 findings.
        /// It filters them again under the lock right before saving, so a finding resolved by hand
        /// after it was buffered is not saved over. A failed batch is logged to the monitor and
        /// dropped, and the loop keeps draining.
        /// </summary>
        private void StartFindingBackgroundUpsertAsync()
        {
            if (Interlocked.Exchange(ref _findingBackgroundUpsertInProgress, 1) != 0)
            {
                return;
            }

            Task.Run(delegate
            {
                while (true)
                {
                    List<TmCleanerFinding> batch;
                    lock (_findingBackgroundUpsertSyncRoot)
                    {
                        if (_findingBackgroundUpsertBuffer.Count == 0)
                        {
                            Interlocked.Exchange(ref _findingBackgroundUpsertInProgress, 0);
                            break;
                        }

                        batch = _findingBackgroundUpsertBuffer.Take(250).ToList();
                        _findingBackgroundUpsertBuffer.RemoveRange(0, batch.Count);
                    }

                    try
                    {
                        lock (_findingBackgroundUpsertSyncRoot)
                        {
                            batch = FilterFindingBackgroundUpsertsNoLock(batch);
                            if (batch.Count == 0)
                            {
                                continue;
                            }
                            EnsureFindingService().UpsertFindings(batch);
                        }
                    }
                    catch (Exception ex)
                    {
                        AppendMonitorLogOnUiThread("\u540e\u53f0\u4fdd\u5b58 Local QA findings \u5931\u8d25\uff1a" + ex.Message);
                    }
                }
            });
        }

        /// <summary>
        /// Callers must hold the buffer lock, because the set of manually resolved keys is read
        /// here without locking. A null FindingKey is compared as an empty string.
        /// </summary>
        private List<TmCleanerFinding> FilterFindingBackgroundUpsertsNoLock(IEnumerable<TmCleanerFinding> findings)
        {
            return (findings ?? Enumerable.Empty<TmCleanerFinding>())
                .Where(x => x != null && !_manuallyResolvedFindingKeys.Contains(x.FindingKey ?? string.Empty))
                .ToList();
        }

        /// <summary>
        /// Clears locate-cache entries first, then records the keys and saves under the same lock
        /// the background loop uses. Any background batch saved afterwards is filtered against
        /// these keys and cannot overwrite the manual resolution.
        /// </summary>
        private void UpsertManuallyResolvedFindings(IReadOnlyList<TmCleanerFinding> findings)
        {
            List<TmCleanerFinding> items = findings == null
                ? new List<TmCleanerFinding>()
                : findings.Where(x => x != null).ToList();
            if (items.Count == 0)
            {
                return;
            }

            foreach (TmCleanerFinding finding in items)
            {
                ForgetLocateCacheForFinding(finding);
            }

            lock (_findingBackgroundUpsertSyncRoot)
            {
                RememberManuallyResolvedFindingsNoLock(items);
                EnsureFindingService().UpsertFindings(items);
            }
        }

        /// <summary>
        /// Null mutations are ignored; the rest run in enqueue order on the worker started below.
        /// </summary>
        private void QueueDeferredMutation(DeferredMutation mutation)
        {
            if (mutation == null)
            {
                return;
            }

            lock (_deferredMutationSyncRoot)
            {
                _deferredMutationQueue.Enqueue(mutation);
            }

            StartDeferredMutationWorker();
        }

        /// <summary>
        /// Runs at most one worker, guarded by an Interlocked flag, and registers its task with
        /// TmCleanerLifecycleCoordinator.TrackSaveTask. Mutations execute outside the queue lock,
        /// so new ones can be queued while one runs. The flag is cleared only after an empty queue
        /// is seen.
        /// </summary>
        private void StartDeferredMutationWorker()
        {
            if (Interlocked.Exchange(ref _deferredMutationInProgress, 1) != 0)
            {
                return;
            }

            TmCleanerLifecycleCoordinator.TrackSaveTask(Task.Run(delegate
            {
                while (true)
                {
                    DeferredMutation next;
                    lock (_deferredMutationSyncRoot)
                    {
                        if (_deferredMutationQueue.Count == 0)
                        {
                            Interlocked.Exchange(ref _deferredMutationInProgress, 0);
                            break;
                        }
                        next = _deferredMutationQueue.Dequeue();
                    }

                    RunDeferredMutation(next);
                }
            }));
        }

        /// <summary>
        /// Passes the elapsed time and FindingDetailDebounceMs to LogSlowUiOperation only after a
        /// successful run. On failure it logs and then calls OnFailure. Exceptions from that
        /// handler go to the debug log, so the worker loop is never broken by one mutation.
        /// </summary>
        private void RunDeferredMutation(DeferredMutation mutation)
        {
            if (mutation == null)
            {
                return;
            }

            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                if (mutation.Execute != null)
                {
                    mutation.Execute();
                }
                LogSlowUiOperation("deferred mutation " + (mutation.Name ?? string.Empty), sw.ElapsedMilliseconds, FindingDetailDebounceMs);
            }
            catch (Exception ex)
            {
                LogDeferredMutationFailure(mutation, ex);
                try
                {
                    if (mutation.OnFailure != null)
                    {
                        mutation.OnFailure(ex);
                    }
                }
                catch (Exception handlerEx)
                {
                    LocalLogger.AppendDebugLog("[TmCleaner] Deferred mutation failure handler failed: " + handlerEx.Message);
                }
            }
        }

        private void LogDeferredMutationFailure(DeferredMutation mutation, Exception ex)
        {
            string name = mutation == null ? string.Empty : (mutation.Name ?? string.Empty);
            LocalLogger.AppendDebugLog("[TmCleaner] Deferred mutation failed: " + name + " - " + (ex == null ? string.Empty : ex.Message));
            AppendMonitorLogOnUiThread(L("\u540e\u53f0\u4fdd\u5b58 TM Cleaner \u72b6\u6001\u5931\u8d25\uff1a", "Background TM Cleaner state save failed: ") + (ex == null ? string.Empty : ex.Message));
        }

        /// <summary>
        /// Blocks the calling thread, polling every 40 ms, until the queue is empty and the worker
        /// flag reads 0, which means no mutation is still executing. A zero or negative timeout
        /// becomes 5 seconds. It returns false and writes a debug log line once the deadline
        /// passes.
        /// </summary>
        private bool FlushDeferredMutations(TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow.Add(timeout <= TimeSpan.Zero ? TimeSpan.FromSeconds(5) : timeout);
            while (DateTime.UtcNow <= deadline)
            {
                bool queueEmpty;
                lock (_deferredMutationSyncRoot)
                {
                    queueEmpty = _deferredMutationQueue.Count == 0;
                }
                if (queueEmpty && Interlocked.CompareExchange(ref _deferredMutationInProgress, 0, 0) == 0)
                {
                    return true;
                }
                Thread.Sleep(40);
            }

            LocalLogger.AppendDebugLog("[TmCleaner] Deferred mutation flush timed out.");
            return false;
        }

        /// <summary>
        /// Changes are cloned and applied to the in-memory workspace at once, while the disk flush
        /// is deferred to the mutation worker. Each call queues its own flush.
        /// </summary>
        private void QueuePendingChangesForPersistence(IReadOnlyList<TmCleanerPendingChange> changes)
        {
            List<TmCleanerPendingChange> items = changes == null
                ? new List<TmCleanerPendingChange>()
                : changes.Where(x => x != null).Select(ClonePendingChange).ToList();
            if (items.Count == 0)
            {
                return;
            }

            TmCleanerWorkspaceStateService workspace = EnsureWorkspaceStateService();
            workspace.UpsertPendingChangesInMemory(items);
            // The service instance is captured locally, so the deferred flush acts on the same
            // workspace that received the in-memory changes.
            QueueDeferredMutation(new DeferredMutation("pending changes", delegate
            {
                workspace.Flush();
            }));
        }
    }
}
