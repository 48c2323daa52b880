/*
 * Filters and sorts TM cleaner findings, and keeps a lock-guarded cache of open findings that is
 * filled page by page from the finding service. ApplyFindingFilters chains optional category,
 * origin, issue, severity and review-bucket predicates, then orders the result by one of several
 * sort modes. LoadOpenFindingsSnapshot fetches a first visible batch and marks the cache partial
 * when more remain; CompleteOpenFindingsSnapshot later fetches the whole open set. Both rebuild
 * the cache under _findingCacheSyncRoot, merging in the entries it held before and any pending
 * updates. Readers get copies through GetOpenFindingSnapshot or GetOrLoadOpenFindingSnapshot,
 * which lets one caller load at a time while others poll.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sdl.Desktop.IntegrationApi;
using Sdl.Desktop.IntegrationApi.Interfaces;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.TranslationStudioAutomation.IntegrationApi;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Application;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    public sealed partial class TmCleanerTmViewPartControl : UserControl, IUIControl
    {
        /// <summary>
        /// Each filter is skipped when IsAllFilterValue accepts its value, so passing the "all"
        /// value for every filter only sorts. A null or unrecognised sortMode falls through to the
        /// default TU ordering at the end.
        /// </summary>
        private static List<TmCleanerFinding> ApplyFindingFilters(
            List<TmCleanerFinding> source,
            string categoryFilter,
            string originFilter,
            string issueFilter,
            string severityFilter,
            string reviewFilter,
            string sortMode)
        {
            // A null source is treated as an empty list. The Where clauses below are deferred and
            // only run when a ToList is reached.
            IEnumerable<TmCleanerFinding> filtered = source ?? new List<TmCleanerFinding>();
            if (!IsAllFilterValue(categoryFilter))
            {
                filtered = filtered.Where(x => x != null && string.Equals(GetFindingCategory(x), categoryFilter, StringComparison.OrdinalIgnoreCase));
            }

            if (!IsAllFilterValue(originFilter))
            {
                filtered = filtered.Where(x => x != null && string.Equals(NormalizeFindingOriginFilter(x.Origin), originFilter, StringComparison.OrdinalIgnoreCase));
            }

            if (!IsAllFilterValue(issueFilter))
            {
                filtered = filtered.Where(x => x != null && string.Equals(GetFindingIssueSignature(x).Signature, issueFilter, StringComparison.OrdinalIgnoreCase));
            }

            if (!IsAllFilterValue(severityFilter))
            {
                // NormalizeSeverityFilterKey is called again for each finding, so the filter
                // string is compared in its normalised form against GetFindingSeverityKey.
                filtered = filtered.Where(x => x != null && string.Equals(GetFindingSeverityKey(x), NormalizeSeverityFilterKey(severityFilter), StringComparison.OrdinalIgnoreCase));
            }

            if (!IsAllFilterValue(reviewFilter))
            {
                // The bucket is parsed once, outside the lambda. A reviewFilter the parser does
                // not know becomes All, which still drops null findings.
                FindingReviewBucket bucket = ParseFindingReviewBucket(reviewFilter);
                filtered = filtered.Where(x => FindingMatchesReviewBucket(x, bucket));
            }

            // The counts stay empty unless the issue-count sort is chosen. They are built from the
            // already filtered set, so they reflect the current filters. For example, three
            // visible findings with signature X and one with Y give X a count of 3 and Y a count
            // of 1.
            Dictionary<string, int> issueCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // The same sort accepts three spellings: the key, the Chinese label and the English
            // label. The condition below repeats this check.
            if (string.Equals(sortMode, "IssueCount", StringComparison.OrdinalIgnoreCase)
                || string.Equals(sortMode, "同类数量", StringComparison.OrdinalIgnoreCase)
                || string.Equals(sortMode, "Issue count", StringComparison.OrdinalIgnoreCase))
            {
                issueCounts = filtered.Where(x => x != null)
                    .GroupBy(x => GetFindingIssueSignature(x).Signature ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(x => x.Key, x => x.Count(), StringComparer.OrdinalIgnoreCase);
            }

            if (string.Equals(sortMode, "IssueCount", StringComparison.OrdinalIgnoreCase)
                || string.Equals(sortMode, "同类数量", StringComparison.OrdinalIgnoreCase)
                || string.Equals(sortMode, "Issue count", StringComparison.OrdinalIgnoreCase))
            {
                // Larger groups come first. A null finding is given Low severity, and ties are
                // broken by TU key, then by issue label.
                return filtered.OrderByDescending(x => GetFindingIssueCount(x, issueCounts))
                    .ThenBy(x => GetSeveritySortKey(x == null ? TmCleanerFindingSeverity.Low : x.Severity))
                    .ThenBy(GetTuSortKey)
                    .ThenBy(x => GetFindingIssueSignature(x).Label ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            // TU descending, then TuId descending, with RuleId ascending as the last tie-break.
            if (string.Equals(sortMode, "TU ↓", StringComparison.OrdinalIgnoreCase))
            {
                return filtered.OrderByDescending(GetTuSortKey)
                    .ThenByDescending(x => x == null ? string.Empty : (x.TuId ?? string.Empty), StringComparer.OrdinalIgnoreCase)
                    .ThenBy(x => x == null ? string.Empty : (x.RuleId ?? string.Empty), StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            // Null findings sort as Low severity. The direction of severity order depends on
            // GetSeveritySortKey.
            if (string.Equals(sortMode, "严重级别", StringComparison.OrdinalIgnoreCase)
                || string.Equals(sortMode, "Severity", StringComparison.OrdinalIgnoreCase))
            {
                return filtered.OrderBy(x => GetSeveritySortKey(x == null ? TmCleanerFindingSeverity.Low : x.Severity))
                    .ThenBy(GetTuSortKey)
                    .ThenBy(x => x == null ? string.Empty : (x.RuleId ?? string.Empty), StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            if (string.Equals(sortMode, "规则", StringComparison.OrdinalIgnoreCase)
                || string.Equals(sortMode, "Rule", StringComparison.OrdinalIgnoreCase))
            {
                return filtered.OrderBy(x => x == null ? string.Empty : (x.RuleId ?? string.Empty), StringComparer.OrdinalIgnoreCase)
                    .ThenBy(GetTuSortKey)
                    .ThenBy(x => x == null ? string.Empty : (x.TuId ?? string.Empty), StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            // The default order is TU key, then TuId, then RuleId, all ascending.
            return filtered.OrderBy(GetTuSortKey)
                .ThenBy(x => x == null ? string.Empty : (x.TuId ?? string.Empty), StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x == null ? string.Empty : (x.RuleId ?? string.Empty), StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// The value is trimmed and compared without case. Null, empty or unknown text maps to All.
        /// </summary>
        private static FindingReviewBucket ParseFindingReviewBucket(string value)
        {
            string normalized = (value ?? string.Empty).Trim();
            if (string.Equals(normalized, "HumanTodo", StringComparison.OrdinalIgnoreCase))
            {
                return FindingReviewBucket.HumanTodo;
            }

            if (string.Equals(normalized, "AiReviewing", StringComparison.OrdinalIgnoreCase))
            {
                return FindingReviewBucket.AiReviewing;
            }

            if (string.Equals(normalized, "AiConfirmed", StringComparison.OrdinalIgnoreCase))
            {
                return FindingReviewBucket.AiConfirmed;
            }

            if (string.Equals(normalized, "RulePendingReview", StringComparison.OrdinalIgnoreCase))
            {
                return FindingReviewBucket.RulePendingReview;
            }

            if (string.Equals(normalized, "DirectAiFindings", StringComparison.OrdinalIgnoreCase))
            {
                return FindingReviewBucket.DirectAiFindings;
            }

            return FindingReviewBucket.All;
        }

        /// <summary>
        /// A null finding never matches, not even for All. Every other bucket requires an Open
        /// status. A null Origin counts as empty, so it is not LocalQA.
        /// </summary>
        private static bool FindingMatchesReviewBucket(TmCleanerFinding finding, FindingReviewBucket bucket)
        {
            if (finding == null)
            {
                return false;
            }

            switch (bucket)
            {
                case FindingReviewBucket.HumanTodo:
                    // HumanTodo and AiReviewing split open findings on whether their review status
                    // is Deferred.
                    return finding.Status == TmCleanerFindingStatus.Open
                        && finding.ReviewStatus != TmCleanerReviewStatus.Deferred;
                case FindingReviewBucket.AiReviewing:
                    return finding.Status == TmCleanerFindingStatus.Open
                        && finding.ReviewStatus == TmCleanerReviewStatus.Deferred;
                case FindingReviewBucket.AiConfirmed:
                    return finding.Status == TmCleanerFindingStatus.Open
                        && finding.ReviewStatus == TmCleanerReviewStatus.Reviewed
                        && string.Equals(finding.Origin ?? string.Empty, "LocalQA", StringComparison.OrdinalIgnoreCase);
                // Covers LocalQA findings that are not yet Reviewed or Deferred. AiConfirmed takes
                // the Reviewed ones.
                case FindingReviewBucket.RulePendingReview:
                    return finding.Status == TmCleanerFindingStatus.Open
                        && string.Equals(finding.Origin ?? string.Empty, "LocalQA", StringComparison.OrdinalIgnoreCase)
                        && finding.ReviewStatus != TmCleanerReviewStatus.Reviewed
                        && finding.ReviewStatus != TmCleanerReviewStatus.Deferred;
                case FindingReviewBucket.DirectAiFindings:
                    return finding.Status == TmCleanerFindingStatus.Open
                        && !string.Equals(finding.Origin ?? string.Empty, "LocalQA", StringComparison.OrdinalIgnoreCase);
                default:
                    return true;
            }
        }

        /// <summary>
        /// Before the cache is loaded, this only starts the async load and returns without
        /// refreshing the choices.
        /// </summary>
        private void RefreshFindingFilterChoices()
        {
            if (!_findingCacheLoaded)
            {
                StartOpenFindingCacheLoadAsync();
                return;
            }

            RefreshFindingFilterChoices(GetOpenFindingSnapshot());
        }

        /// <summary>
        /// Pages through open findings from offset 0 and keeps non-null findings that are not
        /// session-hidden. It stops when all pages are read or the kept count reaches
        /// FindingListInitialVisibleCount. Example: Limit 100, TotalCount 450 and an initial count
        /// of 200, with nothing hidden, stop after two pages at offset 200, which is below 450, so
        /// the cache is marked partial.
        /// </summary>
        private List<TmCleanerFinding> LoadOpenFindingsSnapshot()
        {
            // The flag is reset first, so a load that ends on an empty page leaves it false.
            _findingCachePartial = false;
            List<TmCleanerFinding> firstPage = new List<TmCleanerFinding>();
            int offset = 0;
            while (true)
            {
                TmCleanerSessionPage<TmCleanerFinding> page = EnsureFindingService().ListFindingPage(
                    offset,
                    FindingListPageSize,
                    TmCleanerFindingStatus.Open);
                if (page == null || page.Items == null || page.Items.Count == 0)
                {
                    break;
                }

                firstPage.AddRange(page.Items.Where(x => x != null && !IsSessionHiddenFinding(x)));
                // The offset advances by the page limit, or by the number of items when the
                // service reports no limit.
                offset += page.Limit > 0 ? page.Limit : page.Items.Count;
                if (offset >= page.TotalCount || firstPage.Count >= FindingListInitialVisibleCount)
                {
                    _findingCachePartial = offset < page.TotalCount;
                    break;
                }
            }

            // The current cache contents are copied aside before the cache is cleared, so entries
            // already present are handed to the merge along with queued pending updates. Pending
            // updates are then cleared, and the loaded flag is set inside the same lock.
            lock (_findingCacheSyncRoot)
            {
                List<TmCleanerFinding> displacedNewerFindings = _openFindingCache
                    .Select(CloneFindingForUi)
                    .ToList();
                _openFindingCache.Clear();
                _openFindingCache.AddRange(firstPage.Select(CloneFindingForUi));
                MergeOpenFindingCacheNoLock(_openFindingCache, displacedNewerFindings);
                MergeOpenFindingCacheNoLock(_openFindingCache, _pendingOpenFindingCacheUpdates);
                _pendingOpenFindingCacheUpdates.Clear();
                _findingCacheLoaded = true;
            }

            return firstPage;
        }

        /// <summary>
        /// Does nothing unless a first load has finished and left the cache partial.
        /// </summary>
        private void CompleteOpenFindingsSnapshot()
        {
            if (!_findingCacheLoaded || !_findingCachePartial)
            {
                return;
            }

            // Fetching restarts at offset 0 with the background page size and stops only at
            // TotalCount or an empty page. remainingFindings therefore holds the whole open set
            // and replaces the cache below.
            int offset = 0;
            List<TmCleanerFinding> remainingFindings = new List<TmCleanerFinding>();
            while (true)
            {
                TmCleanerSessionPage<TmCleanerFinding> page = EnsureFindingService().ListFindingPage(
                    offset,
                    FindingListBackgroundPageSize,
                    TmCleanerFindingStatus.Open);
                if (page == null || page.Items == null || page.Items.Count == 0)
                {
                    break;
                }

                remainingFindings.AddRange(page.Items.Where(x => x != null && !IsSessionHiddenFinding(x)));
                offset += page.Limit > 0 ? page.Limit : page.Items.Count;
                if (offset >= page.TotalCount)
                {
                    break;
                }
            }

            // Same rebuild as the first load. The partial flag is cleared here, under the lock.
            lock (_findingCacheSyncRoot)
            {
                List<TmCleanerFinding> displacedNewerFindings = _openFindingCache
                    .Select(CloneFindingForUi)
                    .ToList();
                _openFindingCache.Clear();
                _openFindingCache.AddRange(remainingFindings.Select(CloneFindingForUi));
                MergeOpenFindingCacheNoLock(_openFindingCache, displacedNewerFindings);
                MergeOpenFindingCacheNoLock(_openFindingCache, _pendingOpenFindingCacheUpdates);
                _pendingOpenFindingCacheUpdates.Clear();
                _findingCachePartial = false;
            }
        }

        /// <summary>
        /// Returns copies made through CloneFindingForUi of open, non-hidden entries. It returns an
        /// empty list while nothing has been loaded.
        /// </summary>
        private List<TmCleanerFinding> GetOpenFindingSnapshot()
        {
            lock (_findingCacheSyncRoot)
            {
                if (_findingCacheLoaded)
                {
                    return _openFindingCache
                        .Where(x => x != null && x.Status == TmCleanerFindingStatus.Open && !IsSessionHiddenFinding(x))
                        .Select(CloneFindingForUi)
                        .ToList();
                }
            }

            return new List<TmCleanerFinding>();
        }

        /// <summary>
        /// A non-empty cache, or a loaded one, is returned directly. Otherwise the compare-exchange
        /// lets only one caller load synchronously. The flag is reset in finally, so a failed load
        /// does not block later attempts.
        /// </summary>
        private List<TmCleanerFinding> GetOrLoadOpenFindingSnapshot()
        {
            List<TmCleanerFinding> cached = GetOpenFindingSnapshot();
            if (cached.Count > 0 || IsFindingCacheLoaded())
            {
                return cached;
            }

            if (Interlocked.CompareExchange(ref _findingCacheLoadInProgress, 1, 0) == 0)
            {
                List<TmCleanerFinding> loaded;
                try
                {
                    loaded = LoadOpenFindingsSnapshot();
                }
                finally
                {
                    Interlocked.Exchange(ref _findingCacheLoadInProgress, 0);
                }

                // A partial first batch schedules background completion, and the caller gets the
                // first batch at once.
                if (_findingCachePartial)
                {
                    StartOpenFindingCacheCompletionAsync();
                }

                return loaded;
            }

            // A caller that lost the race polls every 50 ms for up to 2 seconds. After that it
            // returns whatever snapshot exists, possibly empty.
            DateTime waitUntil = DateTime.UtcNow.AddSeconds(2);
            while (DateTime.UtcNow < waitUntil)
            {
                Thread.Sleep(50);
                cached = GetOpenFindingSnapshot();
                if (cached.Count > 0 || IsFindingCacheLoaded())
                {
                    return cached;
                }
            }

            return GetOpenFindingSnapshot();
        }

        /// <summary>
        /// Reads the flag under the same lock the writers use.
        /// </summary>
        private bool IsFindingCacheLoaded()
        {
            lock (_findingCacheSyncRoot)
            {
                return _findingCacheLoaded;
            }
        }
    }
}
