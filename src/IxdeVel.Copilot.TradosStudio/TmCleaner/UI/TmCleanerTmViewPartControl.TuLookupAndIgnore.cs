/*
 * Resolves scan findings to live translation units in a file-based TM, and handles the user's
 * "handled in native UI" and "ignore as false positive" actions on the selected findings. A lookup
 * builds a persistent token from the finding's TU id plus either its cached GUID or a GUID read
 * from the TM file by id. It asks the language direction for that unit and accepts it only when
 * the resource id matches. Ignoring marks findings Skipped at once and queues a deferred mutation
 * that writes clones to the false-positive learning store and the finding service. If that write
 * fails, the clones are reopened and the list is refreshed through BeginInvoke. The
 * save-in-progress flag blocks both actions, and the manually resolved set is guarded by a lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Data.SQLite;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Forms;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DW = DocumentFormat.OpenXml.Drawing;
using WP = DocumentFormat.OpenXml.Wordprocessing;

using Newtonsoft.Json;

using Sdl.Desktop.IntegrationApi.Interfaces;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Action = System.Action;
using Sdl.LanguagePlatform.TranslationMemoryApi;

using IxdeVel.Copilot.TradosStudio.TmCleaner.Application;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    public sealed partial class TmCleanerTmViewPartControl : UserControl, IUIControl
    {
        /// <summary>
        /// Returns null for an invalid id, a missing token or a unit that cannot be matched. Unlike
        /// the quiet variant, it writes any newly resolved GUID back through
        /// UpdateFindingResolvedTuGuid and logs exceptions to the monitor console.
        /// </summary>
        private TranslationUnit FindTranslationUnitInTmDirection(
            ITranslationMemoryLanguageDirection direction,
            TmCleanerFinding finding,
            string tmPath)
        {
            if (direction == null || finding == null) return null;
            int expectedTuId;
            // TuId must parse as a positive integer after trimming: " 42 " gives 42, while "0",
            // "-3" or "abc" return null before any TM access.
            if (!int.TryParse((finding.TuId ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out expectedTuId) || expectedTuId <= 0)
            {
                return null;
            }

            try
            {
                PersistentObjectToken token = null;
                Guid cachedGuid;
                // A non-empty cached GUID takes precedence and skips the file query. Only when it
                // is absent is the TM file searched by id, and the GUID found there is persisted
                // so later lookups can skip the query.
                if (Guid.TryParse((finding.TuGuid ?? string.Empty).Trim(), out cachedGuid) && cachedGuid != Guid.Empty)
                {
                    token = new PersistentObjectToken(expectedTuId, cachedGuid);
                }
                else if (!string.IsNullOrWhiteSpace(tmPath)
                    && TmCleanerFileBasedTmDuplicateLookup.TryFindTokenByTuId(tmPath, expectedTuId, out token) && token != null && token.Guid != Guid.Empty)
                {
                    UpdateFindingResolvedTuGuid(finding, token.Guid.ToString("D"));
                }

                if (token == null || token.Id <= 0 || token.Guid == Guid.Empty)
                {
                    return null;
                }

                // The unit is accepted only if its resource id equals expectedTuId, so a token
                // whose GUID points at another unit yields null here.
                TranslationUnit unit = TryGetTranslationUnitByToken(direction, token, expectedTuId);
                if (unit != null)
                {
                    return unit;
                }

                // The cached GUID may be stale, so the file is queried again and the fetch retried
                // only when that gives a different token. Example: cached (42, A) fails, the file
                // yields (42, B), so B is stored and retried; if the file yields (42, A) again, no
                // second fetch is made.
                PersistentObjectToken sqliteToken;
                if (!string.IsNullOrWhiteSpace(tmPath)
                    && TmCleanerFileBasedTmDuplicateLookup.TryFindTokenByTuId(tmPath, expectedTuId, out sqliteToken)
                    && sqliteToken != null
                    && sqliteToken.Guid != Guid.Empty
                    && !SamePersistentToken(token, sqliteToken))
                {
                    UpdateFindingResolvedTuGuid(finding, sqliteToken.Guid.ToString("D"));
                    return TryGetTranslationUnitByToken(direction, sqliteToken, expectedTuId);
                }

                return null;
            }
            catch (Exception ex)
            {
                // Exceptions are logged with the TU id and message rather than rethrown, and the
                // method falls through to return null.
                _monitorConsole.AppendLog("自动解析 TU 失败：TU " + (finding.TuId ?? string.Empty) + "，原因：" + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Same resolution as FindTranslationUnitInTmDirection, but static: it never persists a
        /// resolved GUID, never logs, and swallows every exception as null. Cancellation is polled
        /// on entry and again after the possibly slow file query.
        /// </summary>
        private static TranslationUnit FindTranslationUnitInTmDirectionQuiet(
            ITranslationMemoryLanguageDirection direction,
            TmCleanerFinding finding,
            Func<bool> shouldCancel,
            string tmPath)
        {
            if (direction == null || finding == null || (shouldCancel != null && shouldCancel()))
            {
                return null;
            }

            int expectedTuId;
            if (!int.TryParse((finding.TuId ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out expectedTuId) || expectedTuId <= 0)
            {
                return null;
            }

            try
            {
                PersistentObjectToken token = null;
                Guid cachedGuid;
                if (Guid.TryParse((finding.TuGuid ?? string.Empty).Trim(), out cachedGuid) && cachedGuid != Guid.Empty)
                {
                    token = new PersistentObjectToken(expectedTuId, cachedGuid);
                }
                else if (!string.IsNullOrWhiteSpace(tmPath))
                {
                    // The success flag is ignored here because the token is validated just below
                    // instead.
                    TmCleanerFileBasedTmDuplicateLookup.TryFindTokenByTuId(tmPath, expectedTuId, out token);
                }

                if (shouldCancel != null && shouldCancel())
                {
                    return null;
                }

                if (token == null || token.Id <= 0 || token.Guid == Guid.Empty)
                {
                    return null;
                }

                TranslationUnit unit = TryGetTranslationUnitByToken(direction, token, expectedTuId);
                if (unit != null)
                {
                    return unit;
                }

                PersistentObjectToken sqliteToken;
                if (!string.IsNullOrWhiteSpace(tmPath)
                    && TmCleanerFileBasedTmDuplicateLookup.TryFindTokenByTuId(tmPath, expectedTuId, out sqliteToken)
                    && sqliteToken != null
                    && sqliteToken.Guid != Guid.Empty
                    && !SamePersistentToken(token, sqliteToken))
                {
                    // The fallback token is used for this lookup only; nothing is written back to
                    // the finding.
                    return TryGetTranslationUnitByToken(direction, sqliteToken, expectedTuId);
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Fetches the unit for the token and returns it only when its resource id equals
        /// expectedTuId. Exceptions from GetTranslationUnit are swallowed and give null, so callers
        /// treat "not found" and "failed" alike.
        /// </summary>
        private static TranslationUnit TryGetTranslationUnitByToken(
            ITranslationMemoryLanguageDirection direction,
            PersistentObjectToken token,
            int expectedTuId)
        {
            if (direction == null || token == null || token.Id <= 0 || token.Guid == Guid.Empty)
            {
                return null;
            }

            try
            {
                TranslationUnit unit = direction.GetTranslationUnit(token);
                if (unit != null && unit.ResourceId != null && unit.ResourceId.Id == expectedTuId)
                {
                    return unit;
                }
            }
            catch
            {
            }

            return null;
        }

        private static bool SamePersistentToken(PersistentObjectToken left, PersistentObjectToken right)
        {
            // Two null tokens count as different, so a null pair never suppresses a retry.
            return left != null && right != null && left.Id == right.Id && left.Guid == right.Guid;
        }

        /// <summary>
        /// Checks a loaded unit against the finding's stored id, GUID, source and target. The GUID
        /// check applies only when the finding holds a non-empty GUID. The source or target check
        /// applies only when that side is non-blank. Both sides pass through NormalizeComparable
        /// and are compared ordinally.
        /// </summary>
        private static bool TranslationUnitMatchesFinding(TranslationUnit unit, TmCleanerFinding finding)
        {
            if (unit == null || unit.ResourceId == null || finding == null)
            {
                return false;
            }

            int expectedTuId;
            // There is no positive-id check here, so a TuId of "0" still compares against a
            // resource id of 0.
            if (!int.TryParse((finding.TuId ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out expectedTuId)
                || unit.ResourceId.Id != expectedTuId)
            {
                return false;
            }

            Guid expectedGuid;
            if (Guid.TryParse((finding.TuGuid ?? string.Empty).Trim(), out expectedGuid)
                && expectedGuid != Guid.Empty
                && unit.ResourceId.Guid != expectedGuid)
            {
                return false;
            }

            string expectedSource = NormalizeComparable(finding.Source ?? string.Empty);
            string expectedTarget = NormalizeComparable(finding.Target ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(expectedSource)
                && !string.Equals(NormalizeComparable(SegmentToReviewText(unit.SourceSegment)), expectedSource, StringComparison.Ordinal))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(expectedTarget)
                && !string.Equals(NormalizeComparable(SegmentToReviewText(unit.TargetSegment)), expectedTarget, StringComparison.Ordinal))
            {
                return false;
            }

            return true;
        }

        private void UpdateFindingResolvedTuGuid(TmCleanerFinding finding, string tuGuid)
        {
            if (finding == null || string.IsNullOrWhiteSpace(tuGuid))
            {
                return;
            }

            // A GUID equal to the stored one, ignoring case, triggers no upsert and no cache
            // update.
            if (string.Equals(finding.TuGuid ?? string.Empty, tuGuid, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            finding.TuGuid = tuGuid;
            EnsureFindingService().UpsertFinding(finding);
            UpdateOpenFindingCache(new[] { finding });
        }

        /// <summary>
        /// Prefers the TM's own LanguageDirection and otherwise uses the first supported direction.
        /// It throws InvalidOperationException on a null TM or when neither source resolves a
        /// direction, so callers must handle that.
        /// </summary>
        private static ITranslationMemoryLanguageDirection ResolveLanguageDirection(FileBasedTranslationMemory tm)
        {
            if (tm == null)
            {
                throw new InvalidOperationException("TM open returned null.");
            }

            if (tm.LanguageDirection != null)
            {
                return tm.LanguageDirection;
            }

            if (tm.SupportedLanguageDirections != null && tm.SupportedLanguageDirections.Count > 0)
            {
                ITranslationMemoryLanguageDirection byKey = tm.GetLanguageDirection(tm.SupportedLanguageDirections[0]);
                if (byKey != null)
                {
                    return byKey;
                }
            }

            throw new InvalidOperationException("Unable to resolve TM language direction.");
        }

        /// <summary>
        /// Closes the selected findings that are still Open; findings already Closed or Skipped are
        /// left alone. If none were open, only the status text changes and nothing is persisted.
        /// </summary>
        private void MarkSelectedFindingHandledInNativeUi()
        {
            if (_isSaveInProgress)
            {
                _statusLabel.Text = "正在保存到 TM，暂时不能标记已处理。";
                return;
            }

            List<TmCleanerFinding> selectedFindings = GetSelectedFindings();
            if (selectedFindings.Count == 0)
            {
                _statusLabel.Text = "请先选择一条问题记录。";
                return;
            }

            // Navigation is captured before any status change so that, after the list refresh
            // removes or reorders items, the selection position can be restored.
            FindingListNavigationState previousNavigation = CaptureFindingListNavigationState();
            List<TmCleanerFinding> resolved = new List<TmCleanerFinding>();
            foreach (TmCleanerFinding finding in selectedFindings)
            {
                if (finding == null || finding.Status != TmCleanerFindingStatus.Open)
                {
                    continue;
                }

                finding.Status = TmCleanerFindingStatus.Closed;
                resolved.Add(finding);
            }

            if (resolved.Count == 0)
            {
                _statusLabel.Text = "所选问题记录已经关闭。";
                return;
            }

            // Order matters: persist, update the open-finding cache, rebuild the list, then
            // restore navigation against the rebuilt list.
            UpsertManuallyResolvedFindings(resolved);
            UpdateOpenFindingCache(resolved);
            RefreshFindingList();
            RestoreFindingListNavigationAfterMutation(previousNavigation);
            _statusLabel.Text = resolved.Count.ToString(CultureInfo.InvariantCulture) + " 条问题已标记为在 TM 原生界面处理。";
            _monitorConsole.AppendLog("批量关闭问题（已在 TM 原生界面处理）：" + resolved.Count.ToString(CultureInfo.InvariantCulture) + " 条。");
        }

        /// <summary>
        /// Returns null when nothing is selected or the selected item is not a finding list item.
        /// </summary>
        private TmCleanerFinding GetSelectedFinding()
        {
            TmCleanerFindingListItem item = _findingList.SelectedItem as TmCleanerFindingListItem;
            return item == null ? null : item.Finding;
        }

        /// <summary>
        /// Skips selections that are not finding list items or carry no finding, so the result may
        /// be shorter than SelectedItems.
        /// </summary>
        private List<TmCleanerFinding> GetSelectedFindings()
        {
            List<TmCleanerFinding> findings = new List<TmCleanerFinding>();
            foreach (object selected in _findingList.SelectedItems)
            {
                TmCleanerFindingListItem item = selected as TmCleanerFindingListItem;
                if (item != null && item.Finding != null)
                {
                    findings.Add(item.Finding);
                }
            }

            return findings;
        }

        private void UpsertPendingChanges(IReadOnlyList<TmCleanerPendingChange> changes)
        {
            if (changes == null || changes.Count == 0)
            {
                return;
            }

            EnsureWorkspaceStateService().UpsertPendingChanges(changes);
        }

        /// <summary>
        /// Marks the selected Open findings Skipped on the UI thread and defers persistence to the
        /// queued mutation. Example: 5 selected with 3 open gives 3 ignored and skipped = 2, which
        /// is reported in both the status text and the log.
        /// </summary>
        private void IgnoreSelectedFinding()
        {
            Stopwatch uiStopwatch = Stopwatch.StartNew();
            if (_isSaveInProgress)
            {
                _statusLabel.Text = "正在保存到 TM，暂时不能忽略误报。";
                return;
            }

            List<TmCleanerFinding> selectedFindings = GetSelectedFindings();
            if (selectedFindings.Count == 0)
            {
                _statusLabel.Text = "请先选择一条问题记录。";
                return;
            }

            string tmPath = _context == null ? string.Empty : _context.TmPath;
            List<TmCleanerFinding> ignored = new List<TmCleanerFinding>();
            List<TmCleanerFinding> selectedOpenFindings = selectedFindings
                .Where(x => x != null && x.Status == TmCleanerFindingStatus.Open)
                .ToList();
            int skipped = selectedFindings.Count - selectedOpenFindings.Count;

            foreach (TmCleanerFinding finding in selectedOpenFindings)
            {
                finding.Status = TmCleanerFindingStatus.Skipped;
                ignored.Add(finding);
                // After the loop the key holds the last open finding's key. The record id is reset
                // to 0 until the deferred write reports the real id through
                // RememberLastIgnoredLearningRecord.
                _lastIgnoredFindingKey = finding.FindingKey ?? string.Empty;
                _lastIgnoredLearningRecordId = 0;
            }

            if (ignored.Count == 0)
            {
                _statusLabel.Text = "未能忽略所选问题；请确认记录仍为开放状态。";
                return;
            }

            // Persistence is queued first and works on clones, so the cache update and list
            // removal that follow cannot change what gets written.
            QueueIgnoreFindingsPersistence(tmPath, ignored);
            UpdateOpenFindingCache(ignored);
            RemoveFindingsFromVisibleList(ignored);
            MarkLearningStoreDirty();
            _statusLabel.Text = ignored.Count.ToString(CultureInfo.InvariantCulture) +
                                " 条问题已作为误报忽略" + (skipped > 0 ? "，" + skipped.ToString(CultureInfo.InvariantCulture) + " 条未处理。" : "。");
            _monitorConsole.AppendLog("批量忽略误报并写入学习库：" + ignored.Count.ToString(CultureInfo.InvariantCulture) + " 条，失败/跳过 " + skipped.ToString(CultureInfo.InvariantCulture) + " 条。");
            LogSlowUiOperation("IgnoreSelectedFinding", uiStopwatch.ElapsedMilliseconds, UiPerformanceWarningMs);
        }

        private void QueueIgnoreFindingsPersistence(string tmPath, IReadOnlyList<TmCleanerFinding> ignored)
        {
            // Clones are taken once; both the deferred write and the failure handler capture these
            // same copies.
            List<TmCleanerFinding> ignoredCopies = ignored == null
                ? new List<TmCleanerFinding>()
                : ignored.Where(x => x != null).Select(CloneFindingForUi).ToList();
            if (ignoredCopies.Count == 0)
            {
                return;
            }

            foreach (TmCleanerFinding ignoredCopy in ignoredCopies)
            {
                ForgetLocateCacheForFinding(ignoredCopy);
            }

            // The manually resolved set is shared with background upsert code, so it is updated
            // under the same lock the NoLock helper expects its caller to hold.
            lock (_findingBackgroundUpsertSyncRoot)
            {
                RememberManuallyResolvedFindingsNoLock(ignoredCopies);
            }

            // Common cultures are computed now, before queuing; null here forces the per-item path
            // inside the deferred mutation.
            TmCleanerAuditCultures batchLearningCultures = ResolveCommonLearningCultures(ignoredCopies);
            QueueDeferredMutation(new DeferredMutation(
                "ignored findings learning store",
                delegate
                {
                    ITmCleanerFalsePositiveStore store = EnsureFalsePositiveStore();
                    TmCleanerFalsePositiveSqliteStore sqliteStore = store as TmCleanerFalsePositiveSqliteStore;
                    // The batch call needs the SQLite store, more than one finding and one shared
                    // culture pair. Anything else uses the per-item path with each finding's own
                    // cultures.
                    if (sqliteStore != null && ignoredCopies.Count > 1 && batchLearningCultures != null)
                    {
                        IReadOnlyList<long> learningRecordIds = sqliteStore.RecordIgnoredFindings(
                            tmPath,
                            ignoredCopies,
                            batchLearningCultures.SourceCulture,
                            batchLearningCultures.TargetCulture,
                            "Generic");
                        RememberLastIgnoredLearningRecord(ignoredCopies, learningRecordIds);
                        EnsureFindingService().UpsertFindings(ignoredCopies);
                        return;
                    }

                    // In the per-item path only the last returned id survives.
                    // RememberLastIgnoredLearningRecord therefore gets a one-element array and
                    // pairs that id with the last finding.
                    long learningRecordId = 0;
                    foreach (TmCleanerFinding item in ignoredCopies)
                    {
                        TmCleanerAuditCultures learningCultures = ResolveLearningCultures(item);
                        learningRecordId = store.RecordIgnoredFinding(
                            tmPath,
                            item,
                            learningCultures.SourceCulture,
                            learningCultures.TargetCulture,
                            "Generic");
                    }
                    RememberLastIgnoredLearningRecord(ignoredCopies, new[] { learningRecordId });
                    EnsureFindingService().UpsertFindings(ignoredCopies);
                },
                delegate(Exception ex)
                {
                    // On failure the queued copies are reopened and shown again instead of staying
                    // hidden as Skipped.
                    RestoreIgnoredFindingsAfterDeferredFailure(ignoredCopies, ex);
                }));
        }

        /// <summary>
        /// Both cultures must be present on the finding; otherwise the current TM cultures are
        /// used, with no partial mix.
        /// </summary>
        private TmCleanerAuditCultures ResolveLearningCultures(TmCleanerFinding finding)
        {
            if (finding != null && !string.IsNullOrWhiteSpace(finding.SourceCulture) && !string.IsNullOrWhiteSpace(finding.TargetCulture))
            {
                return new TmCleanerAuditCultures(finding.SourceCulture, finding.TargetCulture);
            }

            return ResolveCurrentTmCultures(null);
        }

        /// <summary>
        /// Returns the first finding's cultures only if every finding matches them
        /// case-insensitively. For example, en-US→de-DE with EN-us→de-de is common, but adding one
        /// fr-FR target gives null. A first finding lacking either culture also gives null.
        /// </summary>
        private TmCleanerAuditCultures ResolveCommonLearningCultures(IReadOnlyList<TmCleanerFinding> findings)
        {
            List<TmCleanerFinding> items = findings == null
                ? new List<TmCleanerFinding>()
                : findings.Where(x => x != null).ToList();
            if (items.Count == 0)
            {
                return null;
            }

            TmCleanerAuditCultures common = ResolveFindingLearningCultures(items[0]);
            if (string.IsNullOrWhiteSpace(common.SourceCulture) || string.IsNullOrWhiteSpace(common.TargetCulture))
            {
                return null;
            }

            for (int i = 1; i < items.Count; i++)
            {
                TmCleanerAuditCultures current = ResolveFindingLearningCultures(items[i]);
                if (!string.Equals(common.SourceCulture ?? string.Empty, current.SourceCulture ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(common.TargetCulture ?? string.Empty, current.TargetCulture ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }

            return common;
        }

        /// <summary>
        /// Never returns null; a null finding or null cultures become empty strings.
        /// </summary>
        private static TmCleanerAuditCultures ResolveFindingLearningCultures(TmCleanerFinding finding)
        {
            return new TmCleanerAuditCultures(
                finding == null ? string.Empty : finding.SourceCulture ?? string.Empty,
                finding == null ? string.Empty : finding.TargetCulture ?? string.Empty);
        }

        /// <summary>
        /// Reopens fresh clones, so the captured copies are not mutated, and drops them from the
        /// manually resolved set. It then posts the cache update, a forced refresh and a bilingual
        /// status message with the exception text to the UI thread. Nothing happens if the control
        /// is disposed or has no handle, and BeginInvoke failures are swallowed.
        /// </summary>
        private void RestoreIgnoredFindingsAfterDeferredFailure(IReadOnlyList<TmCleanerFinding> findings, Exception ex)
        {
            List<TmCleanerFinding> items = findings == null
                ? new List<TmCleanerFinding>()
                : findings.Where(x => x != null).Select(CloneFindingForUi).ToList();
            if (items.Count == 0 || IsDisposed || !IsHandleCreated)
            {
                return;
            }

            foreach (TmCleanerFinding item in items)
            {
                item.Status = TmCleanerFindingStatus.Open;
                ForgetManuallyResolvedFinding(item);
            }

            try
            {
                BeginInvoke(new Action(delegate
                {
                    if (IsDisposed)
                    {
                        return;
                    }

                    UpdateOpenFindingCache(items);
                    RequestFindingRefresh(true);
                    _statusLabel.Text = L(
                        "忽略误报后台保存失败，已恢复问题列表：",
                        "Ignore false positive failed in the background; findings were restored: ") + (ex == null ? string.Empty : ex.Message);
                }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Pairs the last finding with the id at index min(ids.Count - 1, findings.Count - 1): 3
        /// findings with 3 ids gives ids[2], with 1 id gives ids[0], and with no ids gives 0.
        /// </summary>
        private void RememberLastIgnoredLearningRecord(IReadOnlyList<TmCleanerFinding> findings, IReadOnlyList<long> ids)
        {
            if (findings == null || findings.Count == 0)
            {
                return;
            }

            TmCleanerFinding finding = findings[findings.Count - 1];
            long learningRecordId = ids == null || ids.Count <= 0
                ? 0
                : ids[Math.Min(ids.Count - 1, findings.Count - 1)];
            // The assignment is posted through BeginInvoke and skipped entirely once the control
            // is disposed or has no window handle.
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            BeginInvoke(new Action(delegate
            {
                if (IsDisposed)
                {
                    return;
                }

                _lastIgnoredFindingKey = finding.FindingKey ?? string.Empty;
                _lastIgnoredLearningRecordId = learningRecordId;
            }));
        }
    }
}
