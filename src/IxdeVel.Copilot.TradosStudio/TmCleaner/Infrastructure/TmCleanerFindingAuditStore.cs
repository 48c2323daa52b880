/*
 * Keeps TM cleaner findings in a local SQLite file, one row per workspace key and finding key.
 * Each row holds the whole finding as JSON in payload_json, next to indexed columns that are used
 * only to filter and order rows. UpsertFindings clones and normalizes each finding, fills in a
 * missing creation time and finding key, and replaces existing rows inside one transaction. The
 * read methods select payload_json, deserialize it and drop rows that fail to parse. Every public
 * database method runs EnsureDatabase once per instance, then opens a fresh connection under the
 * shared _syncRoot lock; a second table records state files already imported per workspace.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    /// <summary>
    /// One instance owns one database path and its own lock, so two instances on the same file do
    /// not serialize against each other.
    /// </summary>
    internal sealed class TmCleanerFindingAuditStore
    {
        /// <summary>
        /// Upper bound on the page size in ListFindingPage; ListFindings also asks for pages of
        /// exactly this size.
        /// </summary>
        private const int MaxPageSize = 10000;

        private readonly string _databasePath;
        /// <summary>
        /// Guards schema creation and every connection this instance opens, so only one query or
        /// write runs at a time per instance.
        /// </summary>
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Becomes true only after the schema statements succeed, so a failed attempt is tried
        /// again on the next call.
        /// </summary>
        private bool _initialized;

        internal TmCleanerFindingAuditStore()
            : this(ResolveDefaultDatabasePath())
        {
        }

        internal TmCleanerFindingAuditStore(string databasePath)
        {
            // A null, empty or whitespace path falls back to the default storage location; any
            // other path is trimmed.
            _databasePath = string.IsNullOrWhiteSpace(databasePath) ? ResolveDefaultDatabasePath() : databasePath.Trim();
        }

        internal void UpsertFindings(string workspaceKey, IEnumerable<TmCleanerFinding> findings)
        {
            // Null entries are dropped, and each remaining finding is copied through a JSON round
            // trip, so the normalization below never changes the caller's objects.
            List<TmCleanerFinding> items = findings == null
                ? new List<TmCleanerFinding>()
                : findings.Where(x => x != null).Select(CloneFindingForStore).ToList();

            // Returning before EnsureDatabase means an empty input never creates the database
            // file.
            if (items.Count == 0)
            {
                return;
            }

            EnsureDatabase();
            lock (_syncRoot)
            {
                // All rows share one transaction: if any command throws, the uncommitted
                // transaction is disposed and nothing from this batch is kept.
                using (SQLiteConnection connection = OpenConnection())
                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    foreach (TmCleanerFinding finding in items)
                    {
                        // This must run before binding, because FindingKey is half of the primary
                        // key and the payload JSON serialized in BindFindingParameters should
                        // carry the filled-in key and time.
                        NormalizeFindingIdentity(finding);
                        using (SQLiteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            // "insert or replace" deletes any row with the same (workspace_key,
                            // finding_key) and inserts a new one, so upserting the same finding
                            // twice leaves one row holding the latest values.
                            command.CommandText =
                                "insert or replace into tmcleaner_findings(" +
                                "workspace_key, run_id, tm_path, tm_path_hash, tu_id, tu_guid, finding_key, status, created_at_utc, " +
                                "source_hash, target_hash, rule_id, severity, reason, suggestion, payload_json, updated_at_utc) values(" +
                                "@workspace_key, @run_id, @tm_path, @tm_path_hash, @tu_id, @tu_guid, @finding_key, @status, @created_at_utc, " +
                                "@source_hash, @target_hash, @rule_id, @severity, @reason, @suggestion, @payload_json, @updated_at_utc);";
                            BindFindingParameters(command, workspaceKey, finding);
                            command.ExecuteNonQuery();
                        }
                    }

                    transaction.Commit();
                }
            }
        }

        internal TmCleanerSessionPage<TmCleanerFinding> ListFindingPage(
            string workspaceKey,
            int offset,
            int limit,
            TmCleanerFindingStatus? status,
            string runId)
        {
            EnsureDatabase();
            // Paging inputs are clamped: offset -5 becomes 0, limit 0 becomes 100, and limit 50000
            // becomes 10000.
            int safeOffset = Math.Max(0, offset);
            int safeLimit = limit <= 0 ? 100 : Math.Min(limit, MaxPageSize);
            TmCleanerSessionPage<TmCleanerFinding> page = new TmCleanerSessionPage<TmCleanerFinding>
            {
                Offset = safeOffset,
                Limit = safeLimit
            };

            lock (_syncRoot)
            {
                using (SQLiteConnection connection = OpenConnection())
                {
                    // TotalCount uses the same filters but ignores paging. It counts rows, so it
                    // can exceed the number of findings that parse.
                    page.TotalCount = CountFindings(connection, workspaceKey, status, runId);
                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        command.CommandText =
                            "select payload_json from tmcleaner_findings " +
                            BuildWhereClause(status, runId) +
                            " order by created_at_utc desc, rowid desc limit @limit offset @offset;";
                        BindQueryParameters(command, workspaceKey, status, runId);
                        command.Parameters.AddWithValue("@limit", safeLimit);
                        command.Parameters.AddWithValue("@offset", safeOffset);
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Column 0 is payload_json. Rows that do not parse are skipped, so
                                // a page can hold fewer items than the limit even when more rows
                                // follow.
                                TmCleanerFinding parsed = DeserializeFinding(ReadString(reader, 0));
                                if (parsed != null)
                                {
                                    page.Items.Add(parsed);
                                }
                            }
                        }
                    }
                }
            }

            return page;
        }

        internal IReadOnlyList<TmCleanerFinding> ListFindings(string workspaceKey)
        {
            List<TmCleanerFinding> items = new List<TmCleanerFinding>();
            int offset = 0;
            while (true)
            {
                // No status or run filter is applied, so every finding in the workspace is
                // returned.
                TmCleanerSessionPage<TmCleanerFinding> page = ListFindingPage(workspaceKey, offset, MaxPageSize, null, null);
                if (page == null || page.Items == null || page.Items.Count == 0)
                {
                    break;
                }

                items.AddRange(page.Items);
                // The offset moves by the page limit, not by the parsed count, so skipped rows are
                // not read again. With 25000 rows the offsets are 0, 10000 and 20000, then 30000
                // ends the loop.
                offset += page.Limit > 0 ? page.Limit : page.Items.Count;
                if (offset >= page.TotalCount)
                {
                    break;
                }
            }

            return items;
        }

        internal IReadOnlyList<TmCleanerFinding> ListFindingsByKeys(string workspaceKey, IEnumerable<string> findingKeys)
        {
            EnsureDatabase();
            // Blank keys are dropped and the rest are trimmed. Keys that differ only in letter
            // case collapse to the first spelling seen.
            List<string> keys = (findingKeys ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (keys.Count == 0)
            {
                return new List<TmCleanerFinding>();
            }

            List<TmCleanerFinding> items = new List<TmCleanerFinding>();
            lock (_syncRoot)
            {
                using (SQLiteConnection connection = OpenConnection())
                {
                    // Batches of 250 keep the number of host parameters per statement bounded. For
                    // example, 600 keys run as batches of 250, 250 and 100.
                    const int batchSize = 250;
                    for (int start = 0; start < keys.Count; start += batchSize)
                    {
                        List<string> batch = keys.Skip(start).Take(batchSize).ToList();
                        using (SQLiteCommand command = connection.CreateCommand())
                        {
                            List<string> placeholders = new List<string>();
                            for (int index = 0; index < batch.Count; index++)
                            {
                                // Each batch builds a new command, so the names restart at @key0
                                // every time.
                                string parameterName = "@key" + index.ToString(CultureInfo.InvariantCulture);
                                placeholders.Add(parameterName);
                                command.Parameters.AddWithValue(parameterName, batch[index]);
                            }

                            command.CommandText =
                                "select payload_json from tmcleaner_findings where workspace_key=@workspace and finding_key in (" +
                                string.Join(",", placeholders) +
                                ");";
                            // Results from all batches are simply appended, with no ordering
                            // across or within batches.
                            command.Parameters.AddWithValue("@workspace", NormalizeWorkspaceKey(workspaceKey));
                            using (SQLiteDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    TmCleanerFinding parsed = DeserializeFinding(ReadString(reader, 0));
                                    if (parsed != null)
                                    {
                                        items.Add(parsed);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return items;
        }

        internal IReadOnlyList<TmCleanerFinding> ListFindingsByTu(
            string workspaceKey,
            string tuId,
            string tuGuid,
            TmCleanerFindingStatus? status)
        {
            EnsureDatabase();
            // At least one of tuId or tuGuid is required; without either, the result is empty and
            // no query runs.
            if (string.IsNullOrWhiteSpace(tuId) && string.IsNullOrWhiteSpace(tuGuid))
            {
                return new List<TmCleanerFinding>();
            }

            List<TmCleanerFinding> items = new List<TmCleanerFinding>();
            lock (_syncRoot)
            {
                using (SQLiteConnection connection = OpenConnection())
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    // tu_id, tu_guid and status narrow the match only when given. Matching
                    // findings in the workspace are returned newest first.
                    command.CommandText =
                        "select payload_json from tmcleaner_findings where workspace_key=@workspace" +
                        (string.IsNullOrWhiteSpace(tuId) ? string.Empty : " and tu_id=@tu_id") +
                        (string.IsNullOrWhiteSpace(tuGuid) ? string.Empty : " and tu_guid=@tu_guid") +
                        (status.HasValue ? " and status=@status" : string.Empty) +
                        " order by created_at_utc desc, rowid desc;";
                    command.Parameters.AddWithValue("@workspace", NormalizeWorkspaceKey(workspaceKey));
                    if (!string.IsNullOrWhiteSpace(tuId))
                    {
                        // tuId is bound as passed, while tuGuid below is trimmed, so the stored
                        // tu_id must match exactly.
                        command.Parameters.AddWithValue("@tu_id", tuId ?? string.Empty);
                    }
                    if (!string.IsNullOrWhiteSpace(tuGuid))
                    {
                        command.Parameters.AddWithValue("@tu_guid", tuGuid.Trim());
                    }

                    if (status.HasValue)
                    {
                        // Statuses are stored as the enum name from ToString, so the filter
                        // compares names, not numbers.
                        command.Parameters.AddWithValue("@status", status.Value.ToString());
                    }

                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            TmCleanerFinding parsed = DeserializeFinding(ReadString(reader, 0));
                            if (parsed != null)
                            {
                                items.Add(parsed);
                            }
                        }
                    }
                }
            }

            return items;
        }

        internal IReadOnlyList<string> ListRunIds(string workspaceKey)
        {
            EnsureDatabase();
            List<string> runIds = new List<string>();
            lock (_syncRoot)
            {
                using (SQLiteConnection connection = OpenConnection())
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    // Each run id appears once, and runs are ordered by their newest finding
                    // first. Findings stored without a ReportId or SessionId have an empty run_id
                    // and are excluded.
                    command.CommandText =
                        "select distinct run_id from tmcleaner_findings where workspace_key=@workspace_key and run_id<>'' group by run_id order by max(created_at_utc) desc;";
                    command.Parameters.AddWithValue("@workspace_key", NormalizeWorkspaceKey(workspaceKey));
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string runId = ReadString(reader, 0);
                            if (!string.IsNullOrWhiteSpace(runId))
                            {
                                runIds.Add(runId);
                            }
                        }
                    }
                }
            }

            return runIds;
        }

        /// <summary>
        /// Only findings are deleted. Import markers in tmcleaner_finding_imports stay, so
        /// WasLegacyWorkspaceImported keeps returning true afterwards.
        /// </summary>
        internal void ClearFindings(string workspaceKey)
        {
            EnsureDatabase();
            lock (_syncRoot)
            {
                using (SQLiteConnection connection = OpenConnection())
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "delete from tmcleaner_findings where workspace_key=@workspace_key;";
                    command.Parameters.AddWithValue("@workspace_key", NormalizeWorkspaceKey(workspaceKey));
                    command.ExecuteNonQuery();
                }
            }
        }

        internal bool WasLegacyWorkspaceImported(string workspaceKey, string stateFilePath)
        {
            // A blank path counts as already imported, and MarkLegacyWorkspaceImported writes
            // nothing in that case.
            if (string.IsNullOrWhiteSpace(stateFilePath))
            {
                return true;
            }

            EnsureDatabase();
            lock (_syncRoot)
            {
                using (SQLiteConnection connection = OpenConnection())
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText =
                        "select count(*) from tmcleaner_finding_imports where workspace_key=@workspace_key and import_key=@import_key;";
                    command.Parameters.AddWithValue("@workspace_key", NormalizeWorkspaceKey(workspaceKey));
                    // The key comes from the file's current full path, size and write time.
                    // Rewriting the file gives a new key, so it reads as not imported.
                    command.Parameters.AddWithValue("@import_key", BuildLegacyImportKey(stateFilePath));
                    return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
                }
            }
        }

        internal void MarkLegacyWorkspaceImported(string workspaceKey, string stateFilePath)
        {
            if (string.IsNullOrWhiteSpace(stateFilePath))
            {
                return;
            }

            EnsureDatabase();
            lock (_syncRoot)
            {
                using (SQLiteConnection connection = OpenConnection())
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    // Marking the same file again replaces the row, which refreshes source_path
                    // and imported_at_utc.
                    command.CommandText =
                        "insert or replace into tmcleaner_finding_imports(workspace_key, import_key, source_path, imported_at_utc) values(@workspace_key, @import_key, @source_path, @imported_at_utc);";
                    command.Parameters.AddWithValue("@workspace_key", NormalizeWorkspaceKey(workspaceKey));
                    command.Parameters.AddWithValue("@import_key", BuildLegacyImportKey(stateFilePath));
                    command.Parameters.AddWithValue("@source_path", stateFilePath ?? string.Empty);
                    command.Parameters.AddWithValue("@imported_at_utc", FormatUtc(DateTime.UtcNow));
                    command.ExecuteNonQuery();
                }
            }
        }

        private void EnsureDatabase()
        {
            if (_initialized)
            {
                return;
            }

            lock (_syncRoot)
            {
                if (_initialized)
                {
                    return;
                }

                // GetDirectoryName gives an empty or null result for a bare file name; then no
                // directory is created and the path resolves against the working directory.
                string directory = Path.GetDirectoryName(_databasePath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                using (SQLiteConnection connection = OpenConnection())
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    // Both tables and all indexes use "if not exists", so this batch can run
                    // against an existing database. The primary key (workspace_key, finding_key)
                    // is what the upsert replaces on.
                    command.CommandText =
                        "create table if not exists tmcleaner_findings (" +
                        "workspace_key text not null, " +
                        "run_id text not null, " +
                        "tm_path text not null, " +
                        "tm_path_hash text not null, " +
                        "tu_id text not null, " +
                        "tu_guid text not null, " +
                        "finding_key text not null, " +
                        "status text not null, " +
                        "created_at_utc text not null, " +
                        "source_hash text not null, " +
                        "target_hash text not null, " +
                        "rule_id text not null, " +
                        "severity text not null, " +
                        "reason text not null, " +
                        "suggestion text not null, " +
                        "payload_json text not null, " +
                        "updated_at_utc text not null, " +
                        "primary key(workspace_key, finding_key));" +
                        "create index if not exists ix_tmcleaner_findings_workspace_status on tmcleaner_findings(workspace_key, status, created_at_utc);" +
                        "create index if not exists ix_tmcleaner_findings_workspace_run on tmcleaner_findings(workspace_key, run_id, created_at_utc);" +
                        "create index if not exists ix_tmcleaner_findings_tu on tmcleaner_findings(workspace_key, tu_id, tu_guid);" +
                        "create table if not exists tmcleaner_finding_imports (" +
                        "workspace_key text not null, " +
                        "import_key text not null, " +
                        "source_path text not null, " +
                        "imported_at_utc text not null, " +
                        "primary key(workspace_key, import_key));";
                    command.ExecuteNonQuery();
                }

                // The flag is set inside the lock after success. Later calls return at the
                // unlocked check without touching the database.
                _initialized = true;
            }
        }

        private SQLiteConnection OpenConnection()
        {
            // Every operation opens and disposes its own connection; the path is placed directly
            // in the connection string.
            SQLiteConnection connection = new SQLiteConnection("Data Source=" + _databasePath + ";Version=3;");
            connection.Open();
            return connection;
        }

        private static void BindFindingParameters(SQLiteCommand command, string workspaceKey, TmCleanerFinding finding)
        {
            // Source and target go into the row only as SHA-256 hashes; their full text lives in
            // payload_json. tm_path and tm_path_hash are filled from the normalized workspace key.
            string normalizedWorkspaceKey = NormalizeWorkspaceKey(workspaceKey);
            command.Parameters.AddWithValue("@workspace_key", NormalizeWorkspaceKey(workspaceKey));
            command.Parameters.AddWithValue("@run_id", ResolveRunId(finding));
            command.Parameters.AddWithValue("@tm_path", normalizedWorkspaceKey);
            command.Parameters.AddWithValue("@tm_path_hash", ComputeSha256Hex(normalizedWorkspaceKey));
            command.Parameters.AddWithValue("@tu_id", finding.TuId ?? string.Empty);
            command.Parameters.AddWithValue("@tu_guid", finding.TuGuid ?? string.Empty);
            command.Parameters.AddWithValue("@finding_key", finding.FindingKey ?? string.Empty);
            command.Parameters.AddWithValue("@status", finding.Status.ToString());
            // A default creation time becomes the current time, and any other is converted to UTC
            // before formatting.
            command.Parameters.AddWithValue("@created_at_utc", FormatUtc(NormalizeCreatedAt(finding.CreatedAtUtc)));
            command.Parameters.AddWithValue("@source_hash", ComputeSha256Hex(finding.Source ?? string.Empty));
            command.Parameters.AddWithValue("@target_hash", ComputeSha256Hex(finding.Target ?? string.Empty));
            command.Parameters.AddWithValue("@rule_id", finding.RuleId ?? string.Empty);
            command.Parameters.AddWithValue("@severity", finding.Severity.ToString());
            command.Parameters.AddWithValue("@reason", finding.Reason ?? string.Empty);
            command.Parameters.AddWithValue("@suggestion", finding.Suggestion ?? string.Empty);
            // Serialized after NormalizeFindingIdentity, so the stored JSON includes the filled-in
            // FindingKey and CreatedAtUtc.
            command.Parameters.AddWithValue("@payload_json", JsonConvert.SerializeObject(finding));
            command.Parameters.AddWithValue("@updated_at_utc", FormatUtc(DateTime.UtcNow));
        }

        private static void BindQueryParameters(
            SQLiteCommand command,
            string workspaceKey,
            TmCleanerFindingStatus? status,
            string runId)
        {
            // This adds exactly the parameters BuildWhereClause refers to, because both test
            // status.HasValue and a non-blank runId in the same way.
            command.Parameters.AddWithValue("@workspace_key", NormalizeWorkspaceKey(workspaceKey));
            if (status.HasValue)
            {
                command.Parameters.AddWithValue("@status", status.Value.ToString());
            }

            if (!string.IsNullOrWhiteSpace(runId))
            {
                command.Parameters.AddWithValue("@run_id", runId.Trim());
            }
        }

        private static string BuildWhereClause(TmCleanerFindingStatus? status, string runId)
        {
            string clause = "where workspace_key=@workspace_key";
            if (status.HasValue)
            {
                clause += " and status=@status";
            }

            if (!string.IsNullOrWhiteSpace(runId))
            {
                clause += " and run_id=@run_id";
            }

            return clause;
        }

        private static int CountFindings(SQLiteConnection connection, string workspaceKey, TmCleanerFindingStatus? status, string runId)
        {
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = "select count(*) from tmcleaner_findings " + BuildWhereClause(status, runId) + ";";
                BindQueryParameters(command, workspaceKey, status, runId);
                return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        private static TmCleanerFinding CloneFindingForStore(TmCleanerFinding source)
        {
            // The JSON round trip copies only what serializes, so the clone carries the same
            // serialized values but shares no references with the source.
            TmCleanerFinding clone = source == null
                ? new TmCleanerFinding()
                : JsonConvert.DeserializeObject<TmCleanerFinding>(JsonConvert.SerializeObject(source));
            // Category and issue signature are computed again on every write, replacing whatever
            // values the finding arrived with.
            NormalizeFindingCategory(clone);
            NormalizeFindingIssueSignature(clone);
            return clone ?? new TmCleanerFinding();
        }

        private static void NormalizeFindingIdentity(TmCleanerFinding finding)
        {
            // DateTime's default value counts as missing and is replaced by the current UTC time.
            if (finding.CreatedAtUtc == default(DateTime))
            {
                finding.CreatedAtUtc = DateTime.UtcNow;
            }

            if (string.IsNullOrWhiteSpace(finding.FindingKey))
            {
                // The derived key is "Finding|" + TuId + "|" + a SHA-256 hex digest of rule,
                // reason, source and target joined by "|". For TuId "42" that is "Finding|42|"
                // plus 64 hex characters, so findings equal in all five fields share one row.
                finding.FindingKey = "Finding|" + (finding.TuId ?? string.Empty) + "|" +
                                     ComputeSha256Hex((finding.RuleId ?? string.Empty) + "|" + (finding.Reason ?? string.Empty) + "|" + (finding.Source ?? string.Empty) + "|" + (finding.Target ?? string.Empty));
            }
        }

        private static void NormalizeFindingCategory(TmCleanerFinding finding)
        {
            if (finding == null)
            {
                return;
            }

            // Uses category, rule id and origin; it runs on both write and read, so findings
            // stored earlier are normalized again when loaded.
            finding.Category = TmCleanerFindingCategoryNormalizer.Normalize(finding.Category, finding.RuleId, finding.Origin);
        }

        private static void NormalizeFindingIssueSignature(TmCleanerFinding finding)
        {
            if (finding == null)
            {
                return;
            }

            // The signature, cluster label and evidence key are all overwritten, and null parts
            // become empty strings.
            TmCleanerIssueSignature signature = TmCleanerIssueSignatureService.Build(finding);
            finding.IssueSignature = signature.Signature ?? string.Empty;
            finding.IssueClusterLabel = signature.Label ?? string.Empty;
            finding.EvidenceKey = signature.EvidenceKey ?? string.Empty;
        }

        private static TmCleanerFinding DeserializeFinding(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                // JSON "null" deserializes to null; NormalizeFindingCategory returns early for it,
                // and the caller skips it.
                TmCleanerFinding finding = JsonConvert.DeserializeObject<TmCleanerFinding>(json);
                NormalizeFindingCategory(finding);
                return finding;
            }
            catch
            {
                return null;
            }
        }

        private static string ResolveRunId(TmCleanerFinding finding)
        {
            if (finding == null)
            {
                return string.Empty;
            }

            // ReportId takes precedence over SessionId; if both are blank the run id is empty.
            if (!string.IsNullOrWhiteSpace(finding.ReportId))
            {
                return finding.ReportId.Trim();
            }

            if (!string.IsNullOrWhiteSpace(finding.SessionId))
            {
                return finding.SessionId.Trim();
            }

            return string.Empty;
        }

        private static DateTime NormalizeCreatedAt(DateTime value)
        {
            // ToUniversalTime treats a value of Unspecified kind as local time when converting.
            return value == default(DateTime) ? DateTime.UtcNow : value.ToUniversalTime();
        }

        private static string FormatUtc(DateTime value)
        {
            // The round-trip "o" format of a UTC value has seven fractional digits and a trailing
            // Z, so these strings sort in time order.
            return value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        }

        private static string ReadString(SQLiteDataReader reader, int ordinal)
        {
            // NULL columns read as empty strings, which the callers treat as missing.
            return reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal);
        }

        private static string NormalizeWorkspaceKey(string value)
        {
            // Null, empty and whitespace keys all map to one workspace named "default"; other keys
            // are trimmed.
            return string.IsNullOrWhiteSpace(value) ? "default" : value.Trim();
        }

        private static string BuildLegacyImportKey(string stateFilePath)
        {
            // If the file is missing or FileInfo throws, the raw path string is hashed instead of
            // path, size and write time.
            string filePath = stateFilePath ?? string.Empty;
            try
            {
                FileInfo file = new FileInfo(stateFilePath);
                if (file.Exists)
                {
                    filePath = file.FullName + "|" + file.Length.ToString(CultureInfo.InvariantCulture) + "|" +
                               file.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
                }
            }
            catch
            {
            }

            return ComputeSha256Hex(filePath);
        }

        private static string ComputeSha256Hex(string value)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Hashes the UTF-8 bytes and writes each byte as two lowercase hex digits, giving
                // 64 characters.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                {
                    builder.Append(hash[i].ToString("x2"));
                }

                return builder.ToString();
            }
        }

        private static string ResolveDefaultDatabasePath()
        {
            // Resolves to a file named tmcleaner-findings.sqlite in the "Findings" storage area.
            return TmCleanerStoragePaths.GetPath("Findings", "tmcleaner-findings.sqlite");
        }
    }
}
