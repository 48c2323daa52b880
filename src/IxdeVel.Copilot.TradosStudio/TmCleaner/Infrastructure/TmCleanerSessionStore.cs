/*
 * Persists a cleaning session in one SQLite file, scoped by a workspace key: queued pending
 * changes, an append-only revision log and findings are stored as JSON rows in one records table,
 * and a per-workspace session context plus workflow state go in a second table. The session and
 * workflow objects are also kept in memory; most writes change them and then rewrite their row
 * through SaveSessionUnsafe, so the stored copy follows the in-memory one. Every query opens its
 * own short-lived connection. Public methods serialise on one lock and call the private Unsafe
 * helpers, which expect that lock to be held already. UseWorkspace selects the key and loads that
 * workspace's stored session; the constructor does not read the session table.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Application;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    /// <summary>
    /// Implements the pending, revision and finding service contracts over one store, so all three
    /// share the same workspace key, lock and database file.
    /// </summary>
    public sealed class TmCleanerSessionStore :
        ITmCleanerPendingService,
        ITmCleanerRevisionService,
        ITmCleanerFindingService
    {
        /// <summary>
        /// Upper bound for any page size; ListAllUnsafe also reads whole tables in chunks of this
        /// many rows.
        /// </summary>
        private const int MaxPageSize = 10000;
        /// <summary>
        /// Guards the in-memory session, workflow and workspace key, and keeps each
        /// read-modify-save sequence from interleaving with another in this process.
        /// </summary>
        private readonly object _syncRoot = new object();
        private readonly string _databasePath;
        /// <summary>
        /// Added to every record and session query, so changing it switches all reads and writes to
        /// another workspace's rows.
        /// </summary>
        private string _workspaceKey;
        private TmCleanerSessionContext _session;
        private TmCleanerWorkflowState _workflow;

        public TmCleanerSessionStore()
            : this(TmCleanerStoragePaths.GetPath("Sessions", "tmcleaner-session.sqlite"))
        {
        }

        /// <summary>
        /// A null or blank path falls back to the default Sessions location; any other path is
        /// trimmed. The schema is created at once, so later calls can assume the tables exist.
        /// </summary>
        public TmCleanerSessionStore(string databasePath)
        {
            _databasePath = string.IsNullOrWhiteSpace(databasePath)
                ? TmCleanerStoragePaths.GetPath("Sessions", "tmcleaner-session.sqlite")
                : databasePath.Trim();
            _workspaceKey = "default";
            _session = new TmCleanerSessionContext();
            _workflow = new TmCleanerWorkflowState();
            InitializeDatabase();
        }

        /// <summary>
        /// A blank key maps to "default". The stored state for the key replaces the in-memory
        /// state. The user name is filled in only when the stored one is empty, so the first
        /// recorded user is kept. The session is then written back, which also creates the row for
        /// a new workspace.
        /// </summary>
        public void UseWorkspace(string workspaceKey, string userName)
        {
            lock (_syncRoot)
            {
                _workspaceKey = string.IsNullOrWhiteSpace(workspaceKey) ? "default" : workspaceKey.Trim();
                LoadSessionUnsafe();
                if (string.IsNullOrWhiteSpace(_session.UserName))
                {
                    _session.UserName = userName ?? string.Empty;
                }

                SaveSessionUnsafe();
            }
        }

        /// <summary>
        /// The path is written to both the session's ProjectPath and the workflow's TmPath. Dirty
        /// is recomputed from the stored pending rows rather than left as it was.
        /// </summary>
        public void UpdateProjectPath(string projectPath)
        {
            lock (_syncRoot)
            {
                _session.ProjectPath = projectPath ?? string.Empty;
                _session.IsDirty = ListPendingUnsafe().Count > 0;
                _workflow.TmPath = projectPath ?? string.Empty;
                _workflow.UpdatedAtUtc = DateTime.UtcNow;
                SaveSessionUnsafe();
            }
        }

        /// <summary>
        /// Returns a copy, so a caller can read or change it without holding the lock and without
        /// touching the store's own object.
        /// </summary>
        public TmCleanerSessionContext GetSessionSnapshot()
        {
            lock (_syncRoot)
            {
                return CloneSession(_session);
            }
        }

        public TmCleanerWorkflowState GetWorkflowSnapshot()
        {
            lock (_syncRoot)
            {
                return CloneWorkflow(_workflow);
            }
        }

        /// <summary>
        /// A null workflow is ignored. The store keeps a copy of the argument, so later edits by
        /// the caller have no effect unless passed in again. UpdatedAtUtc is stamped here and
        /// overrides any value supplied.
        /// </summary>
        public void UpdateWorkflow(TmCleanerWorkflowState workflow)
        {
            if (workflow == null)
            {
                return;
            }

            lock (_syncRoot)
            {
                _workflow = CloneWorkflow(workflow);
                _workflow.UpdatedAtUtc = DateTime.UtcNow;
                SaveSessionUnsafe();
            }
        }

        /// <summary>
        /// Rewrites the current in-memory session and workflow to the database without changing
        /// them.
        /// </summary>
        public void Flush()
        {
            lock (_syncRoot)
            {
                SaveSessionUnsafe();
            }
        }

        /// <summary>
        /// Each pending change gets a fresh GUID key and a plain insert, so adding the same change
        /// twice stores two rows. Its CreatedAtUtc sets the row's order in pending lists; a default
        /// value is replaced by the current time.
        /// </summary>
        public void AddPending(TmCleanerPendingChange change)
        {
            if (change == null)
            {
                return;
            }

            lock (_syncRoot)
            {
                InsertRecordUnsafe("pending", Guid.NewGuid().ToString("N"), change.CreatedAtUtc, change);
                _session.IsDirty = true;
                // The count is taken from the database after the insert, so it also covers rows
                // added by earlier calls.
                _workflow.PendingCount = ListPendingUnsafe().Count;
                SaveSessionUnsafe();
            }
        }

        /// <summary>
        /// Scans pending rows oldest first and deletes only the first row whose TuId matches
        /// case-insensitively (null treated as empty) and whose action is equal. Returns false when
        /// nothing matches, leaving the session unsaved.
        /// </summary>
        public bool RemovePending(string tuId, TmCleanerPendingAction action)
        {
            lock (_syncRoot)
            {
                using (var connection = OpenConnection())
                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        "select rowid, payload from tmcleaner_records where workspace_key=@workspace and kind='pending' order by created_at_utc, rowid";
                    command.Parameters.AddWithValue("@workspace", _workspaceKey);

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var rowId = reader.GetInt64(0);
                            // Rows whose payload deserialises to null are skipped and can never be
                            // matched or removed here.
                            var change = JsonConvert.DeserializeObject<TmCleanerPendingChange>(reader.GetString(1));
                            if (change == null)
                            {
                                continue;
                            }

                            if (string.Equals(change.TuId ?? string.Empty, tuId ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                                change.Action == action)
                            {
                                // The reader is closed before the delete runs on a second
                                // connection; the method returns straight after, so the
                                // reader never continues past a deleted row.
                                reader.Close();
                                DeleteRecordByRowIdUnsafe(rowId);
                                // Dirty and PendingCount are both re-derived from what remains
                                // after the delete, so removing the last pending row clears the
                                // dirty flag.
                                _session.IsDirty = ListPendingUnsafe().Count > 0;
                                _workflow.PendingCount = ListPendingUnsafe().Count;
                                SaveSessionUnsafe();
                                return true;
                            }
                        }
                    }
                }

                return false;
            }
        }

        public IReadOnlyList<TmCleanerPendingChange> ListPending()
        {
            lock (_syncRoot)
            {
                return ListPendingUnsafe();
            }
        }

        /// <summary>
        /// Ordered oldest first, with rowid breaking ties between equal timestamps.
        /// </summary>
        public TmCleanerSessionPage<TmCleanerPendingChange> ListPendingPage(int offset, int limit)
        {
            lock (_syncRoot)
            {
                return ListPageUnsafe<TmCleanerPendingChange>("pending", offset, limit, "created_at_utc, rowid");
            }
        }

        /// <summary>
        /// Removes every pending row of the current workspace and resets dirty and count directly
        /// instead of re-reading.
        /// </summary>
        public void ClearPending()
        {
            lock (_syncRoot)
            {
                DeleteKindUnsafe("pending");
                _session.IsDirty = false;
                _workflow.PendingCount = 0;
                SaveSessionUnsafe();
            }
        }

        /// <summary>
        /// Only inserts the row; unlike pending and finding writes, it does not touch the workflow
        /// counts or save the session.
        /// </summary>
        public void AppendRevision(TmCleanerRevisionEntry entry)
        {
            if (entry == null)
            {
                return;
            }

            lock (_syncRoot)
            {
                InsertRecordUnsafe("revision", Guid.NewGuid().ToString("N"), entry.ChangedAtUtc, entry);
            }
        }

        /// <summary>
        /// Newest first by creation time.
        /// </summary>
        public IReadOnlyList<TmCleanerRevisionEntry> ListRevisions()
        {
            lock (_syncRoot)
            {
                return ListAllUnsafe<TmCleanerRevisionEntry>("revision", "created_at_utc desc");
            }
        }

        public TmCleanerSessionPage<TmCleanerRevisionEntry> ListRevisionPage(int offset, int limit)
        {
            lock (_syncRoot)
            {
                return ListPageUnsafe<TmCleanerRevisionEntry>("revision", offset, limit, "created_at_utc desc");
            }
        }

        public void UpsertFinding(TmCleanerFinding finding)
        {
            if (finding == null)
            {
                return;
            }

            UpsertFindings(new[] { finding });
        }

        /// <summary>
        /// Null inputs and null elements are dropped before the lock is taken, and an empty result
        /// returns without any write.
        /// </summary>
        public void UpsertFindings(IEnumerable<TmCleanerFinding> findings)
        {
            var items = (findings ?? Enumerable.Empty<TmCleanerFinding>()).Where(x => x != null).ToList();
            if (items.Count == 0)
            {
                return;
            }

            lock (_syncRoot)
            {
                foreach (var finding in items)
                {
                    // A blank FindingKey gets a new GUID, so such findings are always stored as
                    // new rows and are never replaced. Other keys are trimmed for the key column
                    // only; the JSON payload keeps FindingKey exactly as given.
                    var key = string.IsNullOrWhiteSpace(finding.FindingKey)
                        ? Guid.NewGuid().ToString("N")
                        : finding.FindingKey.Trim();
                    // With replace set, the unique index on findings makes an existing row with
                    // the same key be deleted and re-inserted. DateTime.UtcNow is passed as the
                    // creation time, so every upsert moves the finding to the front of the
                    // newest-first lists.
                    InsertRecordUnsafe("finding", key, DateTime.UtcNow, finding, replace: true);
                }

                // Counted from the table after all inserts, so replaced keys are not
                // double-counted.
                _workflow.FindingCount = CountKindUnsafe("finding");
                SaveSessionUnsafe();
            }
        }

        public IReadOnlyList<TmCleanerFinding> ListFindings()
        {
            lock (_syncRoot)
            {
                return ListAllUnsafe<TmCleanerFinding>("finding", "created_at_utc desc");
            }
        }

        public TmCleanerSessionPage<TmCleanerFinding> ListFindingPage(int offset, int limit)
        {
            return ListFindingPage(offset, limit, null, null);
        }

        /// <summary>
        /// Unlike ListPageUnsafe, this reads every finding, filters in memory and pages the result,
        /// so TotalCount is the filtered count. A runId matches either ReportId or SessionId,
        /// ignoring case.
        /// </summary>
        public TmCleanerSessionPage<TmCleanerFinding> ListFindingPage(
            int offset,
            int limit,
            TmCleanerFindingStatus? status = null,
            string runId = null)
        {
            lock (_syncRoot)
            {
                var items = ListAllUnsafe<TmCleanerFinding>("finding", "created_at_utc desc")
                    .Where(x => x != null);

                if (status.HasValue)
                {
                    items = items.Where(x => x.Status == status.Value);
                }

                if (!string.IsNullOrWhiteSpace(runId))
                {
                    items = items.Where(x =>
                        string.Equals(x.ReportId ?? string.Empty, runId, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(x.SessionId ?? string.Empty, runId, StringComparison.OrdinalIgnoreCase));
                }

                var list = items.ToList();
                var normalizedOffset = Math.Max(0, offset);
                // Same normalisation as ListPageUnsafe: offset -5 with limit 0 gives offset 0 and
                // limit 100; limit 50000 is cut to 10000.
                var normalizedLimit = limit <= 0 ? 100 : Math.Min(limit, MaxPageSize);
                return new TmCleanerSessionPage<TmCleanerFinding>
                {
                    Offset = normalizedOffset,
                    Limit = normalizedLimit,
                    TotalCount = list.Count,
                    Items = list.Skip(normalizedOffset).Take(normalizedLimit).ToList()
                };
            }
        }

        /// <summary>
        /// Keys are trimmed and compared ignoring case; blank or null keys are dropped, and an
        /// empty set returns an empty array without touching the database.
        /// </summary>
        public IReadOnlyList<TmCleanerFinding> ListFindingsByKeys(IEnumerable<string> findingKeys)
        {
            var keys = new HashSet<string>(
                (findingKeys ?? Enumerable.Empty<string>())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim()),
                StringComparer.OrdinalIgnoreCase);

            if (keys.Count == 0)
            {
                return new TmCleanerFinding[0];
            }

            lock (_syncRoot)
            {
                return ListAllUnsafe<TmCleanerFinding>("finding", "created_at_utc desc")
                    .Where(x => x != null && keys.Contains(x.FindingKey ?? string.Empty))
                    .ToArray();
            }
        }

        /// <summary>
        /// TuId must match ignoring case, with null treated as empty, so passing null finds
        /// findings that have no TuId. The optional GUID and status filters narrow the result
        /// further.
        /// </summary>
        public IReadOnlyList<TmCleanerFinding> ListFindingsByTu(
            string tuId,
            string tuGuid = null,
            TmCleanerFindingStatus? status = null)
        {
            lock (_syncRoot)
            {
                var items = ListAllUnsafe<TmCleanerFinding>("finding", "created_at_utc desc")
                    .Where(x => x != null)
                    .Where(x => string.Equals(x.TuId ?? string.Empty, tuId ?? string.Empty, StringComparison.OrdinalIgnoreCase));

                if (!string.IsNullOrWhiteSpace(tuGuid))
                {
                    items = items.Where(x =>
                        string.Equals(x.TuGuid ?? string.Empty, tuGuid.Trim(), StringComparison.OrdinalIgnoreCase));
                }

                if (status.HasValue)
                {
                    items = items.Where(x => x.Status == status.Value);
                }

                return items.ToArray();
            }
        }

        /// <summary>
        /// Each finding's run is its ReportId, or its SessionId when ReportId is blank. Blank
        /// results are dropped and duplicates removed ignoring case, keeping the newest finding's
        /// spelling first.
        /// </summary>
        public IReadOnlyList<string> ListFindingRunIds()
        {
            lock (_syncRoot)
            {
                return ListAllUnsafe<TmCleanerFinding>("finding", "created_at_utc desc")
                    .Where(x => x != null)
                    .Select(x => string.IsNullOrWhiteSpace(x.ReportId) ? x.SessionId ?? string.Empty : x.ReportId)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
        }

        public void ClearFindings()
        {
            lock (_syncRoot)
            {
                DeleteKindUnsafe("finding");
                _workflow.FindingCount = 0;
                SaveSessionUnsafe();
            }
        }

        /// <summary>
        /// A missing or blank path, or a file that deserialises to null, does nothing. Items are
        /// replayed through the public methods, whose nested locks are allowed because a C# lock
        /// can be re-entered by the thread that holds it. Each pending item saves the session
        /// separately.
        /// </summary>
        public void ImportLegacyJsonWorkspace(string jsonPath)
        {
            if (string.IsNullOrWhiteSpace(jsonPath) || !File.Exists(jsonPath))
            {
                return;
            }

            var backupPath = jsonPath + ".bak";
            var legacy = JsonConvert.DeserializeObject<LegacyWorkspaceState>(File.ReadAllText(jsonPath, Encoding.UTF8));
            if (legacy == null)
            {
                return;
            }

            lock (_syncRoot)
            {
                foreach (var finding in legacy.Findings ?? new List<TmCleanerFinding>())
                {
                    UpsertFinding(finding);
                }

                foreach (var pending in legacy.Pending ?? new List<TmCleanerPendingChange>())
                {
                    AddPending(pending);
                }

                foreach (var revision in legacy.Revisions ?? new List<TmCleanerRevisionEntry>())
                {
                    AppendRevision(revision);
                }
            }

            // The JSON file is copied to a .bak file only after the import has finished and only
            // if no backup exists yet; the source file itself is left in place.
            if (!File.Exists(backupPath))
            {
                File.Copy(jsonPath, backupPath, overwrite: false);
            }
        }

        /// <summary>
        /// Creates the parent folder first because SQLite will not create missing directories. All
        /// statements use "if not exists", so running this on every construction is harmless for an
        /// existing file.
        /// </summary>
        private void InitializeDatabase()
        {
            var directory = Path.GetDirectoryName(_databasePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    "create table if not exists tmcleaner_records (" +
                    "workspace_key text not null, kind text not null, item_key text not null, payload text not null, created_at_utc text not null, updated_at_utc text not null);" +
                    "create index if not exists ix_tmcleaner_records_kind on tmcleaner_records(workspace_key, kind, updated_at_utc);" +
                    "create unique index if not exists ux_tmcleaner_finding on tmcleaner_records(workspace_key, kind, item_key) where kind='finding';" +
                    "create table if not exists tmcleaner_session (" +
                    "workspace_key text primary key, payload text not null, workflow_payload text not null, updated_at_utc text not null);";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Each call returns a new open connection that the caller must dispose; nothing is pooled
        /// or shared by this class.
        /// </summary>
        private SQLiteConnection OpenConnection()
        {
            var connection = new SQLiteConnection("Data Source=" + _databasePath + ";Version=3;");
            connection.Open();
            return connection;
        }

        /// <summary>
        /// A workspace with no stored row starts from fresh objects. A payload that deserialises to
        /// null also falls back to a fresh object instead of leaving a null field.
        /// </summary>
        private void LoadSessionUnsafe()
        {
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "select payload, workflow_payload from tmcleaner_session where workspace_key=@workspace";
                command.Parameters.AddWithValue("@workspace", _workspaceKey);
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        _session = new TmCleanerSessionContext();
                        _workflow = new TmCleanerWorkflowState();
                        return;
                    }

                    _session = JsonConvert.DeserializeObject<TmCleanerSessionContext>(reader.GetString(0)) ?? new TmCleanerSessionContext();
                    _workflow = JsonConvert.DeserializeObject<TmCleanerWorkflowState>(reader.GetString(1)) ?? new TmCleanerWorkflowState();
                }
            }
        }

        /// <summary>
        /// Insert-or-replace on the workspace primary key keeps one session row per workspace.
        /// Copies are serialised so nulls become empty strings, as CloneSession and CloneWorkflow
        /// produce.
        /// </summary>
        private void SaveSessionUnsafe()
        {
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    "insert or replace into tmcleaner_session(workspace_key, payload, workflow_payload, updated_at_utc) " +
                    "values(@workspace, @payload, @workflow, @updated)";
                command.Parameters.AddWithValue("@workspace", _workspaceKey);
                command.Parameters.AddWithValue("@payload", JsonConvert.SerializeObject(CloneSession(_session)));
                command.Parameters.AddWithValue("@workflow", JsonConvert.SerializeObject(CloneWorkflow(_workflow)));
                command.Parameters.AddWithValue("@updated", FormatUtc(DateTime.UtcNow));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Plain insert by default; replace is used only for findings, where the unique index
        /// supplies the conflict. A null key is replaced by a GUID. A default creation time becomes
        /// the current time. updated_at_utc is always set to now.
        /// </summary>
        private void InsertRecordUnsafe<T>(string kind, string itemKey, DateTime createdAtUtc, T payload, bool replace = false)
        {
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    (replace ? "insert or replace" : "insert") +
                    " into tmcleaner_records(workspace_key, kind, item_key, payload, created_at_utc, updated_at_utc) " +
                    "values(@workspace, @kind, @key, @payload, @created, @updated)";
                command.Parameters.AddWithValue("@workspace", _workspaceKey);
                command.Parameters.AddWithValue("@kind", kind ?? string.Empty);
                command.Parameters.AddWithValue("@key", itemKey ?? Guid.NewGuid().ToString("N"));
                command.Parameters.AddWithValue("@payload", JsonConvert.SerializeObject(payload));
                command.Parameters.AddWithValue("@created", FormatUtc(createdAtUtc == default(DateTime) ? DateTime.UtcNow : createdAtUtc.ToUniversalTime()));
                command.Parameters.AddWithValue("@updated", FormatUtc(DateTime.UtcNow));
                command.ExecuteNonQuery();
            }
        }

        private List<TmCleanerPendingChange> ListPendingUnsafe()
        {
            return ListAllUnsafe<TmCleanerPendingChange>("pending", "created_at_utc, rowid");
        }

        /// <summary>
        /// Reads a whole kind in pages of MaxPageSize. With 25000 rows, offsets 0, 10000 and 20000
        /// are read, then 30000 &gt;= 25000 stops the loop. The offset moves by the page limit
        /// rather than by the number of items, because null payloads are dropped and would
        /// otherwise shift later pages.
        /// </summary>
        private List<T> ListAllUnsafe<T>(string kind, string orderBy)
        {
            var items = new List<T>();
            var offset = 0;

            while (true)
            {
                var page = ListPageUnsafe<T>(kind, offset, MaxPageSize, orderBy);
                if (page == null || page.Items == null || page.Items.Count == 0)
                {
                    break;
                }

                items.AddRange(page.Items);
                offset += page.Limit > 0 ? page.Limit : page.Items.Count;
                if (offset >= page.TotalCount)
                {
                    break;
                }
            }

            return items;
        }

        /// <summary>
        /// TotalCount comes from a separate count query and includes rows whose payload later
        /// deserialises to null. orderBy is placed into the SQL text as given, so callers pass
        /// fixed column lists.
        /// </summary>
        private TmCleanerSessionPage<T> ListPageUnsafe<T>(
            string kind,
            int offset,
            int limit,
            string orderBy = "created_at_utc, rowid")
        {
            var normalizedOffset = Math.Max(0, offset);
            var normalizedLimit = limit <= 0 ? 100 : Math.Min(limit, MaxPageSize);
            var page = new TmCleanerSessionPage<T>
            {
                Offset = normalizedOffset,
                Limit = normalizedLimit,
                TotalCount = CountKindUnsafe(kind)
            };

            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    "select payload from tmcleaner_records where workspace_key=@workspace and kind=@kind order by " +
                    orderBy + " limit @limit offset @offset";
                command.Parameters.AddWithValue("@workspace", _workspaceKey);
                command.Parameters.AddWithValue("@kind", kind ?? string.Empty);
                command.Parameters.AddWithValue("@limit", normalizedLimit);
                command.Parameters.AddWithValue("@offset", normalizedOffset);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var value = JsonConvert.DeserializeObject<T>(reader.GetString(0));
                        if (value != null)
                        {
                            page.Items.Add(value);
                        }
                    }
                }
            }

            return page;
        }

        private int CountKindUnsafe(string kind)
        {
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "select count(*) from tmcleaner_records where workspace_key=@workspace and kind=@kind";
                command.Parameters.AddWithValue("@workspace", _workspaceKey);
                command.Parameters.AddWithValue("@kind", kind ?? string.Empty);
                return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        private void DeleteKindUnsafe(string kind)
        {
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "delete from tmcleaner_records where workspace_key=@workspace and kind=@kind";
                command.Parameters.AddWithValue("@workspace", _workspaceKey);
                command.Parameters.AddWithValue("@kind", kind ?? string.Empty);
                command.ExecuteNonQuery();
            }
        }

        private void DeleteRecordByRowIdUnsafe(long rowid)
        {
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "delete from tmcleaner_records where rowid=@rowid";
                command.Parameters.AddWithValue("@rowid", rowid);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The round-trip "o" format of a UTC value has a fixed width and ends in Z, so sorting
        /// these stored strings as text matches time order.
        /// </summary>
        private static string FormatUtc(DateTime value)
        {
            return value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Copies the session, turning null strings into empty ones; a null source gives a fresh
        /// context.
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
        /// Copies every workflow field that the store keeps, turning null strings into empty ones;
        /// a field not listed here is neither snapshotted nor saved.
        /// </summary>
        private static TmCleanerWorkflowState CloneWorkflow(TmCleanerWorkflowState source)
        {
            if (source == null)
            {
                return new TmCleanerWorkflowState();
            }

            return new TmCleanerWorkflowState
            {
                SessionId = source.SessionId ?? string.Empty,
                TmPath = source.TmPath ?? string.Empty,
                TmDisplayName = source.TmDisplayName ?? string.Empty,
                CurrentStep = source.CurrentStep,
                ScanScope = source.ScanScope,
                ScanMode = source.ScanMode,
                ScannedTuCount = source.ScannedTuCount,
                FindingCount = source.FindingCount,
                PendingCount = source.PendingCount,
                LastReportPath = source.LastReportPath ?? string.Empty,
                UpdatedAtUtc = source.UpdatedAtUtc
            };
        }

        /// <summary>
        /// Shape of the JSON workspace file read by ImportLegacyJsonWorkspace; any list missing
        /// from the file is treated as empty there.
        /// </summary>
        private sealed class LegacyWorkspaceState
        {
            public List<TmCleanerPendingChange> Pending { get; set; }
            public List<TmCleanerRevisionEntry> Revisions { get; set; }
            public List<TmCleanerFinding> Findings { get; set; }
        }
    }
}
