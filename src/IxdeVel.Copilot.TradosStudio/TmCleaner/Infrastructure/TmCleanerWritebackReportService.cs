/*
 * Saves a writeback report as two files in one folder per report under the Reports/Writeback
 * storage path: an indented UTF-8 JSON copy of the report and an Excel workbook. SaveReport fills
 * in a missing report ID and rebuilds the recovery instructions before either file is written, so
 * both files carry the same text. WriteXlsx builds a Summary sheet of label/value rows and a
 * Preview sheet with one numbered row per preview entry, adding every row through AppendRow.
 * Exceptions are caught and returned as an error message instead of being thrown.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    /// <summary>
    /// 写回 JSON/XLSX 报告服务。
    /// </summary>
    public sealed class TmCleanerWritebackReportService
    {
        /// <summary>
        /// 保存写回计划和执行结果。
        /// </summary>
        public TmCleanerWritebackReportResult SaveReport(TmCleanerWritebackReport report)
        {
            TmCleanerWritebackReportResult result = new TmCleanerWritebackReportResult();

            // Any failure here (creating the folder, writing the JSON, or writing the XLSX)
            // returns Success=false with only the message set. If the XLSX step fails, the JSON
            // file already written stays on disk.
            try
            {
                // A null report is replaced by an empty one, so a report folder is still produced.
                TmCleanerWritebackReport safeReport = report ?? new TmCleanerWritebackReport();
                if (string.IsNullOrWhiteSpace(safeReport.ReportId))
                {
                    // The ID uses local time to the second. Two reports saved without an ID in the
                    // same second get the same folder and overwrite each other's files.
                    safeReport.ReportId = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                }

                // Any instructions the caller supplied are replaced. This runs before
                // serialization so the JSON and the workbook both contain the rebuilt text.
                safeReport.RecoveryInstructions = BuildRecoveryInstructions(
                    safeReport.BackupFilePath,
                    safeReport.HasFullBackup,
                    safeReport.BackupWarning);

                string directory = TmCleanerStoragePaths.GetPath("Reports", "Writeback", safeReport.ReportId);
                Directory.CreateDirectory(directory);
                string jsonPath = Path.Combine(directory, "writeback-report.json");
                string xlsxPath = Path.Combine(directory, "writeback-report.xlsx");

                // UTF8Encoding(false) writes the JSON without a byte-order mark.
                File.WriteAllText(
                    jsonPath,
                    JsonConvert.SerializeObject(safeReport, Formatting.Indented),
                    new UTF8Encoding(false));
                WriteXlsx(xlsxPath, safeReport);

                result.Success = true;
                result.ReportDirectory = directory;
                result.JsonPath = jsonPath;
                result.XlsxPath = xlsxPath;
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;
                return result;
            }
        }

        private static void WriteXlsx(string path, TmCleanerWritebackReport report)
        {
            using (SpreadsheetDocument document = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();
                Sheets sheets = workbookPart.Workbook.AppendChild(new Sheets());

                // Each sheet is a separate worksheet part. It is registered under Sheets by its
                // relationship ID, and each sheet needs its own SheetId.
                WorksheetPart summaryPart = workbookPart.AddNewPart<WorksheetPart>();
                SheetData summaryData = new SheetData();
                summaryPart.Worksheet = new Worksheet(summaryData);
                AppendRow(summaryData, "Report ID", report.ReportId);
                AppendRow(summaryData, "TM Path", report.TmPath);
                AppendRow(summaryData, "Changed By", report.ChangedBy);
                AppendRow(summaryData, "Created At", FormatLocalDateTime(report.CreatedAtUtc));
                AppendRow(summaryData, "Backup File", report.BackupFilePath);
                AppendRow(summaryData, "Backup Manifest", report.BackupManifestPath);
                AppendRow(summaryData, "Backup Mode", report.BackupMode);
                AppendRow(summaryData, "Full Backup", report.HasFullBackup ? "Yes" : "No");
                AppendRow(summaryData, "Backup Warning", report.BackupWarning);
                AppendRow(summaryData, "Success", report.IsSuccess ? "Yes" : "No");
                AppendRow(summaryData, "Error", report.ErrorMessage);
                AppendRow(summaryData, "Recovery", report.RecoveryInstructions);
                summaryPart.Worksheet.Save();
                sheets.Append(new Sheet
                {
                    Id = workbookPart.GetIdOfPart(summaryPart),
                    SheetId = 1U,
                    Name = "Summary"
                });

                WorksheetPart previewPart = workbookPart.AddNewPart<WorksheetPart>();
                SheetData previewData = new SheetData();
                // Columns is passed before SheetData because the worksheet schema requires column
                // definitions to come first in the XML.
                previewPart.Worksheet = new Worksheet(BuildColumns(), previewData);
                AppendRow(previewData, "No.", "Risk", "Action", "Internal TU ID", "TU GUID", "Review", "Risk Reason",
                    "Current Source", "Current Target", "Proposed Source", "Proposed Target");
                // A null PreviewRows list produces a Preview sheet that holds only the header row.
                List<TmCleanerWritePreviewRow> rows = report.PreviewRows ?? new List<TmCleanerWritePreviewRow>();
                for (int index = 0; index < rows.Count; index++)
                {
                    TmCleanerWritePreviewRow row = rows[index];
                    AppendRow(previewData,
                        (index + 1).ToString(CultureInfo.InvariantCulture),
                        row.RiskLevel.ToString(),
                        row.Action.ToString(),
                        row.TuId,
                        row.TuGuid,
                        row.ReviewState,
                        row.RiskReason,
                        row.CurrentSource,
                        row.CurrentTarget,
                        row.ProposedSource,
                        row.ProposedTarget);
                }
                previewPart.Worksheet.Save();
                sheets.Append(new Sheet
                {
                    Id = workbookPart.GetIdOfPart(previewPart),
                    SheetId = 2U,
                    Name = "Preview"
                });

                // Disposing the document at the end of the using block closes the package and
                // writes it to disk.
                workbookPart.Workbook.Save();
            }
        }

        private static string BuildRecoveryInstructions(string backupFilePath, bool hasFullBackup, string backupWarning)
        {
            // A full-backup flag with a blank path still counts as having no backup. Either
            // condition leads to the manual-recovery text.
            if (!hasFullBackup || string.IsNullOrWhiteSpace(backupFilePath))
            {
                // The backup warning is appended only when it is not blank.
                string warningSuffix = string.IsNullOrWhiteSpace(backupWarning)
                    ? string.Empty
                    : " 备份说明：" + backupWarning;
                return "恢复说明：本次写回未生成完整 SDLTM 文件备份，只保留轻量写回记录。请根据报告中的内部 TU ID/GUID、原文、译文和字段信息在 TM 原生界面人工恢复；删除项无法保证恢复原 GUID。" + warningSuffix;
            }

            return "恢复说明：如需回滚整个文件型 TM，请先关闭 Trados Studio，然后用备份文件覆盖原 .sdltm："
                + backupFilePath
                + "。如只恢复单条 TU，请根据报告中的内部 TU ID/GUID、原 source/target 和字段 JSON 在 TM 原生界面人工恢复。";
        }

        private static Columns BuildColumns()
        {
            // Column 1 (No.) has width 8. Columns 2–7 (Risk through Risk Reason) have width 18.
            // Columns 8–11 (the current and proposed source and target texts) have width 45.
            return new Columns(
                new Column { Min = 1U, Max = 1U, Width = 8D, CustomWidth = true },
                new Column { Min = 2U, Max = 7U, Width = 18D, CustomWidth = true },
                new Column { Min = 8U, Max = 11U, Width = 45D, CustomWidth = true });
        }

        private static void AppendRow(SheetData data, params string[] values)
        {
            // Cells get no cell reference, so spreadsheet applications place them one after
            // another from column A.
            Row row = new Row();
            foreach (string value in values ?? new string[0])
            {
                // Every value is written as text, including the row number, and null values become
                // empty cells. Because of this, every row keeps the same number of columns.
                row.Append(new Cell
                {
                    DataType = CellValues.String,
                    CellValue = new CellValue(value ?? string.Empty)
                });
            }
            data.Append(row);
        }

        private static string FormatLocalDateTime(DateTime value)
        {
            // Only Utc values are converted to the machine's local time. Local and Unspecified
            // values are formatted unchanged, e.g. a Utc value is shifted by the local offset
            // before being printed as yyyy-MM-dd HH:mm:ss.
            DateTime localValue = value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value;
            return localValue.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
