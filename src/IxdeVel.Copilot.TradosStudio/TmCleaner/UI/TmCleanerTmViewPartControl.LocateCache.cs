/*
 * Keeps a per-TU cache of where each translation unit sits in the maintenance page list (1-based
 * page, 0-based row) so a finding can be located without searching again. Rough entries come from
 * the rows on the visible page; exact ones are computed from the TU's ordinal in the TM file and a
 * page size taken from the maintenance session, the user settings file or the visible row count.
 * Exact warm-up resolves ordinals on a background task, but all cache writes are posted back to
 * the control's thread through BeginInvoke. The rest of the file reads and writes properties on
 * maintenance-session objects by name through reflection, and polls the session until a requested
 * page has rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using Sdl.Desktop.IntegrationApi.Interfaces;
using Sdl.LanguagePlatform.TranslationMemory;
using Action = System.Action;
using Sdl.TranslationStudioAutomation.IntegrationApi;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;


namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    public sealed partial class TmCleanerTmViewPartControl : UserControl, IUIControl
    {
        /// <summary>
        /// Records the position of every TU on the currently shown page as a non-exact entry with
        /// page size 0, so TryGetExactLocateCache never returns these rows. The loop index is used
        /// as the row index, so skipped null rows still keep the later rows aligned with their
        /// on-screen positions.
        /// </summary>
        private void WarmLocateCacheFromActivePage(object maintenanceSession)
        {
            // Without a TM path or any rows, there is nothing to key or place, so the cache is
            // left as it is.
            if (_context == null || _context.ActivePageTranslationUnits == null || _context.ActivePageTranslationUnits.Count == 0 || string.IsNullOrWhiteSpace(_context.TmPath))
            {
                return;
            }

            // The page index is 1-based; 0 means no page property on the session could be read.
            int currentPageIndex = ResolveCurrentMaintenancePageIndex(maintenanceSession);
            for (int rowIndex = 0; rowIndex < _context.ActivePageTranslationUnits.Count; rowIndex++)
            {
                var tu = _context.ActivePageTranslationUnits[rowIndex];
                // A row with no resource id cannot form a key and is skipped.
                if (tu == null || tu.ResourceId == null)
                {
                    continue;
                }

                string tuId = tu.ResourceId.Id.ToString(CultureInfo.InvariantCulture);
                // An empty GUID becomes an empty string, so such a TU is stored only under its
                // id-only key, for example "42|".
                string tuGuid = tu.ResourceId.Guid == Guid.Empty ? string.Empty : tu.ResourceId.Guid.ToString("D");
                // Negative values cannot reach this point, so 0 stands for an unknown page.
                int pageIndex = currentPageIndex > 0 ? currentPageIndex : 0;
                RememberLocateCache(BuildTuKey(tuId, tuGuid), _context.TmPath, pageIndex, rowIndex);
                if (!string.IsNullOrWhiteSpace(tuGuid))
                {
                    // Keep an id-only alias for lookups that may lack the TU GUID.
                    RememberLocateCache(BuildTuKey(tuId, string.Empty), _context.TmPath, pageIndex, rowIndex);
                }
            }
        }

        /// <summary>
        /// Probes each candidate object for any of these property names in order and returns the
        /// first value between 1 and 10000. Returns 0 when nothing matches, which callers treat as
        /// unknown.
        /// </summary>
        private static int ResolveConfiguredMaintenancePageSize(object maintenanceSession)
        {
            foreach (var candidate in BuildMaintenancePageSizeCandidates(maintenanceSession))
            {
                foreach (string propertyName in new[]
                {
                    "NumberOfTranslationUnitsToDisplay",
                    "TranslationUnitsToDisplay",
                    "DisplayTranslationUnitCount",
                    "PageSize",
                    "SearchPageSize",
                    "SearchResultPageSize",
                    "TranslationUnitPageSize",
                    "TranslationUnitsPageSize",
                    "TranslationUnitsPerPage",
                    "RowsPerPage",
                    "ResultsPerPage",
                    "ItemsPerPage",
                    "TUsPerPage",
                    "UnitsPerPage",
                    "SearchResultsPerPage"
                })
                {
                    int size;
                    // Values outside 1..10000 are ignored and the search goes on, so a stray 0 or
                    // a huge count on an earlier candidate does not end the search.
                    if (TryGetIntProperty(candidate, propertyName, out size) && size > 0 && size <= 10000)
                    {
                        return size;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Collects the session, its language-direction management object and its private
        /// "_tmControl" field, then one level of settings-like child objects from each of those.
        /// The order of the list sets the probing order in ResolveConfiguredMaintenancePageSize.
        /// </summary>
        private static List<object> BuildMaintenancePageSizeCandidates(object maintenanceSession)
        {
            var candidates = new List<object>();
            AddPageSizeCandidate(candidates, maintenanceSession);
            AddPageSizeCandidate(candidates, GetPropertyValue(maintenanceSession, "TmLanguageDirectionManagementObject"));
            AddPageSizeCandidate(candidates, GetPrivateFieldValue(maintenanceSession, "_tmControl"));

            // The loop runs over a snapshot because the loop body appends to the same list.
            // Children added here are not expanded again, so the search stays two levels deep.
            foreach (var target in candidates.ToList())
            {
                foreach (string name in new[]
                {
                    "PagingSettings",
                    "PageSettings",
                    "SearchSettings",
                    "SearchOptions",
                    "Options",
                    "Settings",
                    "Filter",
                    "SearchFilter",
                    "CurrentSearch",
                    "SearchParameters",
                    "TranslationUnitSearchSettings",
                    "TranslationUnitSearchOptions"
                })
                {
                    AddPageSizeCandidate(candidates, GetPropertyValue(target, name));
                }

                foreach (string name in new[]
                {
                    "_pagingSettings",
                    "_pageSettings",
                    "_searchSettings",
                    "_searchOptions",
                    "_settings"
                })
                {
                    AddPageSizeCandidate(candidates, GetPrivateFieldValue(target, name));
                }
            }

            return candidates;
        }

        /// <summary>
        /// Adds a value only once per object reference. Null and string values are dropped, so a
        /// property that returns text is never probed for page-size names.
        /// </summary>
        private static void AddPageSizeCandidate(List<object> candidates, object value)
        {
            if (candidates == null || value == null || value is string)
            {
                return;
            }

            foreach (object existing in candidates)
            {
                if (ReferenceEquals(existing, value))
                {
                    return;
                }
            }

            candidates.Add(value);
        }

        /// <summary>
        /// Returns a 1-based page number, or 0 when none is found. Page-number properties are tried
        /// first and must be positive. Index properties are treated as 0-based and shifted, so
        /// PageIndex 0 yields 1 and PageIndex 2 yields 3.
        /// </summary>
        private static int ResolveCurrentMaintenancePageIndex(object maintenanceSession)
        {
            if (maintenanceSession == null)
            {
                return 0;
            }

            foreach (string propertyName in new[] { "CurrentPage", "PageNumber", "CurrentSearchPage", "CurrentPageNumber", "Page" })
            {
                int page;
                if (TryGetIntProperty(maintenanceSession, propertyName, out page) && page > 0)
                {
                    return page;
                }
            }

            foreach (string propertyName in new[] { "CurrentPageIndex", "PageIndex", "SelectedPageIndex", "ActivePageIndex" })
            {
                int index;
                if (TryGetIntProperty(maintenanceSession, propertyName, out index) && index >= 0)
                {
                    return index + 1;
                }
            }

            return 0;
        }

        /// <summary>
        /// Inserts or replaces the entry for a key and stamps it with the current UTC time. When a
        /// new key would push the cache past MaxLocateCacheEntries, the entry with the oldest
        /// timestamp is evicted first. Updating a key that is already present never evicts.
        /// </summary>
        private void RememberLocateCache(string tuKey, string tmPath, int pageIndex, int rowIndex, int pageSize = 0, bool exact = false)
        {
            if (string.IsNullOrWhiteSpace(tuKey))
            {
                return;
            }

            if (!_tmLocateCache.ContainsKey(tuKey) && _tmLocateCache.Count >= MaxLocateCacheEntries)
            {
                // Entries with a null value sort as DateTime.MinValue, so they are evicted before
                // any real entry.
                string evictKey = _tmLocateCache
                    .OrderBy(x => x.Value != null ? x.Value.UpdatedAtUtc : DateTime.MinValue)
                    .Select(x => x.Key)
                    .FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(evictKey))
                {
                    _tmLocateCache.Remove(evictKey);
                }
            }

            // The entry is always rebuilt, so a later rough write from the visible page replaces
            // an exact entry for the same key and clears its Exact flag.
            _tmLocateCache[tuKey] = new TmLocateCacheEntry
            {
                TmPath = tmPath ?? string.Empty,
                PageIndex = pageIndex,
                RowIndex = rowIndex,
                PageSize = pageSize,
                Exact = exact,
                UpdatedAtUtc = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Both the positions and the in-flight warm-up markers are cleared, so warm-ups that
        /// finish later can run again for the same TUs.
        /// </summary>
        private void ClearLocateCache()
        {
            _tmLocateCache.Clear();
            _tmLocateCacheWarmupKeys.Clear();
        }

        /// <summary>
        /// Stores an exact position under the id+GUID key and, when a GUID exists, under the
        /// id-only alias as well. Both entries need a page of at least 1, a row of at least 0 and a
        /// positive page size, because TryGetExactLocateCache rejects anything else.
        /// </summary>
        private void RememberExactLocateCache(string tuId, string tuGuid, string tmPath, int pageIndex, int rowIndex, int pageSize)
        {
            if (string.IsNullOrWhiteSpace(tuId) || pageIndex <= 0 || rowIndex < 0 || pageSize <= 0)
            {
                return;
            }

            RememberLocateCache(BuildTuKey(tuId, tuGuid), tmPath, pageIndex, rowIndex, pageSize, exact: true);
            if (!string.IsNullOrWhiteSpace(tuGuid))
            {
                RememberLocateCache(BuildTuKey(tuId, string.Empty), tmPath, pageIndex, rowIndex, pageSize, exact: true);
            }
        }

        /// <summary>
        /// Looks up the id+GUID key first, then the id-only alias. A hit needs the Exact flag, the
        /// same TM path (case-insensitive) and the same page size. An entry computed with 500 rows
        /// per page is useless when the view now shows 1000.
        /// </summary>
        private bool TryGetExactLocateCache(string tuId, string tuGuid, string tmPath, int pageSize, out TmLocateCacheEntry entry)
        {
            entry = null;
            if (string.IsNullOrWhiteSpace(tuId) || string.IsNullOrWhiteSpace(tmPath) || pageSize <= 0)
            {
                return false;
            }

            foreach (string key in new[] { BuildTuKey(tuId, tuGuid), BuildTuKey(tuId, string.Empty) })
            {
                TmLocateCacheEntry candidate;
                if (!_tmLocateCache.TryGetValue(key, out candidate) || candidate == null || !candidate.Exact)
                {
                    continue;
                }

                // The TM path is compared without regard to case.
                if (!string.Equals(candidate.TmPath ?? string.Empty, tmPath ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (candidate.PageSize != pageSize || candidate.PageIndex <= 0 || candidate.RowIndex < 0)
                {
                    continue;
                }

                entry = candidate;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Drops every cached position and in-flight warm-up marker for a TU id, whatever its GUID.
        /// Keys start with the trimmed id and a bar, so the prefix "42|" matches "42|",
        /// "42|&lt;guid&gt;" and the warm-up key "42|1000|&lt;path&gt;".
        /// </summary>
        private void ForgetLocateCacheForTu(string tuId, string tuGuid)
        {
            string normalizedTuId = (tuId ?? string.Empty).Trim();
            if (normalizedTuId.Length == 0)
            {
                return;
            }

            // The bar in the prefix keeps id 4 from matching keys for id 42.
            string prefix = normalizedTuId + "|";
            foreach (string key in _tmLocateCache.Keys.Where(x => x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                _tmLocateCache.Remove(key);
            }

            if (!string.IsNullOrWhiteSpace(tuGuid))
            {
                _tmLocateCache.Remove(BuildTuKey(normalizedTuId, tuGuid));
            }

            // Warm-up keys start with the id followed by a bar, so the same prefix form applies to
            // them.
            string warmupPrefix = normalizedTuId + "|";
            foreach (string key in _tmLocateCacheWarmupKeys.Where(x => x.StartsWith(warmupPrefix, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                _tmLocateCacheWarmupKeys.Remove(key);
            }
        }

        /// <summary>
        /// Forgets cached positions for the finding's TU. A null finding is ignored.
        /// </summary>
        private void ForgetLocateCacheForFinding(TmCleanerFinding finding)
        {
            if (finding == null)
            {
                return;
            }

            ForgetLocateCacheForTu(finding.TuId, finding.TuGuid);
        }

        /// <summary>
        /// Forgets cached positions for the pending change's TU. A null change is ignored.
        /// </summary>
        private void ForgetLocateCacheForPending(TmCleanerPendingChange change)
        {
            if (change == null)
            {
                return;
            }

            ForgetLocateCacheForTu(change.TuId, change.TuGuid);
        }

        /// <summary>
        /// Tries page-size sources in order: values read from the session, then the user settings
        /// file, then the row count of the visible page. Each must fall in 1..1000. The out
        /// "source" names the source that won, and "unavailable" comes with a false result and a
        /// page size of 0.
        /// </summary>
        private bool TryResolveTrustedLocatePageSize(
            object maintenanceSession,
            IList<TranslationUnit> activePageRows,
            out int pageSize,
            out string source)
        {
            // A session value of 1001–10000 passes ResolveConfiguredMaintenancePageSize but is
            // rejected here, so the next source is tried.
            pageSize = ResolveConfiguredMaintenancePageSize(maintenanceSession);
            if (pageSize > 0 && pageSize <= 1000)
            {
                source = "maintenance-session";
                return true;
            }

            pageSize = ResolveConfiguredMaintenancePageSizeFromUserSettings();
            if (pageSize > 0 && pageSize <= 1000)
            {
                source = "studio-user-settings";
                return true;
            }

            // The row count is accepted only when it is exactly 1000. Any other count, such as 37
            // rows, gives a false result.
            pageSize = (activePageRows != null ? activePageRows.Count : 0);
            if (pageSize == 1000)
            {
                source = "full-visible-page";
                return true;
            }

            pageSize = 0;
            source = "unavailable";
            return false;
        }

        /// <summary>
        /// Returns the first usable value (1..1000) found in the candidate settings files, in the
        /// order built below, or 0 if none has one.
        /// </summary>
        private static int ResolveConfiguredMaintenancePageSizeFromUserSettings()
        {
            foreach (string userSettingsPath in ResolveStudioUserSettingsPaths())
            {
                int pageSize = ReadMaintenancePageSizeFromUserSettings(userSettingsPath);
                if (pageSize > 0 && pageSize <= 1000)
                {
                    return pageSize;
                }
            }

            return 0;
        }

        /// <summary>
        /// Yields nothing when the roaming application-data folder cannot be resolved. The sequence
        /// is lazy, so files are checked one at a time.
        /// </summary>
        private static IEnumerable<string> ResolveStudioUserSettingsPaths()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrWhiteSpace(appData))
            {
                yield break;
            }

            foreach (string path in BuildOrderedStudioUserSettingsPaths(appData))
            {
                yield return path;
            }
        }

        /// <summary>
        /// Lists the known per-version UserSettings.xml locations. The file matching the running
        /// major version comes first and the rest follow in the listed order. If the version is 0
        /// or not in the list, the first loop yields nothing and the order is simply 18, 17, 16,
        /// 15.
        /// </summary>
        private static IEnumerable<string> BuildOrderedStudioUserSettingsPaths(string appData)
        {
            var paths = new List<KeyValuePair<int, string>>
            {
                new KeyValuePair<int, string>(18, Path.Combine(appData, "Trados", "Trados Studio", "Studio18", "UserSettings.xml")),
                new KeyValuePair<int, string>(17, Path.Combine(appData, "Trados", "Trados Studio", "Studio17", "UserSettings.xml")),
                new KeyValuePair<int, string>(16, Path.Combine(appData, "SDL", "SDL Trados Studio", "Studio16", "UserSettings.xml")),
                new KeyValuePair<int, string>(15, Path.Combine(appData, "SDL", "SDL Trados Studio", "Studio15", "UserSettings.xml"))
            };

            int currentMajor = ResolveCurrentStudioMajorVersion();
            foreach (var path in paths.Where(x => x.Key == currentMajor))
            {
                yield return path.Value;
            }

            foreach (var path in paths.Where(x => x.Key != currentMajor))
            {
                yield return path.Value;
            }
        }

        /// <summary>
        /// Reads the major version of the assembly that declares TranslationMemoriesViewController.
        /// Any failure, or a missing version, gives 0.
        /// </summary>
        private static int ResolveCurrentStudioMajorVersion()
        {
            try
            {
                Version version = typeof(TranslationMemoriesViewController).Assembly.GetName().Version;
                return version != null ? version.Major : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns the value of the maintenance "TUs to display" setting from one settings file. It
        /// returns 0 when the file is missing, the node is absent, the text is not an integer, or
        /// loading throws.
        /// </summary>
        private static int ReadMaintenancePageSizeFromUserSettings(string userSettingsPath)
        {
            if (string.IsNullOrWhiteSpace(userSettingsPath) || !File.Exists(userSettingsPath))
            {
                return 0;
            }

            try
            {
                var doc = new XmlDocument();
                // With no resolver, loading does not fetch external DTDs or entities that the file
                // refers to.
                doc.XmlResolver = null;
                doc.Load(userSettingsPath);
                // The first matching Setting under the maintenance settings group is used,
                // wherever that group sits in the document.
                XmlNode node = doc.SelectSingleNode("//SettingsGroup[@Id='TranslationMemoryMaintenanceSettings']/Setting[@Id='NumberOfTranslationUnitsToDisplay']");
                int size;
                // The parsed value may be negative or 0 here. The caller's 1..1000 check filters
                // such values out.
                return node != null &&
                       int.TryParse((node.InnerText ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out size)
                    ? size
                    : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Computes an exact entry for a single TU by opening a one-off lookup on the TM file to
        /// get its token and 1-based ordinal. On any failure both out values are null, so callers
        /// never see a token without a matching entry.
        /// </summary>
        private bool TryBuildExactLocateCacheEntry(
            string tmPath,
            int tuId,
            Guid? requestedGuid,
            int pageSize,
            out Sdl.LanguagePlatform.TranslationMemory.PersistentObjectToken token,
            out TmLocateCacheEntry entry)
        {
            token = null;
            entry = null;

            if (string.IsNullOrWhiteSpace(tmPath) || tuId <= 0 || pageSize <= 0)
            {
                return false;
            }

            int ordinal;
            if (!TmCleanerFileBasedTmDuplicateLookup.TryResolveOrdinalByTuId(tmPath, tuId, out token, out ordinal) ||
                !TryCreateExactLocateCacheEntry(tmPath, requestedGuid, pageSize, token, ordinal, out entry))
            {
                // The token is reset because the ordinal lookup may have set it before
                // TryCreateExactLocateCacheEntry rejected the result.
                token = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Does the same as the overload above but reuses an open lookup session, so a warm-up
        /// batch opens the TM file once rather than once per TU.
        /// </summary>
        private bool TryBuildExactLocateCacheEntry(
            TmCleanerFileBasedTmDuplicateLookupSession lookupSession,
            string tmPath,
            int tuId,
            Guid? requestedGuid,
            int pageSize,
            out Sdl.LanguagePlatform.TranslationMemory.PersistentObjectToken token,
            out TmLocateCacheEntry entry)
        {
            token = null;
            entry = null;

            if (lookupSession == null || string.IsNullOrWhiteSpace(tmPath) || tuId <= 0 || pageSize <= 0)
            {
                return false;
            }

            int ordinal;
            if (!lookupSession.TryResolveOrdinalByTuId(tuId, out token, out ordinal) ||
                !TryCreateExactLocateCacheEntry(tmPath, requestedGuid, pageSize, token, ordinal, out entry))
            {
                token = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Converts a 1-based ordinal into a 1-based page and a 0-based row. For example, ordinal
        /// 2501 with page size 1000 gives page ceil(2.501) = 3 and row 2500 % 1000 = 500, and
        /// ordinal 1000 gives page 1, row 999. A token without a GUID or an ordinal below 1 is
        /// rejected.
        /// </summary>
        private static bool TryCreateExactLocateCacheEntry(
            string tmPath,
            Guid? requestedGuid,
            int pageSize,
            Sdl.LanguagePlatform.TranslationMemory.PersistentObjectToken token,
            int ordinal,
            out TmLocateCacheEntry entry)
        {
            entry = null;
            if (token == null || token.Guid == Guid.Empty || ordinal <= 0 || pageSize <= 0)
            {
                return false;
            }

            entry = new TmLocateCacheEntry
            {
                TmPath = tmPath,
                PageSize = pageSize,
                PageIndex = (int)Math.Ceiling(ordinal / (double)pageSize),
                RowIndex = (ordinal - 1) % pageSize,
                Exact = true,
                UpdatedAtUtc = DateTime.UtcNow
            };
            // With ordinal ≥ 1 and page size ≥ 1 both checks hold, so in practice this returns
            // true.
            return entry.PageIndex > 0 && entry.RowIndex >= 0;
        }

        /// <summary>
        /// Single-finding form of the batch warm-up.
        /// </summary>
        private void BeginWarmExactLocateCacheForFinding(TmCleanerFinding finding)
        {
            BeginWarmExactLocateCacheForFindings(new[] { finding });
        }

        /// <summary>
        /// Queues background resolution of exact positions for findings that lack one. The work
        /// runs in three steps: filter and mark requests on the calling thread, resolve ordinals on
        /// a task, then post results back to the control's thread. Nothing happens without a TM
        /// path or a page size that passes TryResolveTrustedLocatePageSize.
        /// </summary>
        private void BeginWarmExactLocateCacheForFindings(IEnumerable<TmCleanerFinding> findings)
        {
            if (findings == null || _context == null || string.IsNullOrWhiteSpace(_context.TmPath))
            {
                return;
            }

            // The trimmed path is captured once, so the background work and the later path check
            // use the same value even if the context changes meanwhile.
            string tmPath = _context.TmPath.Trim();
            int pageSize;
            string pageSizeSource;
            // No session is passed, so the page size comes from the user settings file or a full
            // 1000-row visible page.
            if (!TryResolveTrustedLocatePageSize(null, _context.ActivePageTranslationUnits, out pageSize, out pageSizeSource))
            {
                return;
            }

            var requests = new List<TmLocateCacheWarmupRequest>();
            foreach (var finding in findings.Where(x => x != null))
            {
                // The batch is capped at MaxExactLocateWarmupBatchSize. Findings beyond the cap
                // are left for a later call.
                if (requests.Count >= MaxExactLocateWarmupBatchSize)
                {
                    break;
                }

                int tuId;
                // Only positive integer TU ids can be resolved to ordinals. Other findings are
                // skipped.
                if (!int.TryParse((finding.TuId ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out tuId) || tuId <= 0)
                {
                    continue;
                }

                TmLocateCacheEntry cachedEntry;
                // Findings that already have a matching exact entry for this path and page size
                // need no work.
                if (TryGetExactLocateCache(finding.TuId, finding.TuGuid, tmPath, pageSize, out cachedEntry))
                {
                    continue;
                }

                Guid requestedGuid;
                bool hasRequestedGuid = Guid.TryParse((finding.TuGuid ?? string.Empty).Trim(), out requestedGuid) && requestedGuid != Guid.Empty;
                // The warm-up key combines id, page size and lower-cased path. A request already
                // in flight for the same combination is not queued again.
                string warmupKey = BuildExactLocateWarmupKey(tuId, tmPath, pageSize);
                if (_tmLocateCacheWarmupKeys.Contains(warmupKey))
                {
                    continue;
                }

                // The key is marked before the task starts, so a second call made while the task
                // runs skips this TU.
                _tmLocateCacheWarmupKeys.Add(warmupKey);
                requests.Add(new TmLocateCacheWarmupRequest
                {
                    TuId = tuId,
                    RequestedGuid = hasRequestedGuid ? requestedGuid : (Guid?)null,
                    WarmupKey = warmupKey
                });
            }

            if (requests.Count == 0)
            {
                return;
            }

            // Runs off the UI thread. Lookup failures are swallowed, so a broken TM file only
            // yields fewer results.
            Task.Run(delegate

            {
                var results = new List<TmLocateCacheWarmupResult>();
                try
                {
                    TmCleanerFileBasedTmDuplicateLookupSession lookupSession;
                    // One session serves the whole batch and is disposed when the batch ends.
                    if (TmCleanerFileBasedTmDuplicateLookup.TryOpenSession(tmPath, out lookupSession) && lookupSession != null)
                    {
                        using (lookupSession)
                        {
                            foreach (var request in requests)
                            {
                                Sdl.LanguagePlatform.TranslationMemory.PersistentObjectToken token;
                                TmLocateCacheEntry entry;
                                if (!TryBuildExactLocateCacheEntry(
                                        lookupSession,
                                        tmPath,
                                        request.TuId,
                                        request.RequestedGuid,
                                        pageSize,
                                        out token,
                                        out entry) ||
                                    token == null ||
                                    entry == null)
                                {
                                    continue;
                                }

                                // The GUID stored is the one from the TM token, not the finding's
                                // text, so the cache key matches the TU as it exists in the file.
                                results.Add(new TmLocateCacheWarmupResult
                                {
                                    TuId = request.TuId,
                                    TuGuid = token.Guid.ToString("D"),
                                    WarmupKey = request.WarmupKey,
                                    Entry = entry
                                });
                            }
                        }
                    }
                }
                catch
                {
                }

                try
                {
                    // If the control is gone or has no window handle, BeginInvoke cannot be used,
                    // so the task ends here.
                    if (IsDisposed || !IsHandleCreated)
                    {
                        return;
                    }

                    // Cache writes are marshalled to the control's thread, where the other cache
                    // methods run.
                    BeginInvoke(new Action(() =>
                    {
                        // In-flight markers are cleared for every request, including ones that
                        // failed, so later calls can try those TUs again.
                        foreach (var request in requests)
                        {
                            if (request != null && !string.IsNullOrWhiteSpace(request.WarmupKey))
                            {
                                _tmLocateCacheWarmupKeys.Remove(request.WarmupKey);
                            }
                        }

                        // Results are dropped if the control was disposed or a different TM was
                        // opened while the task ran, because they would describe the wrong file.
                        if (IsDisposed || _context == null || !string.Equals(_context.TmPath ?? string.Empty, tmPath, StringComparison.OrdinalIgnoreCase))
                        {
                            return;
                        }

                        foreach (var result in results)
                        {
                            RememberExactLocateCache(
                                result.TuId.ToString(CultureInfo.InvariantCulture),
                                result.TuGuid,
                                tmPath,
                                result.Entry.PageIndex,
                                result.Entry.RowIndex,
                                pageSize);
                        }
                    }));
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            });
        }

        /// <summary>
        /// Builds the cache key as the trimmed id, a bar, and the trimmed lower-case GUID. For
        /// example " 42 " with "ABC…" gives "42|abc…", and an empty GUID gives the id-only alias
        /// "42|". This prefix shape is what ForgetLocateCacheForTu relies on.
        /// </summary>
        private static string BuildTuKey(string tuId, string tuGuid)
        {
            return (tuId ?? string.Empty).Trim() + "|" + (tuGuid ?? string.Empty).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Builds "id|pageSize|path" with the path lower-cased, so the same TM reached with
        /// different casing shares one warm-up key.
        /// </summary>
        private static string BuildExactLocateWarmupKey(int tuId, string tmPath, int pageSize)
        {
            return tuId.ToString(CultureInfo.InvariantCulture) + "|" +
                   pageSize.ToString(CultureInfo.InvariantCulture) + "|" +
                   (tmPath ?? string.Empty).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Reaches the active maintenance session through the controller's private
        /// "_tmManagementService" field. Returns null for a null controller.
        /// </summary>
        private static object ResolveActiveMaintenanceSession(TranslationMemoriesViewController controller)
        {
            if (controller == null)
            {
                return null;
            }

            object service = GetPrivateFieldValue(controller, "_tmManagementService");
            return GetPropertyValue(service, "ActiveMaintenanceSession");
        }

        /// <summary>
        /// Polls the session until the page has rows and is idle for at least 150 ms after the call
        /// began, or until the timeout. It stops early when a newer locate request supersedes
        /// requestId; a requestId of 0 or less turns that check off. On timeout it returns whatever
        /// rows were last read, which may be empty.
        /// </summary>
        private List<TranslationUnit> WaitForMaintenancePageRows(object maintenanceSession, int requestId, int timeoutMs)
        {
            DateTime startedAt = DateTime.UtcNow;
            List<TranslationUnit> rows = GetPageTranslationUnitsFromMaintenanceSession(maintenanceSession);
            // The timeout has a floor of 100 ms, so a timeoutMs of 0 still polls for 100 ms.
            DateTime timeoutAt = DateTime.UtcNow.AddMilliseconds(Math.Max(100, timeoutMs));
            while (DateTime.UtcNow < timeoutAt)
            {
                // _findingToTmLocateRequestId is read with Volatile because another call can
                // advance it. A mismatch means this wait no longer matters.
                if (requestId > 0 && requestId != Volatile.Read(ref _findingToTmLocateRequestId))
                {
                    return rows;
                }

                if (rows.Count > 0 && !IsMaintenanceSessionBusy(maintenanceSession))
                {
                    // Page rows can become visible while the same search is still settling.
                    if ((DateTime.UtcNow - startedAt).TotalMilliseconds >= 150)
                    {
                        return rows;
                    }
                }

                try
                {
                    // Pumps the current thread's message queue so the session can keep working
                    // while this loop waits. Any exception from pumping is ignored.
                    System.Windows.Forms.Application.DoEvents();
                }
                catch
                {
                }

                Thread.Sleep(LocalQaInlineUiAppendLimit);

                rows = GetPageTranslationUnitsFromMaintenanceSession(maintenanceSession);
                // An empty page while the session reports idle gets one extra 100 ms re-read, but
                // only when more than 250 ms of the timeout remain.
                if (rows.Count == 0 && !IsMaintenanceSessionBusy(maintenanceSession))
                {
                    // A null/empty collection can be transient while the maintenance page wrapper settles.
                    // Give it one short additional chance before treating the Finding click as a factual net-zero.
                    if (DateTime.UtcNow.AddMilliseconds(250) < timeoutAt)
                    {
                        Thread.Sleep(100);
                        rows = GetPageTranslationUnitsFromMaintenanceSession(maintenanceSession);
                    }
                }
            }

            return rows;
        }

        /// <summary>
        /// Reports busy if any of these bool properties is true. Missing properties or non-bool
        /// values count as not busy.
        /// </summary>
        private static bool IsMaintenanceSessionBusy(object maintenanceSession)
        {
            foreach (string propertyName in new[] { "IsSearching", "IsSearchInProgress", "IsBusy", "Busy" })
            {
                bool value;
                if (TryGetBoolProperty(maintenanceSession, propertyName, out value) && value)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads a search property from the language-direction management object first, and falls
        /// back to the session when that object lacks the property or returns null.
        /// </summary>
        private static object GetMaintenanceSearchProperty(object maintenanceSession, string propertyName)
        {
            if (maintenanceSession == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return null;
            }

            object languageDirectionManagement = GetPropertyValue(maintenanceSession, "TmLanguageDirectionManagementObject");
            return GetPropertyValue(languageDirectionManagement, propertyName) ??
                   GetPropertyValue(maintenanceSession, propertyName);
        }

        /// <summary>
        /// Writes the value to both the management object and the session. Both writes are
        /// attempted before the results are combined, and success on either counts.
        /// </summary>
        private static bool TrySetMaintenanceSearchProperty(object maintenanceSession, string propertyName, object value)
        {
            if (maintenanceSession == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return false;
            }

            object languageDirectionManagement = GetPropertyValue(maintenanceSession, "TmLanguageDirectionManagementObject");
            bool setOnManager = TrySetPropertyValue(languageDirectionManagement, propertyName, value);
            bool setOnSession = TrySetPropertyValue(maintenanceSession, propertyName, value);
            return setOnManager || setOnSession;
        }

        /// <summary>
        /// Succeeds only when the property value is a real bool; a string such as "true" is not
        /// accepted. Getter exceptions give false.
        /// </summary>
        private static bool TryGetBoolProperty(object target, string propertyName, out bool value)
        {
            value = false;
            if (target == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return false;
            }

            PropertyInfo property = FindInstanceProperty(target.GetType(), propertyName);
            if (property == null)
            {
                return false;
            }

            object propertyValue;
            try
            {
                propertyValue = property.GetValue(target, null);
            }
            catch
            {
                return false;
            }

            if (propertyValue is bool)
            {
                value = (bool)propertyValue;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts int directly, and long only when it fits in an int. Other types go through their
        /// text form, so a short 5 becomes 5 but a double 2.5 fails. Null values, missing
        /// properties and getter exceptions all give false.
        /// </summary>
        private static bool TryGetIntProperty(object target, string propertyName, out int value)
        {
            value = 0;
            if (target == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return false;
            }

            PropertyInfo property = FindInstanceProperty(target.GetType(), propertyName);
            if (property == null)
            {
                return false;
            }

            object propertyValue;
            try
            {
                propertyValue = property.GetValue(target, null);
            }
            catch
            {
                return false;
            }

            if (propertyValue == null)
            {
                return false;
            }

            if (propertyValue is int)
            {
                value = (int)propertyValue;
                return true;
            }

            if (propertyValue is long)
            {
                long longValue = (long)propertyValue;
                if (longValue < int.MinValue || longValue > int.MaxValue)
                {
                    return false;
                }

                value = (int)longValue;
                return true;
            }

            return int.TryParse(propertyValue.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Sets a writable property after converting the value to the property's type. Conversion
        /// or setter exceptions give false rather than propagating.
        /// </summary>
        private static bool TrySetPropertyValue(object target, string propertyName, object value)
        {
            if (target == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return false;
            }

            PropertyInfo property = FindInstanceProperty(target.GetType(), propertyName);
            if (property == null || !property.CanWrite)
            {
                return false;
            }

            try
            {
                property.SetValue(target, ConvertPropertyValue(value, property.PropertyType), null);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Converts a value for assignment. For example "12" targeting int? unwraps to int and
        /// becomes 12 through Convert.ChangeType, while null targeting int? stays null.
        /// </summary>
        private static object ConvertPropertyValue(object value, Type targetType)
        {
            if (targetType == null)
            {
                return value;
            }

            Type underlyingType = Nullable.GetUnderlyingType(targetType);
            if (underlyingType != null)
            {
                if (value == null)
                {
                    return null;
                }

                targetType = underlyingType;
            }

            // A null value for a non-nullable value type becomes that type's default, such as 0 or
            // false.
            if (value == null)
            {
                return targetType.IsValueType ? Activator.CreateInstance(targetType) : null;
            }

            if (targetType.IsInstanceOfType(value))
            {
                return value;
            }

            if (targetType == typeof(string))
            {
                return value.ToString();
            }

            // Text that does not parse as a bool becomes false, not an error.
            if (targetType == typeof(bool))
            {
                if (value is bool)
                {
                    return value;
                }

                bool boolValue;
                return bool.TryParse(value.ToString(), out boolValue) && boolValue;
            }

            // Any remaining mismatch may throw here. TrySetPropertyValue catches it.
            return Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Walks up the base-type chain because GetProperty with NonPublic does not return private
        /// properties declared on base classes. The most-derived match wins.
        /// </summary>
        private static PropertyInfo FindInstanceProperty(Type type, string propertyName)
        {
            for (Type current = type; current != null; current = current.BaseType)
            {
                PropertyInfo property = current.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null)
                {
                    return property;
                }
            }

            return null;
        }

        /// <summary>
        /// Calls the method and discards its result.
        /// </summary>
        private static bool TryInvokeNoArgMethod(object target, string methodName)
        {
            object ignored;
            return TryInvokeNoArgMethod(target, methodName, out ignored);
        }

        /// <summary>
        /// Invokes a parameterless instance method by name. Success depends on
        /// IsSuccessfulInvocationResult as well as on the call not throwing.
        /// </summary>
        private static bool TryInvokeNoArgMethod(object target, string methodName, out object result)
        {
            result = null;
            if (target == null || string.IsNullOrWhiteSpace(methodName))
            {
                return false;
            }

            // Only a method with an empty parameter list matches; overloads that take arguments
            // are not considered.
            MethodInfo method = target.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method == null)
            {
                return false;
            }

            try
            {
                result = method.Invoke(target, null);
                return IsSuccessfulInvocationResult(result);
            }
            catch
            {
                result = null;
                return false;
            }
        }
    }
}
