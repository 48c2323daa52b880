/*
 * Shared helpers for the TM view pane's other code. They turn combo-box selections and finding
 * fields into filter keys and sort ranks, and map the Chinese severity labels to enum names. They
 * also read pending-review states and the write user id, and pack local QA findings into JSON and
 * read them back. The rest look up translation units in the file-based TM and refill the revision,
 * learning-store and style-guide/terminology lists. The refresh and font methods that can be
 * re-entered set a bool guard that a finally block clears, and they set the loaded and dirty flags
 * the rest of the class shares.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Newtonsoft.Json;
using Sdl.Desktop.IntegrationApi.Interfaces;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Application;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    /// <summary>
    /// Members the other pieces call: filter and sort keys, TU lookups in the TM file, the
    /// learning store, style/terms and revision lists, font size and the small text helpers.
    /// </summary>
    public sealed partial class TmCleanerTmViewPartControl : UserControl, IUIControl
    {
        /// <summary>
        /// Passed as the limit to ListRecords in RefreshLearningStoreList, so the learning grid is
        /// filled from at most 1000 records per refresh.
        /// </summary>
        private const int LearningStoreListLimit = 1000;

        #region Filter and sort keys

        /// <summary>
        /// Prefers the Key of a FindingFilterChoice, so a translated display label still filters by
        /// its stable key. Any other item, or no selection, falls back to the box's text. A null
        /// box gives empty, which IsAllFilterValue treats as no filter.
        /// </summary>
        private string GetFilterValue(ComboBox comboBox)
        {
            if (comboBox == null)
            {
                return string.Empty;
            }

            var choice = comboBox.SelectedItem as FindingFilterChoice;
            return choice != null ? choice.Key : (comboBox.Text ?? string.Empty);
        }

        /// <summary>
        /// Same rule as GetFilterValue, applied to a single item: the choice key if it is a
        /// FindingFilterChoice, else its ToString, else empty for null.
        /// </summary>
        private string GetFilterItemKey(object item)
        {
            var choice = item as FindingFilterChoice;
            return choice != null ? choice.Key : (item == null ? string.Empty : item.ToString() ?? string.Empty);
        }

        /// <summary>
        /// The value is trimmed before comparison, so "  all " becomes "all" and counts as no
        /// filter. Empty text and the two Chinese labels also disable the filter.
        /// </summary>
        private static bool IsAllFilterValue(string value)
        {
            var text = (value ?? string.Empty).Trim();
            return text.Length == 0
                || string.Equals(text, "All", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "全部", StringComparison.Ordinal)
                || string.Equals(text, "全部状态", StringComparison.Ordinal);
        }

        private static string GetFindingSeverityKey(TmCleanerFinding finding)
        {
            return finding == null ? string.Empty : finding.Severity.ToString();
        }

        /// <summary>
        /// Only the three Chinese labels are mapped to enum names. Any other text passes through
        /// trimmed, so "High" stays "High" and "Critical" stays "Critical".
        /// </summary>
        private static string NormalizeSeverityFilterKey(string value)
        {
            var text = (value ?? string.Empty).Trim();
            if (string.Equals(text, "高", StringComparison.Ordinal))
            {
                return TmCleanerFindingSeverity.High.ToString();
            }

            if (string.Equals(text, "中", StringComparison.Ordinal))
            {
                return TmCleanerFindingSeverity.Medium.ToString();
            }

            if (string.Equals(text, "低", StringComparison.Ordinal))
            {
                return TmCleanerFindingSeverity.Low.ToString();
            }

            return text;
        }

        /// <summary>
        /// Most severe first; names the enum does not have yet still get a place, unknown last.
        /// </summary>
        private static int GetSeverityFilterSortKey(string severity)
        {
            // Normalising first and then lowercasing makes "高", "High" and "HIGH" all rank 1.
            // Empty, null and unknown names all rank 6.
            switch ((NormalizeSeverityFilterKey(severity) ?? string.Empty).ToLowerInvariant())
            {
                case "critical": return 0;
                case "high": return 1;
                case "major": return 2;
                case "medium": return 3;
                case "low": return 4;
                case "info": return 5;
                default: return 6;
            }
        }

        private static int GetSeveritySortKey(TmCleanerFindingSeverity severity)
        {
            // Goes through the string path so enum values and filter strings share one ranking.
            return GetSeverityFilterSortKey(severity.ToString());
        }

        private string TranslateSeverityLabel(string severity)
        {
            // The three known levels get a bilingual label. Any other key, already trimmed by
            // NormalizeSeverityFilterKey, is handed to TranslateRuntimeText.
            var key = NormalizeSeverityFilterKey(severity);
            if (string.Equals(key, "High", StringComparison.OrdinalIgnoreCase))
            {
                return L("高", "High");
            }

            if (string.Equals(key, "Medium", StringComparison.OrdinalIgnoreCase))
            {
                return L("中", "Medium");
            }

            if (string.Equals(key, "Low", StringComparison.OrdinalIgnoreCase))
            {
                return L("低", "Low");
            }

            return TranslateRuntimeText(key);
        }

        /// <summary>
        /// Numeric TU id; a TU id that is not a number sorts after every numeric one.
        /// </summary>
        private static long GetTuSortKey(TmCleanerFinding finding)
        {
            long value;
            // NumberStyles.Integer allows surrounding spaces and a sign, so " 42 " gives 42 and
            // "-5" gives -5. A null finding, text like "abc", or a number beyond the range of long
            // gives long.MaxValue, so these sort last in ascending order.
            return finding != null && long.TryParse((finding.TuId ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                ? value
                : long.MaxValue;
        }

        private static int GetFindingIssueCount(TmCleanerFinding finding, Dictionary<string, int> issueCounts)
        {
            int count;
            // Counts are keyed by the finding's issue signature, and a null signature is looked up
            // as the empty string. A null finding, a null dictionary or an absent key each give 0.
            return finding != null && issueCounts != null && issueCounts.TryGetValue(GetFindingIssueSignature(finding).Signature ?? string.Empty, out count)
                ? count
                : 0;
        }

        private static string NormalizeCategoryDisplay(string category)
        {
            return TmCleanerFindingCategoryNormalizer.Normalize(category);
        }

        private static string NormalizeComparable(string value)
        {
            // Every whitespace run, including tabs and newlines, becomes one space and the ends
            // are trimmed. For example, "a \t\n b " becomes "a b", so texts that differ only in
            // spacing compare equal.
            return Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();
        }

        #endregion

        #region Pending list and review helpers

        private TmCleanerPendingReviewState GetPendingReviewState(TmCleanerPendingChange change)
        {
            TmCleanerPendingReviewState state;
            // The lookup key is built from the change's TU id, TU GUID and action. A null change,
            // or no stored entry, gives None.
            return change != null && _pendingReviewStates.TryGetValue(BuildOperationKey(change.TuId, change.TuGuid, change.Action), out state)
                ? state
                : TmCleanerPendingReviewState.None;
        }

        /// <summary>
        /// The finding key is the last part of "llm-oneclick-apply|resolved|&lt;key&gt;" or
        /// "tm-viewpart-editor|&lt;key&gt;".
        /// </summary>
        private static string ExtractFindingKeyFromPendingReason(string reason)
        {
            var value = reason ?? string.Empty;
            // Takes the text after the last '|', so "llm-oneclick-apply|resolved|k7" gives "k7". A
            // reason with no '|' gives empty, not the whole string.
            var index = value.LastIndexOf('|');
            return index < 0 ? string.Empty : value.Substring(index + 1).Trim();
        }

        private string ResolveWriteUserId()
        {
            // Text typed in the changed-by box wins. Otherwise the saved ChangedByUserId is used,
            // and if that is blank, the OS user name.
            var typed = _changedByTextBox == null ? string.Empty : (_changedByTextBox.Text ?? string.Empty).Trim();
            if (typed.Length > 0)
            {
                return typed;
            }

            var config = EnsureApiConfigService().Load();
            return string.IsNullOrWhiteSpace(config.ChangedByUserId) ? (Environment.UserName ?? string.Empty) : config.ChangedByUserId;
        }

        private static string BuildLocalQaReviewPayload(IEnumerable<TmCleanerFinding> group)
        {
            // Null findings are dropped and null fields become empty strings, so every row
            // serialises all six properties. An empty or null group returns an empty string rather
            // than "[]".
            var rows = (group ?? Enumerable.Empty<TmCleanerFinding>())
                .Where(x => x != null)
                .Select(x => new
                {
                    RuleId = x.RuleId ?? string.Empty,
                    FindingKey = x.FindingKey ?? string.Empty,
                    Category = x.Category ?? string.Empty,
                    Severity = x.Severity.ToString(),
                    Reason = x.Reason ?? string.Empty,
                    Suggestion = x.Suggestion ?? string.Empty
                })
                .ToList();
            return rows.Count == 0 ? string.Empty : JsonConvert.SerializeObject(rows);
        }

        private static List<LocalQaReviewRow> ParseLocalQaReviewRows(string evidence)
        {
            var text = (evidence ?? string.Empty).Trim();
            // Only text that starts with '[' is parsed as a JSON array. Any other evidence,
            // including the empty string BuildLocalQaReviewPayload returns for no rows, gives an
            // empty list, as does malformed JSON caught below.
            if (!text.StartsWith("[", StringComparison.Ordinal))
            {
                return new List<LocalQaReviewRow>();
            }

            try
            {
                return (JsonConvert.DeserializeObject<List<LocalQaReviewRow>>(text) ?? new List<LocalQaReviewRow>())
                    .Where(x => x != null)
                    .ToList();
            }
            catch (JsonException)
            {
                return new List<LocalQaReviewRow>();
            }
        }

        /// <summary>
        /// Runs on a worker thread: the open rule-precheck findings, through the category and
        /// severity filters and the sort the user chose.
        /// </summary>
        private List<TmCleanerFinding> LoadLocalQaFindingsForReview(string categoryFilter, string severityFilter, string sortMode)
        {
            // The fixed "LocalQA" and "All" arguments fill the remaining filter slots. After
            // filtering, only findings that are still Open are kept, in the order the filter
            // returned them.
            return ApplyFindingFilters(GetOrLoadOpenFindingSnapshot(), categoryFilter, "LocalQA", "All", severityFilter, "All", sortMode)
                .Where(x => x != null && x.Status == TmCleanerFindingStatus.Open)
                .ToList();
        }

        private void MarkLearningStoreDirty()
        {
            // Only sets the flag; RefreshLearningStoreList clears it again after a reload.
            _learningStoreDirty = true;
        }

        #endregion

        #region TU lookups in the TM file

        private TranslationUnit FindTranslationUnitInTmFile(TmCleanerFinding finding)
        {
            try
            {
                // Any exception while opening the TM or searching it is logged together with the
                // TU id and becomes null, so callers only have to handle null.
                var tm = TryOpenCurrentFileBasedTm();
                return tm == null ? null : FindTranslationUnitInTmDirection(ResolveLanguageDirection(tm), finding, _context.TmPath);
            }
            catch (Exception ex)
            {
                _monitorConsole.AppendLog("自动解析 TU 失败：TU " + (finding == null ? string.Empty : finding.TuId ?? string.Empty) + "，原因：" + ex.Message);
                return null;
            }
        }

        private static TranslationUnit FindTranslationUnitInTmFileQuiet(TmCleanerFinding finding, string tmPath, Func<bool> shouldCancel)
        {
            try
            {
                // Opens a new FileBasedTranslationMemory from the trimmed path on each call. A
                // null finding, a blank or missing path, and any exception all give null without
                // logging. shouldCancel is passed through to the direction search.
                if (finding == null || string.IsNullOrWhiteSpace(tmPath) || !File.Exists(tmPath.Trim()))
                {
                    return null;
                }

                var tm = new FileBasedTranslationMemory(tmPath.Trim());
                return FindTranslationUnitInTmDirectionQuiet(ResolveLanguageDirection(tm), finding, shouldCancel, tmPath.Trim());
            }
            catch
            {
                return null;
            }
        }

        private bool TryResolveLocateTokenFromCurrentTm(string tmPath, int tuId, Guid? tuGuid, TmCleanerFinding finding, out PersistentObjectToken descriptorToken, out string fallbackReason)
        {
            fallbackReason = string.Empty;
            if (TmCleanerFileBasedTmDuplicateLookup.TryFindTokenByTuId(tmPath, tuId, out descriptorToken))
            {
                return true;
            }

            // On success fallbackReason stays empty. On failure it names the id that had no row,
            // for example "translation_units has no row with id 17.".
            fallbackReason = "translation_units has no row with id " + tuId.ToString(CultureInfo.InvariantCulture) + ".";
            return false;
        }

        #endregion

        #region Lists of the other tabs

        private void RefreshRevisionList()
        {
            var revisions = EnsureRevisionService().ListRevisions() ?? new List<TmCleanerRevisionEntry>();
            // BeginUpdate and EndUpdate stop the list from repainting after each added item. The
            // finally block makes sure painting resumes even if formatting a row throws.
            _revisionList.BeginUpdate();
            try
            {
                _revisionList.Items.Clear();
                // Newest first by ChangedAtUtc. Each row shows local time, TU, action, author and
                // the new value cut to 120 characters by Truncate.
                foreach (var revision in revisions.Where(x => x != null).OrderByDescending(x => x.ChangedAtUtc))
                {
                    _revisionList.Items.Add(FormatLocalDateTime(revision.ChangedAtUtc)
                        + " | TU " + (revision.TuId ?? string.Empty)
                        + " | " + ActionToDisplayText(revision.Action)
                        + " | " + (revision.ChangedBy ?? string.Empty)
                        + " | " + Truncate(revision.NewValue ?? string.Empty, 120));
                }

                // A placeholder row is added when there are no revisions, so the list never shows
                // up blank.
                if (_revisionList.Items.Count == 0)
                {
                    _revisionList.Items.Add(L("暂无修订记录。", "No revisions yet."));
                }
            }
            finally
            {
                _revisionList.EndUpdate();
            }
        }

        private void RefreshLearningStoreList()
        {
            // Re-entry guard: a nested call returns at once. The finally block resets the flag
            // even when loading throws, so later refreshes are not blocked.
            if (_isRefreshingLearningStore)
            {
                return;
            }

            _isRefreshingLearningStore = true;
            try
            {
                var records = EnsureFalsePositiveStore().ListRecords(LearningStoreListLimit) ?? new List<TmCleanerLearningRecord>();
                _learningStoreGrid.Rows.Clear();
                foreach (var record in records.Where(x => x != null))
                {
                    var index = _learningStoreGrid.Rows.Add(
                        record.Id.ToString(CultureInfo.InvariantCulture),
                        FormatLocalDateTime(record.CreatedAtUtc),
                        ShortTmKey(record.TmKey),
                        record.RuleId ?? string.Empty,
                        record.Source ?? string.Empty,
                        record.Target ?? string.Empty,
                        record.Reason ?? string.Empty);
                    // Tag keeps the record object itself, so the full record can be read back from
                    // a row instead of its display strings.
                    _learningStoreGrid.Rows[index].Tag = record;
                }

                // The detail box is cleared because the rows it described were replaced. The store
                // is then marked loaded and no longer dirty.
                _learningDetailTextBox.Text = string.Empty;
                _learningStoreLoaded = true;
                _learningStoreDirty = false;
            }
            finally
            {
                _isRefreshingLearningStore = false;
            }
        }

        private void RefreshGuideTermConfigList()
        {
            // A null config and null lists are replaced with empty ones, so both grids are still
            // cleared when nothing is stored.
            var config = EnsureGuideTermConfigStore().Load() ?? new TmCleanerGuideTermConfig();
            _styleGuideGrid.Rows.Clear();
            foreach (var entry in (config.StyleGuides ?? new List<TmCleanerStyleGuideEntry>()).Where(x => x != null))
            {
                var index = _styleGuideGrid.Rows.Add(entry.Enabled, entry.Name ?? string.Empty, entry.Locale ?? string.Empty, entry.Domain ?? string.Empty, FormatLocalDateTime(entry.UpdatedAtUtc), entry.Content ?? string.Empty);
                _styleGuideGrid.Rows[index].Tag = entry;
            }

            _terminologyGrid.Rows.Clear();
            foreach (var entry in (config.Terminology ?? new List<TmCleanerTerminologyEntry>()).Where(x => x != null))
            {
                var index = _terminologyGrid.Rows.Add(entry.Enabled, entry.SourceTerm ?? string.Empty, entry.RequiredTargetTerms ?? string.Empty, entry.ForbiddenTargetTerms ?? string.Empty, entry.Note ?? string.Empty, FormatLocalDateTime(entry.UpdatedAtUtc));
                _terminologyGrid.Rows[index].Tag = entry;
            }

            _guideTermDetailTextBox.Text = string.Empty;
            _guideTermConfigLoaded = true;
        }

        #endregion

        #region Font size, non-printing characters, small text helpers

        private void ApplyUiFontSize(float size, bool persist)
        {
            // Setting _fontSizeBox.Value below can raise the box's ValueChanged event. If that
            // event leads back here, the nested call returns at once instead of recursing.
            if (_isApplyingUiFontSize)
            {
                return;
            }

            _isApplyingUiFontSize = true;
            try
            {
                // Clamped to the box's Minimum..Maximum, because setting Value outside that range
                // throws. For example, 40 with a range of 8–20 becomes 20.
                var value = Math.Max(_fontSizeBox.Minimum, Math.Min(_fontSizeBox.Maximum, (decimal)size));
                _fontSizeBox.Value = value;
                // The font always gets FontStyle.Regular. The two lists are invalidated so they
                // repaint at the new size.
                Font = new Font(Font.FontFamily, (float)value, FontStyle.Regular);
                _findingList.Invalidate();
                _pendingList.Invalidate();
                if (persist)
                {
                    var config = EnsureApiConfigService().Load();
                    // The cast to int truncates, so 10.5 is stored as 10.
                    config.UiFontSize = (int)value;
                    EnsureApiConfigService().Save(config);
                }
            }
            finally
            {
                _isApplyingUiFontSize = false;
            }
        }

        private void ApplyNonPrintingCharacterVisibility()
        {
            // A missing checkbox counts as unchecked, so non-printing characters are hidden.
            var show = _showNonPrintingCharactersBox != null && _showNonPrintingCharactersBox.Checked;
            _sourceTextBox.ShowNonPrintingCharacters = show;
            _targetTextBox.ShowNonPrintingCharacters = show;
        }

        private static void FitButtonToText(Button button)
        {
            // AutoSize buttons size themselves and are left alone.
            if (button == null || button.AutoSize)
            {
                return;
            }

            var size = TextRenderer.MeasureText(button.Text ?? string.Empty, button.Font);
            // Width is the measured text plus horizontal padding plus a 16-pixel margin, never
            // below MinimumSize.Width. For example, text 60 px wide with 6 px of padding gives 82.
            button.Width = Math.Max(button.MinimumSize.Width, size.Width + button.Padding.Horizontal + 16);
        }

        /// <summary>Ctrl+C and Ctrl+A on the read-only detail boxes.</summary>
        private static void AttachCopyShortcut(TextBox box)
        {
            if (box == null)
            {
                return;
            }

            box.KeyDown += (sender, e) =>
            {
                if (e.Control && e.KeyCode == Keys.A)
                {
                    box.SelectAll();
                    // Handled and SuppressKeyPress stop any further handling of the keystroke once
                    // the box has done the action.
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
                else if (e.Control && e.KeyCode == Keys.C && box.SelectionLength > 0)
                {
                    // Clipboard.SetText throws when another process holds the clipboard. The empty
                    // catch turns a failed copy into no visible effect. Ctrl+C with no selection
                    // falls through to the box's default handling.
                    try { Clipboard.SetText(box.SelectedText, TextDataFormat.UnicodeText); }
                    catch { }
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            };
        }

        #endregion
    }
}
