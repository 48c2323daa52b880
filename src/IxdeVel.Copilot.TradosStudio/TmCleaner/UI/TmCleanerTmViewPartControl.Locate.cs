/*
 * Links the findings list in the dock panel with the rows of Trados Studio's translation memory
 * view, in both directions. When the active TM row changes, SyncFindingSelectionFromActiveTu
 * selects the finding with the same internal TU ID. When the user asks to locate a finding,
 * LocateSelectedFindingInTm debounces the request, and LocateFindingInTmAsync tries the current
 * page's rows, then a cached or computed exact page jump, then Studio's native text filter; along
 * the way it reads the TU from the SDLTM file to fill the source and target editors. A per-path
 * probe decides whether the native filter is skipped for a TM whose units cannot be iterated.
 * Shared state includes the locate caches, the debounce key and time, the request counter and the
 * flags that mark programmatic selection changes and a running locate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Application;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    /// <summary>
    /// Trados Studio dock panel control (SDLTM-cleaner aligned).
    /// </summary>
    public sealed partial class TmCleanerTmViewPartControl : UserControl, Sdl.Desktop.IntegrationApi.Interfaces.IUIControl
    {
        /// <summary>
        /// Splits the finding's highlight spans by side and hands each side to its editor. A null
        /// finding or a null span list becomes an empty list, so both editors still receive a call,
        /// with no spans. Null entries are dropped, and so are spans whose Side is neither Source
        /// nor Target.
        /// </summary>
        private void ApplyFindingHighlights(TmCleanerFinding finding)
        {
            var spans = finding?.HighlightSpans == null
                ? new List<TmCleanerFindingSpan>()
                : finding.HighlightSpans.Where(x => x != null).ToList();
            ApplyFindingHighlights(_sourceTextBox, spans.Where(x => x.Side == TmCleanerEvidenceSide.Source));
            ApplyFindingHighlights(_targetTextBox, spans.Where(x => x.Side == TmCleanerEvidenceSide.Target));
        }

        /// <summary>
        /// Skips a missing editor, so highlighting still works when only one of the two boxes
        /// exists.
        /// </summary>
        private static void ApplyFindingHighlights(TmCleanerSegmentEditorControl? box, IEnumerable<TmCleanerFindingSpan> spans)
        {
            if (box == null)
            {
                return;
            }

            box.ApplyHighlights(spans);
        }

        /// <summary>
        /// Selects the finding whose TU matches the TM view's active translation unit, or clears
        /// the selection when there is no active TU or no finding matches.
        /// </summary>
        private void SyncFindingSelectionFromActiveTu()
        {
            if (_context == null || _context.ActiveTranslationUnit == null)
            {
                // Only touches the list when something is selected, so no selection change or
                // preview refresh happens needlessly.
                if (_findingList.SelectedIndex >= 0)
                {
                    try
                    {
                        // The flag is raised around the programmatic change and reset in finally,
                        // so it does not stay set if the preview update throws; code reading it
                        // can tell this selection came from the sync rather than from the user.
                        _isSyncingFindingSelection = true;
                        _findingList.ClearSelected();
                        UpdateFindingDetailPreview();
                    }
                    finally
                    {
                        _isSyncingFindingSelection = false;
                    }
                }

                // Resetting the token means the next successful auto-match is logged again, even
                // for the same TU.
                _lastAutoSyncLogToken = string.Empty;
                return;
            }

            // An empty list returns without touching the log token.
            if (_findingList.Items.Count == 0)
            {
                return;
            }

            // The active unit is cast to PersistentObject to reach its ResourceId, which carries
            // both the numeric ID and the GUID.
            var activeTokenValue = ((Sdl.LanguagePlatform.TranslationMemory.PersistentObject)_context.ActiveTranslationUnit).ResourceId;
            if (activeTokenValue == null)
            {
                return;
            }

            // The numeric ID is formatted with the invariant culture so it compares against the
            // stored TuId text. An empty GUID becomes an empty string, which later disables the
            // GUID check.
            var activeTuIdText = activeTokenValue.Id.ToString(CultureInfo.InvariantCulture);
            var activeTuGuidText = activeTokenValue.Guid == Guid.Empty
                ? string.Empty
                : activeTokenValue.Guid.ToString("D");
            var matchedIndex = -1;
            // Linear scan: the first item whose TuId equals the active ID (ordinal,
            // case-insensitive) and whose GUID does not conflict wins. Items that are not finding
            // items, or have no finding, are skipped.
            for (var i = 0; i < _findingList.Items.Count; i++)
            {
                if (_findingList.Items[i] is not TmCleanerFindingListItem itemValue || itemValue.Finding == null)
                {
                    continue;
                }

                var finding = itemValue.Finding;
                if (!string.Equals(finding.TuId ?? string.Empty, activeTuIdText, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The GUID only rules a row out when both sides have one and they differ. For
                // example, active TU 42 with an empty GUID matches a finding with TuId "42"
                // whatever its TuGuid holds.
                if (!string.IsNullOrWhiteSpace(finding.TuGuid) &&
                    !string.IsNullOrWhiteSpace(activeTuGuidText) &&
                    !string.Equals(finding.TuGuid, activeTuGuidText, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                matchedIndex = i;
                break;
            }

            if (matchedIndex < 0)
            {
                if (_findingList.SelectedIndex >= 0)
                {
                    try
                    {
                        _isSyncingFindingSelection = true;
                        _findingList.ClearSelected();
                        UpdateFindingDetailPreview();
                    }
                    finally
                    {
                        _isSyncingFindingSelection = false;
                    }
                }

                _lastAutoSyncLogToken = string.Empty;
                return;
            }

            // Already selected: returns without reselecting and without logging.
            if (_findingList.SelectedIndex == matchedIndex)
            {
                return;
            }

            try
            {
                _isSyncingFindingSelection = true;
                _findingList.SelectedIndex = matchedIndex;
                // Logs once per TU ID: repeated syncs to the same TU stay silent until a clear
                // resets the token.
                if (!string.Equals(_lastAutoSyncLogToken, activeTuIdText, StringComparison.OrdinalIgnoreCase))
                {
                    _lastAutoSyncLogToken = activeTuIdText;
                    _monitorConsole.AppendLog(L("联动定位：已根据 TM 当前行自动定位到对应 Finding（内部 TU ID ", "Linked locate: matched the current TM row to the corresponding finding (internal TU ID ") +
                                              activeTuIdText + L("）。", ")."));
                }
            }
            finally
            {
                _isSyncingFindingSelection = false;
            }
        }

        /// <summary>
        /// Entry point for the locate command: validates the selected finding, drops duplicate or
        /// pointless requests, then runs the locate with the button disabled.
        /// </summary>
        private void LocateSelectedFindingInTm()
        {
            // Re-entrancy guard: a request made while a locate is already running is ignored.
            if (_isLocatingFinding)
            {
                return;
            }

            var item = _findingList.SelectedItem as TmCleanerFindingListItem;
            if (item == null || item.Finding == null)
            {
                _statusLabel.Text = L("请先选择一条问题记录再定位。", "Select one finding before locating.");
                return;
            }

            // The TuId must parse as an invariant integer (NumberStyles.Integer allows surrounding
            // white space and a leading sign). Text such as an empty string or a GUID stops here
            // with a status message.
            if (!int.TryParse(item.Finding.TuId ?? string.Empty, NumberStyles.Integer, CultureInfo.InvariantCulture, out var tuId))
            {
                _statusLabel.Text = L("所选问题没有有效的内部 TU ID。", "The selected finding has no valid internal TU ID.");
                return;
            }

            var tuGuidText = (item.Finding.TuGuid ?? string.Empty).Trim();
            // A TuGuid that fails to parse only means the GUID is not used for matching; it does
            // not reject the request.
            var hasTuGuid = Guid.TryParse(tuGuidText, out var tuGuidValue);
            var findingKey = item.Finding.FindingKey ?? string.Empty;
            var nowUtc = DateTime.UtcNow;
            // Debounce: the same finding key requested again within 2 seconds is ignored, and a
            // blank key is never debounced. Example: requests for key "K" at 10.0 s and 11.5 s
            // send only the first; one at 12.1 s goes through.
            if (!string.IsNullOrWhiteSpace(findingKey) &&
                string.Equals(_lastLocateRequestFindingKey, findingKey, StringComparison.OrdinalIgnoreCase) &&
                (nowUtc - _lastLocateRequestAtUtc).TotalSeconds < 2)
            {
                return;
            }

            var activeValue = _context == null ? null : _context.ActiveTranslationUnit;
            var activeTokenValue = activeValue == null ? null : ((Sdl.LanguagePlatform.TranslationMemory.PersistentObject)activeValue).ResourceId;
            // When the TM view already shows the target TU, nothing is done. This return comes
            // before the debounce key and time are stored, so it does not start a debounce window.
            if (activeTokenValue != null)
            {
                var activeTuId = activeTokenValue.Id;
                var activeTuGuid = activeTokenValue.Guid;
                var activeTuIdMatches = activeTuId == tuId;
                // Without a parsed finding GUID, the ID alone decides the match.
                var activeTuGuidMatches = !hasTuGuid || activeTuGuid == tuGuidValue;
                if (activeTuIdMatches && activeTuGuidMatches)
                {
                    // TM 视图已在目标 Finding 的 TU 上，无需再次联动定位。
                    return;
                }
            }

            _lastLocateRequestFindingKey = findingKey;
            _lastLocateRequestAtUtc = nowUtc;
            // Each accepted request gets a new number from an interlocked counter, which is passed
            // down to the page-wait routines together with the TU.
            var requestId = Interlocked.Increment(ref _findingToTmLocateRequestId);
            _isLocatingFinding = true;
            // The finally block restores the flag and the button once the call returns, even when
            // the locate throws.
            _locateFindingButton.Enabled = false;
            try
            {
                LocateFindingInTmAsync(tuId, hasTuGuid ? tuGuidValue : (Guid?)null, item.Finding, requestId);
            }
            finally
            {
                _isLocatingFinding = false;
                _locateFindingButton.Enabled = true;
            }
        }

        /// <summary>
        /// Performs the locate as a chain of fallbacks and stops at the first one that highlights
        /// the TU: current page rows, exact page jump, native text filter. Exceptions are caught
        /// and only logged, so the status label keeps its previous text in that case.
        /// </summary>
        private void LocateFindingInTmAsync(
            int tuId,
            Guid? tuGuid,
            TmCleanerFinding finding,
            int requestId)
        {
            try
            {
                // Obtains Studio's TM view controller from the application host; without it the
                // locate ends silently.
                var controller = Sdl.Desktop.IntegrationApi.ApplicationHost<Sdl.TranslationStudioAutomation.IntegrationApi.Internal.SdlTradosStudioApplication>.Application
                    .GetController<Sdl.TranslationStudioAutomation.IntegrationApi.TranslationMemoriesViewController>();
                if (controller == null)
                {
                    return;
                }

                var tuKey = BuildTuKey(tuId.ToString(CultureInfo.InvariantCulture), tuGuid.HasValue ? tuGuid.Value.ToString("D") : string.Empty);
                var tmPath = _context == null ? string.Empty : _context.TmPath ?? string.Empty;
                var maintenanceSession = ResolveActiveMaintenanceSession(controller);
                var currentRows = controller == null
                    ? new List<Sdl.LanguagePlatform.TranslationMemory.TranslationUnit>()
                    : controller.GetAllTranslationUnitsFromActivePage();
                // Matches first by ID and GUID, then by ID alone, so a differing GUID in the
                // finding does not hide a row whose ID matches.
                var currentMatchIndex = FindMatchingTuRowIndex(currentRows, tuId, tuGuid);
                if (currentMatchIndex < 0 && tuGuid.HasValue)
                {
                    currentMatchIndex = FindMatchingTuRowIndex(currentRows, tuId, null);
                }

                if (currentMatchIndex < 0)
                {
                    // When the TU is not on the page, the current TM file is asked whether the ID
                    // exists at all. If it does not, the finding is treated as stale, its cache is
                    // cleared and the native filter is never tried.
                    if (!TryResolveLocateTokenFromCurrentTm(tmPath, tuId, tuGuid, finding, out var descriptorToken, out var fallbackReason))
                    {
                        ForgetLocateCacheForTu(
                            tuId.ToString(CultureInfo.InvariantCulture),
                            tuGuid.HasValue ? tuGuid.Value.ToString("D") : string.Empty);
                        _statusLabel.Text = L("当前 SDLTM 中不存在内部 TU ID ", "The current SDLTM does not contain internal TU ID ") +
                                            tuId.ToString(CultureInfo.InvariantCulture) +
                                            L("；这条问题可能来自旧版或已清理的 TM，已停止原生文本筛选。",
                                                "; this finding may come from an older or cleaned TM, so native text filtering was skipped.");
                        _monitorConsole.AppendLog(L("定位未找到：当前 SDLTM 的 translation_units 表中没有内部 TU ID ",
                                                      "Locate not found: the current SDLTM translation_units table does not contain internal TU ID ") +
                                                  tuId.ToString(CultureInfo.InvariantCulture) +
                                                  L("。Finding 可能已过期；未触发 Studio 原生文本筛选。原因=",
                                                      ". The finding may be stale; Studio native text filtering was not invoked. Reason=") +
                                                  fallbackReason + L("。", "."));
                        return;
                    }

                    // A resolved GUID from the TM file replaces the finding's GUID and is written
                    // back to the finding and the cache key. The page rows are then searched again
                    // with it.
                    if (descriptorToken != null && descriptorToken.Guid != Guid.Empty)
                    {
                        tuGuid = descriptorToken.Guid;
                        UpdateFindingResolvedTuGuid(finding, descriptorToken.Guid.ToString("D"));
                        tuKey = BuildTuKey(tuId.ToString(CultureInfo.InvariantCulture), descriptorToken.Guid.ToString("D"));
                        currentMatchIndex = FindMatchingTuRowIndex(currentRows, tuId, tuGuid);
                    }
                }

                // Reads the finding's TU directly from the TM file. When found, its non-empty GUID
                // is adopted and its source and target are projected into the two editors, so the
                // content is shown even if Studio cannot highlight the row.
                var directTranslationUnit = FindTranslationUnitInTmFile(finding);
                if (directTranslationUnit != null && directTranslationUnit.ResourceId != null)
                {
                    tuGuid = directTranslationUnit.ResourceId.Guid == Guid.Empty ? tuGuid : directTranslationUnit.ResourceId.Guid;
                    if (tuGuid.HasValue)
                    {
                        UpdateFindingResolvedTuGuid(finding, tuGuid.Value.ToString("D"));
                        tuKey = BuildTuKey(tuId.ToString(CultureInfo.InvariantCulture), tuGuid.Value.ToString("D"));
                    }

                    var source = TmCleanerSegmentProjectionService.Project(directTranslationUnit.SourceSegment);
                    var target = TmCleanerSegmentProjectionService.Project(directTranslationUnit.TargetSegment);
                    SetRichTextProjection(_sourceTextBox, source);
                    SetRichTextProjection(_targetTextBox, target);
                    UpdateActiveTuTagHint(source, target);
                }

                // The page is searched again with any GUID adopted above, and then by content
                // compared with the directly read unit.
                if (currentMatchIndex < 0)
                {
                    currentMatchIndex = FindMatchingTuRowIndex(currentRows, tuId, tuGuid);
                }

                if (currentMatchIndex < 0 && directTranslationUnit != null)
                {
                    currentMatchIndex = FindMatchingTuRowIndexByContent(currentRows, directTranslationUnit, finding);
                }

                if (currentMatchIndex >= 0)
                {
                    // A hit on the current page is cached with page 0, page size 0 and exact
                    // false. It is reported with a 1-based row number, so index 4 is logged as row
                    // 5.
                    controller.SelectRow(currentMatchIndex);
                    RememberLocateCache(tuKey, tmPath, pageIndex: 0, rowIndex: currentMatchIndex, pageSize: 0, exact: false);
                    _monitorConsole.AppendLog(L("联动定位：已高亮 TM 当前页第 ", "Linked locate: highlighted row ") +
                                              (currentMatchIndex + 1).ToString(CultureInfo.InvariantCulture) +
                                              L(" 行，内部 TU ID ", " on the current TM page, internal TU ID ") +
                                              tuId.ToString(CultureInfo.InvariantCulture) + L("。", "."));
                    _statusLabel.Text = L("已定位到内部 TU ID ", "Located internal TU ID ") + tuId.ToString(CultureInfo.InvariantCulture) + L("。", ".");
                    return;
                }

                // Exact page jumps need a page size that the resolver accepts; without one this
                // step is skipped and logged.
                if (TryResolveTrustedLocatePageSize(maintenanceSession, currentRows, out var pageSize, out var pageSizeSource))
                {
                    // An exact cache entry is used when present. Otherwise a new entry is computed
                    // from the TM file for this page size, and its GUID, page and row are stored
                    // as an exact cache entry. If both fail, exactEntry stays null.
                    if (!TryGetExactLocateCache(
                            tuId.ToString(CultureInfo.InvariantCulture),
                            tuGuid.HasValue ? tuGuid.Value.ToString("D") : string.Empty,
                            tmPath,
                            pageSize,
                            out var exactEntry) &&
                        TryBuildExactLocateCacheEntry(tmPath, tuId, tuGuid, pageSize, out var refreshedToken, out exactEntry) &&
                        refreshedToken != null &&
                        exactEntry != null)
                    {
                        tuGuid = refreshedToken.Guid == Guid.Empty ? tuGuid : refreshedToken.Guid;
                        if (tuGuid.HasValue)
                        {
                            UpdateFindingResolvedTuGuid(finding, tuGuid.Value.ToString("D"));
                        }

                        RememberExactLocateCache(
                            tuId.ToString(CultureInfo.InvariantCulture),
                            tuGuid.HasValue ? tuGuid.Value.ToString("D") : string.Empty,
                            tmPath,
                            exactEntry.PageIndex,
                            exactEntry.RowIndex,
                            pageSize);
                    }

                    int exactLocatedPage;
                    int exactLocatedRow;
                    // Tries the computed page and the candidate pages built from it. On success
                    // the log reports both the computed page and the page actually hit.
                    if (exactEntry != null && TryLocateByExactCachedPage(
                            controller,
                            maintenanceSession,
                            tuId,
                            tuGuid,
                            directTranslationUnit,
                            finding,
                            exactEntry,
                            requestId,
                            out exactLocatedPage,
                            out exactLocatedRow))
                    {
                        _statusLabel.Text = L("已定位到内部 TU ID ", "Located internal TU ID ") + tuId.ToString(CultureInfo.InvariantCulture) + L("。", ".");
                        _monitorConsole.AppendLog(L("联动定位：已通过精确定位缓存跳转并高亮内部 TU ID ", "Linked locate: exact locate cache jumped to and highlighted internal TU ID ") +
                                                  tuId.ToString(CultureInfo.InvariantCulture) +
                                                  L("。PageSize来源=", ". PageSize source=") + pageSizeSource +
                                                  L("，计算页=", ", computed page=") + exactEntry.PageIndex.ToString(CultureInfo.InvariantCulture) +
                                                  L("，命中页=", ", hit page=") + exactLocatedPage.ToString(CultureInfo.InvariantCulture) +
                                                  L("，行=", ", row=") + (exactLocatedRow + 1).ToString(CultureInfo.InvariantCulture) + L("。", "."));
                        return;
                    }

                    // A miss is logged with the page size, computed page and row, and the current
                    // page; the TU's cache is then forgotten before falling through.
                    if (exactEntry != null)
                    {
                        _monitorConsole.AppendLog(L("联动定位：精确页码跳转未命中内部 TU ID ", "Linked locate: exact page jump did not hit internal TU ID ") +
                                                  tuId.ToString(CultureInfo.InvariantCulture) +
                                                  L("。PageSize来源=", ". PageSize source=") + pageSizeSource +
                                                  L("，PageSize=", ", PageSize=") + pageSize.ToString(CultureInfo.InvariantCulture) +
                                                  L("，计算页=", ", computed page=") + exactEntry.PageIndex.ToString(CultureInfo.InvariantCulture) +
                                                  L("，计算行=", ", computed row=") + (exactEntry.RowIndex + 1).ToString(CultureInfo.InvariantCulture) +
                                                  L("，当前页=", ", current page=") + ResolveCurrentMaintenancePageIndex(maintenanceSession).ToString(CultureInfo.InvariantCulture) +
                                                  L("。将改用 Studio 原生文本筛选。", ". Falling back to Studio native text filtering."));
                    }

                    ForgetLocateCacheForTu(
                        tuId.ToString(CultureInfo.InvariantCulture),
                        tuGuid.HasValue ? tuGuid.Value.ToString("D") : string.Empty);
                }
                else
                {
                    _monitorConsole.AppendLog(L("联动定位：无法读取可信的原生每页 TU 数，跳过精确页码定位。内部 TU ID ",
                                                  "Linked locate: trusted native TU page size is unavailable; exact page locate skipped. Internal TU ID ") +
                                              tuId.ToString(CultureInfo.InvariantCulture) + L("。", "."));
                }

                // For a TM whose probe failed, the content already shown in the editors is the
                // result, and the native filter is not used.
                if (IsTmLikelyContainingInvalidTu(tmPath))
                {
                    ForgetLocateCacheForTu(
                        tuId.ToString(CultureInfo.InvariantCulture),
                        tuGuid.HasValue ? tuGuid.Value.ToString("D") : string.Empty);
                    _statusLabel.Text = L("已显示该条内容。如需在 TM 原生视图中查看，可直接定位到对应句段。",
                        "Content shown above. To view it in the TM editor, locate the segment directly.");
                    _monitorConsole.AppendLog(L("联动定位：该条已直接从 TM 读取并显示；未触发 Studio 原生文本筛选。内部 TU ID ",
                                                  "Linked locate: this entry was read directly from the TM and shown; Studio native text filtering was not invoked. Internal TU ID ") +
                                              tuId.ToString(CultureInfo.InvariantCulture) + L("。", "."));
                    return;
                }

                // Last resort: Studio's native text filter, using the directly read unit and the
                // finding to pick the row.
                var nativeResult = TryLocateByNativeTextFilter(controller, maintenanceSession, tuId, tuGuid, directTranslationUnit, finding, requestId);

                if (nativeResult.IsFound)
                {
                    // A native hit is cached as non-exact with the page and row the filter
                    // returned, then the panel refreshes from Studio's context.
                    RememberLocateCache(tuKey, tmPath, nativeResult.PageIndex, nativeResult.RowIndex, pageSize: 0, exact: false);
                    _statusLabel.Text = L("已通过 Studio 原生筛选定位到内部 TU ID ", "Located internal TU ID with Studio native filtering: ") +
                                        tuId.ToString(CultureInfo.InvariantCulture) + L("。", ".");
                    _monitorConsole.AppendLog(L("联动定位：当前页未命中，已用文本在 Studio 原生筛选结果中高亮。内部 TU ID ",
                                                  "Linked locate: current page missed; highlighted the TU with Studio native text filtering. Internal TU ID ") +
                                              tuId.ToString(CultureInfo.InvariantCulture) + L("。", "."));
                    RefreshFromStudioContext();
                    return;
                }

                // Failure clears the TU's cache. The message depends on whether the TU could at
                // least be read from the file, and the finding stays in the list.
                ForgetLocateCacheForTu(
                    tuId.ToString(CultureInfo.InvariantCulture),
                    tuGuid.HasValue ? tuGuid.Value.ToString("D") : string.Empty);
                if (directTranslationUnit != null)
                {
                    _statusLabel.Text = L("已按内部 TU ID 从 SDLTM 快速解析到 TU ", "Resolved TU directly from the SDLTM by internal TU ID ") +
                                        tuId.ToString(CultureInfo.InvariantCulture) +
                                        L("；但 Studio 当前页未能同步高亮。原因：", ", but Studio could not highlight it on the current TM page. Reason: ") +
                                        TranslateLocateFailureReason(nativeResult.FailureReason);
                    _monitorConsole.AppendLog(L("联动定位：已直接解析 TU，但 Studio 页面高亮失败。内部 TU ID ",
                                                  "Linked locate: resolved the TU directly, but Studio page highlight failed. Internal TU ID ") +
                                              tuId.ToString(CultureInfo.InvariantCulture) +
                                              L("；原因：", "; reason: ") + TranslateLocateFailureReason(nativeResult.FailureReason));
                    return;
                }

                _statusLabel.Text = L("当前 SDLTM 未能按内部 TU ID 直接读取 TU ", "The current SDLTM could not read a TU directly by internal TU ID ") +
                                    tuId.ToString(CultureInfo.InvariantCulture) +
                                    L("；已尝试 Studio 原生定位但未精确命中。原因：", "; Studio native locate was attempted but did not hit exactly. Reason: ") +
                                    TranslateLocateFailureReason(nativeResult.FailureReason);
                _monitorConsole.AppendLog(L("定位未找到：内部 TU ID ", "Locate not found: internal TU ID ") + tuId.ToString(CultureInfo.InvariantCulture) +
                                          L("。已清除该 TU 的定位缓存；未调用逐页翻页或估算页跳转，问题记录保留。",
                                              ". Cleared this TU locate cache; page-by-page and estimated-page navigation were not invoked and the finding remains."));
            }
            catch (Exception ex)
            {
                _monitorConsole.AppendLog("联动定位失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Decides once per TM path whether reading units from the file throws, and caches that
        /// answer.
        /// </summary>
        private static bool IsTmLikelyContainingInvalidTu(string tmPath)
        {
            // A blank or missing path returns false and is not cached, so a later call with the
            // file present probes again.
            if (string.IsNullOrWhiteSpace(tmPath) || !File.Exists(tmPath))
            {
                return false;
            }

            // The lock guards only the lookup and the store; the probe runs outside it, so two
            // callers may probe the same path at once and the last store wins.
            lock (_tmInvalidTuProbeCache)
            {
                if (_tmInvalidTuProbeCache.TryGetValue(tmPath, out var cachedResult))
                {
                    return cachedResult;
                }
            }

            var hasInvalidTu = false;
            try
            {
                // Opens the file TM, uses its language direction or else the first supported one,
                // and reads one forward batch of up to 200 units. Any exception, including one
                // raised while opening the file, counts as positive and is cached. A TM with no
                // language direction at all yields false.
                var fileBasedTm = new Sdl.LanguagePlatform.TranslationMemoryApi.FileBasedTranslationMemory(tmPath);
                var languageDirection = fileBasedTm.LanguageDirection ?? (fileBasedTm.SupportedLanguageDirections != null && fileBasedTm.SupportedLanguageDirections.Count > 0
                    ? fileBasedTm.GetLanguageDirection(fileBasedTm.SupportedLanguageDirections[0])
                    : null);
                if (languageDirection != null)
                {
                    var iterator = new Sdl.LanguagePlatform.TranslationMemory.RegularIterator(200);
                    iterator.Forward = true;
                    languageDirection.GetTranslationUnits(ref iterator);
                }
            }
            catch (Exception ex)
            {
                hasInvalidTu = true;
                LocalLogger.AppendDebugLog("[TmCleaner] TM invalid-TU probe positive: " + ex.Message);
            }

            // The result is stored for the path with no expiry, so the same answer is returned for
            // as long as the cache lives.
            lock (_tmInvalidTuProbeCache)
            {
                _tmInvalidTuProbeCache[tmPath] = hasInvalidTu;
            }

            return hasInvalidTu;
        }

        /// <summary>
        /// Clears Studio's text filter on the active maintenance session so the TM view shows its
        /// ordinary pages again, and reports the outcome in the status label and the log.
        /// </summary>
        private void RestoreNativeTmNormalPage()
        {
            try
            {
                var controller = Sdl.Desktop.IntegrationApi.ApplicationHost<Sdl.TranslationStudioAutomation.IntegrationApi.Internal.SdlTradosStudioApplication>.Application
                    .GetController<Sdl.TranslationStudioAutomation.IntegrationApi.TranslationMemoriesViewController>();
                var maintenanceSession = ResolveActiveMaintenanceSession(controller);
                if (maintenanceSession == null)
                {
                    _statusLabel.Text = "无法恢复 TM 常规页：当前 TM 维护会话不可用。";
                    _monitorConsole.AppendLog("恢复 TM 常规页失败：当前 TM 维护会话不可用。");
                    return;
                }

                // Only an accepted clear refreshes the panel from Studio's context; a rejected
                // clear or an exception is reported without a refresh.
                if (ClearMaintenanceTextFilter(maintenanceSession))
                {
                    _statusLabel.Text = "已恢复 TM 常规页。";
                    _monitorConsole.AppendLog("已清空 Studio 文本筛选并恢复 TM 常规页。");
                    RefreshFromStudioContext();
                    return;
                }

                _statusLabel.Text = "恢复 TM 常规页失败：Studio 未接受清空筛选命令。";
                _monitorConsole.AppendLog("恢复 TM 常规页失败：Studio 未接受清空筛选命令。");
            }
            catch (Exception ex)
            {
                _statusLabel.Text = "恢复 TM 常规页失败：" + ex.Message;
                _monitorConsole.AppendLog("恢复 TM 常规页失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Jumps to the page held in an exact cache entry, or to candidate pages built from it, and
        /// selects the TU there. The outputs start as page 0 and row -1 and keep those values on
        /// failure.
        /// </summary>
        private bool TryLocateByExactCachedPage(
            Sdl.TranslationStudioAutomation.IntegrationApi.TranslationMemoriesViewController controller,
            object maintenanceSession,
            int tuId,
            Guid? tuGuid,
            Sdl.LanguagePlatform.TranslationMemory.TranslationUnit directlyReadUnit,
            TmCleanerFinding finding,
            TmLocateCacheEntry entry,
            int requestId,
            out int locatedPageIndex,
            out int locatedRowIndex)
        {
            locatedPageIndex = 0;
            locatedRowIndex = -1;
            if (!_enableExactPageLocate)
            {
                return false;
            }

            // Entries with a page index of 0 or less, or with a negative row, are rejected, so
            // entries stored with page 0 never drive a page jump here.
            if (controller == null || maintenanceSession == null || entry == null || entry.PageIndex <= 0 || entry.RowIndex < 0)
            {
                return false;
            }

            // The text filter is cleared first so page numbers refer to the unfiltered list; the
            // result of the clear is not checked.
            ClearMaintenanceTextFilter(maintenanceSession);

            // The expected row is passed only for the computed page; other candidate pages get -1
            // as no row hint. The first page that yields a selected row is cached as exact with
            // the entry's page size.
            foreach (var candidatePage in BuildExactLocateCandidatePages(entry.PageIndex))
            {
                int candidateRow;
                if (TryLocateByExactCachedPageAtPage(
                        controller,
                        maintenanceSession,
                        tuId,
                        tuGuid,
                        directlyReadUnit,
                        finding,
                        candidatePage,
                        candidatePage == entry.PageIndex ? entry.RowIndex : -1,
                        requestId,
                        out candidateRow))
                {
                    RememberLocateCache(
                        BuildTuKey(tuId.ToString(CultureInfo.InvariantCulture), tuGuid.HasValue ? tuGuid.Value.ToString("D") : string.Empty),
                        entry.TmPath,
                        candidatePage,
                        candidateRow,
                        entry.PageSize,
                        true);
                    locatedPageIndex = candidatePage;
                    locatedRowIndex = candidateRow;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Navigates to one page, waits for its rows to show the target TU, and selects it.
        /// </summary>
        private bool TryLocateByExactCachedPageAtPage(
            Sdl.TranslationStudioAutomation.IntegrationApi.TranslationMemoriesViewController controller,
            object maintenanceSession,
            int tuId,
            Guid? tuGuid,
            Sdl.LanguagePlatform.TranslationMemory.TranslationUnit directlyReadUnit,
            TmCleanerFinding finding,
            int pageIndex,
            int expectedRowIndex,
            int requestId,
            out int rowIndex)
        {
            rowIndex = -1;

            // Navigation is tried with false and then true as the mode flag; a failed navigation
            // moves on to the next mode.
            foreach (var exactNavigation in new[] { false, true })
            {
                if (!TryNavigateMaintenancePageWithBase(maintenanceSession, pageIndex, exactNavigation))
                {
                    continue;
                }

                // Waits up to ExactLocatePageWaitMs for the page rows under the current request,
                // and returns the found row through rowIndex.
                WaitForMaintenancePageRowsForTarget(
                    maintenanceSession,
                    requestId,
                    ExactLocatePageWaitMs,
                    tuId,
                    tuGuid,
                    directlyReadUnit,
                    finding,
                    expectedRowIndex,
                    out rowIndex);
                // Once a row is found, the result of selecting it is returned as is; a failed
                // selection does not try the second navigation mode.
                if (rowIndex >= 0)
                {
                    return TrySelectMaintenanceRow(controller, maintenanceSession, rowIndex);
                }
            }

            rowIndex = -1;
            return false;
        }

        /// <summary>
        /// Checks only the single row at the expected index. It returns that index when the row's
        /// ID equals tuId and, if a GUID is given, its GUID matches; otherwise it returns -1.
        /// Example: with 50 rows, expected index 12 and row 12 carrying ID 42, a call for ID 42
        /// without a GUID returns 12, while index 50 returns -1.
        /// </summary>
        private static int FindMatchingTuRowIndexAtExpectedRow(
            System.Collections.Generic.IList<Sdl.LanguagePlatform.TranslationMemory.TranslationUnit> rows,
            int tuId,
            Guid? tuGuid,
            int expectedRowIndex)
        {
            if (rows == null || expectedRowIndex < 0 || expectedRowIndex >= rows.Count)
            {
                return -1;
            }

            var row = rows[expectedRowIndex];
            // && binds tighter than ||, so the GUID comparison applies only when tuGuid has a
            // value.
            if (row == null || row.ResourceId == null ||
                row.ResourceId.Id != tuId ||
                tuGuid.HasValue && row.ResourceId.Guid != tuGuid.Value)
            {
                return -1;
            }

            return expectedRowIndex;
        }
    }
}
