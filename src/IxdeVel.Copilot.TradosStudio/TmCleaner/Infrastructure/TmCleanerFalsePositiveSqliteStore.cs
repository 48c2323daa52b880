/*
 * Stores translation-memory findings that a user marked as false positives in a local SQLite
 * table, and reads them back for three uses: managing records (list, import, delete), exact
 * suppression checks, and similarity-ranked few-shot examples. Each public operation that reaches
 * the database first calls EnsureDatabase. That method creates the folder, table, any missing
 * columns and the indexes once per instance, under a lock. Each operation then opens its own
 * short-lived connection. Recording turns the TM path into a lowercase key, builds a comparable
 * text from source, target and reason, and derives an issue signature. IsSuppressed matches on the
 * signature, while FindSimilarExamples scores token overlap in memory over recent rows.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Application;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    public sealed class TmCleanerFalsePositiveSqliteStore : ITmCleanerFalsePositiveStore
    {
        /// <summary>
        /// Upper bound on rows loaded per similarity lookup. Scoring happens in memory after the
        /// query, so this caps that work at the newest 300 rows.
        /// </summary>
        private const int MaxCandidateRows = 300;
        /// <summary>
        /// A token is a run of letters, decimal digits or underscores, so punctuation and the " ||
        /// " separators never become tokens.
        /// </summary>
        private static readonly Regex TokenRegex = new Regex(@"[\p{L}\p{Nd}_]+", RegexOptions.Compiled);
        private static readonly Regex SpaceRegex = new Regex(@"\s+", RegexOptions.Compiled);

        /// <summary>
        /// Guards the one-time schema setup in EnsureDatabase when several threads use the same
        /// instance.
        /// </summary>
        private readonly object _syncRoot = new object();
        private readonly string _databasePath;
        /// <summary>
        /// Set only after the whole schema setup succeeds. If setup throws, the next call tries
        /// again.
        /// </summary>
        private bool _initialized;

        public TmCleanerFalsePositiveSqliteStore()
            : this(ResolveDefaultDatabasePath())
        {
        }

        public TmCleanerFalsePositiveSqliteStore(string databasePath)
        {
            // A blank or whitespace path falls back to the default storage location, and any other
            // path is trimmed.
            _databasePath = string.IsNullOrWhiteSpace(databasePath)
                ? ResolveDefaultDatabasePath()
                : databasePath.Trim();
        }

        public long RecordIgnoredFinding(string tmPath, TmCleanerFinding finding)
        {
            // Records with no language scope: empty cultures and the "Generic" profile.
            return RecordIgnoredFinding(tmPath, finding, string.Empty, string.Empty, "Generic");
        }

        public long RecordIgnoredFinding(string tmPath, TmCleanerFinding finding, string sourceCulture, string targetCulture, string profile)
        {
            // A null finding is not stored, and 0 means "no row written".
            if (finding == null)
            {
                return 0;
            }

            EnsureDatabase();
            var src = finding.Source ?? string.Empty;
            var tgt = finding.Target ?? string.Empty;
            var reason = finding.Reason ?? string.Empty;
            var ruleId = finding.RuleId ?? string.Empty;
            // The " || " separators keep the three fields apart in the stored text. Tokenizing
            // later drops them, because pipes are not token characters.
            var normalized = NormalizeComparableText(src + " || " + tgt + " || " + reason);
            var signature = TmCleanerIssueSignatureService.Build(finding);
            // A finding whose source, target and reason all normalize to nothing is not stored.
            // The signature built above is then unused.
            if (normalized.Length == 0)
            {
                return 0;
            }

            var tmKey = NormalizeTmKey(tmPath);
            using (var connection = new SQLiteConnection(BuildConnectionString()))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    // Two statements in one command. ExecuteScalar returns the result of the
                    // trailing SELECT, which is the new row id.
                    command.CommandText = "INSERT INTO ignored_findings(created_at_utc, tm_key, rule_id, source_text, target_text, reason_text, normalized_text, origin, category, evidence_key, issue_signature, source_culture, target_culture, profile, decision) VALUES(@created_at_utc, @tm_key, @rule_id, @source_text, @target_text, @reason_text, @normalized_text, @origin, @category, @evidence_key, @issue_signature, @source_culture, @target_culture, @profile, @decision); SELECT last_insert_rowid();";
                    command.Parameters.AddWithValue("@created_at_utc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                    command.Parameters.AddWithValue("@tm_key", tmKey);
                    command.Parameters.AddWithValue("@rule_id", ruleId);
                    command.Parameters.AddWithValue("@source_text", src);
                    command.Parameters.AddWithValue("@target_text", tgt);
                    command.Parameters.AddWithValue("@reason_text", reason);
                    command.Parameters.AddWithValue("@normalized_text", normalized);
                    // Adds the origin, category, signature and culture parameters. Cultures are
                    // stored as given, not trimmed or lowercased; IsSuppressed lowercases them in
                    // SQL when comparing.
                    BindLearningMetadata(command, finding, signature, sourceCulture, targetCulture, profile, "IgnoredFalsePositive");
                    var scalar = command.ExecuteScalar();
                    long recordId;
                    // Anything that does not parse as an integer id comes back as 0, the same
                    // value used for "not stored".
                    return long.TryParse((scalar ?? string.Empty).ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out recordId)
                        ? recordId
                        : 0;
                }
            }
        }

        public IReadOnlyList<long> RecordIgnoredFindings(string tmPath, IEnumerable<TmCleanerFinding> findings)
        {
            return RecordIgnoredFindings(tmPath, findings, string.Empty, string.Empty, "Generic");
        }

        public IReadOnlyList<long> RecordIgnoredFindings(string tmPath, IEnumerable<TmCleanerFinding> findings, string sourceCulture, string targetCulture, string profile)
        {
            // Null findings are removed up front. The returned ids line up with the remaining
            // non-null findings, not with the original positions.
            var source = findings == null
                ? new List<TmCleanerFinding>()
                : findings.Where(x => x != null).ToList();
            if (source.Count == 0)
            {
                return new long[0];
            }

            EnsureDatabase();
            var tmKey = NormalizeTmKey(tmPath);
            // These defaults are worked out once and match what the single-record overload applies
            // through BindLearningMetadata.
            var normalizedSourceCulture = sourceCulture ?? string.Empty;
            var normalizedTargetCulture = targetCulture ?? string.Empty;
            var normalizedProfile = string.IsNullOrWhiteSpace(profile) ? "Generic" : profile;
            var ids = new List<long>(source.Count);
            using (var connection = new SQLiteConnection(BuildConnectionString()))
            {
                connection.Open();
                // All inserts share one transaction. If any insert throws, Commit is never reached
                // and disposing the transaction rolls the batch back.
                using (var transaction = connection.BeginTransaction())
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = "INSERT INTO ignored_findings(created_at_utc, tm_key, rule_id, source_text, target_text, reason_text, normalized_text, origin, category, evidence_key, issue_signature, source_culture, target_culture, profile, decision) VALUES(@created_at_utc, @tm_key, @rule_id, @source_text, @target_text, @reason_text, @normalized_text, @origin, @category, @evidence_key, @issue_signature, @source_culture, @target_culture, @profile, @decision); SELECT last_insert_rowid();";
                    // Parameters are declared once with their types and only their values are
                    // replaced per finding, so one command object serves the whole batch.
                    command.Parameters.Add("@created_at_utc", System.Data.DbType.String);
                    command.Parameters.Add("@tm_key", System.Data.DbType.String);
                    command.Parameters.Add("@rule_id", System.Data.DbType.String);
                    command.Parameters.Add("@source_text", System.Data.DbType.String);
                    command.Parameters.Add("@target_text", System.Data.DbType.String);
                    command.Parameters.Add("@reason_text", System.Data.DbType.String);
                    command.Parameters.Add("@normalized_text", System.Data.DbType.String);
                    command.Parameters.Add("@origin", System.Data.DbType.String);
                    command.Parameters.Add("@category", System.Data.DbType.String);
                    command.Parameters.Add("@evidence_key", System.Data.DbType.String);
                    command.Parameters.Add("@issue_signature", System.Data.DbType.String);
                    command.Parameters.Add("@source_culture", System.Data.DbType.String);
                    command.Parameters.Add("@target_culture", System.Data.DbType.String);
                    command.Parameters.Add("@profile", System.Data.DbType.String);
                    command.Parameters.Add("@decision", System.Data.DbType.String);

                    foreach (var finding in source)
                    {
                        var src = finding.Source ?? string.Empty;
                        var tgt = finding.Target ?? string.Empty;
                        var reason = finding.Reason ?? string.Empty;
                        var normalized = NormalizeComparableText(src + " || " + tgt + " || " + reason);
                        // Keeps the output aligned with the input: an empty finding gets 0 in its
                        // slot instead of being dropped from the list.
                        if (normalized.Length == 0)
                        {
                            ids.Add(0);
                            continue;
                        }

                        // Each row takes its own UTC timestamp in round-trip "o" format, so rows
                        // in one batch can differ slightly in time.
                        command.Parameters["@created_at_utc"].Value = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                        command.Parameters["@tm_key"].Value = tmKey;
                        command.Parameters["@rule_id"].Value = finding.RuleId ?? string.Empty;
                        command.Parameters["@source_text"].Value = src;
                        command.Parameters["@target_text"].Value = tgt;
                        command.Parameters["@reason_text"].Value = reason;
                        command.Parameters["@normalized_text"].Value = normalized;
                        var signature = TmCleanerIssueSignatureService.Build(finding);
                        command.Parameters["@origin"].Value = finding.Origin ?? string.Empty;
                        // Category goes through the same normalizer as the single-record path, so
                        // both paths store comparable categories.
                        command.Parameters["@category"].Value = TmCleanerFindingCategoryNormalizer.Normalize(finding.Category, finding.RuleId, finding.Origin);
                        command.Parameters["@evidence_key"].Value = signature.EvidenceKey ?? string.Empty;
                        command.Parameters["@issue_signature"].Value = signature.Signature ?? string.Empty;
                        command.Parameters["@source_culture"].Value = normalizedSourceCulture;
                        command.Parameters["@target_culture"].Value = normalizedTargetCulture;
                        command.Parameters["@profile"].Value = normalizedProfile;
                        command.Parameters["@decision"].Value = "IgnoredFalsePositive";
                        var scalar = command.ExecuteScalar();
                        long recordId;
                        ids.Add(long.TryParse((scalar ?? string.Empty).ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out recordId)
                            ? recordId
                            : 0);
                    }

                    transaction.Commit();
                }
            }

            return ids;
        }

        public IReadOnlyList<TmCleanerLearningRecord> ListRecords(int maxCount)
        {
            EnsureDatabase();
            // Defaults to 500 when maxCount is zero or negative and is clamped to 5000. For
            // example, -3 gives 500, 20 gives 20 and 10000 gives 5000.
            var normalizedMax = Math.Max(1, Math.Min(5000, maxCount <= 0 ? 500 : maxCount));
            var list = new List<TmCleanerLearningRecord>();
            using (var connection = new SQLiteConnection(BuildConnectionString()))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    // Newest first by id. The column order here must match the ordinals read
                    // below.
                    command.CommandText = "SELECT id, created_at_utc, tm_key, rule_id, source_text, target_text, reason_text, origin, category, evidence_key, issue_signature, source_culture, target_culture, profile, decision FROM ignored_findings ORDER BY id DESC LIMIT @limit;";
                    command.Parameters.AddWithValue("@limit", normalizedMax);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            list.Add(new TmCleanerLearningRecord
                            {
                                Id = ReadInt64(reader, 0),
                                CreatedAtUtc = ParseUtc(ReadString(reader, 1)),
                                TmKey = ReadString(reader, 2),
                                RuleId = ReadString(reader, 3),
                                Source = ReadString(reader, 4),
                                Target = ReadString(reader, 5),
                                Reason = ReadString(reader, 6),
                                Origin = ReadString(reader, 7),
                                Category = ReadString(reader, 8),
                                EvidenceKey = ReadString(reader, 9),
                                IssueSignature = ReadString(reader, 10),
                                SourceCulture = ReadString(reader, 11),
                                TargetCulture = ReadString(reader, 12),
                                Profile = ReadString(reader, 13),
                                Decision = ReadString(reader, 14)
                            });
                        }
                    }
                }
            }

            return list;
        }

        public bool DeleteRecord(long id)
        {
            // Non-positive ids never match an autoincrement row, so they are rejected without
            // touching the database.
            if (id <= 0)
            {
                return false;
            }

            EnsureDatabase();
            using (var connection = new SQLiteConnection(BuildConnectionString()))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "DELETE FROM ignored_findings WHERE id=@id;";
                    command.Parameters.AddWithValue("@id", id);
                    // True only when a row was actually removed. An unknown id returns false.
                    return command.ExecuteNonQuery() > 0;
                }
            }
        }

        public int ImportRecords(IEnumerable<TmCleanerLearningRecord> records)
        {
            if (records == null)
            {
                return 0;
            }

            EnsureDatabase();
            var imported = 0;
            using (var connection = new SQLiteConnection(BuildConnectionString()))
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction())
                {
                    // Null records are skipped silently. Every inserted row gets a fresh
                    // autoincrement id, so ids from the imported records are not kept.
                    foreach (var record in records.Where(x => x != null))
                    {
                        var src = record.Source ?? string.Empty;
                        var tgt = record.Target ?? string.Empty;
                        var reason = record.Reason ?? string.Empty;
                        var normalized = NormalizeComparableText(src + " || " + tgt + " || " + reason);
                        // Records with no comparable text are skipped and not counted, matching
                        // the rule used when recording.
                        if (normalized.Length == 0)
                        {
                            continue;
                        }

                        // A new command is built for each record, bound to the shared transaction
                        // so the whole import commits or rolls back together.
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = "INSERT INTO ignored_findings(created_at_utc, tm_key, rule_id, source_text, target_text, reason_text, normalized_text, origin, category, evidence_key, issue_signature, source_culture, target_culture, profile, decision) VALUES(@created_at_utc, @tm_key, @rule_id, @source_text, @target_text, @reason_text, @normalized_text, @origin, @category, @evidence_key, @issue_signature, @source_culture, @target_culture, @profile, @decision);";
                            command.Parameters.AddWithValue("@created_at_utc", NormalizeRecordTimestamp(record.CreatedAtUtc));
                            // Imported keys are only trimmed and lowercased, not expanded to a
                            // full path as NormalizeTmKey does for live recordings.
                            command.Parameters.AddWithValue("@tm_key", NormalizeImportedTmKey(record.TmKey));
                            command.Parameters.AddWithValue("@rule_id", record.RuleId ?? string.Empty);
                            command.Parameters.AddWithValue("@source_text", src);
                            command.Parameters.AddWithValue("@target_text", tgt);
                            command.Parameters.AddWithValue("@reason_text", reason);
                            command.Parameters.AddWithValue("@normalized_text", normalized);
                            command.Parameters.AddWithValue("@origin", record.Origin ?? string.Empty);
                            // Category is stored as imported, without passing through the category
                            // normalizer used by the recording methods.
                            command.Parameters.AddWithValue("@category", record.Category ?? string.Empty);
                            command.Parameters.AddWithValue("@evidence_key", record.EvidenceKey ?? string.Empty);
                            command.Parameters.AddWithValue("@issue_signature", record.IssueSignature ?? string.Empty);
                            command.Parameters.AddWithValue("@source_culture", record.SourceCulture ?? string.Empty);
                            command.Parameters.AddWithValue("@target_culture", record.TargetCulture ?? string.Empty);
                            command.Parameters.AddWithValue("@profile", string.IsNullOrWhiteSpace(record.Profile) ? "Generic" : record.Profile);
                            // Blank profile and decision fall back to the same defaults as the
                            // table schema, so imported rows take part in suppression checks.
                            command.Parameters.AddWithValue("@decision", string.IsNullOrWhiteSpace(record.Decision) ? "IgnoredFalsePositive" : record.Decision);
                            command.ExecuteNonQuery();
                        }

                        // Counts only rows actually inserted, so the return value can be lower
                        // than the number of records passed in.
                        imported++;
                    }

                    transaction.Commit();
                }
            }

            return imported;
        }

        public IReadOnlyList<TmCleanerFewShotExample> FindSimilarExamples(string tmPath, TmCleanerAuditItem item, int maxCount, TmCleanerLearningReferenceMode referenceMode)
        {
            // Mode None turns learning lookups off completely, and nothing is read from the
            // database.
            if (item == null || referenceMode == TmCleanerLearningReferenceMode.None)
            {
                return new List<TmCleanerFewShotExample>();
            }

            // The result is clamped to 1..8 examples. For example, 0 gives 1 and 20 gives 8.
            var normalizedLimit = Math.Max(1, Math.Min(8, maxCount));
            EnsureDatabase();

            // The query text holds only source and target, while stored rows also hold the reason.
            // Reason tokens therefore add to the candidate's token count and lower its score.
            var targetNormalized = NormalizeComparableText((item.Source ?? string.Empty) + " || " + (item.Target ?? string.Empty));
            if (targetNormalized.Length == 0)
            {
                return new List<TmCleanerFewShotExample>();
            }

            var tmKey = NormalizeTmKey(tmPath);
            // Loads the newest candidate rows, either for this TM key or across all TMs, before
            // any language or similarity filtering.
            var candidates = QueryCandidateRows(tmKey, referenceMode);
            // Cultures are trimmed and lowercased so they compare with stored values however those
            // were written.
            var currentSourceCulture = NormalizeScope(item.SourceCulture);
            var currentTargetCulture = NormalizeScope(item.TargetCulture);
            if (candidates.Count == 0)
            {
                return new List<TmCleanerFewShotExample>();
            }

            var scored = new List<TmCleanerFewShotExample>();
            foreach (var candidate in candidates)
            {
                // Drops rows from another language direction. See MatchesCurrentLanguageDirection
                // for how blank cultures act as wildcards.
                if (!MatchesCurrentLanguageDirection(candidate, currentSourceCulture, currentTargetCulture))
                {
                    continue;
                }

                var similarity = ComputeSimilarity(targetNormalized, candidate.NormalizedText);
                // Rows with no shared token are never offered as examples.
                if (similarity <= 0)
                {
                    continue;
                }

                scored.Add(new TmCleanerFewShotExample
                {
                    RuleId = candidate.RuleId,
                    Source = candidate.Source,
                    Target = candidate.Target,
                    Reason = candidate.Reason,
                    Similarity = similarity,
                    CreatedAtUtc = candidate.CreatedAtUtc
                });
            }

            // Highest similarity first, with newer rows winning ties, then cut to the clamped
            // limit.
            return scored
                .OrderByDescending(x => x.Similarity)
                .ThenByDescending(x => x.CreatedAtUtc)
                .Take(normalizedLimit)
                .ToArray();
        }

        public bool IsSuppressed(string tmPath, TmCleanerFinding finding, string sourceCulture, string targetCulture, string profile)
        {
            if (finding == null)
            {
                return false;
            }

            EnsureDatabase();
            // The signature decides the match. A finding with no signature text can never be
            // suppressed.
            var signature = TmCleanerIssueSignatureService.Build(finding);
            if (string.IsNullOrWhiteSpace(signature.Signature))
            {
                return false;
            }

            var tmKey = NormalizeTmKey(tmPath);
            var normalizedSourceCulture = NormalizeScope(sourceCulture);
            var normalizedTargetCulture = NormalizeScope(targetCulture);
            // A blank profile becomes "generic", the lowercase form of the stored default. Every
            // scope value is lowercased to compare with the lower(...) columns in SQL.
            var normalizedProfile = string.IsNullOrWhiteSpace(profile) ? "generic" : NormalizeScope(profile);

            using (var connection = new SQLiteConnection(BuildConnectionString()))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    // A match needs the same TM key, rule and signature, the same cultures and
                    // profile ignoring case, and a decision equal to IgnoredFalsePositive ignoring
                    // case. Rows recorded with different cultures or profile do not suppress.
                    command.CommandText = "SELECT COUNT(1) FROM ignored_findings WHERE tm_key=@tm_key AND rule_id=@rule_id AND issue_signature=@issue_signature AND lower(coalesce(source_culture,''))=@source_culture AND lower(coalesce(target_culture,''))=@target_culture AND lower(coalesce(profile,'Generic'))=@profile AND lower(coalesce(decision,'IgnoredFalsePositive'))='ignoredfalsepositive';";
                    command.Parameters.AddWithValue("@tm_key", tmKey);
                    command.Parameters.AddWithValue("@rule_id", finding.RuleId ?? string.Empty);
                    command.Parameters.AddWithValue("@issue_signature", signature.Signature);
                    command.Parameters.AddWithValue("@source_culture", normalizedSourceCulture);
                    command.Parameters.AddWithValue("@target_culture", normalizedTargetCulture);
                    command.Parameters.AddWithValue("@profile", normalizedProfile);
                    var scalar = command.ExecuteScalar();
                    // COUNT always returns one row, so the scalar converts directly. Any count
                    // above zero means suppressed.
                    var count = Convert.ToInt32(scalar, CultureInfo.InvariantCulture);
                    return count > 0;
                }
            }
        }

        /// <summary>
        /// Reads up to MaxCandidateRows rows, newest first, and turns them into RowCandidate
        /// objects for in-memory scoring.
        /// </summary>
        private List<RowCandidate> QueryCandidateRows(string tmKey, TmCleanerLearningReferenceMode referenceMode)
        {
            var list = new List<RowCandidate>();
            using (var connection = new SQLiteConnection(BuildConnectionString()))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = BuildCandidateQuery(referenceMode);
                    command.Parameters.AddWithValue("@tm_key", tmKey);
                    command.Parameters.AddWithValue("@limit", MaxCandidateRows);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Ordinal 4 is normalized_text in BuildCandidateQuery's column list.
                            // Rows without it are skipped because they cannot be scored.
                            var normalized = ReadString(reader, 4);
                            if (normalized.Length == 0)
                            {
                                continue;
                            }

                            list.Add(new RowCandidate
                            {
                                RuleId = ReadString(reader, 0),
                                Source = ReadString(reader, 1),
                                Target = ReadString(reader, 2),
                                Reason = ReadString(reader, 3),
                                NormalizedText = normalized,
                                CreatedAtUtc = ParseUtc(ReadString(reader, 5)),
                                SourceCulture = ReadString(reader, 6),
                                TargetCulture = ReadString(reader, 7)
                            });
                        }
                    }
                }
            }

            return list;
        }

        private static string BuildCandidateQuery(TmCleanerLearningReferenceMode referenceMode)
        {
            // Global mode searches every TM. Any other mode that reaches here restricts rows to
            // the current TM key, and the @tm_key parameter is bound either way.
            var whereClause = referenceMode == TmCleanerLearningReferenceMode.Global
                ? "1=1"
                : "tm_key=@tm_key";

            return "SELECT rule_id, source_text, target_text, reason_text, normalized_text, created_at_utc, source_culture, target_culture FROM ignored_findings WHERE " + whereClause + " ORDER BY id DESC LIMIT @limit;";
        }

        private void EnsureDatabase()
        {
            // The check and the setup run under the same lock, so concurrent first calls create
            // the schema only once.
            lock (_syncRoot)
            {
                if (_initialized)
                {
                    return;
                }

                // SQLite creates the database file but not missing folders, so the folder is
                // created first. A bare file name has no directory part and skips this step.
                var directory = Path.GetDirectoryName(_databasePath) ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                using (var connection = new SQLiteConnection(BuildConnectionString()))
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        // A new table gets every column at once. The EnsureColumn calls below add
                        // the later columns to tables created with fewer of them.
                        command.CommandText = "CREATE TABLE IF NOT EXISTS ignored_findings(id INTEGER PRIMARY KEY AUTOINCREMENT,created_at_utc TEXT NOT NULL,tm_key TEXT NOT NULL,rule_id TEXT NOT NULL,source_text TEXT NOT NULL,target_text TEXT NOT NULL,reason_text TEXT NOT NULL,normalized_text TEXT NOT NULL,origin TEXT NOT NULL DEFAULT '',category TEXT NOT NULL DEFAULT '',evidence_key TEXT NOT NULL DEFAULT '',issue_signature TEXT NOT NULL DEFAULT '',source_culture TEXT NOT NULL DEFAULT '',target_culture TEXT NOT NULL DEFAULT '',profile TEXT NOT NULL DEFAULT 'Generic',decision TEXT NOT NULL DEFAULT 'IgnoredFalsePositive');";
                        command.ExecuteNonQuery();
                    }

                    EnsureColumn(connection, "origin", "TEXT NOT NULL DEFAULT ''");
                    EnsureColumn(connection, "category", "TEXT NOT NULL DEFAULT ''");
                    EnsureColumn(connection, "evidence_key", "TEXT NOT NULL DEFAULT ''");
                    EnsureColumn(connection, "issue_signature", "TEXT NOT NULL DEFAULT ''");
                    EnsureColumn(connection, "source_culture", "TEXT NOT NULL DEFAULT ''");
                    EnsureColumn(connection, "target_culture", "TEXT NOT NULL DEFAULT ''");
                    EnsureColumn(connection, "profile", "TEXT NOT NULL DEFAULT 'Generic'");
                    EnsureColumn(connection, "decision", "TEXT NOT NULL DEFAULT 'IgnoredFalsePositive'");

                    using (var command = connection.CreateCommand())
                    {
                        // The first index serves the per-TM newest-first candidate query. The
                        // second covers the columns compared in IsSuppressed.
                        command.CommandText = "CREATE INDEX IF NOT EXISTS idx_ignored_findings_tmkey_id ON ignored_findings(tm_key, id DESC);CREATE INDEX IF NOT EXISTS idx_ignored_findings_suppression ON ignored_findings(tm_key, rule_id, issue_signature, source_culture, target_culture, profile, decision);";
                        command.ExecuteNonQuery();
                    }
                }

                _initialized = true;
            }
        }

        private string BuildConnectionString()
        {
            // Builds the connection string from the resolved path with SQLite format version 3,
            // and every connection in this class uses it.
            var builder = new SQLiteConnectionStringBuilder
            {
                DataSource = _databasePath,
                Version = 3
            };
            return builder.ToString();
        }

        /// <summary>
        /// Adds a column to the table. If the column already exists SQLite rejects the ALTER, and
        /// the exception is swallowed, so repeated calls leave the table as it is.
        /// </summary>
        private static void EnsureColumn(SQLiteConnection connection, string columnName, string definition)
        {
            try
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "ALTER TABLE ignored_findings ADD COLUMN " + columnName + " " + definition + ";";
                    command.ExecuteNonQuery();
                }
            }
            catch (SQLiteException)
            {
            }
        }

        /// <summary>
        /// Binds the eight metadata parameters shared by the insert statement. A null finding or
        /// signature binds empty strings, and a blank profile or decision binds the schema
        /// defaults.
        /// </summary>
        private static void BindLearningMetadata(SQLiteCommand command, TmCleanerFinding finding, TmCleanerIssueSignature signature, string sourceCulture, string targetCulture, string profile, string decision)
        {
            command.Parameters.AddWithValue("@origin", finding != null ? finding.Origin ?? string.Empty : string.Empty);
            command.Parameters.AddWithValue("@category", finding != null ? TmCleanerFindingCategoryNormalizer.Normalize(finding.Category, finding.RuleId, finding.Origin) : string.Empty);
            command.Parameters.AddWithValue("@evidence_key", signature != null ? signature.EvidenceKey ?? string.Empty : string.Empty);
            command.Parameters.AddWithValue("@issue_signature", signature != null ? signature.Signature ?? string.Empty : string.Empty);
            command.Parameters.AddWithValue("@source_culture", sourceCulture ?? string.Empty);
            command.Parameters.AddWithValue("@target_culture", targetCulture ?? string.Empty);
            command.Parameters.AddWithValue("@profile", string.IsNullOrWhiteSpace(profile) ? "Generic" : profile);
            command.Parameters.AddWithValue("@decision", string.IsNullOrWhiteSpace(decision) ? "IgnoredFalsePositive" : decision);
        }

        /// <summary>
        /// Trims and lowercases, turning null into an empty string, so scope values compare without
        /// regard to case or spacing.
        /// </summary>
        private static string NormalizeScope(string value)
        {
            return (value ?? string.Empty).Trim().ToLowerInvariant();
        }

        private static bool MatchesCurrentLanguageDirection(RowCandidate row, string currentSourceCulture, string currentTargetCulture)
        {
            if (row == null)
            {
                return false;
            }

            // When the current item has no cultures at all, every row qualifies whatever its own
            // cultures are.
            if (string.IsNullOrWhiteSpace(currentSourceCulture) && string.IsNullOrWhiteSpace(currentTargetCulture))
            {
                return true;
            }

            var rowSourceCulture = NormalizeScope(row.SourceCulture);
            var rowTargetCulture = NormalizeScope(row.TargetCulture);
            // Once the current item has any culture, rows missing either culture are excluded. For
            // example, with current en-us to de-de, a row stored with empty cultures is dropped.
            if (string.IsNullOrWhiteSpace(rowSourceCulture) || string.IsNullOrWhiteSpace(rowTargetCulture))
            {
                return false;
            }

            // A blank current culture acts as a wildcard for that side only. Current "" to de-de
            // matches any source language whose target is de-de.
            return (string.IsNullOrWhiteSpace(currentSourceCulture) || string.Equals(rowSourceCulture, currentSourceCulture, StringComparison.OrdinalIgnoreCase))
                && (string.IsNullOrWhiteSpace(currentTargetCulture) || string.Equals(rowTargetCulture, currentTargetCulture, StringComparison.OrdinalIgnoreCase));
        }

        private static string ResolveDefaultDatabasePath()
        {
            return TmCleanerStoragePaths.GetPath("tm_cleaner_learning.sqlite");
        }

        /// <summary>
        /// Turns a TM path into the key stored in tm_key: the full path in lowercase, so relative
        /// and differently cased forms of one path give the same key.
        /// </summary>
        private static string NormalizeTmKey(string tmPath)
        {
            if (string.IsNullOrWhiteSpace(tmPath))
            {
                return string.Empty;
            }

            try
            {
                // GetFullPath throws on malformed paths. The catch then falls back to the trimmed
                // lowercase text so recording still gets a key.
                return Path.GetFullPath(tmPath.Trim()).ToLowerInvariant();
            }
            catch
            {
                return tmPath.Trim().ToLowerInvariant();
            }
        }

        /// <summary>
        /// Builds the text used for matching. Tag markers are removed, the text is lowercased, and
        /// runs of whitespace collapse to one space before trimming, so "Hello\t  World " becomes
        /// "hello world".
        /// </summary>
        private static string NormalizeComparableText(string value)
        {
            var compact = QACore.RemoveTagMarkers(value ?? string.Empty).ToLowerInvariant();
            return SpaceRegex.Replace(compact, " ").Trim();
        }

        /// <summary>
        /// Dice coefficient over distinct token sets. For example, "the cat sat" and "the cat ran"
        /// share 2 of 3 tokens each, giving 2*2/(3+3) = 0.667. The result lies in 0..1.
        /// </summary>
        private static double ComputeSimilarity(string left, string right)
        {
            var leftTokens = Tokenize(left);
            var rightTokens = Tokenize(right);
            if (leftTokens.Count == 0 || rightTokens.Count == 0)
            {
                return 0;
            }

            var overlap = 0;
            foreach (var token in leftTokens)
            {
                if (rightTokens.Contains(token))
                {
                    overlap++;
                }
            }

            if (overlap == 0)
            {
                return 0;
            }

            var score = (2.0 * overlap) / (leftTokens.Count + rightTokens.Count);
            return score;
        }

        /// <summary>
        /// Distinct tokens compared without regard to case. Tokens shorter than two characters,
        /// such as "a" or single digits, are dropped, so short text can yield an empty set and a
        /// score of 0.
        /// </summary>
        private static HashSet<string> Tokenize(string value)
        {
            var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match match in TokenRegex.Matches(value ?? string.Empty))
            {
                var token = (match.Value ?? string.Empty).Trim();
                if (token.Length >= 2)
                {
                    tokens.Add(token);
                }
            }

            return tokens;
        }

        /// <summary>
        /// NULL columns become empty strings, and other values are converted with ToString, so
        /// callers never see null.
        /// </summary>
        private static string ReadString(SQLiteDataReader reader, int ordinal)
        {
            return reader.IsDBNull(ordinal)
                ? string.Empty
                : (reader.GetValue(ordinal) ?? string.Empty).ToString();
        }

        /// <summary>
        /// SQLite INTEGER columns normally come back as long. Other values are parsed as text, and
        /// NULL or unparsable values give 0.
        /// </summary>
        private static long ReadInt64(SQLiteDataReader reader, int ordinal)
        {
            if (reader.IsDBNull(ordinal))
            {
                return 0;
            }

            var value = reader.GetValue(ordinal);
            if (value is long)
            {
                return (long)value;
            }

            long parsed;
            return long.TryParse((value ?? string.Empty).ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)
                ? parsed
                : 0;
        }

        private static string NormalizeRecordTimestamp(DateTime value)
        {
            // An unset DateTime (the default value) gets the import time instead of year one.
            if (value == default(DateTime))
            {
                value = DateTime.UtcNow;
            }

            // Local and Unspecified values are converted to UTC, with Unspecified treated as local
            // time by ToUniversalTime. The "o" format then keeps the round-trip form used by the
            // recording methods.
            var normalized = value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
            return normalized.ToString("o", CultureInfo.InvariantCulture);
        }

        private static string NormalizeImportedTmKey(string tmKey)
        {
            // A blank key becomes the empty string, the same key NormalizeTmKey gives a blank
            // path.
            return string.IsNullOrWhiteSpace(tmKey)
                ? NormalizeTmKey(string.Empty)
                : tmKey.Trim().ToLowerInvariant();
        }

        private static DateTime ParseUtc(string value)
        {
            DateTime parsed;
            // AdjustToUniversal makes the parsed value UTC where the text carries an offset or
            // marker.
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out parsed))
            {
                return parsed.Kind == DateTimeKind.Utc ? parsed : parsed.ToUniversalTime();
            }

            // Unparsable or empty timestamps fall back to the current time. Such rows sort as
            // newest when similarity scores tie.
            return DateTime.UtcNow;
        }

        /// <summary>
        /// In-memory projection of one candidate row. Its fields are filled from the column order
        /// in BuildCandidateQuery.
        /// </summary>
        private sealed class RowCandidate
        {
            public string RuleId { get; set; }

            public string Source { get; set; }

            public string Target { get; set; }

            public string Reason { get; set; }

            public string NormalizedText { get; set; }

            public DateTime CreatedAtUtc { get; set; }

            public string SourceCulture { get; set; }

            public string TargetCulture { get; set; }
        }
    }
}
