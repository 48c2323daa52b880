/*
 * Handles the language side of the TM cleaner view: it lays out labeled settings, switches visible
 * captions between Chinese and English, maps combo-box display strings to stored setting values,
 * and turns translation units and pending changes into text. ApplyCleanerUiLanguage resolves the
 * effective language, stores it in _effectiveUiLanguage, then walks controls, menu items, grid
 * headers and combo lists; each caption goes through TranslateRuntimeText, which reads that stored
 * value. A token diff (TokenizeForDiff, then ComputeDiff, then MergeDiffOps) returns runs of
 * unchanged, removed and added text. Several formatting helpers catch exceptions and return a
 * fallback string.
 */
using Sdl.Desktop.IntegrationApi;
using Sdl.Desktop.IntegrationApi.Interfaces;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Action = System.Action;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.TranslationStudioAutomation.IntegrationApi;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    public sealed partial class TmCleanerTmViewPartControl : UserControl, IUIControl, IDisposable
    {
        /// <summary>
        /// Adds one row to a two-column settings grid, with the translated label in column 0 and
        /// the control in column 1. A label containing "Prompt" in any letter case gets a fixed
        /// 50-pixel row; every other row sizes to its content. A null label shows as empty.
        /// </summary>
        private void AddSettingsRow(TableLayoutPanel root, int row, string label, Control control)
        {
            var isPromptRow = (label ?? string.Empty).IndexOf("Prompt", StringComparison.OrdinalIgnoreCase) >= 0;
            root.RowStyles.Add(new RowStyle(isPromptRow ? SizeType.Absolute : SizeType.AutoSize, isPromptRow ? 50F : 0F));
            root.Controls.Add(new Label
            {
                Text = TranslateRuntimeText(label ?? string.Empty),
                Dock = DockStyle.Fill,
                AutoSize = true,
                ForeColor = TmCleanerUiTheme.MutedText,
                Padding = new Padding(0, 6, 8, 0)
            }, 0, row);
            root.Controls.Add(control, 1, row);
        }

        /// <summary>
        /// Puts a label and its control side by side in one cell of the grid. The flow panel does
        /// not wrap, so the label stays on the same line as the control. A null root or control
        /// returns without adding anything.
        /// </summary>
        private void AddInlineSetting(TableLayoutPanel root, int column, int row, string label, Control control)
        {
            if (root == null || control == null)
            {
                return;
            }

            var item = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0, 0, 12, 4)
            };
            item.Controls.Add(new Label
            {
                Text = TranslateRuntimeText(label ?? string.Empty),
                AutoSize = true,
                ForeColor = TmCleanerUiTheme.MutedText,
                Margin = new Padding(0, 6, 6, 0)
            });
            item.Controls.Add(control);
            root.Controls.Add(item, column, row);
        }

        /// <summary>
        /// Re-translates every part of the view for the current language preference.
        /// _effectiveUiLanguage is set first because TranslateRuntimeText reads it for every
        /// caption below. The flag makes any call made during a running pass return at once, and
        /// the finally block clears it even if a step throws.
        /// </summary>
        private void ApplyCleanerUiLanguage()
        {
            if (_isApplyingCleanerUiLanguage)
            {
                return;
            }

            _isApplyingCleanerUiLanguage = true;
            try
            {
                // Everything after this line depends on this value, so it must be resolved before
                // any caption is translated.
                _effectiveUiLanguage = TmCleanerApiConfig.ResolveEffectiveUiLanguage(_uiLanguagePreference);
                if (_monitorConsole != null)
                {
                    _monitorConsole.ApplyUiLanguage(_effectiveUiLanguage);
                }
                TranslateControlTree(this);
                TranslateContextMenu(_findingContextMenu);
                TranslateGridHeaders(_learningStoreGrid);
                TranslateGridHeaders(_styleGuideGrid);
                TranslateGridHeaders(_terminologyGrid);
                // The combo lists are rebuilt after the control tree has been translated. Their
                // items are fixed English strings that TranslateControlTree does not touch.
                RefreshLanguageComboItems();
                RefreshLearningReferenceModeItems();
                ApplyNonPrintingCharacterVisibility();
                RefreshFindingReviewFilter(GetOpenFindingSnapshot());
                RefreshFindingSortChoices();
                // The detail box is reset only if it still shows the placeholder, whether that
                // placeholder is the zh-CN rendering or the rendering for the current language.
                // Real finding text the user has opened is left as it is.
                if (_findingDetailTextBox != null &&
                    (string.Equals(_findingDetailTextBox.Text, TranslateKnownText("选择一条 Finding 后，这里会显示完整的错误分析和建议。", toChinese: true), StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(_findingDetailTextBox.Text, TranslateKnownText("选择一条 Finding 后，这里会显示完整的错误分析和建议。", toChinese: false), StringComparison.OrdinalIgnoreCase)))
                {
                    _findingDetailTextBox.Text = L("选择一条 Finding 后，这里会显示完整的错误分析和建议。", "Select a finding to show the full reason and suggestion.");
                }
            }
            finally
            {
                _isApplyingCleanerUiLanguage = false;
            }
        }

        /// <summary>
        /// Recursively translates the captions of buttons, labels, check boxes and group boxes, and
        /// the titles of tab pages. Buttons are resized after translation because the new caption
        /// can be longer or shorter than the old one.
        /// </summary>
        private void TranslateControlTree(Control control)
        {
            if (control == null)
            {
                return;
            }

            if (control is Button || control is Label || control is CheckBox || control is GroupBox)
            {
                control.Text = TranslateRuntimeText(control.Text);
                if (control is Button button)
                {
                    FitButtonToText(button);
                }
            }

            if (control is TabControl tabControl)
            {
                foreach (TabPage page in tabControl.TabPages)
                {
                    page.Text = TranslateRuntimeText(page.Text);
                }
            }

            foreach (Control child in control.Controls)
            {
                // The walk does not descend into TextBox or NumericUpDown, so their contents and
                // internal child controls never pass through the translator.
                if (!(child is TextBox) && !(child is NumericUpDown))
                {
                    TranslateControlTree(child);
                }
            }
        }

        /// <summary>
        /// Translates only the top-level items of the menu. Drop-down items nested under a menu
        /// item are not visited.
        /// </summary>
        private void TranslateContextMenu(ContextMenuStrip menu)
        {
            if (menu == null)
            {
                return;
            }

            foreach (ToolStripItem item in menu.Items)
            {
                item.Text = TranslateRuntimeText(item.Text);
            }
        }

        private void TranslateGridHeaders(DataGridView grid)
        {
            if (grid == null)
            {
                return;
            }

            foreach (DataGridViewColumn column in grid.Columns)
            {
                column.HeaderText = TranslateRuntimeText(column.HeaderText);
            }
        }

        /// <summary>
        /// Picks zh-CN when toChinese is set or the UI is currently Chinese, and en-US otherwise.
        /// With toChinese false under a Chinese UI, the result is therefore still the zh-CN text.
        /// </summary>
        private string TranslateKnownText(string text, bool toChinese)
        {
            var localizer = new TmCleanerLocalizer(toChinese || IsChineseUi() ? "zh-CN" : "en-US");
            return localizer.TranslateKnownText(text);
        }

        /// <summary>
        /// Translates known fragments inside a longer string, using the language stored by
        /// ApplyCleanerUiLanguage. Until that method has run, _effectiveUiLanguage may not match
        /// the current preference.
        /// </summary>
        private string TranslateRuntimeText(string text)
        {
            var localizer = new TmCleanerLocalizer(_effectiveUiLanguage);
            return localizer.TranslateKnownFragments(text);
        }

        private void SetStatusText(string text)
        {
            if (_statusLabel != null)
            {
                _statusLabel.Text = TranslateRuntimeText(text ?? string.Empty);
            }
        }

        private void AppendMonitorLog(string text)
        {
            if (_monitorConsole != null)
            {
                _monitorConsole.AppendLog(TranslateRuntimeText(text ?? string.Empty));
            }
        }

        /// <summary>
        /// Safe to call from worker threads. Off the UI thread it posts itself with BeginInvoke and
        /// returns without waiting. When the posted call runs, the recursive call repeats the
        /// IsDisposed check on the UI thread before it logs.
        /// </summary>
        private void AppendMonitorLogOnUiThread(string text)
        {
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => AppendMonitorLogOnUiThread(text)));
                return;
            }

            AppendMonitorLog(text);
        }

        /// <summary>
        /// Picks between two literal strings by language. Unlike TranslateRuntimeText, it resolves
        /// the preference again on every call rather than reading _effectiveUiLanguage.
        /// </summary>
        private string L(string zh, string en)
        {
            return IsChineseUi() ? zh : en;
        }

        /// <summary>
        /// Same result as L; it only forwards the call.
        /// </summary>
        private string T(string zh, string en)
        {
            return L(zh, en);
        }

        private bool IsChineseUi()
        {
            return string.Equals(TmCleanerApiConfig.ResolveEffectiveUiLanguage(_uiLanguagePreference), "zh-CN", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// "中文" or "Chinese" gives "zh-CN", and "English" gives "en-US", in any letter case and
        /// after trimming. Any other text, including null, empty or "System", gives "System".
        /// </summary>
        private static string UiLanguageDisplayToValue(string display)
        {
            var value = (display ?? string.Empty).Trim();
            if (string.Equals(value, "中文", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, "Chinese", StringComparison.OrdinalIgnoreCase))
            {
                return "zh-CN";
            }

            if (string.Equals(value, "English", StringComparison.OrdinalIgnoreCase))
            {
                return "en-US";
            }

            return "System";
        }

        /// <summary>
        /// The value is normalized first, so the result is always one of the three English item
        /// strings that RefreshLanguageComboItems puts in the combo.
        /// </summary>
        private static string UiLanguageValueToDisplay(string value)
        {
            var normalized = TmCleanerApiConfig.NormalizeUiLanguage(value);
            if (string.Equals(normalized, "zh-CN", StringComparison.OrdinalIgnoreCase))
            {
                return "Chinese";
            }

            if (string.Equals(normalized, "en-US", StringComparison.OrdinalIgnoreCase))
            {
                return "English";
            }

            return "System";
        }

        /// <summary>
        /// Unlike the UI language, the reason language is stored as "中文" or "English" rather than
        /// as a culture name. Anything else maps to "System".
        /// </summary>
        private static string ReasonLanguageDisplayToValue(string display)
        {
            var value = (display ?? string.Empty).Trim();
            if (string.Equals(value, "中文", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, "Chinese", StringComparison.OrdinalIgnoreCase))
            {
                return "中文";
            }

            if (string.Equals(value, "English", StringComparison.OrdinalIgnoreCase))
            {
                return "English";
            }

            return "System";
        }

        /// <summary>
        /// Always returns one of the three English item strings, whatever form
        /// NormalizeReasonLanguage gives back.
        /// </summary>
        private static string ReasonLanguageValueToDisplay(string value)
        {
            var normalized = TmCleanerApiConfig.NormalizeReasonLanguage(value);
            if (string.Equals(normalized, "中文", StringComparison.OrdinalIgnoreCase))
            {
                return "Chinese";
            }

            if (string.Equals(normalized, "English", StringComparison.OrdinalIgnoreCase))
            {
                return "English";
            }

            return "System";
        }

        /// <summary>
        /// Accepts the Chinese label, the enum name or the English label for None and for Global.
        /// Every other input falls back to CurrentTm, including null, empty and "Reference Current
        /// TM Only".
        /// </summary>
        private static TmCleanerLearningReferenceMode LearningReferenceModeFromDisplay(string display)
        {
            var value = (display ?? string.Empty).Trim();
            if (string.Equals(value, "不引用学习库", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, "None", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, "Do Not Reference Learning Store", StringComparison.OrdinalIgnoreCase))
            {
                return TmCleanerLearningReferenceMode.None;
            }

            if (string.Equals(value, "引用全部学习库", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, "Global", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, "Reference All Learning Stores", StringComparison.OrdinalIgnoreCase))
            {
                return TmCleanerLearningReferenceMode.Global;
            }

            return TmCleanerLearningReferenceMode.CurrentTm;
        }

        /// <summary>
        /// Always returns the English item string. The Chinese labels are only accepted when
        /// parsing.
        /// </summary>
        private static string LearningReferenceModeToDisplay(TmCleanerLearningReferenceMode mode)
        {
            switch (mode)
            {
                case TmCleanerLearningReferenceMode.None:
                    return "Do Not Reference Learning Store";
                case TmCleanerLearningReferenceMode.Global:
                    return "Reference All Learning Stores";
                default:
                    return "Reference Current TM Only";
            }
        }

        private void RefreshLanguageComboItems()
        {
            // The UI language box is selected from the stored preference. The reason box has no
            // stored value here, so its current text goes to a value and back to a display string,
            // and any accepted spelling is reselected as its English item.
            ResetComboItems(_uiLanguageBox, UiLanguageValueToDisplay(_uiLanguagePreference), new[] { "System", "Chinese", "English" });
            ResetComboItems(_reasonLanguageBox, ReasonLanguageValueToDisplay(ReasonLanguageDisplayToValue(_reasonLanguageBox.Text)), new[] { "System", "Chinese", "English" });
        }

        private void RefreshLearningReferenceModeItems()
        {
            // The mode is read from the box's current text before the items are cleared, because
            // ResetComboItems clears that text.
            var mode = LearningReferenceModeFromDisplay(_learningReferenceModeBox.Text);
            ResetComboItems(
                _learningReferenceModeBox,
                LearningReferenceModeToDisplay(mode),
                new[] { "Do Not Reference Learning Store", "Reference Current TM Only", "Reference All Learning Stores" });
        }

        /// <summary>
        /// Replaces all items and then selects by setting Text. If that text selects no item, for
        /// example an empty string, the first item is chosen. A null item list leaves the combo
        /// empty with no selection. BeginUpdate and EndUpdate hold off repainting while the list is
        /// rebuilt.
        /// </summary>
        private static void ResetComboItems(ComboBox combo, string selected, IEnumerable<string> items)
        {
            if (combo == null)
            {
                return;
            }

            var current = selected ?? string.Empty;
            combo.BeginUpdate();
            combo.Items.Clear();
            foreach (var item in items ?? Enumerable.Empty<string>())
            {
                combo.Items.Add(item);
            }
            combo.Text = current;
            if (combo.SelectedIndex < 0 && combo.Items.Count > 0)
            {
                combo.SelectedIndex = 0;
            }
            combo.EndUpdate();
        }

        /// <summary>
        /// Lazily turns the localizer's pairs into (Chinese, English) tuples, in the order the
        /// localizer yields them.
        /// </summary>
        private static IEnumerable<Tuple<string, string>> UiTextPairs()
        {
            foreach (var pair in TmCleanerLocalizer.TextPairs())
            {
                yield return Tuple.Create(pair.ZhCn, pair.EnUs);
            }
        }

        /// <summary>
        /// Splits text into runs of whitespace, runs of letters, digits or underscores, and single
        /// other characters. A token that contains CJK characters is split again so that each of
        /// those characters becomes its own token. For example, "ab" followed by two ideographs is
        /// one regex match, because ideographs count as \p{L}, and it yields three tokens. Null or
        /// empty text gives an empty list.
        /// </summary>
        private static List<DiffToken> TokenizeForDiff(string text)
        {
            var tokens = new List<DiffToken>();
            if (string.IsNullOrEmpty(text))
            {
                return tokens;
            }

            foreach (Match match in Regex.Matches(text, @"\s+|[\p{L}\p{N}_]+|[^\s]", RegexOptions.Singleline))
            {
                if (match == null || string.IsNullOrEmpty(match.Value))
                {
                    continue;
                }

                var value = match.Value;
                if (ContainsCjk(value))
                {
                    foreach (var token in SplitTokenForCjk(value))
                    {
                        tokens.Add(new DiffToken(token));
                    }
                }
                else
                {
                    tokens.Add(new DiffToken(value));
                }
            }

            return tokens;
        }

        private static bool ContainsCjk(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            for (int i = 0; i < value.Length; i++)
            {
                if (IsCjk(value[i]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks the CJK Unified Ideographs, Extension A, Compatibility Ideographs,
        /// Hiragana/Katakana and Hangul Syllables ranges. Only single UTF-16 code units are
        /// checked, so characters outside the Basic Multilingual Plane do not match.
        /// </summary>
        private static bool IsCjk(char c)
        {
            return (c >= 0x4E00 && c <= 0x9FFF)
                || (c >= 0x3400 && c <= 0x4DBF)
                || (c >= 0xF900 && c <= 0xFAFF)
                || (c >= 0x3040 && c <= 0x30FF)
                || (c >= 0xAC00 && c <= 0xD7A3);
        }

        /// <summary>
        /// Yields each CJK character alone and groups the characters between them, in order.
        /// Concatenating the output gives the input back unchanged.
        /// </summary>
        private static IEnumerable<string> SplitTokenForCjk(string value)
        {
            var buffer = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                var ch = value[i];
                if (IsCjk(ch))
                {
                    if (buffer.Length > 0)
                    {
                        yield return buffer.ToString();
                        buffer.Clear();
                    }

                    yield return ch.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    buffer.Append(ch);
                }
            }

            if (buffer.Length > 0)
            {
                yield return buffer.ToString();
            }
        }

        /// <summary>
        /// A longest-common-subsequence diff with ordinal comparison. dp[i, j] holds the LCS length
        /// of the suffixes a[i..] and b[j..], filled from the end, and the row and column at index
        /// n and m stay zero. Null inputs count as empty lists. Memory is (n+1)×(m+1) integers.
        /// </summary>
        private static List<DiffOp> ComputeDiff(IReadOnlyList<DiffToken> left, IReadOnlyList<DiffToken> right)
        {
            var a = left ?? new List<DiffToken>();
            var b = right ?? new List<DiffToken>();
            var n = a.Count;
            var m = b.Count;
            var dp = new int[n + 1, m + 1];

            for (int i = n - 1; i >= 0; i--)
            {
                for (int j = m - 1; j >= 0; j--)
                {
                    if (string.Equals(a[i].Text, b[j].Text, StringComparison.Ordinal))
                    {
                        dp[i, j] = dp[i + 1, j + 1] + 1;
                    }
                    else
                    {
                        dp[i, j] = Math.Max(dp[i + 1, j], dp[i, j + 1]);
                    }
                }
            }

            var raw = new List<DiffOp>();
            int x = 0;
            int y = 0;
            // Walks both lists forward. A match is emitted as Unchanged. Otherwise the step that
            // keeps the longer LCS is taken, and a tie takes the removal. Example: "a b" vs "a c"
            // gives Unchanged "a", Unchanged " ", Removed "b", then Added "c" from the trailing
            // loop.
            while (x < n && y < m)
            {
                if (string.Equals(a[x].Text, b[y].Text, StringComparison.Ordinal))
                {
                    raw.Add(new DiffOp(DiffOpKind.Unchanged, a[x].Text));
                    x++;
                    y++;
                    continue;
                }

                if (dp[x + 1, y] >= dp[x, y + 1])
                {
                    raw.Add(new DiffOp(DiffOpKind.Removed, a[x].Text));
                    x++;
                }
                else
                {
                    raw.Add(new DiffOp(DiffOpKind.Added, b[y].Text));
                    y++;
                }
            }

            // Whatever is left after one list runs out is all removed or all added. At most one of
            // these two loops runs.
            while (x < n)
            {
                raw.Add(new DiffOp(DiffOpKind.Removed, a[x].Text));
                x++;
            }

            while (y < m)
            {
                raw.Add(new DiffOp(DiffOpKind.Added, b[y].Text));
                y++;
            }

            return MergeDiffOps(raw);
        }

        /// <summary>
        /// Joins neighbouring ops of the same kind into one op with their text concatenated. The
        /// earlier example becomes Unchanged "a ", Removed "b", Added "c". Null or empty input
        /// gives an empty list.
        /// </summary>
        private static List<DiffOp> MergeDiffOps(IReadOnlyList<DiffOp> source)
        {
            var merged = new List<DiffOp>();
            if (source == null || source.Count == 0)
            {
                return merged;
            }

            var currentKind = source[0].Kind;
            var currentText = new StringBuilder(source[0].Text ?? string.Empty);
            for (int i = 1; i < source.Count; i++)
            {
                var item = source[i];
                if (item.Kind == currentKind)
                {
                    currentText.Append(item.Text ?? string.Empty);
                    continue;
                }

                merged.Add(new DiffOp(currentKind, currentText.ToString()));
                currentKind = item.Kind;
                currentText = new StringBuilder(item.Text ?? string.Empty);
            }

            merged.Add(new DiffOp(currentKind, currentText.ToString()));
            return merged;
        }

        /// <summary>
        /// Looks only at units already loaded in the view context: the active unit, then the
        /// selected units, then the active page. The first unit whose numeric ResourceId.Id equals
        /// the parsed id is returned. Returns null if the id is blank, not an invariant integer
        /// such as "12a", or not found.
        /// </summary>
        private TranslationUnit FindTranslationUnitByTuId(string tuId)
        {
            int parsed;
            if (_context == null || string.IsNullOrWhiteSpace(tuId) || !int.TryParse(tuId.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
            {
                return null;
            }

            var candidates = new List<TranslationUnit>();
            if (_context.ActiveTranslationUnit != null)
            {
                candidates.Add(_context.ActiveTranslationUnit);
            }

            if (_context.SelectedTranslationUnits != null)
            {
                candidates.AddRange(_context.SelectedTranslationUnits);
            }

            if (_context.ActivePageTranslationUnits != null)
            {
                candidates.AddRange(_context.ActivePageTranslationUnits);
            }

            return candidates.FirstOrDefault(x =>
                x != null &&
                x.ResourceId != null &&
                x.ResourceId.Id == parsed);
        }

        /// <summary>
        /// Builds "{action} | TU #{id} | {preview}". With a null translator, a Delete of TU "42"
        /// reads "Delete | TU #42 | Delete " followed by the source and target previews.
        /// </summary>
        private static string FormatPendingDisplay(TmCleanerPendingChange item, Func<string, string> translator)
        {
            if (item == null)
            {
                return string.Empty;
            }

            return string.Format(
                CultureInfo.InvariantCulture,
                "{0} | TU #{1} | {2}",
                ActionToDisplayText(item.Action, translator),
                item.TuId ?? string.Empty,
                BuildPendingPreview(item, translator));
        }

        private static string BuildPendingPreview(TmCleanerPendingChange item, Func<string, string> translator)
        {
            if (item == null)
            {
                return string.Empty;
            }

            // The original text is preferred for the "before" side. When it is blank, the current
            // text is used, so the before and after sides can be identical.
            var source = !string.IsNullOrWhiteSpace(item.OriginalSource) ? item.OriginalSource : (item.Source ?? string.Empty);
            var target = !string.IsNullOrWhiteSpace(item.OriginalTarget) ? item.OriginalTarget : (item.Target ?? string.Empty);

            switch (item.Action)
            {
                // Each case has its own width limit. Updates show the before text (42 characters)
                // and the after text (52). UpdateBoth shows only the original source and target,
                // at 36 each. Delete shows both at 56, and an unknown action shows the current
                // target at 90.
                case TmCleanerPendingAction.UpdateSource:
                    return TranslateSnippet(translator, "源文 ", "Source ") + Truncate(source, 42) + " -> " + Truncate(item.Source ?? string.Empty, 52);
                case TmCleanerPendingAction.UpdateTarget:
                    return TranslateSnippet(translator, "译文 ", "Target ") + Truncate(target, 42) + " -> " + Truncate(item.Target ?? string.Empty, 52);
                case TmCleanerPendingAction.UpdateBoth:
                    return TranslateSnippet(translator, "源文/译文 ", "Source/target ") + Truncate(source, 36) + " / " + Truncate(target, 36);
                case TmCleanerPendingAction.Delete:
                    return TranslateSnippet(translator, "删除 ", "Delete ") + Truncate(source, 56) + " | " + Truncate(target, 56);
                default:
                    return Truncate(item.Target ?? string.Empty, 90);
            }
        }

        /// <summary>
        /// Applies the translator, otherwise the fallback translator. If both are null, or the
        /// function that was called throws, the input comes back unchanged. A throwing translator
        /// does not lead to the fallback translator being tried.
        /// </summary>
        private static string TranslateSnippet(
            Func<string, string> translator,
            string value,
            Func<string, string> fallbackTranslator)
        {
            var source = value ?? string.Empty;
            try
            {
                if (translator != null)
                {
                    return translator(source);
                }

                if (fallbackTranslator != null)
                {
                    return fallbackTranslator(source);
                }
            }
            catch
            {
            }

            return source;
        }

        /// <summary>
        /// Called with the Chinese text as value and the English text as fallback. A null or
        /// throwing translator gives the English fallback, or the Chinese input if the fallback is
        /// also null.
        /// </summary>
        private static string TranslateSnippet(
            Func<string, string> translator,
            string value,
            string fallback)
        {
            var source = value ?? string.Empty;
            try
            {
                return translator != null ? translator(source) : (fallback ?? source);
            }
            catch
            {
                return fallback ?? source;
            }
        }

        private static string SegmentToText(Segment segment)
        {
            return segment == null ? string.Empty : segment.ToString();
        }

        /// <summary>
        /// Prefers the projection's review text, then its plain text. If both are blank or the
        /// projection throws, it falls back to Segment.ToString.
        /// </summary>
        private static string SegmentToReviewText(Segment segment)
        {
            if (segment == null)
            {
                return string.Empty;
            }

            try
            {
                var projection = TmCleanerSegmentProjectionService.Project(segment);
                if (projection != null && !string.IsNullOrWhiteSpace(projection.ReviewText))
                {
                    return projection.ReviewText;
                }

                if (projection != null && !string.IsNullOrWhiteSpace(projection.PlainText))
                {
                    return projection.PlainText;
                }
            }
            catch
            {
            }

            return SegmentToText(segment);
        }

        private static string StripQaTags(string text)
        {
            return QACore.RemoveTagMarkers(text ?? string.Empty);
        }

        /// <summary>
        /// Serializes the TU's resource ids, its public system-field properties and its field
        /// values into one compact JSON object of strings. Null input, no collected fields or any
        /// exception gives "{}". Keys are case-insensitive, so a later key that differs only in
        /// case overwrites an earlier one.
        /// </summary>
        private static string CaptureTuFieldsJson(TranslationUnit unit)
        {
            if (unit == null)
            {
                return "{}";
            }

            try
            {
                var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (unit.ResourceId != null)
                {
                    fields["ResourceId.Id"] = unit.ResourceId.Id.ToString(CultureInfo.InvariantCulture);
                    // The "D" format gives 32 hex digits separated by hyphens.
                    fields["ResourceId.Guid"] = unit.ResourceId.Guid.ToString("D");
                }

                AppendReadableProperties(fields, "SystemFields.", GetPropertyValue(unit, "SystemFields"));
                AppendFieldValues(fields, GetPropertyValue(unit, "FieldValues"));
                return fields.Count == 0
                    ? "{}"
                    : Newtonsoft.Json.JsonConvert.SerializeObject(fields, Newtonsoft.Json.Formatting.None);
            }
            catch
            {
                return "{}";
            }
        }

        /// <summary>
        /// Copies each public instance property under prefix plus the property name. Indexers,
        /// write-only properties and getters that throw are skipped, as are values whose text is
        /// empty.
        /// </summary>
        private static void AppendReadableProperties(IDictionary<string, string> fields, string prefix, object value)
        {
            if (fields == null || value == null)
            {
                return;
            }

            foreach (var property in value.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            {
                if (property == null || !property.CanRead || property.GetIndexParameters().Length > 0)
                {
                    continue;
                }

                object propertyValue;
                try
                {
                    propertyValue = property.GetValue(value, null);
                }
                catch
                {
                    continue;
                }

                var text = ObjectToFieldText(propertyValue);
                if (text.Length > 0)
                {
                    fields[prefix + property.Name] = text;
                }
            }
        }

        /// <summary>
        /// A value that is a string or not enumerable is stored under the single key "FieldValues".
        /// Otherwise each non-null item becomes "Field.&lt;name&gt;", and a later item with the
        /// same name overwrites an earlier one. Unlike AppendReadableProperties, an empty value
        /// text is still stored.
        /// </summary>
        private static void AppendFieldValues(IDictionary<string, string> fields, object fieldValues)
        {
            if (fields == null || fieldValues == null)
            {
                return;
            }

            var enumerable = fieldValues as System.Collections.IEnumerable;
            if (enumerable == null || fieldValues is string)
            {
                var directText = ObjectToFieldText(fieldValues);
                if (directText.Length > 0)
                {
                    fields["FieldValues"] = directText;
                }
                return;
            }

            var index = 0;
            foreach (var item in enumerable)
            {
                if (item == null)
                {
                    continue;
                }

                // The index counts only non-null items, so the third non-null item with no name
                // gets the key "Field.Field3".
                index++;
                var fieldName = FirstPropertyText(item, "Name", "FieldName", "Key");
                if (string.IsNullOrWhiteSpace(fieldName))
                {
                    fieldName = "Field" + index.ToString(CultureInfo.InvariantCulture);
                }

                var fieldValue = FirstPropertyText(item, "Value", "Values", "Text");
                if (string.IsNullOrWhiteSpace(fieldValue))
                {
                    fieldValue = ObjectToFieldText(item);
                }

                fields["Field." + fieldName] = fieldValue;
            }
        }

        /// <summary>
        /// Tries the property names in order and returns the first non-empty text. Empty is
        /// returned if none gives text.
        /// </summary>
        private static string FirstPropertyText(object value, params string[] propertyNames)
        {
            if (value == null || propertyNames == null)
            {
                return string.Empty;
            }

            foreach (var propertyName in propertyNames)
            {
                var text = ObjectToFieldText(GetPropertyValue(value, propertyName));
                if (text.Length > 0)
                {
                    return text;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Strings are returned as they are, and DateTime uses the round-trip "o" format. Other
        /// enumerables become their non-null items' ToString joined with "; ", and anything else
        /// uses ToString.
        /// </summary>
        private static string ObjectToFieldText(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            var text = value as string;
            if (text != null)
            {
                return text;
            }

            if (value is DateTime)
            {
                return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            }

            var enumerable = value as System.Collections.IEnumerable;
            if (enumerable != null && !(value is string))
            {
                var items = new List<string>();
                foreach (var item in enumerable)
                {
                    if (item != null)
                    {
                        items.Add(item.ToString());
                    }
                }

                return string.Join("; ", items);
            }

            return value.ToString();
        }

        /// <summary>
        /// Shows only the file name of a TM path, for example "C:\TMs\main.sdltm" gives
        /// "main.sdltm". An empty key gives a fixed Chinese label. A path with no file-name part,
        /// or one that Path.GetFileName rejects, is returned whole.
        /// </summary>
        private static string ShortTmKey(string tmKey)
        {
            var value = tmKey ?? string.Empty;
            if (value.Length == 0)
            {
                return "(全局)";
            }

            try
            {
                var name = Path.GetFileName(value);
                return string.IsNullOrWhiteSpace(name) ? value : name;
            }
            catch
            {
                return value;
            }
        }

        /// <summary>
        /// A default DateTime means now. UTC values are converted to local time, and Unspecified
        /// values are labeled local without any shift. The pattern is fixed, but the current
        /// culture still supplies the time separator and the calendar.
        /// </summary>
        private static string FormatLocalDateTime(DateTime value)
        {
            var localValue = value == default(DateTime) ? DateTime.Now : value;
            if (localValue.Kind == DateTimeKind.Utc)
            {
                localValue = localValue.ToLocalTime();
            }
            else if (localValue.Kind == DateTimeKind.Unspecified)
            {
                localValue = DateTime.SpecifyKind(localValue, DateTimeKind.Local);
            }

            return localValue.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Returns fixed Chinese labels for the four known actions and the enum name for any other
        /// value. The translator overload below makes these readable in English.
        /// </summary>
        private static string ActionToDisplayText(TmCleanerPendingAction action)
        {
            switch (action)
            {
                case TmCleanerPendingAction.UpdateSource:
                    return "修改源文";
                case TmCleanerPendingAction.UpdateTarget:
                    return "修改译文";
                case TmCleanerPendingAction.UpdateBoth:
                    return "修改源文和译文";
                case TmCleanerPendingAction.Delete:
                    return "删除";
                default:
                    return action.ToString();
            }
        }

        /// <summary>
        /// With a null or throwing translator, the English enum name is returned instead of the
        /// Chinese label.
        /// </summary>
        private static string ActionToDisplayText(TmCleanerPendingAction action, Func<string, string> translator)
        {
            return TranslateSnippet(translator, ActionToDisplayText(action), action.ToString());
        }

        /// <summary>
        /// Collapses whitespace runs, including newlines, to single spaces and trims the result.
        /// For maxLength of at least 3, longer text is cut so that the result, ellipsis included,
        /// is exactly maxLength long; for example, 50 characters at a limit of 42 give 39
        /// characters plus "...". A maxLength of zero or less returns the whole text.
        /// </summary>
        private static string Truncate(string value, int maxLength)
        {
            var text = Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();
            if (maxLength <= 0 || text.Length <= maxLength)
            {
                return text;
            }

            return text.Substring(0, maxLength - 3) + "...";
        }
    }
}
