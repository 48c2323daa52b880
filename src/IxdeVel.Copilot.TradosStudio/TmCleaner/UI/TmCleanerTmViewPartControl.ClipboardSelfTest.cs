/*
 * Runs an in-process self-test of the two segment editors' copy, cut, select-all, drag-selection
 * and typing behaviour and writes a JSON report to the temp folder. The same partial class also
 * tears down timers and subscriptions on disposal, handles several timer ticks, and loads and
 * saves the inline settings panel. In the self-test, RunClipboardSelfTest calls one runner per
 * case. Each runner loads text into an editor with SetPlainText or SetProjection, drives it
 * through the ForSelfTest hooks, and reads results back from the editor or the clipboard.
 * Clipboard cases go through PrepareClipboardForSelfTest and WaitForClipboardSelfTestText.
 * LoadInlineSettings fills the settings controls from stored config, BuildInlineApiConfigFromUi
 * reads them back, and SaveInlineSettingsAsync validates and persists them off the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Sdl.Desktop.IntegrationApi.Interfaces;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    public sealed partial class TmCleanerTmViewPartControl : UserControl, IUIControl
    {
        /// <summary>
        /// Runs fourteen cases, one source and one target variant of each kind, and collects them
        /// into one report. The report file is written even when an exception stops the run
        /// partway.
        /// </summary>
        private void RunClipboardSelfTest()
        {
            // Uses a fixed name in the temp folder, so each run overwrites the previous report.
            var resultPath = Path.Combine(Path.GetTempPath(), "tm-cleaner-clipboard-selftest.json");
            var cases = new List<TmCleanerClipboardSelfTestCase>();
            // Status starts as "fail", so an exception before the verdict is computed still
            // reports failure. Cases is an empty snapshot here and is refreshed after the run or
            // in the catch.
            var result = new TmCleanerClipboardSelfTestResult
            {
                Status = "fail",
                ResultPath = resultPath,
                StudioProcess = Process.GetCurrentProcess().ProcessName,
                PluginVersion = Assembly.GetExecutingAssembly().GetName().Version == null ? string.Empty : Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                Cases = cases.ToArray()
            };

            try
            {
                // Both editors must be editable because the typing and cut cases change their
                // text. Each runner also sets ReadOnly to false on its own editor.
                SetInteractiveEnabled(true);
                _sourceTextBox.ReadOnly = false;
                _targetTextBox.ReadOnly = false;

                // Each case replaces its editor's content before acting, so no case depends on
                // text left by an earlier one. The selected word appears only once in each sample
                // text.
                cases.Add(RunSelectedCopySelfTestCase("source-ctrl-c-selected-text", _sourceTextBox, "source alpha copy omega", "copy"));
                cases.Add(RunSelectedCopySelfTestCase("target-ctrl-c-selected-text", _targetTextBox, "target alpha copy omega", "copy"));
                // The inline tag is dropped but the spaces on both sides of it are kept, so "Left
                // " plus " Right" gives the expected double space in "Left  Right".
                cases.Add(RunTagFreeCopyAllSelfTestCase("source-ctrl-c-tag-free-copy-all", _sourceTextBox, "Left <1 id=\"x\"/> Right", "Left  Right"));
                cases.Add(RunTagFreeCopyAllSelfTestCase("target-ctrl-c-tag-free-copy-all", _targetTextBox, "Start <1 id=\"y\"/> End", "Start  End"));
                // Two tags are dropped, leaving two double spaces. The same native text and
                // expectation are reused by the selection-persistence and drag cases below.
                cases.Add(RunTagFreeSelectAllCopySelfTestCase("source-ctrl-a-copies-tag-free-all", _sourceTextBox, "Left <1 id=\"x\"/> Middle <2 id=\"z\"/> Right", "Left  Middle  Right"));
                cases.Add(RunTagFreeSelectAllCopySelfTestCase("target-ctrl-a-copies-tag-free-all", _targetTextBox, "Start <1 id=\"y\"/> Center <2 id=\"z\"/> End", "Start  Center  End"));
                cases.Add(RunSelectAllSelectionPersistsSelfTestCase("source-ctrl-a-selection-persists", _sourceTextBox, "Left <1 id=\"x\"/> Middle <2 id=\"z\"/> Right", "Left  Middle  Right"));
                cases.Add(RunSelectAllSelectionPersistsSelfTestCase("target-ctrl-a-selection-persists", _targetTextBox, "Start <1 id=\"y\"/> Center <2 id=\"z\"/> End", "Start  Center  End"));
                cases.Add(RunDragAcrossTagsSelfTestCase("source-drag-selection-crosses-tag", _sourceTextBox, "Left <1 id=\"x\"/> Middle <2 id=\"z\"/> Right", "Left  Middle  Right"));
                cases.Add(RunDragAcrossTagsSelfTestCase("target-drag-selection-crosses-tag", _targetTextBox, "Start <1 id=\"y\"/> Center <2 id=\"z\"/> End", "Start  Center  End"));
                // Offset 6 in "Alpha omega" is just after the space, so inserting "X" gives "Alpha
                // Xomega". The caret moves from 6 to 7, the offset plus the insertion length. In
                // the target case, 7 plus 1 gives 8.
                cases.Add(RunTypingPreservesCaretSelfTestCase("source-typing-preserves-caret", _sourceTextBox, "Alpha omega", 6, "X", "Alpha Xomega", 7));
                cases.Add(RunTypingPreservesCaretSelfTestCase("target-typing-preserves-caret", _targetTextBox, "Target omega", 7, "Y", "Target Yomega", 8));
                cases.Add(RunCutSelfTestCase("source-ctrl-x-cuts-text", _sourceTextBox, "source alpha cut omega", "cut"));
                cases.Add(RunCutSelfTestCase("target-ctrl-x-cuts-text", _targetTextBox, "target alpha cut omega", "cut"));

                result.Cases = cases.ToArray();
                // A null entry counts as a failure, so the run passes only when every one of the
                // fourteen entries passed.
                result.Status = cases.All(delegate(TmCleanerClipboardSelfTestCase x) { return x != null && x.Passed; }) ? "pass" : "fail";
                // Joins "name: failure" for each failed non-null case with "; ", so the report
                // shows every failing case in one line.
                result.Failure = result.Status == "pass"
                    ? string.Empty
                    : string.Join("; ", cases.Where(delegate(TmCleanerClipboardSelfTestCase x) { return x != null && !x.Passed; }).Select(delegate(TmCleanerClipboardSelfTestCase x) { return x.Name + ": " + x.Failure; }).ToArray());
                // Status text is set only when the run finishes without an exception. The catch
                // branch leaves the status label unchanged.
                SetStatusText("TM Cleaner clipboard self-test: " + result.Status);
            }
            catch (Exception ex)
            {
                // The runners catch their own exceptions, so this catches failures from the
                // surrounding steps. The cases collected before the failure are kept in the
                // report.
                result.Status = "fail";
                result.Failure = ex.Message;
                result.Cases = cases.ToArray();
            }

            try
            {
                // Writes indented JSON as UTF-8 without a byte-order mark. A write failure is
                // shown in the status text and is not rethrown.
                File.WriteAllText(resultPath, JsonConvert.SerializeObject(result, Formatting.Indented), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                SetStatusText("TM Cleaner clipboard self-test result write failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads plain text, selects the given substring, sends Ctrl+C, and passes when the
        /// clipboard matches the selection ordinally. It makes at most three attempts, so the worst
        /// case is roughly three one-second waits plus two 100 ms pauses.
        /// </summary>
        private static TmCleanerClipboardSelfTestCase RunSelectedCopySelfTestCase(string name, TmCleanerSegmentEditorControl editor, string text, string selected)
        {
            var result = new TmCleanerClipboardSelfTestCase { Name = name, Expected = selected ?? string.Empty };
            try
            {
                editor.SetPlainText(text);
                editor.ReadOnly = false;
                // When the selection cannot be made, the case returns early with an empty Actual
                // and without setting Passed.
                if (!editor.TrySelectPlainTextForSelfTest(selected))
                {
                    result.Actual = string.Empty;
                    result.Failure = "Could not select expected text.";
                    return result;
                }

                // The first attempt uses the selection made above. Each retry first pumps pending
                // messages, waits 100 ms and selects the text again before copying.
                for (var attempt = 0; attempt < 3; attempt++)
                {
                    if (attempt > 0)
                    {
                        System.Windows.Forms.Application.DoEvents();
                        Thread.Sleep(100);
                        editor.TrySelectPlainTextForSelfTest(selected);
                    }
                    // Puts a sentinel on the clipboard first, so a value left over from an earlier
                    // case cannot equal the expected text and pass by accident.
                    PrepareClipboardForSelfTest();
                    editor.InvokeCopyShortcutForSelfTest();
                    result.Actual = WaitForClipboardSelfTestText(result.Expected, 1000);
                    if (string.Equals(result.Actual, result.Expected, StringComparison.Ordinal))
                    {
                        break;
                    }
                }
                // The verdict is taken from the last attempt's Actual, which is the matching value
                // when the loop ended early.
                result.Passed = string.Equals(result.Actual, result.Expected, StringComparison.Ordinal);
                result.Failure = result.Passed ? string.Empty : "Clipboard did not contain selected text after Ctrl+C.";
            }
            catch (Exception ex)
            {
                result.Failure = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Loads a projection built from native text with inline tags, focuses the first text run
        /// without selecting anything, and sends Ctrl+C. The clipboard must then hold the whole
        /// text with the tags removed. It retries up to three times in the same way as the
        /// selected-copy case.
        /// </summary>
        private static TmCleanerClipboardSelfTestCase RunTagFreeCopyAllSelfTestCase(string name, TmCleanerSegmentEditorControl editor, string nativeText, string expected)
        {
            var result = new TmCleanerClipboardSelfTestCase { Name = name, Expected = expected ?? string.Empty };
            try
            {
                editor.SetProjection(TmCleanerSegmentProjectionService.ProjectNativeText(nativeText));
                editor.ReadOnly = false;
                // A false result means no text run could take focus. The case then fails without
                // touching the clipboard.
                if (!editor.FocusFirstTextRunForSelfTest())
                {
                    result.Actual = string.Empty;
                    result.Failure = "Could not focus text run.";
                    return result;
                }

                for (var attempt = 0; attempt < 3; attempt++)
                {
                    if (attempt > 0)
                    {
                        System.Windows.Forms.Application.DoEvents();
                        Thread.Sleep(100);
                        editor.FocusFirstTextRunForSelfTest();
                    }
                    PrepareClipboardForSelfTest();
                    editor.InvokeCopyShortcutForSelfTest();
                    result.Actual = WaitForClipboardSelfTestText(result.Expected, 1000);
                    if (string.Equals(result.Actual, result.Expected, StringComparison.Ordinal))
                    {
                        break;
                    }
                }
                // The leak check only changes the verdict if the expected text itself contains a
                // marker. Otherwise it picks the more specific failure message.
                var leaked = ContainsClipboardTagLeak(result.Actual);
                result.Passed = string.Equals(result.Actual, result.Expected, StringComparison.Ordinal) && !leaked;
                result.Failure = result.Passed
                    ? string.Empty
                    : leaked
                        ? "Clipboard contains tag text."
                        : "Clipboard did not contain tag-free copy-all text after Ctrl+C.";
            }
            catch (Exception ex)
            {
                result.Failure = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Same flow as the copy-all case, except each attempt sends Ctrl+A before Ctrl+C. That
        /// tests select-all across two tags and not the no-selection copy path.
        /// </summary>
        private static TmCleanerClipboardSelfTestCase RunTagFreeSelectAllCopySelfTestCase(string name, TmCleanerSegmentEditorControl editor, string nativeText, string expected)
        {
            var result = new TmCleanerClipboardSelfTestCase { Name = name, Expected = expected ?? string.Empty };
            try
            {
                editor.SetProjection(TmCleanerSegmentProjectionService.ProjectNativeText(nativeText));
                editor.ReadOnly = false;
                if (!editor.FocusFirstTextRunForSelfTest())
                {
                    result.Actual = string.Empty;
                    result.Failure = "Could not focus text run.";
                    return result;
                }

                for (var attempt = 0; attempt < 3; attempt++)
                {
                    if (attempt > 0)
                    {
                        System.Windows.Forms.Application.DoEvents();
                        Thread.Sleep(100);
                        editor.FocusFirstTextRunForSelfTest();
                    }
                    PrepareClipboardForSelfTest();
                    // Select-all is repeated on every attempt, so a retry does not depend on the
                    // selection surviving the previous try.
                    editor.InvokeSelectAllShortcutForSelfTest();
                    editor.InvokeCopyShortcutForSelfTest();
                    result.Actual = WaitForClipboardSelfTestText(result.Expected, 1000);
                    if (string.Equals(result.Actual, result.Expected, StringComparison.Ordinal))
                    {
                        break;
                    }
                }
                var leaked = ContainsClipboardTagLeak(result.Actual);
                result.Passed = string.Equals(result.Actual, result.Expected, StringComparison.Ordinal) && !leaked;
                result.Failure = result.Passed
                    ? string.Empty
                    : leaked
                        ? "Clipboard contains tag text after Ctrl+A then Ctrl+C."
                        : "Clipboard did not contain tag-free full text after Ctrl+A then Ctrl+C.";
            }
            catch (Exception ex)
            {
                result.Failure = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Does not use the clipboard. After Ctrl+A, the case checks that the full cross-tag
        /// selection is still in place once queued messages have been processed.
        /// </summary>
        private static TmCleanerClipboardSelfTestCase RunSelectAllSelectionPersistsSelfTestCase(string name, TmCleanerSegmentEditorControl editor, string nativeText, string expected)
        {
            var result = new TmCleanerClipboardSelfTestCase { Name = name, Expected = expected ?? string.Empty };
            try
            {
                editor.SetProjection(TmCleanerSegmentProjectionService.ProjectNativeText(nativeText));
                editor.ReadOnly = false;
                if (!editor.FocusFirstTextRunForSelfTest())
                {
                    result.Actual = string.Empty;
                    result.Failure = "Could not focus text run.";
                    return result;
                }

                editor.InvokeSelectAllShortcutForSelfTest();
                // Pumps messages, waits 150 ms and pumps again, so focus and key messages queued
                // by the shortcut are handled before the selection is read.
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(150);
                System.Windows.Forms.Application.DoEvents();
                result.Actual = editor.SelectedText;
                // Both conditions must hold. The editor must report a full logical selection, and
                // SelectedText must equal the tag-free text.
                var hasLogicalSelection = editor.HasFullLogicalSelectionForSelfTest();
                var leaked = ContainsClipboardTagLeak(result.Actual);
                result.Passed = hasLogicalSelection && string.Equals(result.Actual, result.Expected, StringComparison.Ordinal) && !leaked;
                result.Failure = result.Passed
                    ? string.Empty
                    : leaked
                        ? "Stable Ctrl+A selection contains tag text."
                        : "Ctrl+A cross-tag selection was not preserved after focus/key events.";
            }
            catch (Exception ex)
            {
                result.Failure = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Simulates a drag selection from the first text run across both protected tags. It passes
        /// when SelectedText equals the full tag-free text and no tag marker leaks into it.
        /// </summary>
        private static TmCleanerClipboardSelfTestCase RunDragAcrossTagsSelfTestCase(string name, TmCleanerSegmentEditorControl editor, string nativeText, string expected)
        {
            var result = new TmCleanerClipboardSelfTestCase { Name = name, Expected = expected ?? string.Empty };
            try
            {
                editor.SetProjection(TmCleanerSegmentProjectionService.ProjectNativeText(nativeText));
                editor.ReadOnly = false;
                if (!editor.FocusFirstTextRunForSelfTest())
                {
                    result.Actual = string.Empty;
                    result.Failure = "Could not focus text run.";
                    return result;
                }

                // On failure, whatever partial selection exists is recorded as Actual, so the
                // report shows how far the drag got.
                if (!editor.InvokeDragAcrossTagsForSelfTest())
                {
                    result.Actual = editor.SelectedText;
                    result.Failure = "Could not create drag selection across protected tags.";
                    return result;
                }

                result.Actual = editor.SelectedText;
                var leaked = ContainsClipboardTagLeak(result.Actual);
                result.Passed = string.Equals(result.Actual, result.Expected, StringComparison.Ordinal) && !leaked;
                result.Failure = result.Passed
                    ? string.Empty
                    : leaked
                        ? "Drag selection contains tag text."
                        : "Drag selection did not cross protected tags.";
            }
            catch (Exception ex)
            {
                result.Failure = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Checks that inserting text mid-segment leaves the caret right after the insertion.
        /// </summary>
        private static TmCleanerClipboardSelfTestCase RunTypingPreservesCaretSelfTestCase(
            string name,
            TmCleanerSegmentEditorControl editor,
            string text,
            int offset,
            string insertion,
            string expectedText,
            int expectedCaret)
        {
            // Text and caret are folded into one "text|caret:N" string, so the report shows both
            // in one field. Invariant culture keeps the digits the same under any locale.
            var result = new TmCleanerClipboardSelfTestCase { Name = name, Expected = (expectedText ?? string.Empty) + "|caret:" + expectedCaret.ToString(System.Globalization.CultureInfo.InvariantCulture) };
            try
            {
                string actualText;
                int actualCaret;
                // The hook receives the starting text, offset and insertion and returns the
                // resulting text and caret through out parameters. False means typing could not be
                // performed.
                if (!editor.InvokeInsertTextAtPlainTextOffsetForSelfTest(text, offset, insertion, out actualText, out actualCaret))
                {
                    result.Actual = string.Empty;
                    result.Failure = "Could not type into the segment editor.";
                    return result;
                }

                result.Actual = (actualText ?? string.Empty) + "|caret:" + actualCaret.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // The verdict compares the raw text and the caret separately, not the combined
                // display strings.
                result.Passed = string.Equals(actualText, expectedText, StringComparison.Ordinal) && actualCaret == expectedCaret;
                result.Failure = result.Passed ? string.Empty : "Typing in the middle of the segment did not preserve the caret position.";
            }
            catch (Exception ex)
            {
                result.Failure = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Single attempt with no retry. It passes only when the clipboard holds the selection and
        /// the editor text no longer contains it. For "source alpha cut omega", the word "cut" must
        /// be gone from the editor.
        /// </summary>
        private static TmCleanerClipboardSelfTestCase RunCutSelfTestCase(string name, TmCleanerSegmentEditorControl editor, string text, string selected)
        {
            var result = new TmCleanerClipboardSelfTestCase { Name = name, Expected = selected ?? string.Empty };
            try
            {
                editor.SetPlainText(text);
                editor.ReadOnly = false;
                if (!editor.TrySelectPlainTextForSelfTest(selected))
                {
                    result.Actual = string.Empty;
                    result.Failure = "Could not select expected text.";
                    return result;
                }

                PrepareClipboardForSelfTest();
                editor.InvokeCutShortcutForSelfTest();
                result.Actual = WaitForClipboardSelfTestText(result.Expected, 1000);
                var removed = editor.Text.IndexOf(selected, StringComparison.Ordinal) < 0;
                result.Passed = string.Equals(result.Actual, result.Expected, StringComparison.Ordinal) && removed;
                // When the case fails, the message is chosen by whether the text was removed. A
                // removed selection means the clipboard was the part that failed.
                result.Failure = result.Passed ? string.Empty : removed ? "Clipboard did not contain cut text after Ctrl+X." : "Editor text still contains the cut selection after Ctrl+X.";
            }
            catch (Exception ex)
            {
                result.Failure = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Loads a sentinel value that no case expects. Errors are ignored because
        /// Clipboard.SetText throws when another process holds the clipboard, and a failed reset
        /// only makes the later wait less strict.
        /// </summary>
        private static void PrepareClipboardForSelfTest()
        {
            try { Clipboard.SetText("__tm_cleaner_clipboard_selftest_before__", TextDataFormat.UnicodeText); }
            catch { }
        }

        /// <summary>
        /// Polls every 25 ms until the clipboard text equals the expected value or the deadline
        /// passes, then returns the last value read. With 1000 ms that is at most about forty
        /// polls. The timeout never drops below 100 ms.
        /// </summary>
        private static string WaitForClipboardSelfTestText(string expected, int timeoutMs)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(100, timeoutMs));
            string actual = string.Empty;
            while (DateTime.UtcNow < deadline)
            {
                // Pumping messages lets the editor's copy or cut handlers run on this same UI
                // thread between polls.
                System.Windows.Forms.Application.DoEvents();
                try
                {
                    // Read errors are ignored and polling continues. In that case actual keeps the
                    // last value that was read successfully, or an empty string.
                    actual = Clipboard.ContainsText() ? Clipboard.GetText(TextDataFormat.UnicodeText) : string.Empty;
                    if (string.Equals(actual, expected, StringComparison.Ordinal))
                    {
                        return actual;
                    }
                }
                catch
                {
                }
                Thread.Sleep(25);
            }
            return actual;
        }

        /// <summary>
        /// Treats the text as containing tag residue if it has "&lt;1", "[", "#" or "tag" in any
        /// case. Legitimate sample text must avoid these, which is why the test strings contain
        /// none of them.
        /// </summary>
        private static bool ContainsClipboardTagLeak(string text)
        {
            var value = text ?? string.Empty;
            return value.IndexOf("<1", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("[", StringComparison.Ordinal) >= 0
                || value.IndexOf("Tag", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("#", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Stops and disposes the six timers first, so no tick runs while the rest is torn down.
        /// base.Dispose runs whether or not disposing is true.
        /// </summary>
        protected override void Dispose(bool disposing)
{
    if (disposing)
    {
        _refreshTimer.Stop();
        _refreshTimer.Dispose();

        _heartbeatTimer.Stop();
        _heartbeatTimer.Dispose();

        _findingRefreshTimer.Stop();
        _findingRefreshTimer.Dispose();

        _autoLocateTimer.Stop();
        _autoLocateTimer.Dispose();

        _nativeFindingDisplayTimer.Stop();
        _nativeFindingDisplayTimer.Dispose();

        _findingDetailTimer.Stop();
        _findingDetailTimer.Dispose();

        // Drops the pending display request and advances the detail-resolve request id atomically,
        // so a resolve started under the old id no longer matches the current one.
        _pendingNativeFindingDisplayRequest = null;
        Interlocked.Increment(ref _findingDetailResolveRequestId);

        // Runs after the timers are stopped, so no new deferred mutation can be queued during the
        // flush. The call is given a five-second limit.
        FlushDeferredMutations(TimeSpan.FromSeconds(5));

        if (_findingMetaFont != null)
        {
            _findingMetaFont.Dispose();
            _findingMetaFont = null;
        }

        DisposeDiffFontCache();

        // Handlers are removed only when the subscribed flag is set. The flag is then cleared, so
        // a second Dispose does not try to unsubscribe again.
        if (_taskCoordinator != null && _taskCoordinatorEventsSubscribed)
        {
            _taskCoordinator.LogReceived -= TaskCoordinatorOnLogReceived;
            _taskCoordinator.ProgressChanged -= TaskCoordinatorOnProgressChanged;
            _taskCoordinator.FindingReceived -= TaskCoordinatorOnFindingReceived;
            _taskCoordinator.FindingsReceived -= TaskCoordinatorOnFindingsReceived;
            _taskCoordinator.SaveCompleted -= TaskCoordinatorOnSaveCompleted;
            _taskCoordinator.TaskStateChanged -= TaskCoordinatorOnTaskStateChanged;
            _taskCoordinatorEventsSubscribed = false;
        }

        (_taskCoordinator as IDisposable)?.Dispose();
        // Clears the one-click lookup and the locate cache after the coordinator is gone, so no
        // event can refill them.
        _oneClickFindingByOperationKey.Clear();

        ClearLocateCache();

        // Flush errors are swallowed, so unregistering and base.Dispose still run.
        if (_workspaceStateService != null)
        {
            try
            {
                _workspaceStateService.Flush();
            }
            catch
            {
            }
        }

        // Unregistering happens after the flush, so the state service is still registered while
        // its last state is written.
        if (_workspaceStateService != null && _workspaceStateRegistered)
        {
            TmCleanerLifecycleCoordinator.UnregisterStateService(_workspaceStateService);
            _workspaceStateRegistered = false;
        }
    }

    base.Dispose(disposing);
}

        /// <summary>
        /// Skips the refresh while background work is busy. A later tick retries, so no refresh is
        /// queued.
        /// </summary>
        private void RefreshTimerOnTick(object sender, EventArgs e)
        {
            if (_taskCoordinator != null && _taskCoordinator.IsBusy)
            {
                // Skip the refresh while background work is running.
                return;
            }
            RefreshFromStudioContext();
        }

        private void HeartbeatTimerOnTick(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Acts as a one-shot that stops itself on each tick. The busy flag is captured before the
        /// list is rebuilt, so the notice reflects the state during this refresh.
        /// </summary>
        private void FindingRefreshTimerOnTick(object sender, EventArgs e)
        {
            _findingRefreshTimer.Stop();
            try
            {
                var busyDuringRefresh = _taskCoordinator != null && _taskCoordinator.IsBusy;
                RefreshFindingList();
                if (busyDuringRefresh)
                {
                    _statusLabel.Text = L(
                        "扫描进行中，Findings 会按设置间隔自动刷新；也可点击“刷新 Findings”。完整列表会在任务结束后补齐。",
                        "Scan is running; findings refresh at the configured interval. You can also click Refresh Findings. The full list will catch up when the task finishes.");
                }
            }
            finally
            {
                // Resets the scheduled flag atomically in finally, so a new refresh can be
                // scheduled even if RefreshFindingList throws.
                Interlocked.Exchange(ref _findingRefreshScheduled, 0);
            }
        }

        /// <summary>
        /// Acts as a one-shot timer that stops itself. Auto-locate is abandoned while a selection
        /// sync, locate, save or background task is running, or when the auto-locate box is missing
        /// or unchecked. It is not retried later.
        /// </summary>
        private void AutoLocateTimerOnTick(object sender, EventArgs e)
        {
            _autoLocateTimer.Stop();
            if (_isSyncingFindingSelection
                || _isLocatingFinding
                || _isSaveInProgress
                || (_taskCoordinator != null && _taskCoordinator.IsBusy)
                || (_autoLocateEnabledBox == null || !_autoLocateEnabledBox.Checked))
            {
                return;
            }

            // Only a TmCleanerFindingListItem selection triggers a locate. No selection, or any
            // other item type, does nothing.
            var listItem = _findingList.SelectedItem as TmCleanerFindingListItem;
            if (listItem == null)
            {
                return;
            }

            LocateSelectedFindingInTm();
        }
        /// <summary>
        /// Loads the stored config and copies it into the settings controls, resolving the
        /// effective UI language from the stored preference.
        /// </summary>
        private void LoadInlineSettings()
        {
            var config = EnsureApiConfigService().Load();
            _uiLanguagePreference = TmCleanerApiConfig.NormalizeUiLanguage(config.UiLanguage);
            _effectiveUiLanguage = TmCleanerApiConfig.ResolveEffectiveUiLanguage(_uiLanguagePreference);
            _uiLanguageBox.Text = UiLanguageValueToDisplay(_uiLanguagePreference);
            _baseUrlTextBox.Text = config.BaseUrl;
            _apiKeyTextBox.Text = config.ApiKey;
            _modelTextBox.Text = config.ModelName;
            // Falls back to the Windows user name when no user id is stored.
            _changedByTextBox.Text = string.IsNullOrWhiteSpace(config.ChangedByUserId)
                ? (Environment.UserName ?? string.Empty)
                : config.ChangedByUserId;
            // Each stored number is clamped into its control's Minimum..Maximum range, because
            // NumericUpDown.Value throws for values outside it. For example, if Maximum were 300,
            // a stored 1000 would load as 300.
            _timeoutBox.Value = Math.Max(_timeoutBox.Minimum, Math.Min(_timeoutBox.Maximum, config.TimeoutSeconds));
            _retriesBox.Value = Math.Max(_retriesBox.Minimum, Math.Min(_retriesBox.Maximum, config.MaxRetries));
            _fullTmBatchSizeBox.Value = Math.Max(_fullTmBatchSizeBox.Minimum, Math.Min(_fullTmBatchSizeBox.Maximum, config.FullTmBatchSize));
            _fullTmStartTuIdBox.Value = Math.Max(_fullTmStartTuIdBox.Minimum, Math.Min(_fullTmStartTuIdBox.Maximum, config.FullTmStartTuId));
            _findingsRefreshIntervalBox.Value = Math.Max(_findingsRefreshIntervalBox.Minimum, Math.Min(_findingsRefreshIntervalBox.Maximum, config.FindingsRefreshIntervalSeconds));
            _maxParallelRequestsBox.Value = Math.Max(_maxParallelRequestsBox.Minimum, Math.Min(_maxParallelRequestsBox.Maximum, config.MaxParallelLlmRequests));
            _reasonLanguageBox.Text = ReasonLanguageValueToDisplay(TmCleanerApiConfig.NormalizeReasonLanguage(config.ReasonLanguage));
            _learningReferenceModeBox.Text = LearningReferenceModeToDisplay(config.LearningReferenceMode);
            _autoLocateEnabledBox.Checked = config.AutoLocateSelectedFinding;
            _systemPromptTextBox.Text = config.CustomSystemPrompt ?? string.Empty;
            _userPromptTextBox.Text = config.CustomUserPrompt ?? string.Empty;
            _storageRootTextBox.Text = TmCleanerStoragePaths.ResolveRootDirectory();
            ApplyUiFontSize(config.UiFontSize, false);
            // Called last, so the labels are refreshed with the language resolved above.
            ApplyCleanerUiLanguage();
        }

        /// <summary>
        /// Builds the reverse of LoadInlineSettings. Null control texts become empty strings and
        /// decimal control values are truncated to int. The storage root is not part of this config
        /// and is saved separately.
        /// </summary>
        private TmCleanerApiConfig BuildInlineApiConfigFromUi()
        {
            return new TmCleanerApiConfig
            {
                BaseUrl = _baseUrlTextBox.Text ?? string.Empty,
                ApiKey = _apiKeyTextBox.Text ?? string.Empty,
                ModelName = _modelTextBox.Text ?? string.Empty,
                ChangedByUserId = _changedByTextBox.Text ?? string.Empty,
                TimeoutSeconds = (int)_timeoutBox.Value,
                MaxRetries = (int)_retriesBox.Value,
                FullTmBatchSize = (int)_fullTmBatchSizeBox.Value,
                FullTmStartTuId = (int)_fullTmStartTuIdBox.Value,
                FindingsRefreshIntervalSeconds = (int)_findingsRefreshIntervalBox.Value,
                MaxParallelLlmRequests = (int)_maxParallelRequestsBox.Value,
                ReasonLanguage = ReasonLanguageDisplayToValue(_reasonLanguageBox.Text ?? string.Empty),
                CustomSystemPrompt = _systemPromptTextBox.Text ?? string.Empty,
                CustomUserPrompt = _userPromptTextBox.Text ?? string.Empty,
                LearningReferenceMode = LearningReferenceModeFromDisplay(_learningReferenceModeBox.Text ?? string.Empty),
                AutoLocateSelectedFinding = _autoLocateEnabledBox.Checked,
                UiFontSize = (int)_fontSizeBox.Value,
                UiLanguage = UiLanguageDisplayToValue(_uiLanguageBox.Text ?? string.Empty)
            };
        }

        /// <summary>
        /// Validates the base URL first. An invalid value is reported and nothing is saved, and the
        /// save button is left as it was.
        /// </summary>
        private async Task SaveInlineSettingsAsync()
        {
            var config = BuildInlineApiConfigFromUi();
            string baseUrlError;
            if (!config.TryValidateBaseUrl(out baseUrlError))
            {
                SetStatusText(baseUrlError);
                AppendMonitorLog("设置未保存：" + baseUrlError);
                return;
            }

            // The root is read on the UI thread before Task.Run, so the worker never touches a
            // control.
            var configuredRoot = (_storageRootTextBox.Text ?? string.Empty).Trim();
            _saveSettingsButton.Enabled = false;
            SetStatusText("正在保存设置...");
            try
            {
                // Saves the config and the storage root on a thread-pool thread.
                // ConfigureAwait(true) resumes on the UI thread, so the text box and status can be
                // updated afterwards.
                var activeRoot = await Task.Run(() =>
                {
                    EnsureApiConfigService().Save(config);
                    TmCleanerStoragePaths.SetConfiguredRootDirectory(configuredRoot);
                    return TmCleanerStoragePaths.ResolveRootDirectory();
                }).ConfigureAwait(true);
                _storageRootTextBox.Text = activeRoot;
                SetStatusText("设置已保存。缓存目录调整会在重新打开 Trados 后完整生效。");
                AppendMonitorLog("设置已保存（BaseURL/Model/Timeout/Retry/Prompt/Reason语言/缓存目录）。");
            }
            catch (Exception ex)
            {
                SetStatusText("设置保存失败：" + ex.Message);
                AppendMonitorLog("设置保存失败：" + ex.Message);
            }
            finally
            {
                // Re-enables the button after success or failure, except while an LLM audit is in
                // progress.
                _saveSettingsButton.Enabled = !_isLlmAuditInProgress;
            }
        }
    }
}
