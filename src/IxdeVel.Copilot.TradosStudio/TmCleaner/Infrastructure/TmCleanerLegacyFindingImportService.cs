/*
 * Opens the legacy file read-only and walks every user table in name order, turning each row into
 * a JObject and passing it to ImportRow. ImportRow keeps only rows whose tm_path matches the
 * active TM, that carry a TU id and that count as open errors; it maps each kept row to an open
 * finding. ReadString and ReadBool supply the fallbacks used for every column that may be missing.
 * Read, imported and skipped counts gather in one result object, and the summary message is
 * written after all tables are scanned.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Application;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using Newtonsoft.Json.Linq;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    /// <summary>
    /// Reads the findings database of a legacy project. Every row of every table is read as its
    /// columns, merged with any JSON object stored in a column (the JSON wins, as for result
    /// rows); open errors of the active TM with a TU id become findings.
    /// </summary>
    public sealed class TmCleanerLegacyFindingImportService : ITmCleanerLegacyFindingImportService
    {
        public TmCleanerFindingImportResult ImportOpenFindings(string sqliteFilePath, string activeTmPath)
        {
            var result = new TmCleanerFindingImportResult();
            // A blank path or a missing file returns at once with only a message; no connection is
            // opened and no row is read.
            if (string.IsNullOrWhiteSpace(sqliteFilePath) || !File.Exists(sqliteFilePath))
            {
                result.Message = "Legacy findings file was not found: " + (sqliteFilePath ?? string.Empty);
                return result;
            }

            // ReadOnly leaves the legacy file unchanged, and FailIfMissing makes Open throw
            // instead of creating an empty database if the file vanished after the check.
            var builder = new SQLiteConnectionStringBuilder
            {
                DataSource = sqliteFilePath,
                ReadOnly = true,
                FailIfMissing = true
            };

            using (var connection = new SQLiteConnection(builder.ToString()))
            {
                connection.Open();
                // Table names are collected and this reader is closed before any table is queried,
                // so only one reader is open at a time.
                var tables = new List<string>();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' ORDER BY name";
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            tables.Add(reader.GetString(0));
                        }
                    }
                }

                foreach (var table in tables)
                {
                    using (var command = connection.CreateCommand())
                    {
                        // Table names come from sqlite_master itself and are quoted, not user input.
                        command.CommandText = "SELECT * FROM \"" + table.Replace("\"", "\"\"") + "\"";
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Rows of every table go through the same filter; a table with no
                                // tu_id column has all its rows counted as read and then skipped.
                                ImportRow(result, ReadRow(reader), activeTmPath);
                            }
                        }
                    }
                }
            }

            result.ImportedCount = result.ImportedFindings.Count;
            result.Message = string.Format(
                CultureInfo.InvariantCulture,
                "Imported legacy findings: read={0}, imported={1}, skipped={2}",
                result.TotalRead,
                result.ImportedCount,
                result.SkippedCount);
            return result;
        }

        private static void ImportRow(TmCleanerFindingImportResult result, JObject row, string activeTmPath)
        {
            // Counted before filtering, so TotalRead includes rows that are skipped.
            result.TotalRead++;
            var tmPath = ReadString(row, "tm_path", string.Empty);
            var tuId = ReadString(row, "tu_id", string.Empty);
            if (!TmCleanerLegacyProjectImportService.MatchesActiveTm(tmPath, activeTmPath) || string.IsNullOrWhiteSpace(tuId) || !IsOpenError(row))
            {
                result.SkippedCount++;
                return;
            }

            // rule_id falls back to error_type and then to "LLM"; a row with error_type
            // "Terminology" and no rule_id gets rule id "Terminology".
            var ruleId = ReadString(row, "rule_id", ReadString(row, "error_type", "LLM"));
            var origin = ReadString(row, "origin", "LLM");
            // Without a stored finding_key the key is origin|findings|tmPath|tuId|ruleId, for
            // example "LLM|findings|a.sdltm|42|Terminology"; source and target fall back to their
            // _plain columns, and suggested_fix is preferred over suggestion.
            result.ImportedFindings.Add(new TmCleanerFinding
            {
                FindingKey = ReadString(row, "finding_key", origin + "|findings|" + tmPath + "|" + tuId + "|" + ruleId),
                TuId = tuId,
                TuGuid = ReadString(row, "tu_guid", string.Empty),
                Origin = origin,
                RuleId = ruleId,
                Category = TmCleanerFindingCategoryNormalizer.Normalize(ReadString(row, "category", string.Empty), ruleId, origin),
                Severity = ResolveSeverity(row),
                Source = ReadString(row, "source", ReadString(row, "source_plain", string.Empty)),
                Target = ReadString(row, "target", ReadString(row, "target_plain", string.Empty)),
                Reason = ReadString(row, "reason", string.Empty),
                Suggestion = ReadString(row, "suggested_fix", ReadString(row, "suggestion", string.Empty)),
                Status = TmCleanerFindingStatus.Open
            });
        }

        private static JObject ReadRow(SQLiteDataReader reader)
        {
            var row = new JObject();
            var payloads = new List<JObject>();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                var name = reader.GetName(i) ?? string.Empty;
                // NULL columns are left out of the row, so lookups fall back to their defaults
                // instead of reading an empty string.
                if (reader.IsDBNull(i))
                {
                    continue;
                }

                var value = Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture) ?? string.Empty;
                // Keys are lowercased, so a column named TU_ID is found under "tu_id".
                row[name.ToLowerInvariant()] = value;
                var trimmed = value.TrimStart();
                // Only values whose first non-space character is "{" are tried as JSON; a parse
                // error is swallowed and the column keeps its plain string.
                if (trimmed.StartsWith("{", StringComparison.Ordinal))
                {
                    try
                    {
                        payloads.Add(JObject.Parse(value));
                    }
                    catch
                    {
                    }
                }
            }

            // Payloads are applied after all columns and in column order, so a JSON property
            // replaces a column of the same name and a later payload replaces an earlier one.
            foreach (var payload in payloads)
            {
                foreach (var property in payload.Properties())
                {
                    row[property.Name.ToLowerInvariant()] = property.Value;
                }
            }

            return row;
        }

        /// <summary>
        /// A status, when present, must be open; without one the result-row flags decide: an error
        /// that is neither hidden nor a false positive.
        /// </summary>
        private static bool IsOpenError(JObject row)
        {
            var status = ReadString(row, "status", string.Empty).Trim();
            if (status.Length > 0)
            {
                // "0" also counts as open; any other non-empty status, such as "closed" or "1", is
                // not open, and the flags below are then ignored.
                return string.Equals(status, "open", StringComparison.OrdinalIgnoreCase) || status == "0";
            }

            // is_error must be true, while a missing hidden or false_positive counts as false;
            // is_error=1 with hidden=0 is therefore open.
            return ReadBool(row, "is_error", false) && !ReadBool(row, "hidden", false) && !ReadBool(row, "false_positive", false);
        }

        /// <summary>
        /// A stored severity name is used as is; otherwise the score maps as for result rows:
        /// 2 or less High, 3 Medium, 4 and above Low.
        /// </summary>
        private static TmCleanerFindingSeverity ResolveSeverity(JObject row)
        {
            TmCleanerFindingSeverity severity;
            // Parsing ignores case and also accepts numbers, so IsDefined rejects a numeric text
            // such as "99" that names no member.
            if (Enum.TryParse(ReadString(row, "severity", string.Empty), true, out severity) &&
                Enum.IsDefined(typeof(TmCleanerFindingSeverity), severity))
            {
                return severity;
            }

            int score;
            // A missing or unparsable score leaves 0, which is what the shared mapping receives.
            int.TryParse(ReadString(row, "score", "0"), NumberStyles.Integer, CultureInfo.InvariantCulture, out score);
            return TmCleanerLegacyProjectImportService.ResolveSeverity(score);
        }

        private static string ReadString(JObject row, string key, string fallback)
        {
            var token = row?[key];
            // A missing key and a JSON null both give the fallback, and a null fallback becomes an
            // empty string.
            return token != null && token.Type != JTokenType.Null ? token.ToString() : (fallback ?? string.Empty);
        }

        private static bool ReadBool(JObject row, string key, bool fallback)
        {
            var text = ReadString(row, key, string.Empty).Trim();
            bool value;
            if (bool.TryParse(text, out value))
            {
                return value;
            }

            // Besides true and false in any case, "1" and "0" are accepted; anything else, such as
            // "yes", gives the fallback.
            return text == "1" ? true : text == "0" ? false : fallback;
        }
    }
}
