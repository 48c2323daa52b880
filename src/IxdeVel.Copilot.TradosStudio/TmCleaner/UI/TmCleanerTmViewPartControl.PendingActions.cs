/*
 * Manages the pending-change list in the TM cleaner view: clearing it, withdrawing, confirming,
 * locating and editing queued TU changes, and matching those changes to open findings. Every
 * action goes through the service returned by EnsurePendingService. That service is addressed by
 * TU ID plus action, so an edited change is removed and re-added rather than updated in place.
 * Side state for each change lives in dictionaries keyed by BuildOperationKey (TU ID, GUID,
 * action) and must be cleared alongside the service entry. Clear and withdraw refuse while a save
 * is running and flush deferred mutations first. The detail dialog routes its buttons back into
 * the same save, confirm, withdraw and locate methods.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SdlDesktopControls = Sdl.Desktop.IntegrationApi;
using Sdl.Desktop.IntegrationApi.Interfaces;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Application;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;
using IOPath = System.IO.Path;
using WinPoint = System.Drawing.Point;
using WinPointF = System.Drawing.PointF;
using WinRectangle = System.Drawing.Rectangle;
using WinSizeF = System.Drawing.SizeF;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    public sealed partial class TmCleanerTmViewPartControl : UserControl, IUIControl
    {
        /// <summary>
        /// Lazily yields the open findings that belong to the pending change's TU. As an iterator
        /// it does no work until enumerated, and a null change produces an empty sequence rather
        /// than an exception.
        /// </summary>
        private IEnumerable<TmCleanerFinding> ListOpenFindingsMatchingPending(TmCleanerPendingChange change)
        {
            if (change == null)
            {
                yield break;
            }

            // The service is asked for open findings by TU ID and GUID. Each result is then
            // re-checked with FindingMatchesPendingChange, so a GUID conflict still excludes a
            // finding even if the query returned it.
            var openFindings = EnsureFindingService().ListFindingsByTu(change.TuId, change.TuGuid, TmCleanerFindingStatus.Open);
            foreach (var finding in openFindings)
            {
                if (finding != null && FindingMatchesPendingChange(finding, change))
                {
                    yield return finding;
                }
            }
        }

        /// <summary>
        /// Returns a UI clone of the first open cached finding whose key matches
        /// case-insensitively, or null. A blank key returns null before the lock is taken.
        /// </summary>
        private TmCleanerFinding TryFindOpenFindingInCacheByKey(string findingKey)
        {
            if (string.IsNullOrWhiteSpace(findingKey))
            {
                return null;
            }

            // The cache is read under its lock, and the returned object is a clone. Callers may
            // modify the result without touching the shared cached entry.
            lock (_findingCacheSyncRoot)
            {
                // Select is lazy, so cloning stops at the first key match instead of cloning the
                // whole cache. A null FindingKey compares as empty, so it never equals a non-blank
                // key.
                return _openFindingCache
                    .Where(x => x != null && x.Status == TmCleanerFindingStatus.Open)
                    .Select(CloneFindingForUi)
                    .FirstOrDefault(x => string.Equals(x.FindingKey ?? string.Empty, findingKey, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// TU IDs must match case-insensitively, with null treated as empty. GUIDs are compared
        /// only when both sides have one. Example: finding TU "42" with no GUID and change TU "42"
        /// with GUID "abc" gives true; both GUIDs present but different gives false.
        /// </summary>
        private static bool FindingMatchesPendingChange(TmCleanerFinding finding, TmCleanerPendingChange change)
        {
            if (finding == null || change == null)
            {
                return false;
            }

            if (!string.Equals(finding.TuId ?? string.Empty, change.TuId ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // A missing GUID on either side is treated as compatible, so a match falls back to the
            // TU ID alone.
            if (string.IsNullOrWhiteSpace(finding.TuGuid) || string.IsNullOrWhiteSpace(change.TuGuid))
            {
                return true;
            }

            return string.Equals(finding.TuGuid, change.TuGuid, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A finding is hidden for the session only when it has a non-blank key that appears in
        /// _sessionHiddenFindingKeys. Null findings and keyless findings are never hidden.
        /// </summary>
        private bool IsSessionHiddenFinding(TmCleanerFinding finding)
        {
            if (finding == null)
            {
                return false;
            }

            var key = finding.FindingKey ?? string.Empty;
            return !string.IsNullOrWhiteSpace(key) && _sessionHiddenFindingKeys.Contains(key);
        }

        private void ClearPending()
        {
            // Clearing is blocked while a TM save is running, because the save works from this
            // same list.
            if (_isSaveInProgress)
            {
                _statusLabel.Text = "正在保存到 TM，暂时不能清空保存清单。";
                return;
            }

            // Deferred mutations are flushed first, waiting at most five seconds, so that the
            // clear acts on the settled list.
            FlushDeferredMutations(TimeSpan.FromSeconds(5));
            var pendingService = EnsurePendingService();
            pendingService.ClearPending();
            // All per-operation side state is dropped together with the service entries. Clearing
            // the session-hidden keys lets findings that were hidden behind pending changes show
            // again.
            _oneClickFindingByOperationKey.Clear();
            _pendingReviewStates.Clear();
            _pendingReviewMessages.Clear();
            _pendingReviewKeysInProgress.Clear();
            _sessionHiddenFindingKeys.Clear();
            // The finding cache is invalidated before both lists are refreshed, so the finding
            // list is rebuilt without the cleared hidden keys.
            InvalidateFindingCache();
            RefreshPendingList();
            RefreshFindingList();
            _statusLabel.Text = "保存清单已清空。";
            _monitorConsole.AppendLog("已清空保存清单。");
        }

        private void WithdrawSelectedPending()
        {
            // Withdrawing is refused during a save for the same reason clearing is.
            if (_isSaveInProgress)
            {
                _statusLabel.Text = "正在保存到 TM，暂时不能撤回修改。";
                return;
            }

            var selectedItem = _pendingList.SelectedItem as TmCleanerPendingListItem;
            if (selectedItem == null || selectedItem.Change == null)
            {
                // With no pending item selected, the method first tries to undo the last ignored
                // finding. The selection prompt appears only if that also does nothing.
                if (TryWithdrawLastIgnoredFinding())
                {
                    return;
                }

                _statusLabel.Text = "请先选择一条保存清单里的修改。";
                return;
            }

            var change = selectedItem.Change;
            FlushDeferredMutations(TimeSpan.FromSeconds(5));
            // Removal is keyed by TU ID and action. A false result means the entry was already
            // gone, so the list is refreshed to drop the stale row.
            if (!EnsurePendingService().RemovePending(change.TuId, change.Action))
            {
                _statusLabel.Text = "这条修改已经不在保存清单中。";
                RefreshPendingList();
                return;
            }

            // The operation key also includes the GUID. It must be built from the same three
            // values used when the side state was stored, or those entries would linger.
            var operationKey = BuildOperationKey(change.TuId, change.TuGuid, change.Action);
            _oneClickFindingByOperationKey.Remove(operationKey);
            _pendingReviewStates.Remove(operationKey);
            _pendingReviewMessages.Remove(operationKey);
            _pendingReviewKeysInProgress.Remove(operationKey);
            // Findings hidden because of this change are restored before the lists are refreshed,
            // so they reappear in the finding list.
            RestoreCurrentSessionFindingsForPending(change);
            RefreshPendingList();
            RefreshFindingList();
            _statusLabel.Text = "已撤回修改。";
            _monitorConsole.AppendLog("已撤回保存清单修改：TU " + (change.TuId ?? string.Empty) + "，动作=" + ActionToDisplayText(change.Action) + "。");
        }

        private void ConfirmSelectedPendingAsReviewed()
        {
            var selectedItem = _pendingList.SelectedItem as TmCleanerPendingListItem;
            if (selectedItem == null || selectedItem.Change == null)
            {
                _statusLabel.Text = "请先选择一条保存清单里的修改。";
                return;
            }

            var change = selectedItem.Change;
            // Uses the same fixed manual-confirmation message as the detail dialog's confirm
            // button.
            ConfirmPendingChangeAsReviewed(change, "人工确认无误。");
        }

        private void LocateSelectedPendingInTm()
        {
            var selectedItem = _pendingList.SelectedItem as TmCleanerPendingListItem;
            var change = selectedItem != null ? selectedItem.Change : null;
            if (change == null)
            {
                _statusLabel.Text = "请先选择一条保存清单里的修改。";
                return;
            }

            int tuId;
            // Locating needs a positive integer TU ID parsed with the invariant culture. For
            // example, "123" is accepted, while "0", "-5" or "abc" stop here with a status
            // message.
            if (!int.TryParse(change.TuId ?? string.Empty, NumberStyles.Integer, CultureInfo.InvariantCulture, out tuId) || tuId <= 0)
            {
                _statusLabel.Text = L("保存清单项缺少有效内部 TU ID，无法定位。", "The pending-list item has no valid internal TU ID and cannot be located.");
                return;
            }

            Guid tuGuid;
            // The GUID is optional. Unparsable text and Guid.Empty both count as absent and lead
            // to a null GUID below.
            var hasGuid = Guid.TryParse((change.TuGuid ?? string.Empty).Trim(), out tuGuid) && tuGuid != Guid.Empty;
            // Builds a temporary finding for the locate call. Source and Target hold the
            // pre-change text, falling back to the current text when no original was stored, and
            // Suggestion holds the new target.
            var finding = new TmCleanerFinding
            {
                TuId = change.TuId ?? string.Empty,
                TuGuid = change.TuGuid ?? string.Empty,
                Source = string.IsNullOrWhiteSpace(change.OriginalSource) ? (change.Source ?? string.Empty) : change.OriginalSource,
                Target = string.IsNullOrWhiteSpace(change.OriginalTarget) ? (change.Target ?? string.Empty) : change.OriginalTarget,
                Suggestion = change.Target ?? string.Empty,
                FindingKey = string.IsNullOrWhiteSpace(change.FindingKey)
                    ? "pending|" + BuildOperationKey(change.TuId, change.TuGuid, change.Action)
                    : change.FindingKey
            };

            // Each locate takes a fresh, increasing ID from the shared counter through
            // Interlocked. The ID is passed along with the request so it can be told apart from
            // other locate requests.
            var locateRequestId = Interlocked.Increment(ref _findingToTmLocateRequestId);
            var resolvedTuId = tuId;
            Guid? resolvedTuGuid = hasGuid ? tuGuid : (Guid?)null;
            LocateFindingInTmAsync(resolvedTuId, resolvedTuGuid, finding, locateRequestId);
        }

        private void ShowSelectedPendingDetailDialog()
        {
            var selectedItem = _pendingList.SelectedItem as TmCleanerPendingListItem;
            if (selectedItem == null || selectedItem.Change == null)
            {
                _statusLabel.Text = "请先选择一条保存清单里的修改。";
                return;
            }

            ShowPendingDetailDialog(selectedItem.Change);
        }

        /// <summary>
        /// Shows a modal dialog with the before and after texts, the review state and a live diff,
        /// and offers save, confirm, withdraw and locate actions.
        /// </summary>
        private void ShowPendingDetailDialog(TmCleanerPendingChange change)
        {
            if (change == null)
            {
                return;
            }

            var operationKey = BuildOperationKey(change.TuId, change.TuGuid, change.Action);
            var reviewState = GetPendingReviewState(change);
            string reviewMessage;
            // The review message may be missing. It then stays null and is handled as empty when
            // the review box is filled.
            _pendingReviewMessages.TryGetValue(operationKey, out reviewMessage);

            // Every control is created in a using block, so all of them are disposed once
            // ShowDialog returns.
            using (var dialog = new Form())
            using (var panel = new TableLayoutPanel())
            using (var sourceBox = CreatePendingDetailTextBox(readOnly: true))
            using (var targetBox = CreatePendingDetailTextBox(readOnly: true))
            using (var newSourceBox = CreatePendingDetailTextBox(readOnly: change.Action == TmCleanerPendingAction.UpdateTarget || change.Action == TmCleanerPendingAction.Delete))
            using (var newTargetBox = CreatePendingDetailTextBox(readOnly: change.Action == TmCleanerPendingAction.UpdateSource || change.Action == TmCleanerPendingAction.Delete))
            using (var reviewBox = CreatePendingDetailTextBox(readOnly: true))
            using (var diffBox = CreatePendingDetailTextBox(readOnly: true))
            using (var buttonPanel = new FlowLayoutPanel())
            using (var saveButton = new Button())
            using (var confirmButton = new Button())
            using (var withdrawButton = new Button())
            using (var locateButton = new Button())
            using (var closeButton = new Button())
            {
                dialog.Text = L("保存清单详情 - TU ID ", "Pending List Details - TU ID ") + (change.TuId ?? string.Empty);
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = true;
                dialog.ClientSize = new Size(900, 680);

                panel.Dock = DockStyle.Fill;
                panel.ColumnCount = 2;
                // Seven rows: a label row, the original texts (22%), a label row, the edited texts
                // (24%), a label row, the review and diff boxes (34%), and the button row.
                panel.RowCount = 7;
                panel.Padding = new Padding(10);
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                panel.RowStyles.Add(new RowStyle(SizeType.Percent, 22F));
                panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                panel.RowStyles.Add(new RowStyle(SizeType.Percent, 24F));
                panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                panel.RowStyles.Add(new RowStyle(SizeType.Percent, 34F));
                panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

                // The "before" text falls back to the current text when no original was recorded.
                // That makes a fresh change without originals show identical before and after
                // text.
                var beforeSource = string.IsNullOrWhiteSpace(change.OriginalSource)
                    ? (change.Source ?? string.Empty)
                    : change.OriginalSource;
                var beforeTarget = string.IsNullOrWhiteSpace(change.OriginalTarget)
                    ? (change.Target ?? string.Empty)
                    : change.OriginalTarget;
                sourceBox.Text = beforeSource;
                targetBox.Text = beforeTarget;
                newSourceBox.Text = change.Source ?? string.Empty;
                newTargetBox.Text = change.Target ?? string.Empty;
                reviewBox.Text = TranslateRuntimeText("状态：") + reviewState + Environment.NewLine + TranslateRuntimeText(reviewMessage ?? string.Empty);
                diffBox.Text = BuildPendingDetailDiffSummary(change, newSourceBox.Text, newTargetBox.Text);

                // The diff is recomputed on every text change in either editable box, so it always
                // reflects the unsaved edits.
                EventHandler refreshDiff = (sender, e) => diffBox.Text = BuildPendingDetailDiffSummary(change, newSourceBox.Text, newTargetBox.Text);
                newSourceBox.TextChanged += refreshDiff;
                newTargetBox.TextChanged += refreshDiff;

                panel.Controls.Add(TmCleanerUiTheme.CreateSectionLabel("原源文"), 0, 0);
                panel.Controls.Add(TmCleanerUiTheme.CreateSectionLabel("原译文"), 1, 0);
                panel.Controls.Add(sourceBox, 0, 1);
                panel.Controls.Add(targetBox, 1, 1);
                panel.Controls.Add(TmCleanerUiTheme.CreateSectionLabel("修改后源文"), 0, 2);
                panel.Controls.Add(TmCleanerUiTheme.CreateSectionLabel("修改后译文"), 1, 2);
                panel.Controls.Add(newSourceBox, 0, 3);
                panel.Controls.Add(newTargetBox, 1, 3);
                panel.Controls.Add(TmCleanerUiTheme.CreateSectionLabel("复查意见"), 0, 4);
                panel.Controls.Add(TmCleanerUiTheme.CreateSectionLabel("修改差异"), 1, 4);
                panel.Controls.Add(reviewBox, 0, 5);
                panel.Controls.Add(diffBox, 1, 5);

                buttonPanel.Dock = DockStyle.Fill;
                // The flow runs right to left, so the first button added, Close, sits at the far
                // right and Save ends up leftmost.
                buttonPanel.FlowDirection = FlowDirection.RightToLeft;
                buttonPanel.AutoSize = true;
                saveButton.Text = "保存编辑";
                confirmButton.Text = "人工确认无误";
                withdrawButton.Text = "撤回";
                locateButton.Text = "定位 TU";
                closeButton.Text = "关闭";
                closeButton.DialogResult = DialogResult.Cancel;
                // Save is disabled during a TM save and for Delete actions, since a deletion has
                // no text to edit. Confirm and withdraw are disabled only during a save.
                saveButton.Enabled = !_isSaveInProgress && change.Action != TmCleanerPendingAction.Delete;
                confirmButton.Enabled = !_isSaveInProgress;
                withdrawButton.Enabled = !_isSaveInProgress;
                saveButton.Click += (sender, e) =>
                {
                    // The dialog closes only when the edits were accepted. If validation fails, it
                    // stays open so the user can correct the text.
                    if (SavePendingDetailEdits(change, newSourceBox.Text, newTargetBox.Text))
                    {
                        dialog.DialogResult = DialogResult.OK;
                        dialog.Close();
                    }
                };
                confirmButton.Click += (sender, e) =>
                {
                    ConfirmPendingChangeAsReviewed(change, "人工确认无误。");
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                };
                withdrawButton.Click += (sender, e) =>
                {
                    WithdrawSelectedPending();
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                };
                locateButton.Click += (sender, e) => LocateSelectedPendingInTm();

                buttonPanel.Controls.Add(closeButton);
                buttonPanel.Controls.Add(locateButton);
                buttonPanel.Controls.Add(withdrawButton);
                buttonPanel.Controls.Add(confirmButton);
                buttonPanel.Controls.Add(saveButton);
                panel.Controls.Add(buttonPanel, 0, 6);
                panel.SetColumnSpan(buttonPanel, 2);

                dialog.Controls.Add(panel);
                dialog.CancelButton = closeButton;
                // Translation runs after every caption and label is set, so the whole control
                // tree, title included, is localized in one pass.
                dialog.Text = TranslateRuntimeText(dialog.Text);
                TranslateControlTree(dialog);
                // Modal and owned by this control, so this call blocks until the dialog closes.
                dialog.ShowDialog(this);
            }
        }

        private static TextBox CreatePendingDetailTextBox(bool readOnly)
        {
            // Multiline, wrapped, vertically scrolling box that fills its cell. AttachCopyShortcut
            // adds copy support even to read-only boxes.
            var box = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ReadOnly = readOnly,
                ScrollBars = ScrollBars.Vertical,
                WordWrap = true,
                ShortcutsEnabled = true
            };
            AttachCopyShortcut(box);
            return box;
        }

        /// <summary>
        /// A null source yields a blank change instead of null. String members are normalized from
        /// null to empty, while the action, review status and timestamps are copied as they are.
        /// </summary>
        private static TmCleanerPendingChange ClonePendingChange(TmCleanerPendingChange source)
        {
            if (source == null)
            {
                return new TmCleanerPendingChange();
            }

            return new TmCleanerPendingChange
            {
                TuId = source.TuId ?? string.Empty,
                TuGuid = source.TuGuid ?? string.Empty,
                Action = source.Action,
                Source = source.Source ?? string.Empty,
                Target = source.Target ?? string.Empty,
                OriginalSource = source.OriginalSource ?? string.Empty,
                OriginalTarget = source.OriginalTarget ?? string.Empty,
                FieldValuesJson = source.FieldValuesJson ?? string.Empty,
                FindingKey = source.FindingKey ?? string.Empty,
                Reason = source.Reason ?? string.Empty,
                CreatedAtUtc = source.CreatedAtUtc,
                ReviewStatus = source.ReviewStatus,
                ReviewerId = source.ReviewerId ?? string.Empty,
                ReviewedAtUtc = source.ReviewedAtUtc,
                ApprovedBy = source.ApprovedBy ?? string.Empty,
                ApprovedAtUtc = source.ApprovedAtUtc,
                SessionId = source.SessionId ?? string.Empty,
                ReportId = source.ReportId ?? string.Empty
            };
        }

        /// <summary>
        /// Applies dialog edits by building a reviewed copy of the change and replacing the
        /// original in the pending service. Returns false and changes nothing if validation fails.
        /// </summary>
        private bool SavePendingDetailEdits(TmCleanerPendingChange originalChange, string source, string target)
        {
            if (originalChange == null)
            {
                return false;
            }

            var updated = ClonePendingChange(originalChange);
            var beforeSource = string.IsNullOrWhiteSpace(originalChange.OriginalSource)
                ? (originalChange.Source ?? string.Empty)
                : originalChange.OriginalSource;
            var beforeTarget = string.IsNullOrWhiteSpace(originalChange.OriginalTarget)
                ? (originalChange.Target ?? string.Empty)
                : originalChange.OriginalTarget;
            // The current texts are the defaults. Only the fields the action actually changes take
            // the dialog text, so a source typed into an UpdateTarget change is ignored.
            var currentSource = originalChange.Source ?? string.Empty;
            var currentTarget = originalChange.Target ?? string.Empty;
            if (originalChange.Action == TmCleanerPendingAction.UpdateSource || originalChange.Action == TmCleanerPendingAction.UpdateBoth)
            {
                // Each edited field is prepared against its before text. A false result aborts the
                // save before the service is touched.
                if (!TryPrepareFieldTextForPending("source", originalChange.TuId ?? string.Empty, beforeSource, source, out currentSource))
                {
                    return false;
                }
            }

            if (originalChange.Action == TmCleanerPendingAction.UpdateTarget || originalChange.Action == TmCleanerPendingAction.UpdateBoth)
            {
                if (!TryPrepareFieldTextForPending("target", originalChange.TuId ?? string.Empty, beforeTarget, target, out currentTarget))
                {
                    return false;
                }
            }

            updated.Source = currentSource;
            updated.Target = currentTarget;
            // The copy is marked Reviewed by the current writer, yet its review state is reset to
            // None with a note suggesting a new review, so the list no longer shows it as passed.
            updated.ReviewStatus = TmCleanerReviewStatus.Reviewed;
            updated.ReviewerId = ResolveWriteUserId();
            updated.ReviewedAtUtc = DateTime.UtcNow;

            var pendingService = EnsurePendingService();
            // The service is keyed by TU ID and action, so the old entry is removed before the
            // updated one is added. The removal result is not checked.
            pendingService.RemovePending(originalChange.TuId, originalChange.Action);
            pendingService.AddPending(updated);
            SetPendingReviewState(updated, TmCleanerPendingReviewState.None, "已在详情窗口编辑，建议重新复查。");
            RefreshPendingList();
            _statusLabel.Text = "保存清单详情已更新。";
            _monitorConsole.AppendLog("保存清单详情编辑完成：TU " + (updated.TuId ?? string.Empty) + "。");
            return true;
        }

        /// <summary>
        /// Updates the review fields directly on the object passed in, then re-adds it to the
        /// service and marks its operation as passed. The status text reports this as the item
        /// being shown in green.
        /// </summary>
        private void ConfirmPendingChangeAsReviewed(TmCleanerPendingChange change, string message)
        {
            if (change == null)
            {
                return;
            }

            change.ReviewStatus = TmCleanerReviewStatus.Reviewed;
            change.ReviewerId = ResolveWriteUserId();
            change.ReviewedAtUtc = DateTime.UtcNow;
            var pendingService = EnsurePendingService();
            // Remove-then-add pushes the updated review fields into the service, which is keyed by
            // TU ID and action.
            pendingService.RemovePending(change.TuId, change.Action);
            pendingService.AddPending(change);
            // A null message falls back to the default manual-confirmation text.
            SetPendingReviewState(change, TmCleanerPendingReviewState.Passed, message ?? "人工确认无误。");
            RefreshPendingList();
            _statusLabel.Text = "已人工确认无误，保存清单项已标绿。";
            _monitorConsole.AppendLog("保存清单人工确认无误：TU " + (change.TuId ?? string.Empty) + "。");
        }

        /// <summary>
        /// Builds one section per text the action changes. UpdateBoth gets source and target
        /// sections separated by a blank line, Delete gets a fixed notice, and any other action
        /// yields an empty string.
        /// </summary>
        private string BuildPendingDetailDiffSummary(TmCleanerPendingChange change, string source, string target)
        {
            if (change == null)
            {
                return string.Empty;
            }

            var beforeSource = string.IsNullOrWhiteSpace(change.OriginalSource)
                ? (change.Source ?? string.Empty)
                : change.OriginalSource;
            var beforeTarget = string.IsNullOrWhiteSpace(change.OriginalTarget)
                ? (change.Target ?? string.Empty)
                : change.OriginalTarget;
            var builder = new StringBuilder();
            if (change.Action == TmCleanerPendingAction.UpdateSource || change.Action == TmCleanerPendingAction.UpdateBoth)
            {
                builder.AppendLine(L("源文差异：", "Source diff:"));
                builder.AppendLine(BuildPlainDiffSummary(beforeSource, source ?? string.Empty));
            }

            if (change.Action == TmCleanerPendingAction.UpdateTarget || change.Action == TmCleanerPendingAction.UpdateBoth)
            {
                // The blank separator is added only when a source section already exists, so an
                // UpdateTarget summary does not start with an empty line.
                if (builder.Length > 0)
                {
                    builder.AppendLine();
                }

                builder.AppendLine(L("译文差异：", "Target diff:"));
                builder.AppendLine(BuildPlainDiffSummary(beforeTarget, target ?? string.Empty));
            }

            if (change.Action == TmCleanerPendingAction.Delete)
            {
                builder.AppendLine(L("删除 TU。写回后该 TU 将从 TM 中删除。", "Delete TU. This TU will be removed from the TM after writeback."));
            }

            // Trim removes the trailing newline left by the last AppendLine.
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Diffs the token lists and concatenates the removed tokens and the added tokens, each in
        /// order, into two strings. Each string is truncated to 260 characters for display.
        /// </summary>
        private string BuildPlainDiffSummary(string before, string after)
        {
            var diffOps = ComputeDiff(TokenizeForDiff(before ?? string.Empty), TokenizeForDiff(after ?? string.Empty));
            var removed = string.Concat(diffOps.Where(x => x.Kind == DiffOpKind.Removed).Select(x => x.Text)).Trim();
            var added = string.Concat(diffOps.Where(x => x.Kind == DiffOpKind.Added).Select(x => x.Text)).Trim();
            // Both sides are checked after Trim, so a change that only adds or removes whitespace
            // is reported as having no text change.
            if (string.IsNullOrWhiteSpace(removed) && string.IsNullOrWhiteSpace(added))
            {
                return L("无文本变化。", "No text changes.");
            }

            return L("删除：", "Removed: ") + Truncate(removed, 260) + Environment.NewLine + L("新增：", "Added: ") + Truncate(added, 260);
        }
    }
}
