/*
 * Writes translation-memory cleaner data to files. Findings and revision history go to
 * single-sheet Excel workbooks, revision history can also go to UTF-8 CSV, and the false-positive
 * learning store is read from a local SQLite database and written to JSON or a workbook. Every
 * public export first turns the caller's path into a full path with a default extension and
 * creates its folder, then builds the content and returns that full path. Workbooks are assembled
 * with the Open XML SDK from inline-string cells, a header row, fixed column widths and an
 * autofilter over the used range. Revision diffs come from TmCleanerTextDiffService runs; Excel
 * shows them as red-highlighted rich text and CSV as plain text.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Newtonsoft.Json;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    /// <summary>
    /// Holds no instance fields: each export opens, writes and closes its own file, so one instance
    /// can serve any number of exports.
    /// </summary>
    public sealed class TmCleanerExportService
    {
        /// <summary>
        /// One row of the ignored_findings table, filled by QueryLearningRecords in SELECT column
        /// order. The JSON export serializes it as-is, so its property names become the JSON keys.
        /// </summary>
        private sealed class LearningRecord
        {
            public long Id { get; set; }
            /// <summary>
            /// Kept as the stored text rather than parsed, so the export shows whatever format the
            /// database holds; an SQL NULL becomes an empty string.
            /// </summary>
            public string CreatedAtUtc { get; set; }
            public string TmKey { get; set; }
            public string RuleId { get; set; }
            public string Source { get; set; }
            public string Target { get; set; }
            public string Reason { get; set; }
        }

        /// <summary>
        /// Writes one row per non-null finding under a fixed 14-column header, numbering rows from
        /// 1 in list order; a null list yields a sheet with only the header. Returns the full path
        /// actually written, which may differ from filePath by an added extension.
        /// SpreadsheetDocument.Create overwrites an existing file at that path.
        /// </summary>
        public string ExportFindingsToXlsx(string filePath, IReadOnlyList<TmCleanerFinding> findings)
        {
            string normalizedPath = NormalizeTargetPath(filePath, ".xlsx");
            // Nulls are dropped before numbering so "No." stays consecutive: for [a, null, b] the
            // rows are numbered 1 and 2.
            List<TmCleanerFinding> rows = (findings ?? new List<TmCleanerFinding>()).Where(x => x != null).ToList();
            // The folder must exist before SpreadsheetDocument.Create opens the file.
            EnsureTargetDirectory(normalizedPath);

            using (SpreadsheetDocument document = SpreadsheetDocument.Create(normalizedPath, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();

                WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                SheetData sheetData = new SheetData();

                // Columns must come before SheetData inside a worksheet element, which is why they
                // are passed to the constructor in this order.
                worksheetPart.Worksheet = new Worksheet(BuildDefaultColumns(), sheetData);
                // The header order must match the order in which cells are appended for each
                // finding below, and the filter reference at the end assumes exactly 14 columns, A
                // to N.
                string[] headers = new string[]
                {
                    "No.",
                    "TU ID",
                    "TU GUID",
                    "Origin",
                    "Rule",
                    "Category",
                    "Severity",
                    "Status",
                    "Source",
                    "Target",
                    "Reason",
                    "Analysis Summary",
                    "Evidence",
                    "Suggested Fix"
                };
                Row headerRow = new Row();
                foreach (string header in headers)
                {
                    headerRow.Append(CreateTextCell(header));
                }

                sheetData.Append(headerRow);

                for (int i = 0; i < rows.Count; i++)
                {
                    TmCleanerFinding finding = rows[i];
                    Row row = new Row();
                    row.Append(CreateTextCell((i + 1).ToString(CultureInfo.InvariantCulture)));
                    row.Append(CreateTextCell(finding.TuId ?? string.Empty));
                    row.Append(CreateTextCell(finding.TuGuid ?? string.Empty));
                    row.Append(CreateTextCell(finding.Origin ?? string.Empty));
                    row.Append(CreateTextCell(finding.RuleId ?? string.Empty));
                    // Category text comes from TmCleanerFindingCategoryNormalizer, which is given
                    // the rule and origin as well as the stored category.
                    row.Append(CreateTextCell(TmCleanerFindingCategoryNormalizer.Normalize(finding.Category, finding.RuleId, finding.Origin)));
                    // Enum names, not numeric values, are written for severity and status.
                    row.Append(CreateTextCell(finding.Severity.ToString()));
                    row.Append(CreateTextCell(finding.Status.ToString()));
                    row.Append(CreateTextCell(finding.Source ?? string.Empty));
                    row.Append(CreateTextCell(finding.Target ?? string.Empty));
                    row.Append(CreateTextCell(finding.Reason ?? string.Empty));
                    row.Append(CreateTextCell(finding.AnalysisSummary ?? string.Empty));
                    // Evidence may come from structured items or from a plain string;
                    // ResolveFindingEvidenceText picks which one.
                    row.Append(CreateTextCell(ResolveFindingEvidenceText(finding)));
                    row.Append(CreateTextCell(finding.Suggestion ?? string.Empty));
                    sheetData.Append(row);
                }

                // The filter spans the header plus the data rows: with 3 findings the reference is
                // A1:N4, and with none it stays A1:N1. It is appended after SheetData, matching
                // the element order a worksheet requires.
                worksheetPart.Worksheet.Append(new AutoFilter { Reference = "A1:N" + Math.Max(1, rows.Count + 1).ToString(CultureInfo.InvariantCulture) });
                worksheetPart.Worksheet.Save();

                // The Sheets list links the visible tab to the worksheet part through its
                // relationship id, so it can only be built after the part has been added.
                Sheets sheets = workbookPart.Workbook.AppendChild(new Sheets());
                sheets.Append(new Sheet
                {
                    Id = workbookPart.GetIdOfPart(worksheetPart),
                    SheetId = 1U,
                    Name = "TM Cleaner Findings"
                });
                // Both parts are saved explicitly; leaving the using block then closes the package
                // and flushes it to disk.
                workbookPart.Workbook.Save();
            }

            return normalizedPath;
        }

        /// <summary>
        /// Same layout steps as the findings export, plus a styles part. The old value, diff and
        /// new value columns are rich-text cells whose fragments come from
        /// TmCleanerTextDiffService.
        /// </summary>
        public string ExportRevisionHistoryToXlsx(string filePath, IReadOnlyList<TmCleanerRevisionEntry> revisions)
        {
            string normalizedPath = NormalizeTargetPath(filePath, ".xlsx");
            List<TmCleanerRevisionEntry> rows = (revisions ?? new List<TmCleanerRevisionEntry>()).Where(x => x != null).ToList();
            EnsureTargetDirectory(normalizedPath);

            using (SpreadsheetDocument document = SpreadsheetDocument.Create(normalizedPath, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();
                // Added before any cells so the package carries a stylesheet; its font 1 is a red
                // Calibri, but the diff cells below color their text through their own run
                // properties.
                AddWorkbookStyles(workbookPart);

                WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                SheetData sheetData = new SheetData();

                // BuildRevisionColumns gives columns 1–6 a narrow width, 7–10 a medium width and
                // 11–14 a wide width for the longer texts.
                worksheetPart.Worksheet = new Worksheet(BuildRevisionColumns(), sheetData);
                string[] headers = new string[]
                {
                    "No.",
                    "ChangedAtLocal",
                    "ChangedBy",
                    "Action",
                    "Internal TU ID",
                    "TU GUID",
                    "Field",
                    "Old Value",
                    "Change Diff",
                    "New Value",
                    "Original Source",
                    "Original Target",
                    "Modified Target",
                    "All Fields JSON"
                };
                Row headerRow = new Row();
                foreach (string header in headers)
                {
                    headerRow.Append(CreateTextCell(header));
                }

                sheetData.Append(headerRow);

                for (int i = 0; i < rows.Count; i++)
                {
                    TmCleanerRevisionEntry revision = rows[i];
                    // The summary runs are built once per row for the Change Diff column; the old
                    // and new value columns get their own run lists from the same pair of strings.
                    IReadOnlyList<TmCleanerTextDiffRun> diffRuns = TmCleanerTextDiffService.BuildSummaryRuns(revision.OldValue, revision.NewValue);
                    Row row = new Row();
                    row.Append(CreateTextCell((i + 1).ToString(CultureInfo.InvariantCulture)));
                    // Shown in local time; FormatLocalDateTime decides how default and unspecified
                    // timestamps are treated.
                    row.Append(CreateTextCell(FormatLocalDateTime(revision.ChangedAtUtc)));
                    row.Append(CreateTextCell(revision.ChangedBy ?? string.Empty));
                    row.Append(CreateTextCell(revision.Action.ToString()));
                    row.Append(CreateTextCell(revision.TuId ?? string.Empty));
                    row.Append(CreateTextCell(revision.TuGuid ?? string.Empty));
                    row.Append(CreateTextCell(revision.Field ?? string.Empty));
                    row.Append(CreateRichDiffCell(TmCleanerTextDiffService.BuildOldValueRuns(revision.OldValue, revision.NewValue)));
                    row.Append(CreateRichDiffCell(diffRuns));
                    row.Append(CreateRichDiffCell(TmCleanerTextDiffService.BuildNewValueRuns(revision.OldValue, revision.NewValue)));
                    row.Append(CreateTextCell(revision.OriginalSource ?? string.Empty));
                    row.Append(CreateTextCell(revision.OriginalTarget ?? string.Empty));
                    row.Append(CreateTextCell(revision.ModifiedTarget ?? string.Empty));
                    row.Append(CreateTextCell(revision.FieldValuesJson ?? string.Empty));
                    sheetData.Append(row);
                }

                // Same 14-column range as the findings sheet: A1:N followed by the data row count
                // plus one, and never less than A1:N1.
                worksheetPart.Worksheet.Append(new AutoFilter { Reference = "A1:N" + Math.Max(1, rows.Count + 1).ToString(CultureInfo.InvariantCulture) });
                worksheetPart.Worksheet.Save();

                Sheets sheets = workbookPart.Workbook.AppendChild(new Sheets());
                sheets.Append(new Sheet
                {
                    Id = workbookPart.GetIdOfPart(worksheetPart),
                    SheetId = 1U,
                    Name = "Revision History"
                });
                workbookPart.Workbook.Save();
            }

            return normalizedPath;
        }

        /// <summary>
        /// Produces the same 14 columns as the revision workbook, but as comma-separated text. Old
        /// and new values are written raw, and the diff column is the plain-text form of the
        /// summary runs because CSV carries no coloring.
        /// </summary>
        public string ExportRevisionHistoryToCsv(string filePath, IReadOnlyList<TmCleanerRevisionEntry> revisions)
        {
            string normalizedPath = NormalizeTargetPath(filePath, ".csv");
            List<TmCleanerRevisionEntry> rows = (revisions ?? new List<TmCleanerRevisionEntry>()).Where(x => x != null).ToList();
            EnsureTargetDirectory(normalizedPath);

            // The whole file is built in memory and written in one call, so a failure while
            // formatting rows leaves no partial file behind.
            StringBuilder builder = new StringBuilder();
            AppendCsvRow(builder, new[]
            {
                "No.",
                "ChangedAtLocal",
                "ChangedBy",
                "Action",
                "Internal TU ID",
                "TU GUID",
                "Field",
                "Old Value",
                "Change Diff",
                "New Value",
                "Original Source",
                "Original Target",
                "Modified Target",
                "All Fields JSON"
            });

            for (int i = 0; i < rows.Count; i++)
            {
                TmCleanerRevisionEntry revision = rows[i];
                AppendCsvRow(builder, new[]
                {
                    (i + 1).ToString(CultureInfo.InvariantCulture),
                    FormatLocalDateTime(revision.ChangedAtUtc),
                    revision.ChangedBy ?? string.Empty,
                    revision.Action.ToString(),
                    revision.TuId ?? string.Empty,
                    revision.TuGuid ?? string.Empty,
                    revision.Field ?? string.Empty,
                    revision.OldValue ?? string.Empty,
                    TmCleanerTextDiffService.ToPlainText(TmCleanerTextDiffService.BuildSummaryRuns(revision.OldValue, revision.NewValue)),
                    revision.NewValue ?? string.Empty,
                    revision.OriginalSource ?? string.Empty,
                    revision.OriginalTarget ?? string.Empty,
                    revision.ModifiedTarget ?? string.Empty,
                    revision.FieldValuesJson ?? string.Empty
                });
            }

            // UTF8Encoding(true) writes a byte order mark, which lets spreadsheet applications
            // detect UTF-8 when opening the CSV. An existing file is overwritten.
            File.WriteAllText(normalizedPath, builder.ToString(), new UTF8Encoding(true));
            return normalizedPath;
        }

        /// <summary>
        /// Serializes every learning record, highest id first, as an indented JSON array keyed by
        /// LearningRecord's property names. When the database file does not exist, the output is an
        /// empty array "[]".
        /// </summary>
        public string ExportLearningStoreToJson(string filePath)
        {
            string normalizedPath = NormalizeTargetPath(filePath, ".json");
            EnsureTargetDirectory(normalizedPath);
            string payload = JsonConvert.SerializeObject(QueryLearningRecords(), Formatting.Indented);
            // Without an explicit encoding, File.WriteAllText writes UTF-8 without a byte order
            // mark.
            File.WriteAllText(normalizedPath, payload);
            return normalizedPath;
        }

        /// <summary>
        /// Workbook counterpart of the JSON export, with eight columns A to H and no styles part.
        /// </summary>
        public string ExportLearningStoreToXlsx(string filePath)
        {
            string normalizedPath = NormalizeTargetPath(filePath, ".xlsx");
            EnsureTargetDirectory(normalizedPath);
            List<LearningRecord> rows = QueryLearningRecords();

            using (SpreadsheetDocument document = SpreadsheetDocument.Create(normalizedPath, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();

                WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                SheetData sheetData = new SheetData();

                // Here the shared widths give No. and ID the narrow width, CreatedAtUtc through
                // Target the middle width, and Reason the wide one.
                worksheetPart.Worksheet = new Worksheet(BuildDefaultColumns(), sheetData);
                string[] headers = new string[]
                {
                    "No.",
                    "ID",
                    "CreatedAtUtc",
                    "TM Key",
                    "Rule",
                    "Source",
                    "Target",
                    "Reason"
                };
                Row headerRow = new Row();
                foreach (string header in headers)
                {
                    headerRow.Append(CreateTextCell(header));
                }

                sheetData.Append(headerRow);

                for (int i = 0; i < rows.Count; i++)
                {
                    LearningRecord record = rows[i];
                    Row row = new Row();
                    row.Append(CreateTextCell((i + 1).ToString(CultureInfo.InvariantCulture)));
                    // The id goes in as a text cell like every other value in this class.
                    row.Append(CreateTextCell(record.Id.ToString(CultureInfo.InvariantCulture)));
                    row.Append(CreateTextCell(record.CreatedAtUtc));
                    row.Append(CreateTextCell(record.TmKey));
                    row.Append(CreateTextCell(record.RuleId));
                    row.Append(CreateTextCell(record.Source));
                    row.Append(CreateTextCell(record.Target));
                    row.Append(CreateTextCell(record.Reason));
                    sheetData.Append(row);
                }

                // With eight columns the filter ends at H; with zero records it is A1:H1.
                worksheetPart.Worksheet.Append(new AutoFilter { Reference = "A1:H" + Math.Max(1, rows.Count + 1).ToString(CultureInfo.InvariantCulture) });
                worksheetPart.Worksheet.Save();

                Sheets sheets = workbookPart.Workbook.AppendChild(new Sheets());
                sheets.Append(new Sheet
                {
                    Id = workbookPart.GetIdOfPart(worksheetPart),
                    SheetId = 1U,
                    Name = "False Positive Store"
                });
                workbookPart.Workbook.Save();
            }

            return normalizedPath;
        }

        /// <summary>
        /// Reads all rows of ignored_findings ordered by id descending. A missing database file is
        /// not an error: it yields an empty list, so the exports still produce header-only or empty
        /// output. NULLs in any column become empty strings or 0 through ReadString and ReadInt64.
        /// </summary>
        private static List<LearningRecord> QueryLearningRecords()
        {
            string learningStorePath = ResolveLearningStorePath();
            List<LearningRecord> rows = new List<LearningRecord>();
            if (!File.Exists(learningStorePath))
            {
                return rows;
            }

            // The connection string is built through the builder rather than by concatenating the
            // path; Version = 3 selects the SQLite 3 format.
            SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder
            {
                DataSource = learningStorePath,
                Version = 3
            };

            using (SQLiteConnection connection = new SQLiteConnection(builder.ToString()))
            {
                connection.Open();
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    // The column order in this SELECT fixes the ordinals 0–6 read below, so adding
                    // or reordering columns means updating both.
                    command.CommandText = "SELECT id, created_at_utc, tm_key, rule_id, source_text, target_text, reason_text FROM ignored_findings ORDER BY id DESC;";
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            rows.Add(new LearningRecord
                            {
                                Id = ReadInt64(reader, 0),
                                CreatedAtUtc = ReadString(reader, 1),
                                TmKey = ReadString(reader, 2),
                                RuleId = ReadString(reader, 3),
                                Source = ReadString(reader, 4),
                                Target = ReadString(reader, 5),
                                Reason = ReadString(reader, 6)
                            });
                        }
                    }
                }
            }

            return rows;
        }

        /// <summary>
        /// Names the same database file that QueryLearningRecords checks for, placed wherever
        /// TmCleanerStoragePaths.GetPath resolves it.
        /// </summary>
        private static string ResolveLearningStorePath()
        {
            return TmCleanerStoragePaths.GetPath("tm_cleaner_learning.sqlite");
        }

        /// <summary>
        /// Widths apply per column range: columns 1–2 at 14, 3–7 at 22 and 8–13 at 54 character
        /// units. A column beyond 13 keeps the sheet's default width.
        /// </summary>
        private static Columns BuildDefaultColumns()
        {
            return new Columns(
                new Column { Min = 1U, Max = 2U, Width = 14D, CustomWidth = true },
                new Column { Min = 3U, Max = 7U, Width = 22D, CustomWidth = true },
                new Column { Min = 8U, Max = 13U, Width = 54D, CustomWidth = true });
        }

        /// <summary>
        /// Structured EvidenceItems win over the plain Evidence string: null or blank descriptions
        /// are skipped and the rest are joined with "; ". If the list has items but none has a
        /// description, the result is empty rather than falling back to Evidence. Only a null or
        /// empty list uses Evidence.
        /// </summary>
        private static string ResolveFindingEvidenceText(TmCleanerFinding finding)
        {
            if (finding == null)
            {
                return string.Empty;
            }

            if (finding.EvidenceItems != null && finding.EvidenceItems.Count > 0)
            {
                return string.Join("; ", finding
                    .EvidenceItems
                    .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Description))
                    .Select(x => x.Description));
            }

            return finding.Evidence ?? string.Empty;
        }
        /// <summary>
        /// Column ranges 1–6 at 18, 7–10 at 30 and 11–14 at 56 together cover all 14 revision
        /// columns.
        /// </summary>
        private static Columns BuildRevisionColumns()
        {
            return new Columns(
                new Column { Min = 1U, Max = 6U, Width = 18D, CustomWidth = true },
                new Column { Min = 7U, Max = 10U, Width = 30D, CustomWidth = true },
                new Column { Min = 11U, Max = 14U, Width = 56D, CustomWidth = true });
        }

        private static Cell CreateTextCell(string value)
        {
            return CreateTextCell(value, 0U);
        }

        /// <summary>
        /// Inline strings keep the text inside the cell instead of a shared string table, so no
        /// SharedStringTablePart is needed. Preserve keeps leading and trailing spaces that readers
        /// would otherwise trim. A style index of 0 is left unset, which means the default cell
        /// format.
        /// </summary>
        private static Cell CreateTextCell(string value, uint styleIndex)
        {
            Cell cell = new Cell
            {
                DataType = CellValues.InlineString,
                InlineString = new InlineString(new Text(value ?? string.Empty) { Space = SpaceProcessingModeValues.Preserve })
            };
            if (styleIndex > 0U)
            {
                cell.StyleIndex = styleIndex;
            }

            return cell;
        }

        /// <summary>
        /// Builds one inline rich-text cell with a run per diff fragment; Removed and Added
        /// fragments get a red font and other kinds get no run properties. Null runs are dropped.
        /// An empty sequence still gets one empty Text element so the inline string is never empty.
        /// </summary>
        private static Cell CreateRichDiffCell(IEnumerable<TmCleanerTextDiffRun> runs)
        {
            InlineString inlineString = new InlineString();
            List<TmCleanerTextDiffRun> materialized = (runs ?? Enumerable.Empty<TmCleanerTextDiffRun>()).Where(x => x != null).ToList();
            if (materialized.Count == 0)
            {
                inlineString.Append(new Text(string.Empty) { Space = SpaceProcessingModeValues.Preserve });
            }
            else
            {
                foreach (TmCleanerTextDiffRun item in materialized)
                {
                    Text text = new Text(item.Text ?? string.Empty) { Space = SpaceProcessingModeValues.Preserve };
                    Run run = new Run();
                    if (item.Kind == TmCleanerTextDiffKind.Removed || item.Kind == TmCleanerTextDiffKind.Added)
                    {
                        // FFFF0000 is an ARGB value: fully opaque red.
                        run.Append(new RunProperties(new Color { Rgb = new HexBinaryValue { Value = "FFFF0000" } }));
                    }

                    run.Append(text);
                    inlineString.Append(run);
                }
            }

            return new Cell
            {
                DataType = CellValues.InlineString,
                InlineString = inlineString
            };
        }

        /// <summary>
        /// Font 0 uses the theme text color and font 1 is red. Fills 0 and 1 are the none and
        /// gray125 pair that spreadsheet readers expect at those indices, so they must come first.
        /// Cell format 1 applies the red font. Each Count must equal the number of child elements.
        /// </summary>
        private static void AddWorkbookStyles(WorkbookPart workbookPart)
        {
            if (workbookPart == null)
            {
                return;
            }

            WorkbookStylesPart stylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
            Stylesheet stylesheet = new Stylesheet(
                new Fonts(
                    new Font(
                        new FontSize { Val = 11D },
                        new Color { Theme = 1U },
                        new FontName { Val = "Calibri" }),
                    new Font(
                        new FontSize { Val = 11D },
                        new Color { Rgb = new HexBinaryValue { Value = "FFFF0000" } },
                        new FontName { Val = "Calibri" }))
                { Count = 2U },
                new Fills(
                    new Fill(new PatternFill { PatternType = PatternValues.None }),
                    new Fill(new PatternFill { PatternType = PatternValues.Gray125 }))
                { Count = 2U },
                new Borders(new Border()) { Count = 1U },
                new CellStyleFormats(new CellFormat()) { Count = 1U },
                new CellFormats(
                    new CellFormat { FontId = 0U, FillId = 0U, BorderId = 0U },
                    new CellFormat { FontId = 1U, FillId = 0U, BorderId = 0U, ApplyFont = true })
                { Count = 2U });
            stylesPart.Stylesheet = stylesheet;
            stylesPart.Stylesheet.Save();
        }

        /// <summary>
        /// Describes one edit by stripping the common prefix and then the common suffix and
        /// reporting what lies between. Example: old "color" and new "colour" give prefix 4 and
        /// suffix 1, so removed is "" and added is "u", and the result is "At char 5: Added \"u\"".
        /// Equal strings, with null treated as empty, give "No text change.".
        /// </summary>
        private static string BuildRevisionDiffSummary(string oldValue, string newValue)
        {
            string previous = oldValue ?? string.Empty;
            string current = newValue ?? string.Empty;
            if (string.Equals(previous, current, StringComparison.Ordinal))
            {
                return "No text change.";
            }

            int prefix = CountCommonPrefix(previous, current);
            int suffix = CountCommonSuffix(previous, current, prefix);
            string removed = previous.Substring(prefix, previous.Length - prefix - suffix);
            string added = current.Substring(prefix, current.Length - prefix - suffix);
            // The position is 1-based for display and points at the first differing character.
            int charPosition = prefix + 1;
            if (removed.Length == 0)
            {
                return "At char " + charPosition.ToString(CultureInfo.InvariantCulture) + ": Added \"" + TruncateDiffFragment(added) + "\"";
            }

            if (added.Length == 0)
            {
                return "At char " + charPosition.ToString(CultureInfo.InvariantCulture) + ": Deleted \"" + TruncateDiffFragment(removed) + "\"";
            }

            return "At char " + charPosition.ToString(CultureInfo.InvariantCulture) + ": Changed \"" + TruncateDiffFragment(removed) + "\" -> \"" + TruncateDiffFragment(added) + "\"";
        }

        /// <summary>
        /// Counts matching leading characters with ordinal char comparison, never past the shorter
        /// string's length.
        /// </summary>
        private static int CountCommonPrefix(string left, string right)
        {
            int max = Math.Min(left.Length, right.Length);
            int count = 0;
            while (count < max && left[count] == right[count])
            {
                count++;
            }

            return count;
        }

        /// <summary>
        /// Compares from the ends but stops before the region the prefix already claimed, so prefix
        /// and suffix never overlap. For "aa" and "aaa" the prefix is 2 and max here is 0, so the
        /// added part is "a" instead of a negative-length substring.
        /// </summary>
        private static int CountCommonSuffix(string left, string right, int prefixLength)
        {
            int max = Math.Min(left.Length, right.Length) - prefixLength;
            int count = 0;
            while (count < max && left[left.Length - 1 - count] == right[right.Length - 1 - count])
            {
                count++;
            }

            return count;
        }

        /// <summary>
        /// Collapses every whitespace run, including newlines, to one space, trims, and caps the
        /// length at 240: longer text keeps its first 237 characters plus "...", making exactly
        /// 240.
        /// </summary>
        private static string TruncateDiffFragment(string value)
        {
            string normalized = Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();
            return normalized.Length <= 240
                ? normalized
                : normalized.Substring(0, 237) + "...";
        }

        /// <summary>
        /// default(DateTime) is treated as having no timestamp and is replaced by the current time.
        /// UTC values are converted to local time, while Unspecified values are assumed to be local
        /// already and are only relabelled, not shifted. The ':' in the pattern is the current
        /// culture's time separator; the dashes and field order are fixed.
        /// </summary>
        private static string FormatLocalDateTime(DateTime value)
        {
            DateTime actual = value == default(DateTime) ? DateTime.Now : value;
            if (actual.Kind == DateTimeKind.Utc)
            {
                actual = actual.ToLocalTime();
            }
            else if (actual.Kind == DateTimeKind.Unspecified)
            {
                actual = DateTime.SpecifyKind(actual, DateTimeKind.Local);
            }

            return actual.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Separates values with commas, with no comma after the last one, and ends the row with
        /// AppendLine, which uses Environment.NewLine.
        /// </summary>
        private static void AppendCsvRow(StringBuilder builder, IEnumerable<string> values)
        {
            bool first = true;
            foreach (string value in values)
            {
                if (!first)
                {
                    builder.Append(',');
                }

                builder.Append(EscapeCsv(value));
                first = false;
            }

            builder.AppendLine();
        }

        /// <summary>
        /// Quotes only when needed: a value containing a comma, quote, CR or LF is wrapped in
        /// quotes with inner quotes doubled, so He said "hi" becomes "He said ""hi""". Null becomes
        /// an empty field.
        /// </summary>
        private static string EscapeCsv(string value)
        {
            string actual = value ?? string.Empty;
            if (actual.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
            {
                return actual;
            }

            return "\"" + actual.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// SQL NULL becomes an empty string; any other value, whatever its stored type, is written
        /// through ToString.
        /// </summary>
        private static string ReadString(SQLiteDataReader reader, int ordinal)
        {
            return reader.IsDBNull(ordinal) ? string.Empty : (reader.GetValue(ordinal) ?? string.Empty).ToString();
        }

        /// <summary>
        /// A long value is returned directly; anything else is parsed as text with invariant
        /// culture, so "42" gives 42. NULL or unparsable text gives 0.
        /// </summary>
        private static long ReadInt64(SQLiteDataReader reader, int ordinal)
        {
            if (reader.IsDBNull(ordinal))
            {
                return 0L;
            }

            object value = reader.GetValue(ordinal);
            if (value is long)
            {
                return (long)value;
            }

            long parsed;
            return long.TryParse((value ?? string.Empty).ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)
                ? parsed
                : 0L;
        }

        /// <summary>
        /// Trims the path, rejects an empty or whitespace-only one with InvalidOperationException,
        /// and appends defaultExtension only when the path has none. The result is resolved against
        /// the current directory. For example, " out/report " becomes out/report.xlsx under the
        /// working directory, while "report.txt" keeps .txt even for a workbook export.
        /// </summary>
        private static string NormalizeTargetPath(string filePath, string defaultExtension)
        {
            string normalized = (filePath ?? string.Empty).Trim();
            if (normalized.Length == 0)
            {
                throw new InvalidOperationException("Export target file path is empty.");
            }

            if (string.IsNullOrWhiteSpace(Path.GetExtension(normalized)))
            {
                normalized += defaultExtension;
            }

            return Path.GetFullPath(normalized);
        }

        /// <summary>
        /// Creates the whole parent folder chain, and CreateDirectory does nothing if the folder
        /// already exists. A path with no directory part, such as a root, skips this step.
        /// </summary>
        private static void EnsureTargetDirectory(string filePath)
        {
            string directory = Path.GetDirectoryName(filePath) ?? string.Empty;
            if (directory.Length > 0)
            {
                Directory.CreateDirectory(directory);
            }
        }
    }
}
