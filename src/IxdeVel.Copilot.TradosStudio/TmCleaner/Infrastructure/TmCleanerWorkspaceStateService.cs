/*
 * Keeps TM Cleaner workspace state (session context, pending changes, revision history and
 * findings) in memory under one lock, and persists it per workspace as an indented JSON file whose
 * name is the SHA-256 hex of the workspace key. UseWorkspace switches the key and reloads from
 * that file. Mutating methods change the lists, then save through a temp file that replaces the
 * live file and keeps a .bak copy. Findings are also written to a separate audit store, and every
 * findings query reads from that store. The JSON file carries findings only when importing the
 * file's findings into the store failed. Values crossing the public boundary are cloned, with null
 * strings turned into empty ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Application;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    /// <summary>
    /// Handles TmCleanerWorkspaceStateService operations for the Trados Studio TM Cleaner plugin.
    /// </summary>
    public sealed class TmCleanerWorkspaceStateService : ITmCleanerPendingService, ITmCleanerRevisionService, ITmCleanerFindingService
    {
        /// <summary>
        /// Both caps keep the newest entries. The 5001st appended revision drops the oldest one,
        /// and the 1001st pending change drops the oldest pending entry.
        /// </summary>
        private const int MaxRevisionEntries = 5000;
        private const int MaxPendingEntries = 1000;
        /// <summary>
        /// Multi-finding upserts save at most once per interval. Single-finding upserts, other
        /// mutations and Flush save without this throttle.
        /// </summary>
        private static readonly TimeSpan FindingBatchSaveInterval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Guards every mutable field below. Methods whose names end in Unsafe assume the caller
        /// already holds this lock.
        /// </summary>
        private readonly object _syncRoot = new object();
        private readonly string _stateRootDirectory;
        private readonly TmCleanerFindingAuditStore _findingAuditStore;

        /// <summary>
        /// UseWorkspace sets these two together, so the state file path always matches the hashed
        /// current key.
        /// </summary>
        private string _workspaceKey;
        private string _stateFilePath;
        private TmCleanerSessionContext _session;
        private List<TmCleanerPendingChange> _pending;
        private List<TmCleanerRevisionEntry> _revisions;
        /// <summary>
        /// Holds findings upserted or loaded for this workspace. It reaches disk only when
        /// _legacyFindingsImportFailed is set. Otherwise saves write an empty findings list.
        /// </summary>
        private List<TmCleanerFinding> _findings;
        /// <summary>
        /// Left at default until the first batch save or Flush, so the first multi-finding upsert
        /// always saves immediately.
        /// </summary>
        private DateTime _lastFindingBatchSaveUtc;
        /// <summary>
        /// Reset on every load, so a failed import affects only the workspace that was loaded when
        /// it failed.
        /// </summary>
        private bool _legacyFindingsImportFailed;

        public TmCleanerWorkspaceStateService()
            : this(ResolveDefaultStateRootDirectory())
        {
        }

        public TmCleanerWorkspaceStateService(string stateRootDirectory)
        {
            // A null, empty or whitespace root falls back to the default storage location. Any
            // other root is trimmed.
            _stateRootDirectory = string.IsNullOrWhiteSpace(stateRootDirectory)
                ? ResolveDefaultStateRootDirectory()
                : stateRootDirectory.Trim();
            _findingAuditStore = new TmCleanerFindingAuditStore();
            _workspaceKey = "default";
            _stateFilePath = string.Empty;
            _session = new TmCleanerSessionContext();
            _pending = new List<TmCleanerPendingChange>();
            _revisions = new List<TmCleanerRevisionEntry>();
            _findings = new List<TmCleanerFinding>();
            // Loads the "default" workspace at construction, so an existing state file is read
            // here. The assignments above only keep fields non-null until LoadStateUnsafe replaces
            // them.
            UseWorkspace("default", Environment.UserName ?? string.Empty);
        }

        public void UseWorkspace(string workspaceKey, string userName)
        {
            // Normalizing and hashing touch no shared state, so they run before the lock is taken.
            var normalizedWorkspaceKey = NormalizeWorkspaceKey(workspaceKey);
            var stateFilePath = BuildStateFilePath(_stateRootDirectory, normalizedWorkspaceKey);

            lock (_syncRoot)
            {
                _workspaceKey = normalizedWorkspaceKey;
                _stateFilePath = stateFilePath;
                // Reloading replaces the previous workspace's lists without saving them. Changes
                // made only in memory, such as those from UpsertPendingChangesInMemory, are
                // dropped unless something saved them first.
                LoadStateUnsafe();

                // The supplied name only fills a blank persisted name and never overwrites a
                // stored one. It is written to disk on the next save, not here.
                if (string.IsNullOrWhiteSpace(_session.UserName))
                {
                    _session.UserName = userName ?? string.Empty;
                }
            }
        }

        public void UpdateProjectPath(string projectPath)
        {
            lock (_syncRoot)
            {
                _session.ProjectPath = projectPath ?? string.Empty;
                // IsDirty is recomputed from the pending list rather than set, so it stays
                // consistent even when the path is changed with nothing pending.
                _session.IsDirty = _pending.Count > 0;
                SaveStateUnsafe();
            }
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the shared session without going through this
        /// service.
        /// </summary>
        public TmCleanerSessionContext GetSessionSnapshot()
        {
            lock (_syncRoot)
            {
                return CloneSession(_session);
            }
        }

        /// <summary>
        /// Forces a full save and restarts the batch throttle. A multi-finding upsert within five
        /// seconds after a Flush will therefore skip its save.
        /// </summary>
        public void Flush()
        {
            lock (_syncRoot)
            {
                SaveStateUnsafe();
                _lastFindingBatchSaveUtc = DateTime.UtcNow;
            }
        }

        public void AddPending(TmCleanerPendingChange change)
        {
            if (change == null)
            {
                return;
            }

            lock (_syncRoot)
            {
                // The stored item is a clone, so later changes to the caller's object are not
                // seen. Unlike the upsert path, this adds without removing existing entries that
                // have the same TuId and Action.
                _pending.Add(ClonePending(change));
                // Trimming keeps the newest entries. With 1001 entries, Skip(1) drops only the
                // oldest one.
                if (_pending.Count > MaxPendingEntries)
                {
                    _pending = _pending.Skip(_pending.Count - MaxPendingEntries).ToList();
                }

                _session.IsDirty = _pending.Count > 0;
                SaveStateUnsafe();
            }
        }

        /// <summary>
        /// Replaces existing entries that match on TuId (case-insensitive) and Action, then saves
        /// once for the whole batch.
        /// </summary>
        public void UpsertPendingChanges(IEnumerable<TmCleanerPendingChange> changes)
        {
            if (changes == null)
            {
                return;
            }

            // Nulls are filtered before the lock is taken. Input that is all nulls or empty
            // returns without saving.
            var inputChanges = changes.Where(x => x != null).ToList();
            if (inputChanges.Count == 0)
            {
                return;
            }

            lock (_syncRoot)
            {
                UpsertPendingChangesUnsafe(inputChanges);
                SaveStateUnsafe();
            }
        }

        /// <summary>
        /// Same merge as UpsertPendingChanges but without a save. The changes reach disk only with
        /// a later save from another mutating call or Flush, and a UseWorkspace reload before that
        /// discards them.
        /// </summary>
        public void UpsertPendingChangesInMemory(IEnumerable<TmCleanerPendingChange> changes)
        {
            if (changes == null)
            {
                return;
            }

            var inputChanges = changes.Where(x => x != null).ToList();
            if (inputChanges.Count == 0)
            {
                return;
            }

            lock (_syncRoot)
            {
                UpsertPendingChangesUnsafe(inputChanges);
            }
        }

        /// <summary>
        /// Removes only the first entry matching TuId (case-insensitive) and the exact action, then
        /// saves and returns true. A blank tuId or no match returns false without saving.
        /// </summary>
        public bool RemovePending(string tuId, TmCleanerPendingAction action)
        {
            if (string.IsNullOrWhiteSpace(tuId))
            {
                return false;
            }

            lock (_syncRoot)
            {
                for (var i = 0; i < _pending.Count; i++)
                {
                    var entry = _pending[i];
                    if (entry == null)
                    {
                        continue;
                    }

                    if (!string.Equals(entry.TuId, tuId, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (entry.Action != action)
                    {
                        continue;
                    }

                    // Returning right after RemoveAt avoids iterating over shifted indexes. Any
                    // further matching duplicates, as AddPending can create, stay in the list.
                    _pending.RemoveAt(i);
                    _session.IsDirty = _pending.Count > 0;
                    SaveStateUnsafe();
                    return true;
                }

                return false;
            }
        }

        public IReadOnlyList<TmCleanerPendingChange> ListPending()
        {
            lock (_syncRoot)
            {
                // Returns an array of clones, a snapshot that later mutations do not affect.
                return _pending.Select(ClonePending).ToArray();
            }
        }

        public void ClearPending()
        {
            lock (_syncRoot)
            {
                // Clearing leaves nothing pending, so IsDirty is set to false directly instead of
                // being recomputed.
                _pending.Clear();
                _session.IsDirty = false;
                SaveStateUnsafe();
            }
        }

        /// <summary>
        /// Revisions are append-only with no matching or replacement. Once the cap is exceeded, the
        /// oldest entries drop off.
        /// </summary>
        public void AppendRevision(TmCleanerRevisionEntry entry)
        {
            if (entry == null)
            {
                return;
            }

            lock (_syncRoot)
            {
                _revisions.Add(CloneRevision(entry));
                if (_revisions.Count > MaxRevisionEntries)
                {
                    _revisions = _revisions.Skip(_revisions.Count - MaxRevisionEntries).ToList();
                }

                SaveStateUnsafe();
            }
        }

        public IReadOnlyList<TmCleanerRevisionEntry> ListRevisions()
        {
            lock (_syncRoot)
            {
                return _revisions.Select(CloneRevision).ToArray();
            }
        }

        public void UpsertFinding(TmCleanerFinding finding)
        {
            if (finding == null)
            {
                return;
            }

            // Passing a one-element array sends a single finding through the immediate-save branch
            // of UpsertFindings.
            UpsertFindings(new[] { finding });
        }

        public void UpsertFindings(IEnumerable<TmCleanerFinding> findings)
        {
            if (findings == null)
            {
                return;
            }

            var inputFindings = findings.Where(x => x != null).ToList();
            if (inputFindings.Count == 0)
            {
                return;
            }

            lock (_syncRoot)
            {
                foreach (var item in inputFindings)
                {
                    // CloneFinding already replaces a default CreatedAtUtc with the current time,
                    // so clones always carry a timestamp.
                    var clone = CloneFinding(item);
                    if (clone.CreatedAtUtc == default)
                    {
                        clone.CreatedAtUtc = DateTime.UtcNow;
                    }

                    // Matches on FindingKey, ignoring case, and replaces the whole stored finding.
                    // Each lookup scans the list, so a batch costs input size times list size.
                    var index = _findings.FindIndex(x => string.Equals(x.FindingKey, clone.FindingKey, StringComparison.OrdinalIgnoreCase));
                    if (index >= 0)
                    {
                        _findings[index] = clone;
                    }
                    else
                    {
                        _findings.Add(clone);
                    }
                }

                // The audit store receives the caller's filtered objects, not the timestamped
                // clones stored in _findings.
                _findingAuditStore.UpsertFindings(_workspaceKey, inputFindings);

                // Batches of two or more go through the five-second throttle. A single finding
                // saves immediately.
                if (inputFindings.Count > 1)
                {
                    SaveFindingBatchStateUnsafe();
                }
                else
                {
                    SaveStateUnsafe();
                }
            }
        }

        public IReadOnlyList<TmCleanerFinding> ListFindings()
        {
            lock (_syncRoot)
            {
                // Reads from the audit store for the current workspace key, not from _findings,
                // then clones each result.
                return _findingAuditStore.ListFindings(_workspaceKey).Select(CloneFinding).ToArray();
            }
        }

        /// <summary>
        /// Provides ListFindingPage for the TM Cleaner Trados Studio integration.
        /// </summary>
        public TmCleanerSessionPage<TmCleanerFinding> ListFindingPage(int offset, int limit, TmCleanerFindingStatus? status = null, string runId = null)
        {
            lock (_syncRoot)
            {
                // The store builds the page. Its items are then replaced with clones before the
                // page is returned.
                var page = _findingAuditStore.ListFindingPage(_workspaceKey, offset, limit, status, runId);
                page.Items = page.Items.Select(CloneFinding).ToList();
                return page;
            }
        }

        /// <summary>
        /// Provides ListFindingsByKeys for the TM Cleaner Trados Studio integration.
        /// </summary>
        public IReadOnlyList<TmCleanerFinding> ListFindingsByKeys(IEnumerable<string> findingKeys)
        {
            lock (_syncRoot)
            {
                return _findingAuditStore.ListFindingsByKeys(_workspaceKey, findingKeys).Select(CloneFinding).ToArray();
            }
        }

        /// <summary>
        /// Provides ListFindingsByTu for the TM Cleaner Trados Studio integration.
        /// </summary>
        public IReadOnlyList<TmCleanerFinding> ListFindingsByTu(string tuId, string tuGuid = null, TmCleanerFindingStatus? status = null)
        {
            lock (_syncRoot)
            {
                return _findingAuditStore.ListFindingsByTu(_workspaceKey, tuId, tuGuid, status).Select(CloneFinding).ToArray();
            }
        }

        public IReadOnlyList<string> ListFindingRunIds()
        {
            lock (_syncRoot)
            {
                // The store's run ID list is returned as is, without being copied.
                return _findingAuditStore.ListRunIds(_workspaceKey);
            }
        }

        public void ClearFindings()
        {
            lock (_syncRoot)
            {
                // Clears both the in-memory copy and the store's findings for this workspace, then
                // saves so the JSON file drops any findings it still carried.
                _findings.Clear();
                _findingAuditStore.ClearFindings(_workspaceKey);
                SaveStateUnsafe();
            }
        }

        /// <summary>
        /// Every field is reset first, so a missing path, missing file, blank JSON or null
        /// deserialization all leave a fresh empty state.
        /// </summary>
        private void LoadStateUnsafe()
        {
            _legacyFindingsImportFailed = false;
            _session = new TmCleanerSessionContext();
            _pending = new List<TmCleanerPendingChange>();
            _revisions = new List<TmCleanerRevisionEntry>();
            _findings = new List<TmCleanerFinding>();

            if (string.IsNullOrWhiteSpace(_stateFilePath) || !File.Exists(_stateFilePath))
            {
                return;
            }

            // Any read, parse or clone failure is logged and resets the state to empty. The file
            // on disk is left as is until the next save overwrites it.
            try
            {
                var json = File.ReadAllText(_stateFilePath, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return;
                }

                var persisted = JsonConvert.DeserializeObject<PersistedWorkspaceState>(json);
                if (persisted == null)
                {
                    return;
                }

                // Persisted lists are filtered of nulls and cloned, but not trimmed to the caps.
                // The caps apply only on the next add or upsert.
                _session = persisted.Session != null ? CloneSession(persisted.Session) : new TmCleanerSessionContext();
                _pending = persisted.Pending != null
                    ? persisted.Pending.Where(x => x != null).Select(ClonePending).ToList()
                    : new List<TmCleanerPendingChange>();
                _revisions = persisted.Revisions != null
                    ? persisted.Revisions.Where(x => x != null).Select(CloneRevision).ToList()
                    : new List<TmCleanerRevisionEntry>();
                _findings = persisted.Findings != null
                    ? persisted.Findings.Where(x => x != null).Select(CloneFinding).ToList()
                    : new List<TmCleanerFinding>();
                // Pushes findings stored in the file into the audit store. The store decides
                // whether this workspace and path were already imported.
                ImportLegacyFindingsToAuditUnsafe(_findings);
            }
            catch (Exception ex)
            {
                LogDebug("[TmCleaner] Failed to load workspace state: " + ex.Message);
                _session = new TmCleanerSessionContext();
                _pending = new List<TmCleanerPendingChange>();
                _revisions = new List<TmCleanerRevisionEntry>();
                _findings = new List<TmCleanerFinding>();
            }
        }

        /// <summary>
        /// Each change removes all existing entries with the same TuId and Action and appends its
        /// clone. A replaced entry therefore moves to the end and is the last to be trimmed.
        /// </summary>
        private void UpsertPendingChangesUnsafe(IEnumerable<TmCleanerPendingChange> changes)
        {
            foreach (var change in changes ?? Enumerable.Empty<TmCleanerPendingChange>())
            {
                if (change == null)
                {
                    continue;
                }

                _pending.RemoveAll(item =>
                    item != null &&
                    string.Equals(item.TuId, change.TuId, StringComparison.OrdinalIgnoreCase) &&
                    item.Action == change.Action);
                _pending.Add(ClonePending(change));
            }

            // Trimming runs once after the whole batch, so a large batch can push out entries from
            // the same batch. For example, 1200 new changes keep only the last 1000.
            if (_pending.Count > MaxPendingEntries)
            {
                _pending = _pending.Skip(_pending.Count - MaxPendingEntries).ToList();
            }

            _session.IsDirty = _pending.Count > 0;
        }

        /// <summary>
        /// With no state file path nothing is written. Every failure below is only logged, and the
        /// in-memory state is kept.
        /// </summary>
        private void SaveStateUnsafe()
        {
            if (string.IsNullOrWhiteSpace(_stateFilePath))
            {
                return;
            }

            try
            {
                var directory = Path.GetDirectoryName(_stateFilePath) ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Everything is cloned into the snapshot. Findings are included only when the
                // legacy import failed, so the store stays their sole copy otherwise.
                var snapshot = new PersistedWorkspaceState
                {
                    WorkspaceKey = _workspaceKey ?? string.Empty,
                    Session = CloneSession(_session),
                    Pending = _pending.Select(ClonePending).ToList(),
                    Revisions = _revisions.Select(CloneRevision).ToList(),
                    Findings = _legacyFindingsImportFailed ? _findings.Select(CloneFinding).ToList() : new List<TmCleanerFinding>(),
                    UpdatedAtUtc = DateTime.UtcNow
                };

                var json = JsonConvert.SerializeObject(snapshot, Formatting.Indented);
                // The JSON is written to a .tmp file first, so a failed write leaves the previous
                // state file untouched.
                var tempPath = _stateFilePath + ".tmp";
                var backupPath = _stateFilePath + ".bak";
                // UTF-8 without a byte order mark. The load path reads it with Encoding.UTF8.
                File.WriteAllText(tempPath, json, new UTF8Encoding(false));

                if (File.Exists(_stateFilePath))
                {
                    // Swaps the temp file in and keeps the previous file as .bak. The final true
                    // ignores metadata merge errors during the swap.
                    File.Replace(tempPath, _stateFilePath, backupPath, true);
                }
                else
                {
                    // On the first save no file exists to replace, so the temp file is simply
                    // renamed.
                    File.Move(tempPath, _stateFilePath);
                }
            }
            catch (Exception ex)
            {
                LogDebug("[TmCleaner] Failed to save workspace state: " + ex.Message);
            }
        }

        /// <summary>
        /// Skips the save when the last batch save was under five seconds ago. For example, a save
        /// at 0 s and a batch at 3 s are skipped; a batch at 6 s saves. Skipped changes stay in
        /// memory until a later save.
        /// </summary>
        private void SaveFindingBatchStateUnsafe()
        {
            var now = DateTime.UtcNow;
            if (_lastFindingBatchSaveUtc != default && now - _lastFindingBatchSaveUtc < FindingBatchSaveInterval)
            {
                return;
            }

            SaveStateUnsafe();
            _lastFindingBatchSaveUtc = now;
        }

        /// <summary>
        /// An empty list or a workspace and path the store reports as already imported results in
        /// no writes. On any exception the flag is set, so later saves keep these findings in the
        /// JSON file.
        /// </summary>
        private void ImportLegacyFindingsToAuditUnsafe(IReadOnlyList<TmCleanerFinding> legacyFindings)
        {
            if (legacyFindings == null || legacyFindings.Count == 0)
            {
                return;
            }

            try
            {
                if (_findingAuditStore.WasLegacyWorkspaceImported(_workspaceKey, _stateFilePath))
                {
                    return;
                }

                _findingAuditStore.UpsertFindings(_workspaceKey, legacyFindings);
                // Marked only after the upsert succeeds, so a failed upsert is retried on the next
                // load.
                _findingAuditStore.MarkLegacyWorkspaceImported(_workspaceKey, _stateFilePath);
            }
            catch (Exception ex)
            {
                _legacyFindingsImportFailed = true;
                LogDebug("[TmCleaner] Failed to import legacy findings into SQLite audit store: " + ex.Message);
            }
        }

        /// <summary>
        /// Only surrounding whitespace is removed, and case is kept. " a " and "a" share one file,
        /// while "A" and "a" hash to different files.
        /// </summary>
        private static string NormalizeWorkspaceKey(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }

            return "default";
        }

        private static string BuildStateFilePath(string root, string workspaceKey)
        {
            var stateRoot = string.IsNullOrWhiteSpace(root)
                ? ResolveDefaultStateRootDirectory()
                : root.Trim();
            // Hashing turns any key, including characters invalid in paths, into a fixed
            // 64-character file name.
            var keyHash = ComputeSha256Hex(workspaceKey ?? "default");
            return Path.Combine(stateRoot, $"workspace-{keyHash}.json");
        }

        private static string ResolveDefaultStateRootDirectory()
        {
            return TmCleanerStoragePaths.GetPath("WorkspaceState");
        }

        /// <summary>
        /// Looks up the logger by reflection and stays silent if the type or method is missing. All
        /// exceptions are swallowed, so logging can never break load or save.
        /// </summary>
        private static void LogDebug(string message)
        {
            try
            {
                var logType = Type.GetType("IxdeVel.Copilot.TradosStudio.LocalLogger, IxdeVel.Copilot.TradosStudio", false);
                if (logType != null)
                {
                    var appendMethod = logType.GetMethod("AppendDebugLog", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                    if (appendMethod != null)
                    {
                        appendMethod.Invoke(null, new object[] { message ?? string.Empty });
                        return;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// SHA-256 gives 32 bytes. Each byte is formatted as two lowercase hex digits, giving 64
        /// characters.
        /// </summary>
        private static string ComputeSha256Hex(string value)
        {
            var input = value ?? string.Empty;
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
                var sb = new StringBuilder(bytes.Length * 2);
                for (var i = 0; i < bytes.Length; i++)
                {
                    sb.Append(bytes[i].ToString("x2"));
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// The clone helpers map null to a new default instance and null strings to empty strings,
        /// so stored and returned objects never carry null text.
        /// </summary>
        private static TmCleanerPendingChange ClonePending(TmCleanerPendingChange source)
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

        private static TmCleanerRevisionEntry CloneRevision(TmCleanerRevisionEntry source)
        {
            if (source == null)
            {
                return new TmCleanerRevisionEntry();
            }

            return new TmCleanerRevisionEntry
            {
                TuId = source.TuId ?? string.Empty,
                TuGuid = source.TuGuid ?? string.Empty,
                Field = source.Field ?? string.Empty,
                OldValue = source.OldValue ?? string.Empty,
                NewValue = source.NewValue ?? string.Empty,
                OriginalSource = source.OriginalSource ?? string.Empty,
                OriginalTarget = source.OriginalTarget ?? string.Empty,
                ModifiedTarget = source.ModifiedTarget ?? string.Empty,
                FieldValuesJson = source.FieldValuesJson ?? string.Empty,
                ChangedBy = source.ChangedBy ?? string.Empty,
                ChangedAtUtc = source.ChangedAtUtc,
                Action = source.Action,
                ReviewStatus = source.ReviewStatus,
                ReviewerId = source.ReviewerId ?? string.Empty,
                ReviewedAtUtc = source.ReviewedAtUtc,
                ApprovedBy = source.ApprovedBy ?? string.Empty,
                ApprovedAtUtc = source.ApprovedAtUtc,
                SessionId = source.SessionId ?? string.Empty,
                ReportId = source.ReportId ?? string.Empty,
                BackupPath = source.BackupPath ?? string.Empty,
                WritebackReportPath = source.WritebackReportPath ?? string.Empty
            };
        }

        /// <summary>
        /// A default CreatedAtUtc is replaced with the current UTC time. Evidence and span lists
        /// are copied item by item, so nested lists are not shared.
        /// </summary>
        private static TmCleanerFinding CloneFinding(TmCleanerFinding source)
        {
            if (source == null)
            {
                return new TmCleanerFinding();
            }

            return new TmCleanerFinding
            {
                FindingKey = source.FindingKey ?? string.Empty,
                TuId = source.TuId ?? string.Empty,
                TuGuid = source.TuGuid ?? string.Empty,
                Origin = source.Origin ?? string.Empty,
                RuleId = source.RuleId ?? string.Empty,
                Category = source.Category ?? string.Empty,
                Severity = source.Severity,
                AnalysisSummary = source.AnalysisSummary ?? string.Empty,
                Source = source.Source ?? string.Empty,
                Target = source.Target ?? string.Empty,
                SourceCulture = source.SourceCulture ?? string.Empty,
                TargetCulture = source.TargetCulture ?? string.Empty,
                Reason = source.Reason ?? string.Empty,
                Suggestion = source.Suggestion ?? string.Empty,
                Evidence = source.Evidence ?? string.Empty,
                EvidenceItems = CloneEvidenceItems(source.EvidenceItems),
                HighlightSpans = CloneHighlightSpans(source.HighlightSpans),
                FieldValuesJson = source.FieldValuesJson ?? string.Empty,
                CreatedAtUtc = source.CreatedAtUtc == default ? DateTime.UtcNow : source.CreatedAtUtc,
                Status = source.Status,
                ReviewStatus = source.ReviewStatus,
                ReviewerId = source.ReviewerId ?? string.Empty,
                ReviewedAtUtc = source.ReviewedAtUtc,
                ApprovedBy = source.ApprovedBy ?? string.Empty,
                ApprovedAtUtc = source.ApprovedAtUtc,
                SessionId = source.SessionId ?? string.Empty,
                ReportId = source.ReportId ?? string.Empty
            };
        }

        private static List<TmCleanerEvidenceItem> CloneEvidenceItems(IEnumerable<TmCleanerEvidenceItem> source)
        {
            // Null items are dropped, so the clone may be shorter than the source.
            return (source ?? Enumerable.Empty<TmCleanerEvidenceItem>())
                .Where(x => x != null)
                .Select(x => new TmCleanerEvidenceItem
                {
                    EvidenceId = x.EvidenceId ?? string.Empty,
                    Description = x.Description ?? string.Empty,
                    SourceToken = x.SourceToken ?? string.Empty,
                    TargetToken = x.TargetToken ?? string.Empty
                })
                .ToList();
        }

        private static List<TmCleanerFindingSpan> CloneHighlightSpans(IEnumerable<TmCleanerFindingSpan> source)
        {
            // Null spans are dropped, and Side, Start, Length and Role are copied by value.
            return (source ?? Enumerable.Empty<TmCleanerFindingSpan>())
                .Where(x => x != null)
                .Select(x => new TmCleanerFindingSpan
                {
                    Side = x.Side,
                    Start = x.Start,
                    Length = x.Length,
                    Role = x.Role,
                    EvidenceId = x.EvidenceId ?? string.Empty
                })
                .ToList();
        }

        /// <summary>
        /// A null session becomes a new default session, so the session field is never null after a
        /// load or clone.
        /// </summary>
        private static TmCleanerSessionContext CloneSession(TmCleanerSessionContext source)
        {
            if (source == null)
            {
                return new TmCleanerSessionContext();
            }

            return new TmCleanerSessionContext
            {
                ProjectPath = source.ProjectPath ?? string.Empty,
                UserName = source.UserName ?? string.Empty,
                StartedAtUtc = source.StartedAtUtc,
                IsDirty = source.IsDirty
            };
        }

        /// <summary>
        /// Represents the PersistedWorkspaceState used by the TM Cleaner integration.
        /// </summary>
        private sealed class PersistedWorkspaceState
        {
            /// <summary>
            /// Deserialization starts from this constructor, so properties missing from the JSON
            /// keep these non-null defaults. Properties explicitly set to null are handled by the
            /// null checks in LoadStateUnsafe.
            /// </summary>
            public PersistedWorkspaceState()
            {
                WorkspaceKey = string.Empty;
                Session = new TmCleanerSessionContext();
                Pending = new List<TmCleanerPendingChange>();
                Revisions = new List<TmCleanerRevisionEntry>();
                Findings = new List<TmCleanerFinding>();
                UpdatedAtUtc = DateTime.UtcNow;
            }

            /// <summary>
            /// Written on every save, but the load path does not read it back.
            /// </summary>
            public string WorkspaceKey { get; set; }
            public TmCleanerSessionContext Session { get; set; }
            public List<TmCleanerPendingChange> Pending { get; set; }
            public List<TmCleanerRevisionEntry> Revisions { get; set; }
            public List<TmCleanerFinding> Findings { get; set; }
            public DateTime UpdatedAtUtc { get; set; }
        }
    }
}
