/*
 * Turns a set of TM cleaner findings into a health summary with a weighted score and grade, then
 * saves it as an indented JSON file and a two-sheet Excel workbook. BuildSummary counts findings
 * by severity and status, derives defect density and score, and groups findings into rule,
 * severity, status and origin buckets. SaveReport takes that summary, or an empty one when given
 * null, and creates a folder named by the ReportId. It writes the JSON first and the workbook
 * second. Failures come back as a result object rather than an exception. The class holds no
 * state, and all helpers are static.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    public sealed class TmHealthReportService
    {
        public TmHealthSummary BuildSummary(IEnumerable<TmCleanerFinding> findings, int scannedTuCount, string scopeName, string tmPath, int pendingCount, int writebackCount)
        {
            // Null input and null entries are dropped, and the list is materialized once because
            // it is counted many times below.
            var safeFindings = (findings ?? Enumerable.Empty<TmCleanerFinding>()).Where(x => x != null).ToList();
            var safeScannedTuCount = Math.Max(0, scannedTuCount);
            var highCount = safeFindings.Count(x => x.Severity == TmCleanerFindingSeverity.High);
            var mediumCount = safeFindings.Count(x => x.Severity == TmCleanerFindingSeverity.Medium);
            var lowCount = safeFindings.Count(x => x.Severity == TmCleanerFindingSeverity.Low);
            // Severity weights: each high finding counts 1, each medium 0.4 and each low 0.1.
            var weightedDefects = highCount + (mediumCount * 0.4d) + (lowCount * 0.1d);
            // Density is weighted defects per scanned TU. With zero scanned TUs the density is 0,
            // so the score is 100 whatever the findings.
            var defectDensity = safeScannedTuCount <= 0 ? 0d : weightedDefects / safeScannedTuCount;
            // Example: 100 TUs with 2 high, 5 medium and 10 low findings give 2 + 2 + 1 = 5
            // weighted defects and a density of 0.05. That yields 100 - 12.5 = 87.5, which rounds
            // away from zero to 88. Any density of 0.4 or more clamps to a score of 0.
            var score = Clamp(0, 100, (int)Math.Round(100d - (defectDensity * 250d), MidpointRounding.AwayFromZero));

            // ReportId is local time to the second and later names the report folder. A blank
            // scope becomes "Current scan", a null path becomes empty, and negative pending or
            // writeback counts become 0.
            return new TmHealthSummary
            {
                ReportId = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture),
                TmPath = tmPath ?? string.Empty,
                ScopeName = string.IsNullOrWhiteSpace(scopeName) ? "Current scan" : scopeName.Trim(),
                CreatedAtUtc = DateTime.UtcNow,
                ScannedTuCount = safeScannedTuCount,
                FindingCount = safeFindings.Count,
                HighCount = highCount,
                MediumCount = mediumCount,
                LowCount = lowCount,
                OpenCount = safeFindings.Count(x => x.Status == TmCleanerFindingStatus.Open),
                ClosedCount = safeFindings.Count(x => x.Status == TmCleanerFindingStatus.Closed),
                SkippedCount = safeFindings.Count(x => x.Status == TmCleanerFindingStatus.Skipped),
                PendingCount = Math.Max(0, pendingCount),
                WritebackCount = Math.Max(0, writebackCount),
                DefectDensity = defectDensity,
                HealthScore = score,
                Grade = ResolveGrade(score),
                RuleBuckets = BuildRuleBuckets(safeFindings),
                SeverityBuckets = BuildBuckets(safeFindings.Select(x => x.Severity.ToString())),
                StatusBuckets = BuildBuckets(safeFindings.Select(x => x.Status.ToString())),
                OriginBuckets = BuildBuckets(safeFindings.Select(x => x.Origin))
            };
        }

        /// <summary>
        /// Never throws for I/O or serialization problems. Success tells the caller whether
        /// ReportDirectory, JsonPath and XlsxPath were filled.
        /// </summary>
        public TmHealthReportResult SaveReport(TmHealthSummary summary)
        {
            var result = new TmHealthReportResult();

            try
            {
                // A null summary is replaced by an empty one: zero TUs, so score 100 and the top
                // grade.
                var workingSummary = summary ?? BuildSummary(null, 0, "Current scan", string.Empty, 0, 0);
                // Summaries built elsewhere may lack an ID, and the ID is needed as the final
                // folder segment.
                if (string.IsNullOrWhiteSpace(workingSummary.ReportId))
                {
                    workingSummary.ReportId = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                }

                var reportDirectory = TmCleanerStoragePaths.GetPath("Reports", "Health", workingSummary.ReportId);
                Directory.CreateDirectory(reportDirectory);

                var jsonPath = Path.Combine(reportDirectory, "tm-health-summary.json");
                // Written as UTF-8 without a byte order mark.
                File.WriteAllText(jsonPath, JsonConvert.SerializeObject(workingSummary, Formatting.Indented), new System.Text.UTF8Encoding(false));

                var xlsxPath = Path.Combine(reportDirectory, "tm-health-summary.xlsx");
                // If the workbook step throws, the JSON file already exists on disk, but the
                // result reports failure with no paths.
                WriteXlsx(xlsxPath, workingSummary);

                result.Success = true;
                result.ReportDirectory = reportDirectory;
                result.JsonPath = jsonPath;
                result.XlsxPath = xlsxPath;
                return result;
            }
            catch (Exception exception)
            {
                // Only the exception message is kept; paths set earlier in the try block are not
                // returned.
                result.Success = false;
                result.ErrorMessage = exception.Message;
                return result;
            }
        }

        /// <summary>
        /// Groups by trimmed RuleId, ignoring case, with blank IDs pooled under "(unknown)". The
        /// group key keeps the spelling of the first finding seen. Category is the first non-blank
        /// category in the group. Buckets are ordered by count descending, then by rule ID, which
        /// fixes the row order of the Rules sheet.
        /// </summary>
        private static List<TmHealthRuleBucket> BuildRuleBuckets(IReadOnlyList<TmCleanerFinding> findings)
        {
            return (findings ?? new List<TmCleanerFinding>())
                .GroupBy(x => string.IsNullOrWhiteSpace(x.RuleId) ? "(unknown)" : x.RuleId.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(group =>
                {
                    var items = group.ToList();
                    return new TmHealthRuleBucket
                    {
                        RuleId = group.Key,
                        Category = items.Select(x => x.Category).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty,
                        Count = items.Count,
                        HighCount = items.Count(x => x.Severity == TmCleanerFindingSeverity.High),
                        MediumCount = items.Count(x => x.Severity == TmCleanerFindingSeverity.Medium),
                        LowCount = items.Count(x => x.Severity == TmCleanerFindingSeverity.Low)
                    };
                })
                .OrderByDescending(x => x.Count)
                .ThenBy(x => x.RuleId, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Blank values map to "(unknown)", and others are trimmed and merged ignoring case. For
        /// example, "Open" and "open " give one key "Open" with count 2. The dictionary also looks
        /// up keys ignoring case.
        /// </summary>
        private static Dictionary<string, int> BuildBuckets(IEnumerable<string> values)
        {
            return (values ?? Enumerable.Empty<string>())
                .Select(x => string.IsNullOrWhiteSpace(x) ? "(unknown)" : x.Trim())
                .GroupBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.Count(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Argument order is min, max, then value.
        /// </summary>
        private static int Clamp(int min, int max, int value)
        {
            return Math.Max(min, Math.Min(max, value));
        }

        /// <summary>
        /// Score bands: 90 and up, 75 to 89, 60 to 74, and below 60.
        /// </summary>
        private static string ResolveGrade(int score)
        {
            if (score >= 90)
                return "优秀";
            if (score >= 75)
                return "良好";
            if (score >= 60)
                return "需清理";
            return "高风险";
        }

        private static void WriteXlsx(string path, TmHealthSummary summary)
        {
            // Disposing the document at the end of the using block writes the package to the file.
            using (var document = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
            {
                var workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();
                // Each sheet is registered in this Sheets list only after its worksheet part is
                // saved, with SheetId 1 for Summary and 2 for Rules.
                var sheets = workbookPart.Workbook.AppendChild(new Sheets());

                var summaryPart = workbookPart.AddNewPart<WorksheetPart>();
                var summaryData = new SheetData();
                summaryPart.Worksheet = new Worksheet(summaryData);

                // The Summary sheet is two columns of label and value, one row per field.
                AppendRow(summaryData, "Report ID", summary.ReportId);
                AppendRow(summaryData, "TM Path", summary.TmPath);
                AppendRow(summaryData, "Scope", summary.ScopeName);
                // Shown in the local time of the machine writing the report.
                AppendRow(summaryData, "Created At", FormatLocalDateTime(summary.CreatedAtUtc));
                AppendRow(summaryData, "Scanned TU Count", summary.ScannedTuCount.ToString(CultureInfo.InvariantCulture));
                AppendRow(summaryData, "Finding Count", summary.FindingCount.ToString(CultureInfo.InvariantCulture));
                AppendRow(summaryData, "High", summary.HighCount.ToString(CultureInfo.InvariantCulture));
                AppendRow(summaryData, "Medium", summary.MediumCount.ToString(CultureInfo.InvariantCulture));
                AppendRow(summaryData, "Low", summary.LowCount.ToString(CultureInfo.InvariantCulture));
                AppendRow(summaryData, "Pending", summary.PendingCount.ToString(CultureInfo.InvariantCulture));
                AppendRow(summaryData, "Writeback", summary.WritebackCount.ToString(CultureInfo.InvariantCulture));
                // Four decimals, so a density of 0.05 appears as "0.0500".
                AppendRow(summaryData, "Defect Density", summary.DefectDensity.ToString("0.0000", CultureInfo.InvariantCulture));
                AppendRow(summaryData, "Health Score", summary.HealthScore.ToString(CultureInfo.InvariantCulture));
                AppendRow(summaryData, "Grade", summary.Grade);

                summaryPart.Worksheet.Save();

                sheets.Append(new Sheet
                {
                    Id = workbookPart.GetIdOfPart(summaryPart),
                    SheetId = 1U,
                    Name = "Summary"
                });

                var rulesPart = workbookPart.AddNewPart<WorksheetPart>();
                var rulesData = new SheetData();
                rulesPart.Worksheet = new Worksheet(rulesData);
                // A header row, then one row per bucket in RuleBuckets order. A null bucket list
                // leaves only the header.
                AppendRow(rulesData, "Rule", "Category", "Count", "High", "Medium", "Low");
                foreach (var bucket in summary.RuleBuckets ?? new List<TmHealthRuleBucket>())
                {
                    AppendRow(rulesData, bucket.RuleId, bucket.Category, bucket.Count.ToString(CultureInfo.InvariantCulture), bucket.HighCount.ToString(CultureInfo.InvariantCulture), bucket.MediumCount.ToString(CultureInfo.InvariantCulture), bucket.LowCount.ToString(CultureInfo.InvariantCulture));
                }

                rulesPart.Worksheet.Save();

                sheets.Append(new Sheet
                {
                    Id = workbookPart.GetIdOfPart(rulesPart),
                    SheetId = 2U,
                    Name = "Rules"
                });

                // Saved last so the workbook refers to both sheets.
                workbookPart.Workbook.Save();
            }
        }

        /// <summary>
        /// Each value becomes one string-typed cell, so numeric columns are stored as text. Null
        /// values become empty cells. Rows are appended in call order.
        /// </summary>
        private static void AppendRow(SheetData data, params string[] values)
        {
            var row = new Row();
            foreach (var value in values ?? Array.Empty<string>())
            {
                row.Append(new Cell
                {
                    DataType = CellValues.String,
                    CellValue = new CellValue(value ?? string.Empty)
                });
            }

            data.Append(row);
        }
        /// <summary>
        /// Only Utc-kind values are converted; Local or Unspecified values are formatted as they
        /// are.
        /// </summary>
        private static string FormatLocalDateTime(DateTime value)
        {
            return (value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
