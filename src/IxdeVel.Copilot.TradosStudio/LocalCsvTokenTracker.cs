/*
 * Records AI token usage as CSV rows in two files under the app data directory: one row per
 * request, and one row per processed file. The constructor creates the directory and both headers,
 * and moves an older request file onto the current eleven-column header, so later appends line up
 * with it. Every read and write runs under one lock object; the lock is re-entrant, so methods
 * that already hold it can still call WriteHeader. The daily, project and full-list queries read
 * the request file back through TryParseUsageLine, which accepts both the current eleven-field
 * rows and legacy nine-field rows. IsOverBudget builds on the daily total.
 */
using System;
using System.Collections.Generic;

using System.IO;
using System.Text;

namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// Standalone local CSV logger implementation.
    /// </summary>
    public class LocalCsvTokenTracker : ITokenTracker
    {
        /// <summary>
        /// Current eleven-column layout: cache hit and miss sit at indices 5 and 6, which shifts
        /// completion tokens to 7, model name to 9 and cost to 10.
        /// </summary>
        private const string TokenUsageHeader = "Timestamp,ProjectId,ProjectName,Mode,PromptTokens,PromptCacheHitTokens,PromptCacheMissTokens,CompletionTokens,TotalTokens,ModelName,EstimatedCost";
        /// <summary>
        /// Nine-column layout of older files: completion tokens at 5, model name at 7 and cost at
        /// 8. TryParseUsageLine still reads rows in this shape.
        /// </summary>
        private const string LegacyTokenUsageHeader = "Timestamp,ProjectId,ProjectName,Mode,PromptTokens,CompletionTokens,TotalTokens,ModelName,EstimatedCost";
        private readonly string _tokenUsageCsvPath;
        private readonly string _fileUsageCsvPath;
        /// <summary>
        /// Guards both CSV files for every method of this instance.
        /// </summary>
        private readonly object _lockObject = new object();

        public LocalCsvTokenTracker()
        {
            string appDataDir = ProductBranding.GetAppDataDirectory();

            // Directory.CreateDirectory succeeds if the directory already exists, so constructing
            // the tracker again is harmless.
            Directory.CreateDirectory(appDataDir);
            _tokenUsageCsvPath = Path.Combine(appDataDir, "ai_token_usage.csv");
            _fileUsageCsvPath = Path.Combine(appDataDir, "ai_file_usage.csv");

            // Runs before any LogUsage append, so new eleven-field rows are never written under a
            // stale nine-column header.
            EnsureTokenUsageHeader();

            // An existing file-usage CSV keeps its content; only a missing file gets a fresh
            // header.
            if (!File.Exists(_fileUsageCsvPath))
            {
                WriteHeader(_fileUsageCsvPath, "Timestamp,ProjectName,FileName,TotalSegments,EstimatedTokens,EstimatedCost");
            }
        }

        /// <summary>
        /// UTF-8 BOM: Excel otherwise treats the file as ANSI and shows garbled Chinese.
        /// </summary>
        private static UTF8Encoding Utf8CsvWithBom => new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);

        /// <summary>
        /// If an old file still has the legacy header (without the cache hit/miss columns),
        /// replace the header with the current one and keep the historical rows unchanged.
        /// </summary>
        private void EnsureTokenUsageHeader()
        {
            lock (_lockObject)
            {
                if (!File.Exists(_tokenUsageCsvPath))
                {
                    WriteHeader(_tokenUsageCsvPath, TokenUsageHeader);
                    return;
                }

                string firstLine;
                // Reading with BOM detection lets a file written with or without the UTF-8 BOM
                // yield the same first line.
                using (var sr = new StreamReader(_tokenUsageCsvPath, Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
                {
                    firstLine = sr.ReadLine();
                }

                // An empty file or blank first line counts as missing. WriteHeader overwrites the
                // file, so it then holds only the current header.
                if (string.IsNullOrWhiteSpace(firstLine))
                {
                    WriteHeader(_tokenUsageCsvPath, TokenUsageHeader);
                    return;
                }

                // The BOM character is trimmed in case it survived decoding, so a BOM-prefixed
                // header still compares equal.
                var normalized = (firstLine ?? "")
                    .Trim()
                    .Trim('\uFEFF');

                if (string.Equals(normalized, TokenUsageHeader, StringComparison.OrdinalIgnoreCase))
                {
                    // Already current: the file is left untouched. A first line that matches
                    // neither known header also falls through with no change.
                    return;
                }

                if (string.Equals(normalized, LegacyTokenUsageHeader, StringComparison.OrdinalIgnoreCase))
                {
                    // The whole file is loaded before the writer truncates it. The loop from index
                    // 1 drops the old header and any blank lines; the kept rows keep their nine
                    // fields.
                    var lines = File.ReadAllLines(_tokenUsageCsvPath, Encoding.UTF8);
                    using (var sw = new StreamWriter(_tokenUsageCsvPath, false, Utf8CsvWithBom))
                    {
                        sw.WriteLine(TokenUsageHeader);
                        for (int i = 1; i < lines.Length; i++)
                        {
                            if (!string.IsNullOrWhiteSpace(lines[i]))
                            {
                                sw.WriteLine(lines[i]);
                            }
                        }
                    }
                }
            }
        }

        private void WriteHeader(string filePath, string headerContent)
        {
            lock (_lockObject)
            {
                // Append is false, so any existing content is replaced by the single header line.
                using (StreamWriter sw = new StreamWriter(filePath, false, Utf8CsvWithBom))
                {
                    sw.WriteLine(headerContent);
                }
            }
        }

        public void LogUsage(TokenUsage usage)
        {
            lock (_lockObject)
            {
                var sb = new StringBuilder();
                // Fields are joined with bare commas, so commas inside the project id and name are
                // replaced to keep every later column in place when the row is split again.
                sb.Append($"{usage.Timestamp:yyyy-MM-dd HH:mm:ss},");
                // The id and name are null-safe: a null value leaves its column empty while the
                // comma keeps the count at eleven fields.
                sb.Append($"{usage.ProjectId?.Replace(',', ';')},");
                sb.Append($"{usage.ProjectName?.Replace(',', ';')},");
                // Mode and ModelName are written as given, unlike the id and name.
                sb.Append($"{usage.Mode},");
                sb.Append($"{usage.PromptTokens},");
                sb.Append($"{usage.PromptCacheHitTokens},");
                sb.Append($"{usage.PromptCacheMissTokens},");
                sb.Append($"{usage.CompletionTokens},");
                sb.Append($"{usage.TotalTokens},");
                sb.Append($"{usage.ModelName},");
                // The invariant culture keeps a dot as the decimal separator, so the cost never
                // adds a comma. This matches the invariant-first parse in ParseDoubleOrDefault.
                sb.AppendLine(usage.EstimatedCost.ToString("F6", System.Globalization.CultureInfo.InvariantCulture));
                // This is an append, so historical rows stay. A StreamWriter only emits the BOM at
                // stream position 0, so appending to a non-empty file adds no second BOM mid-file.
                using (StreamWriter sw = new StreamWriter(_tokenUsageCsvPath, true, Utf8CsvWithBom))
                {
                    sw.Write(sb.ToString());
                }
            }
        }

        public void LogFileUsage(FileTokenUsage fileUsage)
        {
            lock (_lockObject)
            {
                var sb = new StringBuilder();
                sb.Append($"{fileUsage.Timestamp:yyyy-MM-dd HH:mm:ss},");
                sb.Append($"{fileUsage.ProjectName?.Replace(',', ';')},");
                // FileName is written as given, without the comma replacement applied to
                // ProjectName.
                sb.Append($"{fileUsage.FileName},");
                sb.Append($"{fileUsage.TotalSegments},");
                sb.Append($"{fileUsage.EstimatedTokens},");
                sb.AppendLine($"{fileUsage.EstimatedCost:F6}");
                // Recreates the header if the file was removed after construction, before the row
                // is appended.
                if (!File.Exists(_fileUsageCsvPath))
                {
                    WriteHeader(_fileUsageCsvPath, "Timestamp,ProjectName,FileName,TotalSegments,EstimatedTokens,EstimatedCost");
                }
                using (StreamWriter sw = new StreamWriter(_fileUsageCsvPath, true, Utf8CsvWithBom))
                {
                    sw.Write(sb.ToString());
                }
            }
        }

        /// <summary>
        /// Splits a request row on commas. It tells the layouts apart by field count: 11 or more
        /// fields means the current layout, 9 or 10 means the legacy one. It returns false for
        /// blank lines, rows with fewer than 9 fields, or a timestamp that DateTime.TryParse
        /// rejects.
        /// </summary>
        private static bool TryParseUsageLine(string line, out System.DateTime timestamp, out int promptTokens,
            out int cacheHitTokens, out int cacheMissTokens, out int completionTokens, out string modelName,
            out double estimatedCost)
        {
            // All outputs are reset first, so callers see zeros and an empty model name whenever
            // false is returned.
            timestamp = default(System.DateTime);
            promptTokens = 0;
            cacheHitTokens = 0;
            cacheMissTokens = 0;
            completionTokens = 0;
            modelName = "";
            estimatedCost = 0.0;
            if (string.IsNullOrWhiteSpace(line))
            {
                return false;
            }

            var parts = line.Split(',');
            if (parts.Length < 9)
            {
                return false;
            }

            if (!System.DateTime.TryParse(parts[0], out timestamp))
            {
                return false;
            }

            // Prompt tokens are at index 4 in both layouts. Index 8 (TotalTokens in the current
            // layout) is never read.
            promptTokens = ParseIntOrDefault(parts, 4);

            if (parts.Length >= 11)
            {
                cacheHitTokens = ParseIntOrDefault(parts, 5);
                cacheMissTokens = ParseIntOrDefault(parts, 6);
                completionTokens = ParseIntOrDefault(parts, 7);
                modelName = parts[9];
                estimatedCost = ParseDoubleOrDefault(parts, 10);
                // A missing or zero miss count is derived from the other fields. Example: prompt
                // 1200, hit 800, miss 0 gives a miss of 400; the result is clamped at 0 if hits
                // exceed prompt tokens.
                if (cacheMissTokens <= 0)
                {
                    cacheMissTokens = System.Math.Max(0, promptTokens - cacheHitTokens);
                }
            }
            else
            {
                completionTokens = ParseIntOrDefault(parts, 5);
                modelName = parts[7];
                estimatedCost = ParseDoubleOrDefault(parts, 8);
                cacheHitTokens = 0;
                // Legacy rows carry no cache data, so every prompt token counts as a miss.
                // Example: prompt 500 gives hit 0 and miss 500.
                cacheMissTokens = System.Math.Max(0, promptTokens);
            }

            return true;
        }

        /// <summary>
        /// Returns 0 when the column is absent or unparsable, so one bad field does not drop the
        /// row.
        /// </summary>
        private static int ParseIntOrDefault(string[] parts, int index)
        {
            if (index < 0 || index >= parts.Length)
            {
                return 0;
            }

            int value;
            // Invariant culture and integer style reject thousands separators and decimals, which
            // fall to 0.
            return int.TryParse(parts[index],
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out value)
                ? value
                : 0;
        }

        private static double ParseDoubleOrDefault(string[] parts, int index)
        {
            if (index < 0 || index >= parts.Length)
            {
                return 0.0;
            }

            double value;
            if (double.TryParse(parts[index],
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out value))
            {
                return value;
            }

            // If the invariant parse fails, the text is retried with the current culture before
            // falling back to 0.
            return double.TryParse(parts[index], out value) ? value : 0.0;
        }

        public TokenUsage GetDailyUsage(DateTime date)
        {
            // The summary starts at zero for every counter and carries labels instead of a real
            // project.
            var result = new TokenUsage { Timestamp = date, ProjectId = "ALL", ProjectName = "Daily Summary", Mode = "all" };

            lock (_lockObject)
            {
                if (!File.Exists(_tokenUsageCsvPath)) return result;

                var lines = File.ReadAllLines(_tokenUsageCsvPath, Encoding.UTF8);
                // Index 0 is the header and is skipped.
                for (int i = 1; i < lines.Length; i++)
                {
                    DateTime lineTime;
                    int promptTokens;
                    int cacheHitTokens;
                    int cacheMissTokens;
                    int completionTokens;
                    string modelName;
                    double estimatedCost;

                    if (TryParseUsageLine(lines[i], out lineTime, out promptTokens, out cacheHitTokens, out cacheMissTokens,
                            out completionTokens, out modelName, out estimatedCost))
                    {
                        // Only the calendar date is compared. Example: a row at 23:59 on the
                        // target day counts, one at 00:00 the next day does not.
                        if (lineTime.Date == date.Date)
                        {
                            result.PromptTokens += promptTokens;
                            result.PromptCacheHitTokens += cacheHitTokens;
                            result.PromptCacheMissTokens += cacheMissTokens;
                            result.CompletionTokens += completionTokens;
                            result.EstimatedCost += estimatedCost;
                        }

                        continue;
                    }

                    // Fallback for lines TryParseUsageLine rejected. Any parse exception,
                    // including an index beyond the split, is swallowed and the row is skipped.
                    var parts = lines[i].Split(',');
                    if (parts.Length < 7) continue;
                    try
                    {
                        if (DateTime.Parse(parts[0]).Date == date.Date)
                        {
                            result.PromptTokens += int.Parse(parts[4]);
                            result.CompletionTokens += int.Parse(parts[5]);
                            result.EstimatedCost += double.Parse(parts[8]);
                        }
                    }
                    catch { }
                }
            }

            return result;
        }

        public TokenUsage GetProjectUsage(string projectId)
        {
            // Timestamp is the time of the query, not of any row.
            var result = new TokenUsage { Timestamp = DateTime.Now, ProjectId = projectId, ProjectName = "Project Summary", Mode = "all" };

            lock (_lockObject)
            {
                if (!File.Exists(_tokenUsageCsvPath)) return result;

                var lines = File.ReadAllLines(_tokenUsageCsvPath, Encoding.UTF8);
                for (int i = 1; i < lines.Length; i++)
                {
                    DateTime lineTime;
                    int promptTokens;
                    int cacheHitTokens;
                    int cacheMissTokens;
                    int completionTokens;
                    string modelName;
                    double estimatedCost;

                    if (TryParseUsageLine(lines[i], out lineTime, out promptTokens, out cacheHitTokens, out cacheMissTokens,
                            out completionTokens, out modelName, out estimatedCost))
                    {
                        var parts = lines[i].Split(',');
                        // Ordinal equality on the stored id. LogUsage replaced commas in ids with
                        // semicolons, so an id containing commas matches only in that replaced
                        // form.
                        if (parts.Length > 1 && parts[1] == projectId)
                        {
                            result.PromptTokens += promptTokens;
                            result.PromptCacheHitTokens += cacheHitTokens;
                            result.PromptCacheMissTokens += cacheMissTokens;
                            result.CompletionTokens += completionTokens;
                            result.EstimatedCost += estimatedCost;
                        }

                        continue;
                    }

                    var oldParts = lines[i].Split(',');
                    if (oldParts.Length < 7) continue;
                    try
                    {
                        if (oldParts[1] == projectId)
                        {
                            result.PromptTokens += int.Parse(oldParts[4]);
                            result.CompletionTokens += int.Parse(oldParts[5]);
                            result.EstimatedCost += double.Parse(oldParts[8]);
                        }
                    }
                    catch { }
                }
            }

            return result;
        }

        public List<TokenUsage> GetAllUsage()
        {
            var list = new List<TokenUsage>();
            lock (_lockObject)
            {
                if (!File.Exists(_tokenUsageCsvPath)) return list;

                var lines = File.ReadAllLines(_tokenUsageCsvPath, Encoding.UTF8);
                // Walks from the last line back to index 1, so the list comes back in reverse of
                // the order rows were appended: the last logged entry comes first.
                for (int i = lines.Length - 1; i >= 1; i--)
                {
                    DateTime lineTime;
                    int promptTokens;
                    int cacheHitTokens;
                    int cacheMissTokens;
                    int completionTokens;
                    string modelName;
                    double estimatedCost;

                    if (TryParseUsageLine(lines[i], out lineTime, out promptTokens, out cacheHitTokens, out cacheMissTokens,
                            out completionTokens, out modelName, out estimatedCost))
                    {
                        var fullParts = lines[i].Split(',');
                        list.Add(new TokenUsage
                        {
                            Timestamp = lineTime,
                            ProjectId = fullParts.Length > 1 ? fullParts[1] : "",
                            ProjectName = fullParts.Length > 2 ? fullParts[2] : "",
                            Mode = fullParts.Length > 3 ? fullParts[3] : "",
                            PromptTokens = promptTokens,
                            PromptCacheHitTokens = cacheHitTokens,
                            PromptCacheMissTokens = cacheMissTokens,
                            CompletionTokens = completionTokens,
                            ModelName = modelName,
                            EstimatedCost = estimatedCost
                        });
                        continue;
                    }

                    var oldParts = lines[i].Split(',');
                    // Fallback for rejected lines with at least 9 fields; a row whose values do
                    // not parse throws and is skipped by the empty catch.
                    if (oldParts.Length < 9) continue;
                    try
                    {
                        list.Add(new TokenUsage
                        {
                            Timestamp = DateTime.Parse(oldParts[0]),
                            ProjectId = oldParts[1],
                            ProjectName = oldParts[2],
                            Mode = oldParts[3],
                            PromptTokens = int.Parse(oldParts[4]),
                            CompletionTokens = int.Parse(oldParts[5]),
                            ModelName = oldParts[7],
                            EstimatedCost = double.Parse(oldParts[8])
                        });
                    }
                    catch { }
                }
            }

            return list;
        }

        public bool IsOverBudget(int budgetLimit)
        {
            // A zero or negative limit turns the check off.
            if (budgetLimit <= 0) return false;
            var daily = GetDailyUsage(DateTime.Today);
            // The comparison is strict. Example: with a limit of 100000, a day at exactly 100000
            // tokens is not over budget, but 100001 is.
            return daily.TotalTokens > budgetLimit;
        }
    }
}
