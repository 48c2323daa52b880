/*
 * Imports a legacy TM Cleaner project. It loads the project through the project service and merges
 * its API settings into the saved API configuration. It then reads up to two SQLite databases that
 * sit in the same folder as the project file. The findings database goes to the finding import
 * service, while the result-rows database is read here into open LLM findings filtered to the
 * active TM. Both partial results are summed into one result whose Message either reports the
 * counts or says neither database was found.
 */
using System;
using System.IO;
using System.Data.SQLite;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Application;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using Newtonsoft.Json.Linq;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    public sealed class TmCleanerLegacyProjectImportService : ITmCleanerLegacyProjectImportService
    {
        private readonly ITmCleanerProjectService _projectService;
        private readonly ITmCleanerLegacyFindingImportService _findingImportService;
        private readonly ITmCleanerApiConfigService _apiConfigService;

        /// <summary>
        /// Uses the file-based default implementations for all three dependencies.
        /// </summary>
        public TmCleanerLegacyProjectImportService()
            : this(new TmCleanerProjectFileService(), new TmCleanerLegacyFindingImportService(), new TmCleanerApiConfigService())
        {
        }

        public TmCleanerLegacyProjectImportService(
            ITmCleanerProjectService projectService,
            ITmCleanerLegacyFindingImportService findingImportService,
            ITmCleanerApiConfigService apiConfigService)
        {
            // A null dependency falls back to the same default that the parameterless constructor
            // uses, so no field is ever null.
            _projectService = projectService ?? new TmCleanerProjectFileService();
            _findingImportService = findingImportService ?? new TmCleanerLegacyFindingImportService();
            _apiConfigService = apiConfigService ?? new TmCleanerApiConfigService();
        }

        public TmCleanerFindingImportResult ImportProject(string projectFilePath, string activeTmPath)
        {
            // A null, empty or whitespace path throws before any file is read or any config is
            // written.
            if (string.IsNullOrWhiteSpace(projectFilePath))
            {
                throw new InvalidOperationException("Legacy .ttmcproj path is required.");
            }

            var project = _projectService.LoadProject(projectFilePath);
            // The API configuration is merged and saved before the databases are looked for, so it
            // is written even when no legacy data is found.
            ImportApiConfig(project);
            // GetDirectoryName returns null for a root path, and the empty fallback then makes
            // both database names below resolve against the working directory.
            var projectDir = Path.GetDirectoryName(Path.GetFullPath(projectFilePath.Trim())) ?? string.Empty;
            var findings = Path.Combine(projectDir, "sdltm_cleaner_findings.sqlite");
            var rows = Path.Combine(projectDir, "sdltm_cleaner_rows.sqlite");

            var combined = new TmCleanerFindingImportResult();
            // An explicit active TM path wins over the project's SdltmPath. If both are blank,
            // MatchesActiveTm accepts every result row.
            var tmPath = string.IsNullOrWhiteSpace(activeTmPath) ? project.SdltmPath : activeTmPath;
            if (File.Exists(findings))
            {
                var findingResult = _findingImportService.ImportOpenFindings(findings, tmPath);
                MergeResult(combined, findingResult);
            }

            if (File.Exists(rows))
            {
                var rowsResult = ImportResultRows(rows, tmPath);
                MergeResult(combined, rowsResult);
            }

            // When neither database exists, the counts stay zero and the not-found message is
            // returned instead of the counts summary.
            if (!File.Exists(findings) && !File.Exists(rows))
            {
                combined.Message = "No legacy sdltm_cleaner_findings.sqlite or sdltm_cleaner_rows.sqlite found beside project: " + projectDir;
                return combined;
            }

            combined.Message = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "Imported legacy TM Cleaner data: read={0}, imported={1}, skipped={2}",
                combined.TotalRead,
                combined.ImportedCount,
                combined.SkippedCount);
            return combined;
        }

        /// <summary>
        /// Opens the database read-only with FailIfMissing, so a missing file throws instead of
        /// creating an empty database. Rows are read in storage_index order. Every row read either
        /// becomes a finding or adds to SkippedCount, so TotalRead equals ImportedCount plus
        /// SkippedCount.
        /// </summary>
        private static TmCleanerFindingImportResult ImportResultRows(string sqlitePath, string activeTmPath)
        {
            var result = new TmCleanerFindingImportResult();
            var builder = new SQLiteConnectionStringBuilder
            {
                DataSource = sqlitePath,
                ReadOnly = true,
                FailIfMissing = true
            };

            using (var connection = new SQLiteConnection(builder.ToString()))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT row_json, tm_path, tu_id FROM result_rows ORDER BY storage_index";
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            result.TotalRead++;
                            // A blank row_json, or one that fails to parse as a JSON object, skips
                            // the row.
                            var payload = ParsePayload(reader["row_json"] as string);
                            if (payload == null)
                            {
                                result.SkippedCount++;
                                continue;
                            }

                            // tm_path in the JSON wins over the column. A null column gives an
                            // empty path, which is rejected unless no active TM is set.
                            var tmPath = ReadString(payload, "tm_path", reader["tm_path"] as string ?? string.Empty);
                            if (!MatchesActiveTm(tmPath, activeTmPath))
                            {
                                result.SkippedCount++;
                                continue;
                            }

                            var isError = ReadBool(payload, "is_error", false);
                            var hidden = ReadBool(payload, "hidden", false);
                            var falsePositive = ReadBool(payload, "false_positive", false);
                            // Only rows flagged as errors that are neither hidden nor false
                            // positives are imported. A missing or non-boolean flag reads as
                            // false, so a row without is_error is skipped.
                            if (!isError || hidden || falsePositive)
                            {
                                result.SkippedCount++;
                                continue;
                            }

                            // The TU id is looked up first in JSON tu_id, then JSON id, then the
                            // tu_id column. A non-text column value yields null from the "as
                            // string" cast and so becomes empty.
                            var tuId = ReadString(payload, "tu_id", ReadString(payload, "id", reader["tu_id"] as string ?? string.Empty));
                            if (string.IsNullOrWhiteSpace(tuId))
                            {
                                result.SkippedCount++;
                                continue;
                            }

                            // For tmPath "D:\tm\a.sdltm" and tuId "42", the key is
                            // "LLM|rows|D:\tm\a.sdltm|42". A missing score reads as 0 and maps to
                            // High severity.
                            result.ImportedFindings.Add(new TmCleanerFinding
                            {
                                FindingKey = "LLM|rows|" + tmPath + "|" + tuId,
                                TuId = tuId,
                                Origin = "LLM",
                                RuleId = ReadString(payload, "error_type", "LLM"),
                                Severity = ResolveSeverity(ReadInt(payload, "score", 0)),
                                Source = ReadString(payload, "source", ReadString(payload, "source_plain", string.Empty)),
                                Target = ReadString(payload, "target", ReadString(payload, "target_plain", string.Empty)),
                                Reason = ReadString(payload, "reason", string.Empty),
                                Suggestion = ReadString(payload, "suggested_fix", string.Empty),
                                Status = TmCleanerFindingStatus.Open
                            });
                        }
                    }
                }
            }

            result.ImportedCount = result.ImportedFindings.Count;
            return result;
        }

        /// <summary>
        /// Adds the three counters and appends the findings. A null on either side leaves the
        /// target unchanged.
        /// </summary>
        private static void MergeResult(TmCleanerFindingImportResult target, TmCleanerFindingImportResult source)
        {
            if (target == null || source == null)
            {
                return;
            }

            target.TotalRead += source.TotalRead;
            target.ImportedCount += source.ImportedCount;
            target.SkippedCount += source.SkippedCount;
            target.ImportedFindings.AddRange(source.ImportedFindings);
        }

        /// <summary>
        /// Any parse failure, including valid JSON that is not an object, yields null instead of an
        /// exception.
        /// </summary>
        private static JObject ParsePayload(string rowJson)
        {
            try
            {
                return string.IsNullOrWhiteSpace(rowJson) ? null : JObject.Parse(rowJson);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A blank active path accepts everything, and a blank legacy path is rejected. Otherwise,
        /// trimmed full paths compare case-insensitively, with a file-name fallback:
        /// "C:\old\Main.sdltm" matches "D:\new\main.SDLTM". The length check keeps two paths that
        /// end in a separator, and so have empty file names, from matching.
        /// </summary>
        internal static bool MatchesActiveTm(string legacyTmPath, string activeTmPath)
        {
            if (string.IsNullOrWhiteSpace(activeTmPath))
            {
                return true;
            }
            if (string.IsNullOrWhiteSpace(legacyTmPath))
            {
                return false;
            }

            var legacyFile = Path.GetFileName(legacyTmPath.Trim());
            var activeFile = Path.GetFileName(activeTmPath.Trim());
            return string.Equals(legacyTmPath.Trim(), activeTmPath.Trim(), StringComparison.OrdinalIgnoreCase) ||
                   (legacyFile.Length > 0 && string.Equals(legacyFile, activeFile, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A score of 2 or less, including the default 0 and negatives, maps to High. A score of 3
        /// maps to Medium, and anything above 3 (for example 5) maps to Low.
        /// </summary>
        internal static TmCleanerFindingSeverity ResolveSeverity(int score)
        {
            if (score <= 2)
            {
                return TmCleanerFindingSeverity.High;
            }

            switch (score)
            {
                case 3:
                    return TmCleanerFindingSeverity.Medium;
                default:
                    return TmCleanerFindingSeverity.Low;
            }
        }

        /// <summary>
        /// Non-string tokens such as numbers come back as their token text.
        /// </summary>
        private static string ReadString(JObject payload, string key, string fallback)
        {
            var token = payload?[key];
            // A token present with a JSON null value counts as missing, so it returns the fallback.
            return token != null && token.Type != JTokenType.Null ? token.ToString() : (fallback ?? string.Empty);
        }

        /// <summary>
        /// Parses the token text as a whole number. A value like 2.5 or "abc" fails the parse and
        /// returns the fallback.
        /// </summary>
        private static int ReadInt(JObject payload, string key, int fallback)
        {
            var token = payload?[key];
            int value;
            return token != null && int.TryParse(token.ToString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        /// <summary>
        /// A JSON true renders as "True" and parses. Strings like "false" also parse
        /// case-insensitively, while 1, 0 or "yes" return the fallback.
        /// </summary>
        private static bool ReadBool(JObject payload, string key, bool fallback)
        {
            var token = payload?[key];
            bool value;
            return token != null && bool.TryParse(token.ToString(), out value) ? value : fallback;
        }

        /// <summary>
        /// A project value overwrites the saved setting only when it is set: non-blank strings, a
        /// timeout above 0 and retries of 0 or more, so 0 retries does overwrite. Prompts come from
        /// project metadata keys. The config is saved even when nothing changed.
        /// </summary>
        private void ImportApiConfig(TmCleanerProjectModel project)
        {
            if (project == null)
            {
                return;
            }

            var config = _apiConfigService.Load();
            config.BaseUrl = string.IsNullOrWhiteSpace(project.BaseUrl) ? config.BaseUrl : project.BaseUrl;
            config.ApiKey = string.IsNullOrWhiteSpace(project.ApiKey) ? config.ApiKey : project.ApiKey;
            config.ModelName = string.IsNullOrWhiteSpace(project.ModelName) ? config.ModelName : project.ModelName;
            config.TimeoutSeconds = project.TimeoutSeconds > 0 ? project.TimeoutSeconds : config.TimeoutSeconds;
            config.MaxRetries = project.MaxRetries >= 0 ? project.MaxRetries : config.MaxRetries;
            config.CustomSystemPrompt = ReadMetadataString(project, "custom_system_prompt", config.CustomSystemPrompt);
            config.CustomUserPrompt = ReadMetadataString(project, "custom_user_prompt", config.CustomUserPrompt);
            _apiConfigService.Save(config);
        }

        /// <summary>
        /// A null Metadata, a null value or a blank value keeps the fallback. A null fallback
        /// becomes empty.
        /// </summary>
        private static string ReadMetadataString(TmCleanerProjectModel project, string key, string fallback)
        {
            var token = project.Metadata?[key];
            return token != null && !string.IsNullOrWhiteSpace(token.ToString()) ? token.ToString() : (fallback ?? string.Empty);
        }
    }
}
