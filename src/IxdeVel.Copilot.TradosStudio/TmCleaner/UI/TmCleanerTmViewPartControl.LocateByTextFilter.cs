/*
 * Finds the translation unit behind a cleaner finding in the translation memory maintenance view
 * and selects its row, working on a loosely typed maintenance session object whose methods and
 * properties are reached by name. The native-filter path builds an ordered list of plain-text
 * filter candidates from the directly read unit and the finding. For each candidate it writes the
 * session's filter properties, applies the filter, polls the active page until it shows matching
 * text, and matches a row by resource id and GUID or by content. Other helpers turn pages, poll a
 * target page for a row, and clear an active text filter. Every polling loop pumps UI messages and
 * checks the shared `_findingToTmLocateRequestId`, so a newer locate request makes the older one
 * stop early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Sdl.Desktop.IntegrationApi.Interfaces;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Action = System.Action;
using Sdl.TranslationStudioAutomation.IntegrationApi;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    public sealed partial class TmCleanerTmViewPartControl : UserControl, IUIControl, IDisposable
    {

        /// <summary>
        /// Matches tag-like markup (an opening, closing or self-closing element name with up to 120
        /// characters of attributes) or a ␒T marker with one of `!`, `#` or `?` and four digits.
        /// Text between matches is what the native filter can search; for example, "Press
        /// &lt;b&gt;Save&lt;/b&gt; now" splits into "Press ", "Save" and " now".
        /// </summary>
        private static readonly Regex NativeSearchTagMarkerRegex =
            new Regex(@"(?:<\s*(?:/)?[A-Za-z_][A-Za-z0-9_\-:.]*(?:\s+[^<>]{0,120})?\s*/?\s*>|␒T[!#?]\d{4}␒)",
                RegexOptions.CultureInvariant | RegexOptions.CultureInvariant);

        #region Query / Model Helpers
        /// <summary>
        /// Polls the active page for the target row until a deadline of at least 300 ms. It returns
        /// the last rows it read, with `rowIndex` set to the match or -1. A `requestId` of 0 or
        /// less turns off the check for superseded requests.
        /// </summary>
        private List<TranslationUnit> WaitForMaintenancePageRowsForTarget(
            object maintenanceSession,
            int requestId,
            int timeoutMs,
            int tuId,
            Guid? tuGuid,
            TranslationUnit directlyReadUnit,
            TmCleanerFinding finding,
            int expectedRowIndex,
            out int rowIndex)
        {
            // The out value must be set before any early return; when the request is superseded,
            // every earlier search in the loop has already failed, so the caller gets -1.
            rowIndex = -1;
            var rows = GetPageTranslationUnitsFromMaintenanceSession(maintenanceSession);
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(300, timeoutMs));

            while (DateTime.UtcNow < deadline)
            {
                // A newer locate request has replaced this one, so stop waiting and hand back
                // whatever rows are loaded.
                if (requestId > 0 && requestId != Volatile.Read(ref _findingToTmLocateRequestId))
                    return rows;

                rowIndex = FindMatchingTuRowIndexForLocate(
                    rows,
                    tuId,
                    tuGuid,
                    directlyReadUnit,
                    finding,
                    expectedRowIndex);

                if (rowIndex >= 0)
                    return rows;

                // Pumping messages lets the view finish loading the page on this same UI thread;
                // any failure here is ignored so that polling goes on.
                try { System.Windows.Forms.Application.DoEvents(); }
                catch { }

                // The poll waits a little longer while the session reports itself busy, so a page
                // that is still loading is not read as often.
                Thread.Sleep(IsMaintenanceSessionBusy(maintenanceSession) ? 80 : 60);
                rows = GetPageTranslationUnitsFromMaintenanceSession(maintenanceSession);
            }

            // One last search after the deadline, because the rows read on the final pass were
            // never checked inside the loop.
            rowIndex = FindMatchingTuRowIndexForLocate(
                rows,
                tuId,
                tuGuid,
                directlyReadUnit,
                finding,
                expectedRowIndex);

            return rows;
        }

        /// <summary>
        /// Tries three ways in a fixed order: the exact id at the row where the unit is expected,
        /// then the id and GUID anywhere on the page, then the content of the directly read unit or
        /// the finding. It returns the first index found, or -1.
        /// </summary>
        private int FindMatchingTuRowIndexForLocate(
            IList<TranslationUnit> rows,
            int tuId,
            Guid? tuGuid,
            TranslationUnit directlyReadUnit,
            TmCleanerFinding finding,
            int expectedRowIndex)
        {
            int rowIndex = FindMatchingTuRowIndexAtExpectedRow(rows, tuId, tuGuid, expectedRowIndex);
            if (rowIndex >= 0)
                return rowIndex;

            rowIndex = FindMatchingTuRowIndex(rows, tuId, tuGuid);
            if (rowIndex >= 0)
                return rowIndex;

            return FindMatchingTuRowIndexByContent(rows, directlyReadUnit, finding);
        }

        /// <summary>
        /// Lists page numbers to try, starting with the given 1-based page and then moving outward
        /// on both sides. With a window of 2 and page 5 this gives [5, 4, 6, 3, 7]; with page 1 it
        /// gives [1, 2, 3], because pages below 1 are dropped. There is no upper bound here, and a
        /// page of 0 or less gives an empty list.
        /// </summary>
        private static List<int> BuildExactLocateCandidatePages(int pageIndex)
        {
            var pages = new List<int>();
            if (pageIndex <= 0)
                return pages;

            pages.Add(pageIndex);

            for (int delta = 1; delta <= ExactLocateNeighborPageWindow; delta++)
            {
                if (pageIndex - delta > 0)
                    pages.Add(pageIndex - delta);

                pages.Add(pageIndex + delta);
            }

            return pages;
        }

        /// <summary>
        /// Tries each filter candidate in turn and stops at the first one whose filtered rows
        /// contain the unit and whose row can be selected. The outcome's `FailureReason` keeps the
        /// reason from the last candidate that failed.
        /// </summary>
        private TmLocateOutcome TryLocateByNativeTextFilter(
            TranslationMemoriesViewController controller,
            object maintenanceSession,
            int tuId,
            Guid? tuGuid,
            TranslationUnit directlyReadUnit,
            TmCleanerFinding finding,
            int requestId)
        {
            var outcome = new TmLocateOutcome();
            if (maintenanceSession == null)
            {
                outcome.FailureReason = "maintenance_session_null";
                return outcome;
            }

            var candidates = BuildNativeTextFilterCandidates(finding, directlyReadUnit);
            if (candidates.Count == 0)
            {
                outcome.FailureReason = "native_filter_no_text";
                return outcome;
            }

            bool sourcePropertyAvailable = false;
            bool targetPropertyAvailable = false;
            foreach (var candidate in candidates)
            {
                // Checked before each candidate, because applying a filter and waiting on it can
                // take over a second per attempt.
                if (requestId != Volatile.Read(ref _findingToTmLocateRequestId))
                {
                    outcome.FailureReason = "request_superseded";
                    return outcome;
                }

                // The success flags for the two properties are kept for this candidate and also
                // added into totals for the whole run. After the loop, the totals tell "the
                // session has no such properties" apart from "no candidate matched".
                bool candidateSourceAvailable = TrySetMaintenanceSearchProperty(maintenanceSession, "FilterSourceText", candidate.SourceText);
                bool candidateTargetAvailable = TrySetMaintenanceSearchProperty(maintenanceSession, "FilterTargetText", candidate.TargetText);
                sourcePropertyAvailable |= candidateSourceAvailable;
                targetPropertyAvailable |= candidateTargetAvailable;
                // Regex, case-sensitive and duplicates-only searching are switched off on every
                // pass, so a candidate's literal text is matched case-insensitively as a plain
                // search.
                TrySetMaintenanceSearchProperty(maintenanceSession, "AllowRegularExpressionsInTextSearch", false);
                TrySetMaintenanceSearchProperty(maintenanceSession, "CaseSensitiveTextSearch", false);
                TrySetMaintenanceSearchProperty(maintenanceSession, "SearchDuplicatesOnly", false);

                // A candidate is skipped only when it actually needs a property that could not be
                // set; a blank side does not need its property.
                if ((!candidateSourceAvailable && !string.IsNullOrWhiteSpace(candidate.SourceText))
                    || (!candidateTargetAvailable && !string.IsNullOrWhiteSpace(candidate.TargetText)))
                {
                    outcome.FailureReason = "native_filter_property_unavailable";
                    continue;
                }

                if (!ApplyCurrentMaintenanceFilter(maintenanceSession))
                {
                    outcome.FailureReason = "native_filter_apply_unavailable";
                    continue;
                }

                var rows = WaitForMaintenanceFilteredRows(
                    maintenanceSession,
                    requestId,
                    1400,
                    candidate.SourceText,
                    candidate.TargetText);
                // Inside the filtered result, an id match comes first; the content match covers
                // rows whose resource id differs from the finding's.
                int rowIndex = FindMatchingTuRowIndex(rows, tuId, tuGuid);
                if (rowIndex < 0)
                    rowIndex = FindMatchingTuRowIndexByContent(rows, directlyReadUnit, finding);

                if (rowIndex < 0)
                {
                    outcome.FailureReason = "native_filter_row_not_found";
                    continue;
                }

                // A failed selection ends the whole attempt instead of moving on to the next
                // candidate, because the row was found and only the selection step failed.
                if (!TrySelectMaintenanceRow(controller, maintenanceSession, rowIndex))
                {
                    outcome.FailureReason = "select_row_failed";
                    return outcome;
                }

                outcome.IsFound = true;
                // The session may report no page index (0 or less); since a located row is always
                // on a page, the outcome falls back to page 1.
                outcome.PageIndex = ResolveCurrentMaintenancePageIndex(maintenanceSession);
                if (outcome.PageIndex <= 0)
                    outcome.PageIndex = 1;
                outcome.RowIndex = rowIndex;
                outcome.FilterDescription = candidate.Description;
                return outcome;
            }

            // When no candidate could set either property, this reason replaces the reason left by
            // the last candidate, because the filter is simply not supported.
            if (!sourcePropertyAvailable && !targetPropertyAvailable)
                outcome.FailureReason = "native_filter_property_unavailable";
            return outcome;
        }

        /// <summary>
        /// Tries the page number as 1-based first and falls back to 0-based; the 0-based attempt
        /// runs only when the 1-based attempt found no method and could set no property.
        /// </summary>
        private static bool TryNavigateMaintenancePage(object maintenanceSession, int pageIndex)
        {
            return TryNavigateMaintenancePageWithBase(maintenanceSession, pageIndex, zeroBased: false)
                || TryNavigateMaintenancePageWithBase(maintenanceSession, pageIndex, zeroBased: true);
        }

        /// <summary>
        /// Tries the listed navigation methods in order with a single page argument; the first one
        /// that exists and runs is used, followed by a page refresh. If none exists, it sets the
        /// page properties and refreshes. For page 3, the 1-based pass sends 3 and the 0-based pass
        /// sends 2.
        /// </summary>
        private static bool TryNavigateMaintenancePageWithBase(object maintenanceSession, int pageIndex, bool zeroBased)
        {
            if (maintenanceSession == null || pageIndex <= 0)
                return false;

            int navigationPageIndex = zeroBased ? pageIndex - 1 : pageIndex;
            if (navigationPageIndex < 0)
                return false;

            object ignored;
            string[] methodNames = new[]
            {
                "GoToPage",
                "NavigateToPage",
                "MoveToPage",
                "LoadPage",
                "SearchPage",
                "SetCurrentPage",
                "SetPage",
                "ChangePage"
            };

            foreach (var methodName in methodNames)
            {
                if (TryInvokeMethod(maintenanceSession, methodName, new object[] { navigationPageIndex }, out ignored))
                {
                    TryRefreshMaintenancePageAfterNavigation(maintenanceSession);
                    return true;
                }
            }

            bool propertyAvailable = false;
            // Each base has its own property names, tried together with the matching value; every
            // name is attempted, because the compound OR always runs the call on its right.
            if (zeroBased)
            {
                foreach (var propertyName in new[] { "CurrentPageIndex", "PageIndex", "SelectedPageIndex", "ActivePageIndex" })
                    propertyAvailable |= TrySetPropertyValue(maintenanceSession, propertyName, navigationPageIndex);
            }
            else
            {
                foreach (var propertyName in new[] { "CurrentPage", "PageNumber", "CurrentSearchPage", "CurrentPageNumber", "Page" })
                    propertyAvailable |= TrySetPropertyValue(maintenanceSession, propertyName, navigationPageIndex);
            }

            // Navigation fails only when neither a method nor any property accepted the page
            // number.
            if (!propertyAvailable)
                return false;

            // The refresh methods are tried in order until one runs, but the result is true either
            // way once a page property has been set.
            return TryInvokeNoArgMethod(maintenanceSession, "LoadCurrentPage")
                || TryInvokeNoArgMethod(maintenanceSession, "RefreshPage")
                || TryInvokeNoArgMethod(maintenanceSession, "Refresh")
                || true;
        }

        /// <summary>
        /// Tries `LoadCurrentPage`, then `RefreshPage`, then `Refresh`, and stops at the first one
        /// that runs; if none exists, nothing happens.
        /// </summary>
        private static void TryRefreshMaintenancePageAfterNavigation(object maintenanceSession)
        {
            if (TryInvokeNoArgMethod(maintenanceSession, "LoadCurrentPage"))
                return;
            if (TryInvokeNoArgMethod(maintenanceSession, "RefreshPage"))
                return;
            TryInvokeNoArgMethod(maintenanceSession, "Refresh");
        }

        /// <summary>
        /// Builds the ordered filter candidates; because the caller stops at the first success, the
        /// list runs from the most specific filter to the loosest. Candidates from the directly
        /// read unit come first: the full pair, the source alone, the target alone, then snippets.
        /// After them comes exactly one branch from the finding, chosen by which of its texts are
        /// not blank.
        /// </summary>
        private static List<TmNativeTextFilterCandidate> BuildNativeTextFilterCandidates(
            TmCleanerFinding finding,
            TranslationUnit directlyReadUnit)
        {
            var candidates = new List<TmNativeTextFilterCandidate>();

            if (directlyReadUnit != null)
            {
                var directSource = SegmentToNativeSearchText(directlyReadUnit.SourceSegment);
                var directTarget = SegmentToNativeSearchText(directlyReadUnit.TargetSegment);
                AddNativeTextFilterCandidate(candidates, directSource, directTarget, "Direct TU source/target");
                AddNativeTextFilterCandidate(candidates, directSource, string.Empty, "Direct TU source");
                AddNativeTextFilterCandidate(candidates, string.Empty, directTarget, "Direct TU target");
                AddNativeTextSnippetFilterCandidates(candidates, directSource, directTarget, "Direct TU");
            }

            if (finding == null)
                return candidates;

            // Finding texts are strings, so they go through the overload that strips tag markers
            // instead of walking segment elements.
            var source = SegmentToNativeSearchText(finding.Source);
            var target = SegmentToNativeSearchText(finding.Target);
            var suggestion = SegmentToNativeSearchText(finding.Suggestion);

            if (!string.IsNullOrWhiteSpace(source) && !string.IsNullOrWhiteSpace(target))
            {
                AddNativeTextFilterCandidate(candidates, source, target, "Finding source/target");
                AddNativeTextSnippetFilterCandidates(candidates, source, target, "Finding");
            }
            else if (!string.IsNullOrWhiteSpace(source))
            {
                AddNativeTextFilterCandidate(candidates, source, string.Empty, "Finding source");
                AddNativeTextSnippetFilterCandidates(candidates, source, string.Empty, "Finding");
            }
            else if (!string.IsNullOrWhiteSpace(target))
            {
                AddNativeTextFilterCandidate(candidates, string.Empty, target, "Finding target");
                AddNativeTextSnippetFilterCandidates(candidates, string.Empty, target, "Finding");
            }
            else if (!string.IsNullOrWhiteSpace(suggestion))
            {
                AddNativeTextFilterCandidate(candidates, string.Empty, suggestion, "Finding suggestion");
            }

            return candidates;
        }

        /// <summary>
        /// Adds a candidate unless both texts are blank or an identical source/target pair is
        /// already in the list. Null texts are stored as empty strings, so later checks can treat a
        /// blank side as "no filter".
        /// </summary>
        private static void AddNativeTextFilterCandidate(
            List<TmNativeTextFilterCandidate> candidates,
            string source,
            string target,
            string description)
        {
            if (candidates == null)
                return;

            string normalizedSource = source ?? string.Empty;
            string normalizedTarget = target ?? string.Empty;
            if (string.IsNullOrWhiteSpace(normalizedSource) && string.IsNullOrWhiteSpace(normalizedTarget))
                return;

            foreach (var candidate in candidates)
            {
                if (candidate != null
                    && string.Equals(candidate.SourceText, normalizedSource, StringComparison.Ordinal)
                    && string.Equals(candidate.TargetText, normalizedTarget, StringComparison.Ordinal))
                {
                    return;
                }
            }

            candidates.Add(new TmNativeTextFilterCandidate
            {
                SourceText = normalizedSource,
                TargetText = normalizedTarget,
                Description = description ?? string.Empty
            });
        }

        /// <summary>
        /// Adds shorter snippet filters taken from long texts: a source/target snippet pair when
        /// both exist, then one single-side snippet, with the target snippet preferred over the
        /// source snippet. Texts under 80 characters give no snippet, so nothing is added for them.
        /// </summary>
        private static void AddNativeTextSnippetFilterCandidates(
            List<TmNativeTextFilterCandidate> candidates,
            string source,
            string target,
            string descriptionPrefix)
        {
            string sourceSnippet = BuildBestNativeTextFilterSnippet(source);
            string targetSnippet = BuildBestNativeTextFilterSnippet(target);

            if (!string.IsNullOrWhiteSpace(sourceSnippet) && !string.IsNullOrWhiteSpace(targetSnippet))
            {
                AddNativeTextFilterCandidate(
                    candidates,
                    sourceSnippet,
                    targetSnippet,
                    (descriptionPrefix ?? "Native") + " source/target snippet");
            }

            if (!string.IsNullOrWhiteSpace(targetSnippet))
            {
                AddNativeTextFilterCandidate(
                    candidates,
                    string.Empty,
                    targetSnippet,
                    (descriptionPrefix ?? "Native") + " target snippet");
            }
            else if (!string.IsNullOrWhiteSpace(sourceSnippet))
            {
                AddNativeTextFilterCandidate(
                    candidates,
                    sourceSnippet,
                    string.Empty,
                    (descriptionPrefix ?? "Native") + " source snippet");
            }
        }

        /// <summary>
        /// Returns the highest-scoring snippet, or an empty string when the text is too short or no
        /// piece fits the length limits.
        /// </summary>
        private static string BuildBestNativeTextFilterSnippet(string value)
        {
            return BuildNativeTextFilterSnippets(value).FirstOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// Splits a text of 80 characters or more into sentence-like pieces and returns up to two
        /// of them, the highest score first and the shorter one first on a tie. Only pieces of 18
        /// to 120 characters count, and pieces that differ only in case are kept once.
        /// </summary>
        private static List<string> BuildNativeTextFilterSnippets(string value)
        {
            var normalized = SegmentToNativeSearchText(value);
            if (normalized.Length < 80)
                return new List<string>();

            // Splits after `;`, `；`, `。`, `!` or `?` along with the whitespace that follows, and
            // also at each semicolon; empty or short pieces that this leaves are removed by the
            // length filter.
            var pieces = Regex.Split(normalized, @"(?<=[;；。!?])\s*|[;；]");
            return pieces
                .Select(x => SegmentToNativeSearchText(x))
                .Where(x => x.Length >= 18 && x.Length <= 120)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(x => new
                {
                    Value = x,
                    Score = ScoreNativeTextFilterSnippet(x)
                })
                .OrderByDescending(x => x.Score)
                .ThenBy(x => x.Value.Length)
                .Take(2)
                .Select(x => x.Value)
                .ToList();
        }

        /// <summary>
        /// Scores a piece by its length, capped at 80, plus 40 for a word repeated right after
        /// itself and 10 for any digit. A 100-character piece with "the the" and a digit scores 80
        /// + 40 + 10 = 130; a 50-character piece with only a digit scores 60.
        /// </summary>
        private static int ScoreNativeTextFilterSnippet(string value)
        {
            string text = value ?? string.Empty;
            int score = Math.Min(text.Length, 80);
            if (Regex.IsMatch(text, @"\b(\w+)\s+\1\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                score += 40;
            if (Regex.IsMatch(text, @"\d", RegexOptions.CultureInvariant))
                score += 10;
            return score;
        }

        /// <summary>
        /// Reduces a segment to its longest unbroken run of text, since tags and other non-text
        /// elements break the text that the filter searches. If reading the elements throws, the
        /// segment's plain text is used and split on tag markers instead; a segment with only blank
        /// runs gives an empty string.
        /// </summary>
        private static string SegmentToNativeSearchText(Segment segment)
        {
            if (segment == null)
                return string.Empty;

            try
            {
                var chunks = ExtractNativeTextSearchChunks(segment);
                var cleaned = SelectLongestNativeSearchChunk(chunks);
                if (!string.IsNullOrWhiteSpace(cleaned))
                    return cleaned;
            }
            catch
            {
                return SegmentToNativeSearchText(SegmentToText(segment));
            }

            return string.Empty;
        }

        /// <summary>
        /// Splits the string at tag-like markers and keeps the longest normalized piece, so that
        /// string input and segment input reduce the same way.
        /// </summary>
        private static string SegmentToNativeSearchText(string value)
        {
            return SelectLongestNativeSearchChunk(SplitNativeSearchTextByTagMarkers(value ?? string.Empty));
        }

        /// <summary>
        /// Joins consecutive `Text` elements into one chunk; any other element type closes the
        /// current chunk, so text on both sides of a tag is never joined.
        /// </summary>
        private static List<string> ExtractNativeTextSearchChunks(Segment segment)
        {
            var chunks = new List<string>();
            if (segment == null || segment.Elements == null)
                return chunks;

            var current = new StringBuilder();
            foreach (var element in segment.Elements)
            {
                var text = element as Text;
                if (text != null)
                {
                    current.Append(text.Value ?? string.Empty);
                    continue;
                }

                AddNativeSearchChunk(chunks, current);
            }

            AddNativeSearchChunk(chunks, current);
            return chunks;
        }

        /// <summary>
        /// Returns the text between marker matches and drops the markers. When there is no such
        /// text at all, as with an empty string or a string made only of markers, it returns the
        /// whole input as a single chunk.
        /// </summary>
        private static List<string> SplitNativeSearchTextByTagMarkers(string value)
        {
            var chunks = new List<string>();
            var text = value ?? string.Empty;
            int cursor = 0;

            foreach (Match match in NativeSearchTagMarkerRegex.Matches(text))
            {
                if (match.Index > cursor)
                    chunks.Add(text.Substring(cursor, match.Index - cursor));

                cursor = match.Index + match.Length;
            }

            if (cursor < text.Length)
                chunks.Add(text.Substring(cursor));

            // Returning the whole input keeps the list from being empty; the later normalization
            // and blank filtering decide whether anything usable is left.
            if (chunks.Count == 0)
                chunks.Add(text);

            return chunks;
        }

        /// <summary>
        /// Moves the buffered text into the list and empties the buffer, so the same builder can
        /// collect the next run; an empty buffer adds nothing.
        /// </summary>
        private static void AddNativeSearchChunk(List<string> chunks, StringBuilder current)
        {
            if (chunks == null || current == null)
                return;

            if (current.Length > 0)
            {
                chunks.Add(current.ToString());
                current.Length = 0;
            }
        }

        /// <summary>
        /// Normalizes each chunk, drops blank ones, and picks the longest, with the snippet score
        /// breaking ties. In the "Press", "Save", "now" example, "Press" wins at 5 characters.
        /// </summary>
        private static string SelectLongestNativeSearchChunk(IEnumerable<string> chunks)
        {
            return (chunks ?? Enumerable.Empty<string>())
                .Select(NormalizeNativeSearchText)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .OrderByDescending(x => x.Length)
                .ThenByDescending(ScoreNativeTextFilterSnippet)
                .FirstOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// Removes QA tags, collapses every whitespace run to one space and trims, so filter text
        /// and row text compare in the same form.
        /// </summary>
        private static string NormalizeNativeSearchText(string value)
        {
            return Regex.Replace(StripQaTags(value ?? string.Empty), @"\s+", " ").Trim();
        }

        /// <summary>
        /// Tries the session's own apply method first, then a first-page search with no argument,
        /// then the same search with `false`.
        /// </summary>
        private bool ApplyCurrentMaintenanceFilter(object maintenanceSession)
        {
            if (maintenanceSession == null)
                return false;

            if (TryInvokeNoArgMethod(maintenanceSession, "ApplyCurrentFilter"))
                return true;

            object ignored;
            return TryInvokeNoArgMethod(maintenanceSession, "SearchFirstPage")
                || TryInvokeMethod(maintenanceSession, "SearchFirstPage", new object[] { false }, out ignored);
        }

        /// <summary>
        /// Waits until the newly applied filter shows on the page, polling every 40 ms until a
        /// deadline of at least 300 ms. The filters are reduced the same way as the candidates, so
        /// the row check compares like with like.
        /// </summary>
        private List<TranslationUnit> WaitForMaintenanceFilteredRows(
            object maintenanceSession,
            int requestId,
            int timeoutMs,
            string sourceFilter,
            string targetFilter)
        {
            DateTime start = DateTime.UtcNow;
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(300, timeoutMs));
            string normalizedSourceFilter = SegmentToNativeSearchText(sourceFilter);
            string normalizedTargetFilter = SegmentToNativeSearchText(targetFilter);
            List<TranslationUnit> rows = new List<TranslationUnit>();

            while (DateTime.UtcNow < deadline)
            {
                if (requestId > 0 && requestId != Volatile.Read(ref _findingToTmLocateRequestId))
                    return rows;

                try { System.Windows.Forms.Application.DoEvents(); }
                catch { }

                Thread.Sleep(40);
                rows = GetPageTranslationUnitsFromMaintenanceSession(maintenanceSession);
                var elapsedMs = (DateTime.UtcNow - start).TotalMilliseconds;
                // During the first 120 ms, or while the session is busy, the rows may still be the
                // page from before the filter, so no decision is made on them.
                if (elapsedMs < 120 || IsMaintenanceSessionBusy(maintenanceSession))
                    continue;

                // A page that is still empty after 500 ms is taken to mean the filter matched
                // nothing, so the call returns before the full timeout.
                if (rows.Count == 0 && elapsedMs >= 500)
                    return rows;

                // Rows are accepted once at least one of them contains the filter text; this
                // proves the new filtered page has replaced the old one.
                if (rows.Count > 0 && RowsContainNativeFilterText(rows, normalizedSourceFilter, normalizedTargetFilter))
                    return rows;
            }

            return rows;
        }

        /// <summary>
        /// True when a single row matches both non-blank filters; a blank filter matches any row,
        /// and null rows are skipped.
        /// </summary>
        private static bool RowsContainNativeFilterText(IList<TranslationUnit> rows, string sourceFilter, string targetFilter)
        {
            if (rows == null || rows.Count == 0)
                return false;

            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                if (row == null)
                    continue;

                bool sourceMatches = string.IsNullOrWhiteSpace(sourceFilter)
                    || TextContainsNativeFilter(SegmentToReviewText(row.SourceSegment), sourceFilter);
                bool targetMatches = string.IsNullOrWhiteSpace(targetFilter)
                    || TextContainsNativeFilter(SegmentToReviewText(row.TargetSegment), targetFilter);
                if (sourceMatches && targetMatches)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The row text gets the same longest-chunk reduction as the filter and is then searched
        /// for the filter as a case-insensitive substring.
        /// </summary>
        private static bool TextContainsNativeFilter(string value, string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
                return true;

            return SegmentToNativeSearchText(value).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Selects through the session's `SelectRow` first and falls back to the view controller;
        /// an exception from the controller counts as failure.
        /// </summary>
        private bool TrySelectMaintenanceRow(
            TranslationMemoriesViewController controller,
            object maintenanceSession,
            int rowIndex)
        {
            if (rowIndex < 0)
                return false;

            object ignored;
            if (TryInvokeMethod(maintenanceSession, "SelectRow", new object[] { rowIndex }, out ignored))
                return true;

            if (controller == null)
                return false;

            try
            {
                controller.SelectRow(rowIndex);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the active page's units into a new list, skipping items that are not
        /// `TranslationUnit`; if the method is missing, fails or returns something that cannot be
        /// enumerated, the list is empty.
        /// </summary>
        private static List<TranslationUnit> GetPageTranslationUnitsFromMaintenanceSession(object maintenanceSession)
        {
            var result = new List<TranslationUnit>();

            if (maintenanceSession == null)
                return result;

            object tuObj;
            if (!TryInvokeNoArgMethod(maintenanceSession, "GetActivePageTranslationUnits", out tuObj))
                return result;

            if (tuObj == null)
                return result;

            var enumerable = tuObj as IEnumerable;
            if (enumerable == null)
                return result;

            foreach (var item in enumerable)
            {
                var tu = item as TranslationUnit;
                if (tu != null)
                    result.Add(tu);
            }

            return result;
        }

        /// <summary>
        /// Returns the first row whose resource id matches; the GUID must also match, but only when
        /// one is given. Rows without a resource id are skipped.
        /// </summary>
        private static int FindMatchingTuRowIndex(IList<TranslationUnit> rows, int tuId, Guid? tuGuid)
        {
            if (rows == null || rows.Count == 0)
                return -1;

            for (int i = 0; i < rows.Count; i++)
            {
                var tu = rows[i];
                if (tu == null || tu.ResourceId == null)
                    continue;

                if (tu.ResourceId.Id != tuId)
                    continue;

                if (tuGuid.HasValue && tu.ResourceId.Guid != tuGuid.Value)
                    continue;

                return i;
            }

            return -1;
        }

        /// <summary>
        /// Matches by normalized content in a fixed order: an exact source and target pair, then
        /// source with the suggestion, then a target that occurs on exactly one row, then a source
        /// that occurs on exactly one row. If all three keys are blank it returns -1 at once.
        /// </summary>
        private static int FindMatchingTuRowIndexByContent(IList<TranslationUnit> rows, TmCleanerFinding finding)
        {
            if (rows == null || rows.Count == 0 || finding == null)
                return -1;

            string sourceKey = NormalizeComparable(finding.Source ?? string.Empty);
            string targetKey = NormalizeComparable(finding.Target ?? string.Empty);
            string suggestionKey = NormalizeComparable(finding.Suggestion ?? string.Empty);

            if (string.IsNullOrWhiteSpace(sourceKey) && string.IsNullOrWhiteSpace(targetKey) && string.IsNullOrWhiteSpace(suggestionKey))
                return -1;

            int pairRow = FindBestContentMatch(rows, sourceKey, targetKey);
            if (pairRow >= 0)
                return pairRow;

            int suggestionRow = FindBestContentMatch(rows, sourceKey, suggestionKey);
            if (suggestionRow >= 0)
                return suggestionRow;

            // The single-side matches need the text to be unique, because a target or source that
            // repeats across rows cannot show which row is meant.
            int targetOnlyRow = FindUniqueTargetMatch(rows, targetKey);
            if (targetOnlyRow >= 0)
                return targetOnlyRow;

            return FindUniqueSourceMatch(rows, sourceKey);
        }

        /// <summary>
        /// Tries the directly read unit first, wrapped as a finding whose suggestion copies its
        /// target so that its second pass repeats the pair match, and then tries the actual
        /// finding.
        /// </summary>
        private static int FindMatchingTuRowIndexByContent(IList<TranslationUnit> rows, TranslationUnit directlyReadUnit, TmCleanerFinding finding)
        {
            if (rows == null || rows.Count == 0)
                return -1;

            if (directlyReadUnit != null)
            {
                var directFinding = new TmCleanerFinding
                {
                    Source = SegmentToReviewText(directlyReadUnit.SourceSegment),
                    Target = SegmentToReviewText(directlyReadUnit.TargetSegment),
                    Suggestion = SegmentToReviewText(directlyReadUnit.TargetSegment)
                };

                int rowIndex = FindMatchingTuRowIndexByContent(rows, directFinding);
                if (rowIndex >= 0)
                    return rowIndex;
            }

            return FindMatchingTuRowIndexByContent(rows, finding);
        }

        /// <summary>
        /// Returns the first row whose normalized source and target both equal the keys; if either
        /// key is blank it gives -1, so a one-sided key never matches here.
        /// </summary>
        private static int FindBestContentMatch(IList<TranslationUnit> rows, string sourceKey, string targetKey)
        {
            if (rows == null || rows.Count == 0 || string.IsNullOrWhiteSpace(sourceKey) || string.IsNullOrWhiteSpace(targetKey))
                return -1;

            for (int i = 0; i < rows.Count; i++)
            {
                var tu = rows[i];
                if (tu == null)
                    continue;

                var rowSource = NormalizeComparable(SegmentToReviewText(tu.SourceSegment));
                var rowTarget = NormalizeComparable(SegmentToReviewText(tu.TargetSegment));
                if (string.Equals(rowSource, sourceKey, StringComparison.Ordinal)
                    && string.Equals(rowTarget, targetKey, StringComparison.Ordinal))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Returns the index only when exactly one row has this target; a second equal row gives
        /// -1.
        /// </summary>
        private static int FindUniqueTargetMatch(IList<TranslationUnit> rows, string targetKey)
        {
            if (rows == null || rows.Count == 0 || string.IsNullOrWhiteSpace(targetKey))
                return -1;

            int match = -1;
            for (int i = 0; i < rows.Count; i++)
            {
                var tu = rows[i];
                if (tu == null)
                    continue;

                var rowTarget = NormalizeComparable(SegmentToReviewText(tu.TargetSegment));
                if (!string.Equals(rowTarget, targetKey, StringComparison.Ordinal))
                    continue;

                if (match >= 0)
                    return -1;

                match = i;
            }

            return match;
        }

        /// <summary>
        /// Works like the target check, but on source text: a second equal row gives -1.
        /// </summary>
        private static int FindUniqueSourceMatch(IList<TranslationUnit> rows, string sourceKey)
        {
            if (rows == null || rows.Count == 0 || string.IsNullOrWhiteSpace(sourceKey))
                return -1;

            int match = -1;
            for (int i = 0; i < rows.Count; i++)
            {
                var tu = rows[i];
                if (tu == null)
                    continue;

                var rowSource = NormalizeComparable(SegmentToReviewText(tu.SourceSegment));
                if (!string.Equals(rowSource, sourceKey, StringComparison.Ordinal))
                    continue;

                if (match >= 0)
                    return -1;

                match = i;
            }

            return match;
        }

        /// <summary>
        /// Resets the text, regex, case and duplicates-only search settings and reapplies them,
        /// then waits for the page to reload, passing 0 as the request id. It returns true at once
        /// when no text filter is active. Otherwise it returns true if any of the three apply
        /// routes runs, and false when none exists.
        /// </summary>
        private bool ClearMaintenanceTextFilter(object maintenanceSession)
        {
            if (maintenanceSession == null)
                return false;

            if (!IsMaintenanceTextFilterActive(maintenanceSession))
                return true;

            TrySetMaintenanceSearchProperty(maintenanceSession, "FilterSourceText", string.Empty);
            TrySetMaintenanceSearchProperty(maintenanceSession, "FilterTargetText", string.Empty);
            TrySetMaintenanceSearchProperty(maintenanceSession, "AllowRegularExpressionsInTextSearch", false);
            TrySetMaintenanceSearchProperty(maintenanceSession, "CaseSensitiveTextSearch", false);
            TrySetMaintenanceSearchProperty(maintenanceSession, "SearchDuplicatesOnly", false);

            if (TryInvokeNoArgMethod(maintenanceSession, "ApplyCurrentFilter"))
            {
                WaitForMaintenancePageRows(maintenanceSession, 0, UiPerformanceWarningMs);
                return true;
            }

            object ignored;
            if (TryInvokeNoArgMethod(maintenanceSession, "SearchFirstPage")
                || TryInvokeMethod(maintenanceSession, "SearchFirstPage", new object[] { false }, out ignored))
            {
                WaitForMaintenancePageRows(maintenanceSession, 0, UiPerformanceWarningMs);
                return true;
            }

            if (TryInvokeNoArgMethod(maintenanceSession, "Refresh"))
            {
                WaitForMaintenancePageRows(maintenanceSession, 0, UiPerformanceWarningMs);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The filter counts as active when the source or target filter text is not blank or
        /// duplicates-only searching is on; the regex and case settings alone do not count.
        /// </summary>
        private static bool IsMaintenanceTextFilterActive(object maintenanceSession)
        {
            if (maintenanceSession == null)
                return false;

            if (!string.IsNullOrWhiteSpace(Convert.ToString(GetMaintenanceSearchProperty(maintenanceSession, "FilterSourceText"), CultureInfo.InvariantCulture)))
                return true;

            if (!string.IsNullOrWhiteSpace(Convert.ToString(GetMaintenanceSearchProperty(maintenanceSession, "FilterTargetText"), CultureInfo.InvariantCulture)))
                return true;

            bool searchDuplicatesOnly;
            return TryConvertBoolValue(GetMaintenanceSearchProperty(maintenanceSession, "SearchDuplicatesOnly"), out searchDuplicatesOnly)
                && searchDuplicatesOnly;
        }

        /// <summary>
        /// Takes a boxed `bool` as it is and otherwise parses the value's invariant string form.
        /// `result` is false whenever the value is null or cannot be parsed.
        /// </summary>
        private static bool TryConvertBoolValue(object value, out bool result)
        {
            result = false;
            if (value == null)
                return false;

            if (value is bool)
            {
                result = (bool)value;
                return true;
            }

            return bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out result);
        }
        #endregion
    }
}
