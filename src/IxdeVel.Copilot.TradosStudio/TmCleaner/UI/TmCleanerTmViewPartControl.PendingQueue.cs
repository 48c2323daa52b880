/*
 * Keeps the TM Cleaner panel in step with the Trados translation memory view. It turns edits and
 * row selections into pending changes, and it starts local rule QA jobs. A timer-driven refresh
 * builds `_context` from the view controller and updates the labels. It reloads the two segment
 * editors only when the active unit changes, then posts a second pass for the selection and page
 * rows. Queueing reads `_context` and the editor boxes. Each candidate text passes through native
 * tag recovery before `AddPendingChange` hands it to the pending service. A recovery failure
 * blocks that unit rather than storing unsafe text. Refresh failures stretch the timer interval
 * until a refresh succeeds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using DocumentFormat.OpenXml;
using Sdl.Desktop.IntegrationApi;
using Sdl.Desktop.IntegrationApi.Interfaces;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Action = System.Action;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.TranslationStudioAutomation.IntegrationApi;
using Sdl.TranslationStudioAutomation.IntegrationApi.Internal;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Core;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    public sealed partial class TmCleanerTmViewPartControl : UserControl, IUIControl, IDisposable
    {
        /// <summary>
        /// Schedules at most one visible-rows pass at a time.
        /// `_contextVisibleRowsRefreshInProgress` acts as a 0/1 gate that stays at 1 from the
        /// moment a pass is posted until that pass finishes.
        /// </summary>
        private void BeginRefreshVisibleRowsContext()
        {
            // `Exchange` sets the gate to 1 and returns the old value, so a nonzero result means a
            // pass is already waiting and this call does nothing. A disposed control
            // short-circuits before the gate is touched.
            if (IsDisposed || Interlocked.Exchange(ref _contextVisibleRowsRefreshInProgress, 1) != 0)
            {
                return;
            }

            if (IsHandleCreated)
            {
                // `BeginInvoke` posts the pass to the UI message queue, so it runs after the
                // current handler returns instead of inside it.
                BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // The full snapshot is taken first, and native edits are recorded only
                        // after it, from the refreshed context.
                        RefreshContextSnapshot(true);
                        RecordNativeEditsFromContext();
                    }
                    finally
                    {
                        // The gate is released in `finally` so that an exception in either step
                        // cannot leave it at 1, which would block every later pass.
                        Interlocked.Exchange(ref _contextVisibleRowsRefreshInProgress, 0);
                    }
                }));
                return;
            }

            // Without a window handle nothing can be posted, so the gate is released at once and
            // the next refresh can try again.
            Interlocked.Exchange(ref _contextVisibleRowsRefreshInProgress, 0);
        }

        private void RefreshFromStudioContext()
        {
            // The same two feature flags guard queueing and QA below; when either is off, the
            // panel switches to its disabled layout and reads no context.
            if (!_featureFlags.EnableWorkspace || !_featureFlags.EnableTmViewPartEnhancement)
            {
                ApplyDisabledModeUi();
                return;
            }

            try
            {
                TranslationMemoriesViewController controller =
                    ApplicationHost<SdlTradosStudioApplication>.Application.GetController<TranslationMemoriesViewController>();

                if (controller == null)
                {
                    // A missing controller is not counted as a failure, so the timer interval and
                    // failure count stay as they were.
                    _tmPathLabel.Text = "TM: (not available)";
                    _activeTuLabel.Text = L("当前内部 TU ID: (不可用)", "Active internal TU ID: (not available)");
                    _selectionLabel.Text = "Selection: 0 row(s)";
                    return;
                }

                // The first pass builds the snapshot with `false`; the posted second pass later
                // refreshes it with `true`.
                _context = BuildContextSnapshot(controller, false);
                SwitchWorkspaceIfNeeded(_context.TmPath);

                // Any successful refresh ends the backoff: the failure count goes back to zero and
                // the timer returns to its default interval.
                _refreshFailureCount = 0;
                if (_refreshTimer.Interval != DefaultRefreshIntervalMs)
                {
                    _refreshTimer.Interval = DefaultRefreshIntervalMs;
                }

                _tmPathLabel.Text = "TM: " + (_context.TmPath.Length == 0 ? "(unknown)" : _context.TmPath);
                _activeTuLabel.Text = L("当前内部 TU ID: ", "Active internal TU ID: ") + (_context.ActiveTuToken.Length == 0 ? "(none)" : _context.ActiveTuToken);
                _selectionLabel.Text = string.Format(
                    CultureInfo.InvariantCulture,
                    "Selection: {0} row(s), page rows: {1}",
                    _context.SelectedTranslationUnits.Count,
                    _context.ActivePageRowCount);

                if (_context.ActiveTranslationUnit != null)
                {
                    string activeToken = _context.ActiveTuToken;
                    // The editors are reloaded only when the active TU token differs by ordinal
                    // comparison. Repeated ticks on the same unit therefore leave the editor text,
                    // including anything the user typed, untouched.
                    if (!string.Equals(activeToken, _lastActiveTuToken, StringComparison.Ordinal))
                    {
                        _lastActiveTuToken = activeToken;
                        TmCleanerSegmentProjection sourceProjection = TmCleanerSegmentProjectionService.Project(_context.ActiveTranslationUnit.SourceSegment);
                        TmCleanerSegmentProjection targetProjection = TmCleanerSegmentProjectionService.Project(_context.ActiveTranslationUnit.TargetSegment);
                        SetRichTextProjection(_sourceTextBox, sourceProjection);
                        SetRichTextProjection(_targetTextBox, targetProjection);
                        UpdateActiveTuTagHint(sourceProjection, targetProjection);

                        // Finding selection follows the active TU only on an actual change, for
                        // the same reason.
                        SyncFindingSelectionFromActiveTu();
                    }
                }
                else
                {
                    // Clearing the remembered token makes the next active unit reload the editors,
                    // even if it is the one seen before.
                    _lastActiveTuToken = string.Empty;
                    UpdateActiveTuTagHint(null, null);
                }

                // The selection and the rows of the active page follow in a second pass, so a
                // current-scope job sees them and not only the active unit.
                BeginRefreshVisibleRowsContext();
            }
            catch (Exception ex)
            {
                _refreshFailureCount++;
                // Linear backoff capped at `MaxRefreshIntervalMs`. The first failure waits 2× the
                // default interval, the second 3×, the third 4×, and so on until the cap is
                // reached.
                int nextIntervalMs = Math.Min(DefaultRefreshIntervalMs * (_refreshFailureCount + 1), MaxRefreshIntervalMs);
                _refreshTimer.Interval = nextIntervalMs;
                // The status line is rewritten only on failures 1 and 2, then on every third
                // failure (3, 6, 9 …), so a persistent error does not churn the label on each
                // tick.
                if (_refreshFailureCount <= 2 || (_refreshFailureCount % 3) == 0)
                {
                    _statusLabel.Text = "Context refresh degraded; retrying with backoff ("
                        + nextIntervalMs.ToString(CultureInfo.InvariantCulture)
                        + "ms). Last error: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Throttle that returns true at most once every five seconds. The timestamp moves only
        /// when true is returned, so rejected calls do not push the window forward.
        /// </summary>
        private bool ShouldRunAutoCloseCheck()
        {
            DateTime now = DateTime.UtcNow;
            if ((now - _lastAutoCloseCheckUtc).TotalSeconds < 5)
            {
                return false;
            }

            _lastAutoCloseCheckUtc = now;
            return true;
        }

        private void QueuePending(TmCleanerPendingAction action)
        {
            QueuePending(action, null);
        }

        /// <summary>
        /// Two paths share this entry. With no explicit targets and any action but Delete, a single
        /// change is built from the top editors and the selected finding. Otherwise each target row
        /// gets the same editor text applied to it.
        /// </summary>
        private void QueuePending(TmCleanerPendingAction action, List<TranslationUnit> explicitTargets)
        {
            if (!_featureFlags.EnableWorkspace || !_featureFlags.EnableTmViewPartEnhancement)
            {
                _statusLabel.Text = "TM Cleaner 当前不可用，无法加入保存清单。";
                return;
            }

            if (explicitTargets == null && action != TmCleanerPendingAction.Delete)
            {
                TmCleanerPendingChange editorOperation = BuildEditorPendingOperation(action);
                if (editorOperation == null)
                {
                    return;
                }

                AddPendingChange(editorOperation);
                RefreshPendingList();
                RefreshFindingList();
                // The status and log report the TU ID of the single editor change, with an empty
                // string in its place when it has none.
                _statusLabel.Text = L("已加入保存清单：", "Added to pending list: ") + ActionToDisplayText(action) + L("，内部 TU ID ", ", internal TU ID ") + (editorOperation.TuId ?? string.Empty) + L("。", ".");
                _monitorConsole.AppendLog(L("顶部编辑已加入保存清单：动作=", "Top editor change added to pending list: action=")
                    + ActionToDisplayText(action)
                    + L("，内部 TU ID=", ", internal TU ID=")
                    + (editorOperation.TuId ?? string.Empty)
                    + L("。", "."));
                return;
            }

            // Explicit targets take precedence; otherwise the rows are resolved from the action
            // and the current context.
            List<TranslationUnit> targets = explicitTargets ?? ResolveTargetTranslationUnits(action);
            if (targets.Count == 0)
            {
                _statusLabel.Text = "当前没有可处理的 TM 行。";
                return;
            }

            string sourceText;
            string resolveError;
            // Both editor boxes must resolve their protected tag tokens before any row is touched.
            // If the source box fails, the target box is not evaluated and `resolveError` holds
            // the source error.
            if (!TryResolveRichTextProjectionText(_sourceTextBox, nativeCandidate: false, out sourceText, out resolveError)
                || !TryResolveRichTextProjectionText(_targetTextBox, nativeCandidate: false, out string targetText, out resolveError))
            {
                _statusLabel.Text = L("无法解析受保护 Tag token：", "Could not resolve protected tag tokens: ") + resolveError;
                return;
            }

            int queued = 0;
            int blockedTagUnsafe = 0;
            foreach (TranslationUnit tu in targets)
            {
                PersistentObjectToken token = ((PersistentObject)tu).ResourceId;
                // Rows without a persisted id and non-empty GUID are skipped silently and counted
                // neither as queued nor as blocked.
                if (token == null || token.Id <= 0 || token.Guid == Guid.Empty)
                {
                    continue;
                }

                string tuToken = token.Id.ToString(CultureInfo.InvariantCulture);
                string originalSourceText = SegmentToText(tu.SourceSegment);
                string originalTargetText = SegmentToText(tu.TargetSegment);
                string nextSourceText = originalSourceText;
                string nextTargetText = originalTargetText;
                // Only the fields the action updates go through tag recovery. Delete and the
                // non-updated field keep their original native text.
                if (action == TmCleanerPendingAction.UpdateSource || action == TmCleanerPendingAction.UpdateBoth)
                {
                    if (!TryPrepareFieldTextForPending("source", tuToken, originalSourceText, sourceText, out nextSourceText))
                    {
                        // A failed field drops the whole TU, even when the other field of an
                        // UpdateBoth would have succeeded; the TU is counted as blocked once.
                        blockedTagUnsafe++;
                        continue;
                    }
                }

                if (action == TmCleanerPendingAction.UpdateTarget || action == TmCleanerPendingAction.UpdateBoth)
                {
                    if (!TryPrepareFieldTextForPending("target", tuToken, originalTargetText, targetText, out nextTargetText))
                    {
                        blockedTagUnsafe++;
                        continue;
                    }
                }

                // The original texts and the captured field values travel with the change, so the
                // pending entry records what the TU held before the edit.
                TmCleanerPendingChange operation = new TmCleanerPendingChange
                {
                    TuId = tuToken,
                    TuGuid = token.Guid.ToString("D"),
                    Action = action,
                    Source = action == TmCleanerPendingAction.UpdateSource || action == TmCleanerPendingAction.UpdateBoth ? nextSourceText : originalSourceText,
                    Target = action == TmCleanerPendingAction.UpdateTarget || action == TmCleanerPendingAction.UpdateBoth ? nextTargetText : originalTargetText,
                    OriginalSource = originalSourceText,
                    OriginalTarget = originalTargetText,
                    FieldValuesJson = CaptureTuFieldsJson(tu),

                    Reason = "tm-viewpart",
                    CreatedAtUtc = DateTime.UtcNow
                };

                AddPendingChange(operation);
                queued++;
            }

            RefreshPendingList();
            RefreshFindingList();
            // Two outcomes are told apart here: nothing queued because every candidate was
            // blocked, versus a normal count with an optional blocked tally. This summary replaces
            // any per-field message `TryPrepareFieldTextForPending` left on the status label
            // during the loop.
            if (queued == 0 && blockedTagUnsafe > 0)
            {
                _statusLabel.Text = L("未加入保存清单：所有候选都无法安全还原原生 Tag，请在 Trados 原生 TM 界面处理。", "Nothing was queued: every candidate failed safe native tag recovery. Please edit in the Trados native TM view.");
            }
            else
            {
                _statusLabel.Text = "已加入保存清单："
                    + ActionToDisplayText(action)
                    + "，共 "
                    + queued.ToString(CultureInfo.InvariantCulture)
                    + " 条。"
                    + (blockedTagUnsafe > 0 ? " 已阻止 " + blockedTagUnsafe.ToString(CultureInfo.InvariantCulture) + " 条原生 Tag 风险项。" : string.Empty);
            }
            _monitorConsole.AppendLog("已加入保存清单：动作="
                + ActionToDisplayText(action)
                + "，数量=" + queued.ToString(CultureInfo.InvariantCulture)
                + (blockedTagUnsafe > 0 ? "；阻止Tag风险项=" + blockedTagUnsafe.ToString(CultureInfo.InvariantCulture) : string.Empty)
                + "。");
        }

        /// <summary>
        /// Order matters. The earlier entry for this TU ID and action is removed before the new one
        /// is added, then its review state is reset. Cached locate data and current-session
        /// findings for the change are dropped last.
        /// </summary>
        private void AddPendingChange(TmCleanerPendingChange change)
        {
            if (change == null)
            {
                return;
            }

            EnsurePendingService().RemovePending(change.TuId, change.Action);
            EnsurePendingService().AddPending(change);
            SetPendingReviewState(change, TmCleanerPendingReviewState.None, string.Empty);
            ForgetLocateCacheForPending(change);
            HideCurrentSessionFindingsForPending(change);
        }

        /// <summary>
        /// Runs the candidate text through native tag template recovery. A null edit counts as
        /// empty text. `preparedText` is what gets queued, and a log line notes when tags were
        /// actually restored. On failure, the status and log name the field and carry the service
        /// diagnostic, and the caller must not queue the field.
        /// </summary>
        private bool TryPrepareFieldTextForPending(string fieldName, string tuId, string originalNativeText, string editedText, out string preparedText)
        {
            if (TmCleanerNativeTagTextService.TryPrepareCandidateWithTemplateMarkers(
                fieldName,
                originalNativeText,
                editedText ?? string.Empty,
                out preparedText,
                out string diagnostic,
                out bool restored))
            {
                if (restored)
                {
                    _monitorConsole.AppendLog(L("已按 RWS 原生结构还原 Tag：", "Restored tags using the RWS native structure: ")
                        + L("内部 TU ID=", "internal TU ID=") + (tuId ?? string.Empty)
                        + L("，字段=", ", field=") + ResolvePendingFieldDisplayName(fieldName) + L("。", "."));
                }

                return true;
            }

            string fieldText = ResolvePendingFieldDisplayName(fieldName);
            // When called from the batch loop in `QueuePending`, this message is later overwritten
            // by the summary status; the log line below keeps the per-TU reason.
            _statusLabel.Text = L("无法安全还原", "Could not safely restore ") + fieldText + L("原生 Tag；已阻止保存清单修改。请在 Trados 原生 TM 界面处理该 TU，或保留原生 Tag 标记不变。", " native tags; the pending-list change was blocked. Edit this TU in the Trados native TM view or keep the native tag markers unchanged.");
            _monitorConsole.AppendLog(L("阻止保存清单修改：无法安全还原原生Tag。内部 TU ID=", "Blocked pending-list change: native tag recovery was unsafe. Internal TU ID=") + (tuId ?? string.Empty)
                + L("，字段=", ", field=") + fieldText
                + L("，原因：", ", reason: ") + (diagnostic ?? string.Empty));
            return false;
        }

        /// <summary>
        /// A missing editor box counts as success with empty text and no error, so callers treat it
        /// as an empty field rather than a failure.
        /// </summary>
        private static bool TryResolveRichTextProjectionText(TmCleanerSegmentEditorControl box, bool nativeCandidate, out string text, out string error)
        {
            if (box == null)
            {
                text = string.Empty;
                error = string.Empty;
                return true;
            }

            return box.TryResolveProjectionText(nativeCandidate, out text, out error);
        }

        private static bool RichTextProjectionHasProtectedTags(TmCleanerSegmentEditorControl box)
        {
            // A missing box is reported as having no protected tags.
            return box != null && box.HasProtectedTags;
        }

        private string ResolvePendingFieldDisplayName(string fieldName)
        {
            // Any name other than "source" (case-insensitive) is shown as the target field.
            return string.Equals(fieldName, "source", StringComparison.OrdinalIgnoreCase)
                ? L("源文", "source")
                : L("译文", "target");
        }

        private string BuildDefaultWorkflowStepText()
        {
            return L("流程：AI整库审校 / 规则预筛 > 问题处理 > 保存清单复查 > 写回/导出", "Workflow: AI Full-TM Review / Rule Precheck > Resolve Findings > Recheck Pending List > Write back/export");
        }

        /// <summary>
        /// Shows the default workflow text when neither segment has tags. Otherwise it shows tag
        /// counts. Unsafe tags only change the label colour and are not included in the text.
        /// </summary>
        private void UpdateActiveTuTagHint(
            TmCleanerSegmentProjection sourceProjection,
            TmCleanerSegmentProjection targetProjection)
        {
            // The label may not exist yet, so the hint is skipped instead of throwing.
            if (_workflowStepLabel == null)
            {
                return;
            }

            int sourceTags = sourceProjection != null && sourceProjection.Tags != null ? sourceProjection.Tags.Count : 0;
            int targetTags = targetProjection != null && targetProjection.Tags != null ? targetProjection.Tags.Count : 0;
            if (sourceTags <= 0 && targetTags <= 0)
            {
                _workflowStepLabel.ForeColor = TmCleanerUiTheme.MutedText;
                _workflowStepLabel.Text = BuildDefaultWorkflowStepText();
                return;
            }

            int semanticTags = CountSemanticTags(sourceProjection) + CountSemanticTags(targetProjection);
            int unsafeTags = CountUnsafeTags(sourceProjection) + CountUnsafeTags(targetProjection);
            // Any unsafe tag in either segment switches the label to a fixed warning colour;
            // otherwise it stays muted.
            _workflowStepLabel.ForeColor = unsafeTags > 0
                ? Color.FromArgb(143, 78, 0)
                : TmCleanerUiTheme.MutedText;
            _workflowStepLabel.Text = string.Format(
                CultureInfo.InvariantCulture,
                L("Tag：当前 TU 源文 {0} / 译文 {1} 个原生 Tag；语义 Tag {2} 个。保存前会按 RWS 原生结构还原，无法安全还原会阻止写回。",
                    "Tags: current TU has {0} source / {1} target native tag(s); {2} semantic tag(s). Pending changes restore the RWS native structure before writeback and are blocked if unsafe."),
                sourceTags,
                targetTags,
                semanticTags);
        }

        private static int CountSemanticTags(TmCleanerSegmentProjection projection)
        {
            // Null tag lists and null entries count as zero, so a missing projection contributes
            // nothing to the sum.
            return projection != null && projection.Tags != null
                ? projection.Tags.Count(x => x != null && x.IsSemanticText)
                : 0;
        }

        private static int CountUnsafeTags(TmCleanerSegmentProjection projection)
        {
            return projection != null && projection.Tags != null
                ? projection.Tags.Count(x => x != null && x.IsUnsafe)
                : 0;
        }

        /// <summary>
        /// Builds one pending change from the top editors. Each box is read twice: as display text,
        /// used only to detect changes, and as a native candidate, which becomes the written text
        /// after tag recovery. Any null return means the status label already explains why nothing
        /// was queued.
        /// </summary>
        private TmCleanerPendingChange BuildEditorPendingOperation(TmCleanerPendingAction action)
        {
            string resolveError;
            if (!TryResolveRichTextProjectionText(_sourceTextBox, nativeCandidate: false, out string originalSourceDisplayText, out resolveError)
                || !TryResolveRichTextProjectionText(_targetTextBox, nativeCandidate: false, out string originalTargetDisplayText, out resolveError)
                || !TryResolveRichTextProjectionText(_sourceTextBox, nativeCandidate: true, out string editedSourceNativeCandidate, out resolveError)
                || !TryResolveRichTextProjectionText(_targetTextBox, nativeCandidate: true, out string editedTargetNativeCandidate, out resolveError))
            {
                _statusLabel.Text = L("无法解析受保护 Tag token：", "Could not resolve protected tag tokens: ") + resolveError;
                return null;
            }

            // The live TU found for the selected finding, or the active unit, is preferred because
            // it supplies real segments and field values. Tokens parsed from the finding are the
            // fallback.
            TmCleanerFinding selectedFinding = GetSelectedFinding();
            TranslationUnit target = ResolveEditorTargetTranslationUnit(selectedFinding);
            string tuId = string.Empty;
            string tuGuid = string.Empty;
            string originalSource = string.Empty;
            string originalTarget = string.Empty;
            string findingOriginalSource = string.Empty;
            string findingOriginalTarget = string.Empty;
            string fieldValuesJson = "{}";

            // In this branch the comparison baseline is the review text of the projected live
            // segments, and the finding is updated with the GUID actually found.
            if (target != null && target.ResourceId != null && target.ResourceId.Id > 0 && target.ResourceId.Guid != Guid.Empty)
            {
                tuId = target.ResourceId.Id.ToString(CultureInfo.InvariantCulture);
                tuGuid = target.ResourceId.Guid.ToString("D");
                originalSource = SegmentToText(target.SourceSegment);
                originalTarget = SegmentToText(target.TargetSegment);
                findingOriginalSource = TmCleanerSegmentProjectionService.Project(target.SourceSegment).ReviewText;
                findingOriginalTarget = TmCleanerSegmentProjectionService.Project(target.TargetSegment).ReviewText;
                fieldValuesJson = CaptureTuFieldsJson(target);
                if (selectedFinding != null)
                {
                    UpdateFindingResolvedTuGuid(selectedFinding, tuGuid);
                }
            }
            else if (selectedFinding != null && TryResolveFindingToken(selectedFinding, out tuId, out tuGuid))
            {
                originalSource = selectedFinding.Source ?? string.Empty;
                originalTarget = selectedFinding.Target ?? string.Empty;
                findingOriginalSource = originalSource;
                findingOriginalTarget = originalTarget;
            }
            else
            {
                _statusLabel.Text = "无法解析要处理的 TU。请先选择问题句段，或在 TM 原生界面选中对应行。";
                return null;
            }

            // If the baseline comes out blank, it is rebuilt by projecting the native text string
            // instead.
            if (string.IsNullOrWhiteSpace(findingOriginalSource))
            {
                findingOriginalSource = TmCleanerSegmentProjectionService.ProjectNativeText(originalSource).ReviewText;
            }

            if (string.IsNullOrWhiteSpace(findingOriginalTarget))
            {
                findingOriginalTarget = TmCleanerSegmentProjectionService.ProjectNativeText(originalTarget).ReviewText;
            }

            // A field counts as changed only if the action covers it. For example, UpdateSource
            // with only the target edited gives both flags false and queues nothing.
            bool sourceChanged = (action == TmCleanerPendingAction.UpdateSource || action == TmCleanerPendingAction.UpdateBoth)
                && !string.Equals(NormalizeComparable(findingOriginalSource), NormalizeComparable(originalSourceDisplayText), StringComparison.Ordinal);
            bool targetChanged = (action == TmCleanerPendingAction.UpdateTarget || action == TmCleanerPendingAction.UpdateBoth)
                && !string.Equals(NormalizeComparable(findingOriginalTarget), NormalizeComparable(originalTargetDisplayText), StringComparison.Ordinal);

            if (!sourceChanged && !targetChanged)
            {
                _statusLabel.Text = "顶部编辑内容未变化，无需加入保存清单或保存到 TM。";
                return null;
            }

            // Unchanged fields keep the original native text, so only edited fields go through tag
            // recovery.
            string newSource = originalSource;
            string newTarget = originalTarget;

            if (sourceChanged && !TryPrepareFieldTextForPending("source", tuId, originalSource, editedSourceNativeCandidate, out newSource))
            {
                return null;
            }

            if (targetChanged && !TryPrepareFieldTextForPending("target", tuId, originalTarget, editedTargetNativeCandidate, out newTarget))
            {
                return null;
            }

            // The finding key is stored on its own and is also appended to the reason after
            // "tm-viewpart-editor|". With no selected finding, the key is empty and the reason
            // ends at the bar.
            return new TmCleanerPendingChange
            {
                TuId = tuId,
                TuGuid = tuGuid,
                Action = action,
                Source = sourceChanged ? newSource : originalSource,
                Target = targetChanged ? newTarget : originalTarget,
                OriginalSource = originalSource,
                OriginalTarget = originalTarget,
                FieldValuesJson = fieldValuesJson,
                FindingKey = selectedFinding == null ? string.Empty : (selectedFinding.FindingKey ?? string.Empty),
                Reason = "tm-viewpart-editor|" + (selectedFinding == null ? string.Empty : (selectedFinding.FindingKey ?? string.Empty)),
                CreatedAtUtc = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Lookup order: by the finding's TU ID among loaded units, then by searching the TM file
        /// for the finding, then the active unit from `_context`. A finding with a blank TU ID goes
        /// straight to the active unit.
        /// </summary>
        private TranslationUnit ResolveEditorTargetTranslationUnit(TmCleanerFinding selectedFinding)
        {
            if (selectedFinding != null && !string.IsNullOrWhiteSpace(selectedFinding.TuId))
            {
                TranslationUnit direct = FindTranslationUnitByTuId(selectedFinding.TuId);
                if (direct == null)
                {
                    direct = FindTranslationUnitInTmFile(selectedFinding);
                }

                if (direct != null)
                {
                    return direct;
                }
            }

            return _context == null ? null : _context.ActiveTranslationUnit;
        }

        /// <summary>
        /// Both outputs are empty unless the finding holds a positive integer ID and a non-empty
        /// GUID. Values are normalised: " 0042 " becomes "42", and the GUID is written in the
        /// hyphenated "D" form.
        /// </summary>
        private static bool TryResolveFindingToken(TmCleanerFinding finding, out string tuId, out string tuGuid)
        {
            tuId = string.Empty;
            tuGuid = string.Empty;

            if (finding == null)
            {
                return false;
            }

            if (!int.TryParse((finding.TuId ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) || id <= 0)
            {
                return false;
            }

            if (!Guid.TryParse((finding.TuGuid ?? string.Empty).Trim(), out Guid guid) || guid == Guid.Empty)
            {
                return false;
            }

            tuId = id.ToString(CultureInfo.InvariantCulture);
            tuGuid = guid.ToString("D");
            return true;
        }


        /// <summary>
        /// Checks only the current scope, meaning the active row or the selected rows. The scope is
        /// built once into a list so the count that is checked and logged matches what is enqueued.
        /// </summary>
        private void RunLocalQaForActiveRow()
        {
            if (!_featureFlags.EnableWorkspace || !_featureFlags.EnableTmViewPartEnhancement)
            {
                _statusLabel.Text = "TM Cleaner 当前不可用，无法执行本地规则 QA。";
                return;
            }

            List<TmCleanerAuditItem> scope = BuildCurrentScopeAuditItems().ToList();
            if (scope.Count == 0)
            {
                _statusLabel.Text = "本地规则 QA 需要当前行或选中的 TM 行。";
                return;
            }

            EnsureTaskCoordinator().EnqueueLocalQaAudit(scope, "本地规则QA 当前选中/当前页");
            _statusLabel.Text = "已开始检查当前范围。";
            _monitorConsole.AppendLog("本地规则QA任务已提交：条目数=" + scope.Count.ToString(CultureInfo.InvariantCulture) + "。");
        }

        /// <summary>
        /// A whole-TM QA run needs the file path from the current context. The path is read from
        /// `_context` when the job is enqueued, not looked up again later.
        /// </summary>
        private void RunLocalQaForFullTm()
        {
            if (!_featureFlags.EnableWorkspace || !_featureFlags.EnableTmViewPartEnhancement)
            {
                _statusLabel.Text = "TM Cleaner 当前不可用，无法执行本地规则 QA。";
                return;
            }

            if (_context == null || string.IsNullOrWhiteSpace(_context.TmPath))
            {
                _statusLabel.Text = "本地规则 QA 整库检查需要先打开一个文件型 TM。";
                _monitorConsole.AppendLog("本地规则QA整库未执行：TM路径不可用。");
                return;
            }

            // The checkpoint prompt supplies the mode, the starting TU ID and a maximum count. A
            // null result ends the call with no status or log change.
            FullTmStartSelection selection = ConfirmFullTmCheckpointMode(_context.TmPath, TmCleanerFullTmAuditKind.LocalQa);
            if (selection == null)
            {
                return;
            }

            EnsureTaskCoordinator().EnqueueFullTmLocalQaAudit(_context.TmPath, selection.Mode, selection.StartTuId, selection.MaxTuCount);
            _statusLabel.Text = "已开始本地规则 QA 整库检查。";
            _monitorConsole.AppendLog("本地规则QA整库任务已提交：TM=" + (_context.TmPath ?? string.Empty) + "。");
        }
    }
}
