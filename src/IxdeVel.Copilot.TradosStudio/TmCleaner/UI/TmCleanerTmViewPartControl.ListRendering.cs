/*
 * Manages two owner-drawn list boxes: a list of pending changes and a list of open findings.
 * Pending rows are matched by an operation key built from TuId, TuGuid and Action. Two
 * dictionaries keyed the same way hold each row's review state and message, which set the row's
 * background colour and add a suffix to its text. The findings list is rebuilt from a filtered
 * snapshot, capped at a visible limit, and ends with a load-more or status row; the previous
 * selection and scroll position are then restored. If the findings cache is not loaded, a
 * background task fills it and then marshals a refresh back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Sdl.Core.Globalization;
using Sdl.Desktop.IntegrationApi;
using Sdl.Desktop.IntegrationApi.Interfaces;
using Sdl.LanguagePlatform.Core;
using Sdl.TranslationStudioAutomation.IntegrationApi;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    public sealed partial class TmCleanerTmViewPartControl : UserControl, IUIControl
    {
        /// <summary>
        /// Adds each non-null change as a row, replacing any row that has the same operation key. A
        /// null or empty input, or a missing list, returns before any timing or update starts. The
        /// extent starts from the current HorizontalExtent, so this method can widen the scroll
        /// range but never narrow it.
        /// </summary>
        private void AppendPendingListItems(IReadOnlyList<TmCleanerPendingChange> changes)
        {
            var appendedChanges = (changes ?? new List<TmCleanerPendingChange>()).Where(x => x != null).ToList();
            if (appendedChanges.Count == 0 || _pendingList == null)
            {
                return;
            }
            var perf = Stopwatch.StartNew();
            var extent = _pendingList.HorizontalExtent;
            _pendingList.BeginUpdate();
            try
            {
                foreach (var change in appendedChanges)
                {
                    // Removing the old row first means a change that is added again replaces its
                    // row instead of duplicating it. The new row always goes at the end, so a
                    // replaced change moves to the bottom.
                    var key = BuildOperationKey(change.TuId, change.TuGuid, change.Action);
                    RemovePendingListItemByKey(key);
                    var item = new TmCleanerPendingListItem(change, TranslateRuntimeText);
                    _pendingList.Items.Add(item);
                    // The measured width includes the review-message suffix, so the horizontal
                    // scroll range covers the text that is actually drawn.
                    extent = Math.Max(extent, MeasureListTextWidth(_pendingList, BuildPendingListDisplayText(item)));
                }
            }
            finally
            {
                _pendingList.EndUpdate();
            }
            // Padding adds the scrollbar width plus 16 px; for example, a widest text of 300 px
            // with a 17 px scrollbar gives 333. When nothing was measured, the extent is 0.
            _pendingList.HorizontalExtent = extent <= 0
                ? 0
                : extent + SystemInformation.VerticalScrollBarWidth + 16;

            // Elapsed time and the warning threshold are passed to LogSlowUiOperation, which
            // decides whether to report.
            LogSlowUiOperation("AppendPendingListItems", perf.ElapsedMilliseconds, UiPerformanceWarningMs);
        }

        /// <summary>
        /// Removes every row whose change builds the same key, ignoring case. A blank key removes
        /// nothing. The loop runs from the end so that RemoveAt never shifts a row that has not
        /// been visited yet.
        /// </summary>
        private void RemovePendingListItemByKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key) || _pendingList == null)
            {
                return;
            }
            for (var i = _pendingList.Items.Count - 1; i >= 0; i--)
            {
                // Rows that are not TmCleanerPendingListItem, or that have no change, are never
                // removed here.
                var wrapper = _pendingList.Items[i] as TmCleanerPendingListItem;
                if (wrapper != null && wrapper.Change != null &&
                    string.Equals(BuildOperationKey(wrapper.Change.TuId, wrapper.Change.TuGuid, wrapper.Change.Action), key, StringComparison.OrdinalIgnoreCase))
                {
                    _pendingList.Items.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Removes the finding rows whose FindingKey is in the given set, ignoring case. Null
        /// findings and blank keys are dropped before the set is built. If no keys remain or the
        /// list is missing, only the detail preview is refreshed.
        /// </summary>
        private void RemoveFindingsFromVisibleList(IReadOnlyList<TmCleanerFinding> findings)
        {
            var keys = new HashSet<string>(
                (findings ?? new List<TmCleanerFinding>()).Where(x => x != null && !string.IsNullOrWhiteSpace(x.FindingKey)).Select(x => x.FindingKey),
                StringComparer.OrdinalIgnoreCase);
            if (keys.Count == 0 || _findingList == null)
            {
                UpdateFindingDetailPreview();
                return;
            }

            var perf = Stopwatch.StartNew();
            // The index is captured before any removal so that selection can move to the nearest
            // surviving row.
            var previousIndex = _findingList.SelectedIndex;
            var removedAnyVisibleFinding = false;
            _findingList.BeginUpdate();
            try
            {
                // The loop runs backwards so that each RemoveAt leaves the indices still to be
                // checked unchanged.
                for (var i = _findingList.Items.Count - 1; i >= 0; i--)
                {
                    var item = _findingList.Items[i] as TmCleanerFindingListItem;
                    if (item == null || item.Finding == null)
                    {
                        continue;
                    }
                    if (!keys.Contains(item.Finding.FindingKey ?? string.Empty))
                    {
                        continue;
                    }
                    _findingList.Items.RemoveAt(i);
                    removedAnyVisibleFinding = true;
                }
                // Row numbers are rebuilt inside the same BeginUpdate block, so the numbering
                // stays consecutive from 1. This runs even when nothing was removed.
                ReindexVisibleFindingListItems();
            }
            finally
            {
                _findingList.EndUpdate();
            }
            // When no row was removed, the selection is left alone and only the preview is
            // refreshed.
            if (removedAnyVisibleFinding)
            {
                SelectNextFindingAfterRemoval(previousIndex);
            }
            else
            {
                UpdateFindingDetailPreview();
            }

            LogSlowUiOperation("RemoveFindingsFromVisibleList", perf.ElapsedMilliseconds, UiPerformanceWarningMs);
        }

        /// <summary>
        /// Replaces each finding row with a new item that carries the next display number, starting
        /// at 1. Rows of other types, and findings with a null Finding, are skipped and do not use
        /// up a number. For example, rows [finding, finding, load-more] become 1 and 2, and the
        /// load-more row is unchanged.
        /// </summary>
        private void ReindexVisibleFindingListItems()
        {
            if (_findingList == null)
            {
                return;
            }

            var displayIndex = 1;
            for (var i = 0; i < _findingList.Items.Count; i++)
            {
                var item = _findingList.Items[i] as TmCleanerFindingListItem;
                if (item == null || item.Finding == null)
                {
                    continue;
                }

                _findingList.Items[i] = new TmCleanerFindingListItem(displayIndex, item.Finding, TranslateRuntimeText);
                displayIndex++;
            }
        }

        /// <summary>
        /// Moves the selection to the finding row nearest the old index. It then warms the locate
        /// cache, schedules auto-locate and renders the snapshot preview for that finding. If no
        /// finding row is left, only the detail preview is updated.
        /// </summary>
        private void SelectNextFindingAfterRemoval(int previousIndex)
        {
            var nextIndex = FindNearestFindingListItemIndex(previousIndex);
            if (nextIndex >= 0)
            {
                SelectFindingListIndexSilently(nextIndex);
                BeginWarmExactLocateCacheForFinding(GetSelectedFinding());
                ScheduleAutoLocateSelectedFinding();
                RenderSelectedFindingSnapshotPreview();
                // Focus errors are swallowed because the selection and preview have already been
                // applied by this point.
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
                return;
            }
            UpdateFindingDetailPreview();
        }

        /// <summary>
        /// Records the review state and message for an operation under its key, overwriting any
        /// earlier values. A null message is stored as empty. This method does not repaint; the
        /// caller must invalidate or refresh the list for colours to change.
        /// </summary>
        private void SetPendingReviewState(TmCleanerPendingChange operation, TmCleanerPendingReviewState state, string message)
        {
            if (operation == null)
            {
                return;
            }
            var key = BuildOperationKey(operation.TuId, operation.TuGuid, operation.Action);
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }
            _pendingReviewStates[key] = state;
            _pendingReviewMessages[key] = message ?? string.Empty;
        }

        /// <summary>
        /// Gives every pending row the same height: the height of "Ag" in the list font, at least
        /// 16, plus 8. A measured height of 15 gives 24, and 20 gives 28.
        /// </summary>
        private void PendingListOnMeasureItem(object sender, MeasureItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= _pendingList.Items.Count)
            {
                return;
            }
            var _ = _pendingList.Items[e.Index];
            // Uses the control's own font when the list has none.
            var font = _pendingList.Font ?? Font;
            var textHeight = Math.Max(16, TextRenderer.MeasureText("Ag", font).Height);
            e.ItemHeight = textHeight + 8;
        }

        /// <summary>
        /// Marks as Failed each pending change whose TuId matches the finding, ignoring case, then
        /// repaints the list. If the finding has a blank TuGuid, every change with that TuId is
        /// marked. Otherwise a change with a different GUID is marked only if its key is currently
        /// under review.
        /// </summary>
        private void MarkPendingReviewIssueForFinding(TmCleanerFinding finding)
        {
            if (finding == null || string.IsNullOrWhiteSpace(finding.TuId))
            {
                return;
            }
            var pending = EnsurePendingService().ListPending().Where(x => x != null).ToList();
            foreach (var change in pending)
            {
                if (!string.Equals(change.TuId ?? string.Empty, finding.TuId ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var key = BuildOperationKey(change.TuId, change.TuGuid, change.Action);
                // For example, take a finding with TuId "5" and GUID "a", and a change with TuId
                // "5" and GUID "b". If the change's key is not in progress, the change is skipped;
                // if it is in progress, it is marked Failed.
                if (!_pendingReviewKeysInProgress.Contains(key) && !string.Equals(change.TuGuid ?? string.Empty, finding.TuGuid ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(finding.TuGuid))
                {
                    continue;
                }
                _pendingReviewStates[key] = TmCleanerPendingReviewState.Failed;
                _pendingReviewMessages[key] = BuildPendingReviewFindingMessage(finding);
            }
            _pendingList.Invalidate();
        }

        /// <summary>
        /// Builds a multi-line message. It starts with a header, adds the RuleId after a colon that
        /// is full-width in the Chinese UI, then adds the reason, evidence and suggestion on their
        /// own lines, each passed through TranslateRuntimeText. A null finding returns only the
        /// header sentence.
        /// </summary>
        private string BuildPendingReviewFindingMessage(TmCleanerFinding finding)
        {
            if (finding == null)
            {
                return L("复查发现问题。", "Review found an issue.");
            }
            var sb = new StringBuilder();
            sb.Append(L("复查发现问题", "Review found an issue"));
            if (!string.IsNullOrWhiteSpace(finding.RuleId))
            {
                sb.Append(IsChineseUi() ? "：" : ": ").Append(finding.RuleId);
            }
            if (!string.IsNullOrWhiteSpace(finding.Reason))
            {
                sb.Append(Environment.NewLine).Append(TranslateRuntimeText(finding.Reason));
            }
            if (!string.IsNullOrWhiteSpace(finding.Evidence))
            {
                sb.Append(Environment.NewLine).Append(L("证据：", "Evidence: ")).Append(TranslateRuntimeText(finding.Evidence));
            }
            if (!string.IsNullOrWhiteSpace(finding.Suggestion))
            {
                sb.Append(Environment.NewLine).Append(L("建议：", "Suggestion: ")).Append(TranslateRuntimeText(finding.Suggestion));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Finishes a pending-list LLM review and does nothing unless the in-progress flag is set.
        /// Each reviewed key that has no state or is still Checking becomes Passed. A Failed state
        /// set by MarkPendingReviewIssueForFinding is kept.
        /// </summary>
        private void CompletePendingLlmReview()
        {
            if (!_isPendingLlmReviewInProgress)
            {
                return;
            }
            // Only changes still held by the pending service are checked. In-progress keys for
            // changes no longer pending are simply dropped by the Clear below.
            var pending = EnsurePendingService().ListPending().Where(x => x != null).ToList();
            foreach (var change in pending)
            {
                var key = BuildOperationKey(change.TuId, change.TuGuid, change.Action);
                if (!_pendingReviewKeysInProgress.Contains(key))
                {
                    continue;
                }
                if (!_pendingReviewStates.TryGetValue(key, out var state) || state == TmCleanerPendingReviewState.Checking)
                {
                    _pendingReviewStates[key] = TmCleanerPendingReviewState.Passed;
                    _pendingReviewMessages[key] = L("LLM 复查未发现问题。", "LLM review found no issues.");
                }
            }
            // The set is cleared only after the loop because the loop reads it.
            _pendingReviewKeysInProgress.Clear();
            _isPendingLlmReviewInProgress = false;
            _pendingLlmReviewTaskStarted = false;
            RefreshPendingList();
            _statusLabel.Text = L("保存清单 LLM 复查完成。绿色项可保存到 TM，红色项需确认。", "Pending list LLM review completed. Green items can be saved to TM; red items need confirmation.");
        }

        /// <summary>
        /// Ends the local QA LLM review: it clears both flags and rebuilds the findings list so
        /// that the review results appear. It does nothing unless the review flag is set.
        /// </summary>
        private void CompleteLocalQaLlmReview()
        {
            if (!_isLocalQaLlmReviewInProgress)
            {
                return;
            }
            _isLocalQaLlmReviewInProgress = false;
            _localQaLlmReviewTaskStarted = false;
            RefreshFindingList();
            _statusLabel.Text = L("AI 复核规则结果完成：明确误报已自动忽略并写入学习库，AI 确认的真错仍保留给人工复核。", "AI rule-finding review completed: clear false positives were auto-ignored and added to the learning store; confirmed issues remain for human review.");
        }

        /// <summary>
        /// Paints one pending row. The background comes from the review state, lightened by 12%
        /// when the row is selected. The text, with its review suffix, is drawn on a single line
        /// with an ellipsis; selected rows also get a highlight border. A row that is not a pending
        /// item gets an empty key and draws with no text.
        /// </summary>
        private void PendingListOnDrawItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= _pendingList.Items.Count)
            {
                return;
            }
            var item = _pendingList.Items[e.Index] as TmCleanerPendingListItem;
            var change = item == null ? null : item.Change;
            var key = change == null ? string.Empty : BuildOperationKey(change.TuId, change.TuGuid, change.Action);
            TmCleanerPendingReviewState state;
            // For a missing key, TryGetValue leaves state at the enum's default value, which then
            // goes through the same colour mapping.
            _pendingReviewStates.TryGetValue(key, out state);
            var backColor = ResolvePendingReviewBackColor(state);
            if ((e.State & DrawItemState.Selected) != 0)
            {
                backColor = ControlPaint.Light(backColor, 0.12f);
            }
            using (var brush = new SolidBrush(backColor))
            {
                e.Graphics.FillRectangle(brush, e.Bounds);
            }
            var text = item == null ? string.Empty : item.ToString();
            text = BuildPendingListDisplayText(item, key, text);
            // The text is inset 4 px on every side; Math.Max keeps the width and height at least 1
            // on very small rows.
            var textBounds = new Rectangle(e.Bounds.X + 4, e.Bounds.Y + 4, Math.Max(1, e.Bounds.Width - 8), Math.Max(1, e.Bounds.Height - 8));
            TextRenderer.DrawText(e.Graphics, text, e.Font, textBounds, SystemColors.ControlText, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.TextBoxControl);
            if ((e.State & DrawItemState.Selected) != 0)
            {
                var borderRect = new Rectangle(e.Bounds.X, e.Bounds.Y, Math.Max(1, e.Bounds.Width - 1), Math.Max(1, e.Bounds.Height - 1));
                using (var borderPen = new Pen(SystemColors.Highlight))
                {
                    e.Graphics.DrawRectangle(borderPen, borderRect);
                }
            }
            e.DrawFocusRectangle();
        }

        /// <summary>
        /// Finding rows are at least FindingListBaseItemHeight, or the text height plus 6. Other
        /// rows (placeholders, load-more and status rows) are at least 28, or the text height plus
        /// 8. For example, a 16 px text height gives a non-finding row of 28.
        /// </summary>
        private void FindingListOnMeasureItem(object sender, MeasureItemEventArgs e)
        {
            if (_findingList == null || e.Index < 0 || e.Index >= _findingList.Items.Count)
            {
                return;
            }
            var font = _findingList.Font ?? Font;
            var textHeight = Math.Max(16, TextRenderer.MeasureText("Ag", font).Height);
            var finding = _findingList.Items[e.Index] as TmCleanerFindingListItem;
            e.ItemHeight = finding == null
                ? Math.Max(28, textHeight + 8)
                : Math.Max(FindingListBaseItemHeight, textHeight + 6);
        }

        /// <summary>
        /// Paints a finding row. Unselected odd rows use a raised surface to create alternating
        /// bands, and a divider is drawn along the bottom edge. A 3 px stripe in the severity
        /// colour sits at the left, and the compact text is drawn between left+8 and right-5. Rows
        /// of any other type are passed to DrawFindingListStatusItem.
        /// </summary>
        private void FindingListOnDrawItem(object sender, DrawItemEventArgs e)
        {
            if (_findingList == null || e.Index < 0 || e.Index >= _findingList.Items.Count)
            {
                return;
            }
            var bounds = e.Bounds;
            var selected = (e.State & DrawItemState.Selected) != 0;
            var finding = _findingList.Items[e.Index] as TmCleanerFindingListItem;
            if (finding == null)
            {
                DrawFindingListStatusItem(e, bounds, selected);
                return;
            }
            // A null Finding is replaced by a fresh instance so that Severity can still be read.
            // The severity's name string is what SeverityColor receives.
            var severity = (finding.Finding ?? new TmCleanerFinding()).Severity.ToString();
            var accent = selected ? TmCleanerUiTheme.Primary : TmCleanerUiTheme.BorderSoft;
            var rowBack = selected ? TmCleanerUiTheme.PrimarySubtle : TmCleanerUiTheme.Surface;
            if (!selected && e.Index % 2 == 1)
            {
                rowBack = TmCleanerUiTheme.SurfaceRaised;
            }
            using (var brush = new SolidBrush(rowBack))
            {
                e.Graphics.FillRectangle(brush, bounds);
            }
            using (var pen = new Pen(accent))
            {
                e.Graphics.DrawLine(pen, bounds.Left, bounds.Bottom - 1, bounds.Right, bounds.Bottom - 1);
            }
            var stripeBounds = new Rectangle(bounds.Left + 1, bounds.Top + 2, 3, Math.Max(1, bounds.Height - 4));
            using (var brush = new SolidBrush(TmCleanerUiTheme.SeverityColor(severity)))
            {
                e.Graphics.FillRectangle(brush, stripeBounds);
            }
            var textLeft = bounds.Left + 8;
            var textRight = bounds.Right - 5;
            var textBounds = new Rectangle(textLeft, bounds.Top + 2, Math.Max(1, textRight - textLeft), Math.Max(1, bounds.Height - 4));
            var text = finding.CompactText;
            TextRenderer.DrawText(e.Graphics, text, e.Font, textBounds, TmCleanerUiTheme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            if (selected)
            {
                var borderRect = new Rectangle(bounds.X, bounds.Y, Math.Max(1, bounds.Width - 1), Math.Max(1, bounds.Height - 1));
                using (var borderPen = new Pen(TmCleanerUiTheme.Primary))
                {
                    e.Graphics.DrawRectangle(borderPen, borderRect);
                }
            }
            e.DrawFocusRectangle();
        }

        /// <summary>
        /// Draws a non-finding row from the item's ToString, using muted colours, a 10 px
        /// horizontal inset and a 4 px vertical inset. A null item draws as empty text.
        /// </summary>
        private void DrawFindingListStatusItem(DrawItemEventArgs e, Rectangle bounds, bool selected)
        {
            using (var brush = new SolidBrush(selected ? TmCleanerUiTheme.PrimarySubtle : TmCleanerUiTheme.SurfaceMuted))
            {
                e.Graphics.FillRectangle(brush, bounds);
            }
            var text = (_findingList.Items[e.Index] ?? string.Empty).ToString();
            var textBounds = new Rectangle(bounds.Left + 10, bounds.Top + 4, Math.Max(1, bounds.Width - 20), Math.Max(1, bounds.Height - 8));
            TextRenderer.DrawText(e.Graphics, text, e.Font, textBounds, TmCleanerUiTheme.MutedText, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
        /// <summary>
        /// Passed rows get a green tint, Failed rows a red tint and Checking rows a yellow tint;
        /// any other state uses the window colour. These match the colours named in the status text
        /// at the end of a review.
        /// </summary>
        private static Color ResolvePendingReviewBackColor(TmCleanerPendingReviewState state)
        {
            if (state == TmCleanerPendingReviewState.Passed)
            {
                return Color.FromArgb(224, 245, 232);
            }
            if (state == TmCleanerPendingReviewState.Failed)
            {
                return Color.FromArgb(255, 228, 225);
            }
            if (state == TmCleanerPendingReviewState.Checking)
            {
                return Color.FromArgb(255, 248, 220);
            }
            return SystemColors.Window;
        }

        /// <summary>
        /// Derives the key and base text from the item so that the width measured when appending
        /// matches the text that is drawn.
        /// </summary>
        private string BuildPendingListDisplayText(TmCleanerPendingListItem item)
        {
            var change = item == null ? null : item.Change;
            var key = change == null ? string.Empty : BuildOperationKey(change.TuId, change.TuGuid, change.Action);
            return BuildPendingListDisplayText(item, key, item == null ? string.Empty : item.ToString());
        }

        /// <summary>
        /// Appends " | ", the review label and the stored message, with line breaks flattened to
        /// spaces and the message passed to Truncate with 90. A blank key, a missing message or a
        /// blank message returns the base text unchanged.
        /// </summary>
        private string BuildPendingListDisplayText(TmCleanerPendingListItem item, string key, string baseText)
        {
            var text = baseText ?? string.Empty;
            string message;
            if (!string.IsNullOrWhiteSpace(key) && _pendingReviewMessages.TryGetValue(key, out message) && !string.IsNullOrWhiteSpace(message))
            {
                text += " | " + L("复查：", "Review: ") + Truncate(TranslateRuntimeText(message).Replace(Environment.NewLine, " "), 90);
            }
            return text;
        }

        /// <summary>
        /// Measures on a single line, with no padding and an unbounded size, so the text never
        /// wraps. A null list or empty text returns 0.
        /// </summary>
        private static int MeasureListTextWidth(ListBox list, string text)
        {
            if (list == null || string.IsNullOrEmpty(text))
            {
                return 0;
            }
            var size = TextRenderer.MeasureText(
                text,
                list.Font ?? Control.DefaultFont,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
            return Math.Max(0, size.Width);
        }

        /// <summary>
        /// Rebuilds the findings list. If the cache is not loaded, it shows a placeholder and
        /// starts a background load. Otherwise it filters the snapshot, adds rows up to the visible
        /// limit plus a trailing load-more or status row, and then restores the selection and
        /// scroll position. It finishes by completing a pending select-all, or by syncing with the
        /// active TU, and updating the preview.
        /// </summary>
        private void RefreshFindingList()
        {
            if (IsDisposed)
            {
                return;
            }
            // A call that arrives while a rebuild is running returns without doing anything.
            if (_findingListRefreshInProgress)
            {
                return;
            }
            if (!_findingCacheLoaded)
            {
                _findingList.BeginUpdate();
                try
                {
                    _findingList.Items.Clear();
                    _findingList.Items.Add(L("正在后台加载问题列表，请稍候。", "Loading findings in the background, please wait."));
                }
                finally
                {
                    _findingList.EndUpdate();
                }
                _findingList.HorizontalExtent = 0;
                _statusLabel.Text = L("正在后台加载问题列表，请稍候。", "Loading findings in the background, please wait.");
                StartOpenFindingCacheLoadAsync();
                return;
            }

            _findingListRefreshInProgress = true;
            // The selected key, index and top row are captured before Items.Clear, which would
            // lose them.
            var selectedItem = _findingList.SelectedItem as TmCleanerFindingListItem;
            var selectedKey = selectedItem == null || selectedItem.Finding == null
                ? string.Empty
                : selectedItem.Finding.FindingKey ?? string.Empty;
            var previousIndex = _findingList.SelectedIndex;
            var previousTopIndex = _findingList.TopIndex;
            try
            {
                var findings = GetOpenFindingSnapshot();
                // An empty snapshot still refreshes the filter choices. It also consumes any
                // pending select-all request so that it does not carry over to a later refresh.
                if (findings.Count == 0)
                {
                    RefreshFindingFilterChoices(findings);
                    _findingList.BeginUpdate();
                    try
                    {
                        _findingList.Items.Clear();
                        _findingList.Items.Add(_findingCacheLoaded
                            ? L("当前没有开放问题。", "There are no open findings.")
                            : L("问题列表正在后台准备中。", "Findings are still preparing in the background."));
                    }
                    finally
                    {
                        _findingList.EndUpdate();
                    }
                    _findingList.HorizontalExtent = 0;
                    if (!_findingCacheLoaded)
                    {
                        StartOpenFindingCacheLoadAsync();
                    }
                    if (_selectAllFindingsAfterRefresh)
                    {
                        _selectAllFindingsAfterRefresh = false;
                        _statusLabel.Text = L("当前没有可选的问题。", "There are no findings to select.");
                    }
                    UpdateFindingDetailPreview();
                    return;
                }

                RefreshFindingFilterChoices(findings);
                var filtered = ApplyFindingFilters(findings);
                if (_selectAllFindingsAfterRefresh)
                {
                    // Select-all raises the limit to the full filtered count so that every match
                    // becomes a row. For example, a limit of 100 with 350 filtered findings
                    // becomes 350.
                    _findingListVisibleLimit = Math.Max(Math.Max(FindingListInitialVisibleCount, _findingListVisibleLimit), filtered.Count);
                }
                // The limit never drops below the initial visible count.
                var visibleLimit = Math.Max(FindingListInitialVisibleCount, _findingListVisibleLimit);
                var visible = filtered.Take(visibleLimit).ToList();
                var extent = 0;
                _findingList.BeginUpdate();
                try
                {
                    _findingList.Items.Clear();
                    for (var i = 0; i < visible.Count; i++)
                    {
                        var item = new TmCleanerFindingListItem(i + 1, visible[i], TranslateRuntimeText);
                        _findingList.Items.Add(item);
                        extent = Math.Max(extent, MeasureListTextWidth(_findingList, item.CompactText));
                    }
                    // The load-more row carries the shown count, the total, and the next batch
                    // size, which is the smaller of FindingListLoadMoreCount and the remaining
                    // count. For example, with 100 of 130 shown and a batch of 50, it offers 30.
                    if (filtered.Count > visible.Count)
                    {
                        var loadMore = new TmCleanerFindingLoadMoreItem(visible.Count, filtered.Count, Math.Min(FindingListLoadMoreCount, filtered.Count - visible.Count), IsChineseUi());
                        _findingList.Items.Add(loadMore);
                        extent = Math.Max(extent, MeasureListTextWidth(_findingList, loadMore.ToString()));
                    }
                    else if (filtered.Count > FindingListInitialVisibleCount)
                    {
                        // This row appears only when every filtered finding is shown and the count
                        // exceeds the initial count, that is, after the list has been expanded.
                        var statusItem = new TmCleanerFindingListStatusItem(
                            L("已显示当前筛选条件下的全部 ", "All ") +
                            filtered.Count.ToString(CultureInfo.InvariantCulture) +
                            L(" 条。", " filtered finding(s) are visible."));
                        _findingList.Items.Add(statusItem);
                        extent = Math.Max(extent, MeasureListTextWidth(_findingList, statusItem.ToString()));
                    }
                }
                finally
                {
                    _findingList.EndUpdate();
                }
                _findingList.HorizontalExtent = extent <= 0
                    ? 0
                    : extent + SystemInformation.VerticalScrollBarWidth + 16;

                var restored = false;
                // Restoring by key is tried only if the old index still falls within the new
                // visible rows.
                if (!string.IsNullOrWhiteSpace(selectedKey) && previousIndex >= 0 && previousIndex < visible.Count)
                {
                    for (var i = 0; i < _findingList.Items.Count; i++)
                    {
                        var item = _findingList.Items[i] as TmCleanerFindingListItem;
                        if (item == null || item.Finding == null)
                        {
                            continue;
                        }
                        if (string.Equals(item.Finding.FindingKey ?? string.Empty, selectedKey, StringComparison.OrdinalIgnoreCase))
                        {
                            SelectFindingListIndexSilently(i);
                            restored = true;
                            break;
                        }
                    }
                }
                if (!restored && previousIndex >= 0 && _findingList.Items.Count > 0)
                {
                    // The fallback clamps the old index to the last visible finding; for example,
                    // index 7 with 5 visible rows gives 4. It is used only if that row is a
                    // finding item.
                    var fallbackIndex = Math.Min(previousIndex, Math.Max(0, visible.Count - 1));
                    if (fallbackIndex >= 0 && fallbackIndex < visible.Count && _findingList.Items[fallbackIndex] is TmCleanerFindingListItem)
                    {
                        SelectFindingListIndexSilently(fallbackIndex);
                        restored = true;
                    }
                }
                // The scroll position is restored after the selection so that selecting a row does
                // not leave the list scrolled elsewhere.
                RestoreFindingListTopIndex(previousTopIndex);

                if (_selectAllFindingsAfterRefresh)
                {
                    var selectedCount = SelectAllVisibleFindingItems();
                    // With a partial cache, the select-all flag stays set and a completion load
                    // starts, so a later refresh selects everything again. The early return skips
                    // syncing with the TU and updating the preview.
                    if (_findingCachePartial)
                    {
                        StartOpenFindingCacheCompletionAsync();
                        _statusLabel.Text = L("完整问题列表正在后台补齐；已先选中当前显示的 ", "The full findings list is still catching up in the background; selected the currently visible ") +
                            selectedCount.ToString(CultureInfo.InvariantCulture) +
                            L(" 条，补齐后会自动全选当前筛选条件下的全部 Findings。", " item(s). All findings matching the current filters will be selected when catch-up completes.");
                        return;
                    }
                    _selectAllFindingsAfterRefresh = false;
                    _statusLabel.Text = selectedCount.ToString(CultureInfo.InvariantCulture) + L(" 条问题已选中。", " finding(s) selected.");
                    return;
                }

                // Selection follows the active TU only when neither the key nor the index could be
                // restored.
                if (!restored)
                {
                    SyncFindingSelectionFromActiveTu();
                }
                UpdateFindingDetailPreview();
            }
            finally
            {
                // Clearing the flag in finally lets later refreshes run after an exception or any
                // of the early returns.
                _findingListRefreshInProgress = false;
            }
        }

        /// <summary>
        /// Starts at most one background load at a time. Interlocked.Exchange sets the flag to 1
        /// and returns its old value, so a concurrent caller sees 1 and returns. The load runs on
        /// the thread pool, and any exception is captured and passed to the UI thread instead of
        /// being thrown.
        /// </summary>
        private void StartOpenFindingCacheLoadAsync()
        {
            if (Interlocked.Exchange(ref _findingCacheLoadInProgress, 1) != 0)
            {
                return;
            }
            Task.Run(() =>
            {
                Exception failure = null;
                try
                {
                    LoadOpenFindingsSnapshot();
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                // When the control is disposed, the flag is reset and no work is marshalled to the
                // UI.
                if (IsDisposed)
                {
                    Interlocked.Exchange(ref _findingCacheLoadInProgress, 0);
                    return;
                }
                BeginInvoke(new Action(() =>
                {
                    // The flag is reset before RefreshFindingList, so a refresh that still finds
                    // the cache unloaded can start another load instead of being blocked.
                    Interlocked.Exchange(ref _findingCacheLoadInProgress, 0);
                    if (failure == null)
                    {
                        RefreshFindingList();
                        if (_findingCachePartial)
                        {
                            StartOpenFindingCacheCompletionAsync();
                        }
                    }
                    else
                    {
                        _statusLabel.Text = "加载问题列表失败：" + failure.Message;
                    }
                }));
            });
        }
    }
}
